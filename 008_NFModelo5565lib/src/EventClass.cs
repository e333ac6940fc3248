/*
 * Event argument classes pass an XML document and a UF string to handlers.
 */
using System;
using System.Xml;

namespace NFModelo5565_lib
{
    public class NFeEventArgs : EventArgs
    {
        public XmlDocument Document;
        public string UF;
    }

    public class CartaCorrecaoEventArgs : EventArgs
    {
        public XmlDocument Document;
        public string UF;
    }
}
