using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace NFModelo5565_lib
{
    /// <summary>
    /// Signs an event (cancellation, correction letter) the way CertLib.AssinadorXmlFiscal signs a
    /// note, reporting the outcome as a code instead of an exception.
    /// </summary>
    public class AssinaturaDigitalEvento
    {
        /// <summary>The signed document; null when signing failed.</summary>
        public XmlDocument XMLDocAssinado { get; private set; }

        /// <summary>Why signing failed; empty on success.</summary>
        public string mensagemResultado { get; private set; } = string.Empty;

        /// <summary>
        /// Signs the element named tag; 0 means signed, 1 failed (see mensagemResultado).
        /// preservarEspacos keeps the text's whitespace nodes in the signed document.
        /// </summary>
        public int Assinar(string xml, string tag, X509Certificate2 certificado, bool preservarEspacos)
        {
            try
            {
                XMLDocAssinado = CertLib.AssinadorXmlFiscal.Assinar(xml, tag, certificado, "Evento", preservarEspacos);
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
