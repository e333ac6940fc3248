// Stand-in for the tax authorities' web services (SEFAZ and SEFIN Nacional): checks the enveloped XML
// signature of a signed element (infNFe, infNFCom, infEvento, infInut, infDPS, infPedReg) against the
// certificate carried in its own KeyInfo, as the authorities do before accepting a document.
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Sefaz
{
    internal static class AssinaturaXml
    {
        public const string DifereDoCalculado = "assinatura difere do calculado";

        /// <summary>
        /// Null when the Signature beside (or above) <paramref name="alvo"/> references it by its Id and its value
        /// and digest hold for the certificate it carries; otherwise why not. The reference's DigestValue
        /// comes back in <paramref name="digest"/> (the digVal of the protocol).
        /// </summary>
        public static string Verificar(XmlElement alvo, out string digest, out X509Certificate2 certificado)
        {
            digest = string.Empty;
            certificado = null;
            string id = alvo.GetAttribute("Id");
            if (string.IsNullOrEmpty(id))
                return "elemento " + alvo.LocalName + " sem Id";

            var ns = new XmlNamespaceManager(alvo.OwnerDocument.NameTable);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            XmlElement assinatura = null;
            for (XmlNode pai = alvo.ParentNode; pai != null && assinatura == null; pai = pai.ParentNode)
                assinatura = pai.SelectSingleNode("ds:Signature[ds:SignedInfo/ds:Reference/@URI='#" + id + "']", ns) as XmlElement;
            if (assinatura == null)
                return "assinatura ausente";

            var certificadoBase64 = assinatura.SelectSingleNode("ds:KeyInfo/ds:X509Data/ds:X509Certificate", ns)?.InnerText;
            if (string.IsNullOrWhiteSpace(certificadoBase64))
                return "certificado ausente na assinatura";

            try
            {
                certificado = new X509Certificate2(Convert.FromBase64String(certificadoBase64.Trim()));
                var assinado = new SignedXml(alvo.OwnerDocument) { Resolver = null };
                assinado.LoadXml(assinatura);
                if (assinado.GetIdElement(alvo.OwnerDocument, id) != alvo)
                    return "a referência da assinatura não aponta o elemento " + alvo.LocalName;
                if (!assinado.CheckSignature(certificado, true))
                    return DifereDoCalculado;
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException or XmlException)
            {
                return "assinatura inválida: " + ex.Message;
            }

            digest = assinatura.SelectSingleNode("ds:SignedInfo/ds:Reference/ds:DigestValue", ns)?.InnerText ?? string.Empty;
            return null;
        }

        /// <summary>Loads a signed document on its own, whitespace kept, with no DTD or external entity.</summary>
        public static XmlDocument Carregar(string xml)
        {
            var documento = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using var leitor = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            documento.Load(leitor);
            return documento;
        }
    }
}
