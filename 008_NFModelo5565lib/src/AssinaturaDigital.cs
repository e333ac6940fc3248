using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace NFModelo5565_lib
{
    /// <summary>
    /// Signs a request such as the voiding of a number range (inutNFe) the way
    /// CertLib.AssinadorXmlFiscal signs a note, reporting the outcome as a code.
    /// </summary>
    public class AssinaturaDigital
    {
        /// <summary>The signed document; null when signing failed.</summary>
        public XmlDocument XMLDocAssinado { get; private set; }

        /// <summary>Why signing failed; empty on success.</summary>
        public string mensagemResultado { get; private set; } = string.Empty;

        /// <summary>Signs the element named tag; 0 means signed, 1 failed (see mensagemResultado).</summary>
        public int Assinar(string xml, string tag, X509Certificate2 certificado)
        {
            try
            {
                XMLDocAssinado = CertLib.AssinadorXmlFiscal.AssinarOuFalhar(xml, tag, certificado, "Inutilização");
                mensagemResultado = string.Empty;
                return 0;
            }
            catch (Exception ex)
            {
                XMLDocAssinado = null;
                mensagemResultado = ex.Message;
                return 1;
            }
        }
    }
}
