using System;
using System.Xml;

namespace NFModelo62_lib
{
    /// <summary>A SEFAZ reply for an NFCom batch and the UF it was sent to.</summary>
    public class NFComEventArgs : EventArgs
    {
        public XmlDocument Document;
        public string UF;
    }
}
