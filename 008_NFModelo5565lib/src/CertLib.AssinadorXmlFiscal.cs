using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace NFModelo5565_lib
{
    public partial class CertLib
    {
        /// <summary>
        /// Signs one element of an NF-e document with the enveloped XMLDSig the layout fixes:
        /// inclusive C14N, RSA-SHA1, a single reference "#Id" to the element with the enveloped and
        /// C14N transforms and a SHA-1 digest, and the certificate in KeyInfo/X509Data. The
        /// Signature goes after the element, as the last child of its parent.
        /// </summary>
        public static class AssinadorXmlFiscal
        {
            /// <summary>
            /// Returns the signed document; any failure throws CryptographicException naming the
            /// document (contexto) and the reason.
            /// </summary>
            public static XmlDocument AssinarOuFalhar(string xml, string tag, X509Certificate2 certificado, string contexto)
            {
                return Assinar(xml, tag, certificado, contexto, false);
            }

            internal static XmlDocument Assinar(string xml, string tag, X509Certificate2 certificado, string contexto, bool preservarEspacos)
            {
                if (certificado == null || !certificado.HasPrivateKey)
                    throw new CryptographicException(contexto + ": certificado ausente ou sem chave privada.");

                var documento = new XmlDocument { PreserveWhitespace = preservarEspacos };
                documento.LoadXml(xml);

                XmlNodeList elementos = documento.GetElementsByTagName(tag);
                if (elementos.Count != 1 || !(elementos[0] is XmlElement elemento))
                    throw new CryptographicException(string.Format("{0}: o documento deve ter um único elemento {1} para assinar ({2} encontrados).", contexto, tag, elementos.Count));

                string id = elemento.GetAttribute("Id");
                if (string.IsNullOrEmpty(id))
                    throw new CryptographicException(string.Format("{0}: o elemento {1} não tem o atributo Id.", contexto, tag));

                var assinatura = new SignedXml(documento) { SigningKey = certificado.GetRSAPrivateKey() };
                assinatura.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
                assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

                var referencia = new Reference("#" + id) { DigestMethod = SignedXml.XmlDsigSHA1Url };
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);

                var keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinatura.KeyInfo = keyInfo;

                assinatura.ComputeSignature();
                elemento.ParentNode.AppendChild(documento.ImportNode(assinatura.GetXml(), true));
                return documento;
            }
        }
    }
}
