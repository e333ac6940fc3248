using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace SyriVia.Classes.Funcoes.CertLib
{
    /// <summary>
    /// Signs an NFCom event (eventoNFCom/infEvento) the way AssinadorXmlFiscal signs a note,
    /// reporting the outcome instead of throwing.
    /// </summary>
    public class AssinaturaDigitalEvento
    {
        /// <summary>
        /// Signs the element named tag: 0 with the signed document and an empty message, 1 with a
        /// null document and the reason.
        /// </summary>
        public int AssinarNovo(string xml, string tag, X509Certificate2 certificado, out XmlDocument documentoAssinado, out string mensagem)
        {
            try
            {
                documentoAssinado = AssinadorXmlFiscal.AssinarOuFalhar(xml, tag, certificado, "Evento NFCom");
                mensagem = string.Empty;
                return 0;
            }
            catch (Exception ex)
            {
                documentoAssinado = null;
                mensagem = ex.Message;
                return 1;
            }
        }
    }
}
