using System.Xml;

namespace NFModelo62_lib
{
    /// <summary>
    /// Resultado da consulta de protocolo usada para recuperar duplicidade NFCom.
    /// </summary>
    public class ResultadoRecuperacaoDuplicidadeNFCom
    {
        /// <summary>
        /// The result of a protocol lookup for a note rejected as a duplicate; both XmlDocument
        /// properties stay null until they are set.
        /// </summary>
        public bool Aprovado { get; set; }
        public string Motivo { get; set; } = string.Empty;
        public XmlDocument XmlAssinado { get; set; }
        public XmlDocument XmlProcessado { get; set; }
        public string CaminhoXmlAssinado { get; set; } = string.Empty;

        public ResultadoRecuperacaoDuplicidadeNFCom()
        {
        }
    }
}
