using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace NFServicoABRASF.Servico
{
    /// <summary>
    /// Signs the ABRASF requests (XMLDSig, RSA-SHA1, C14N, enveloped): each element named by the
    /// tag is signed through its Id (or the whole document when it has none) and the Signature is
    /// placed after it, in its parent; the root element keeps its Signature inside itself.
    /// Assinar returns 0 on success, with the signed text in XMLStringAssinado, or another code
    /// with the reason in mensagemResultado.
    /// </summary>
    public sealed class AssinaturaDigital
    {
        public string XMLStringAssinado { get; private set; } = string.Empty;

        public string mensagemResultado { get; private set; } = string.Empty;

        public int Assinar(string xml, string tag, X509Certificate2 certificado)
        {
            XMLStringAssinado = string.Empty;
            mensagemResultado = string.Empty;
            try
            {
                if (certificado is null || !certificado.HasPrivateKey)
                {
                    mensagemResultado = "Certificado sem chave privada.";
                    return 1;
                }

                var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                document.LoadXml(xml);
                var elements = string.IsNullOrWhiteSpace(tag)
                    ? new List<XmlElement> { document.DocumentElement! }
                    : document.GetElementsByTagName(tag).Cast<XmlElement>().ToList();
                if (elements.Count == 0)
                {
                    mensagemResultado = $"A tag {tag} não foi encontrada no XML.";
                    return 2;
                }

                foreach (var element in elements)
                {
                    var id = element.GetAttribute("Id");
                    var signedXml = new SignedXml(document) { SigningKey = certificado.GetRSAPrivateKey() };
                    signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
                    signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                    var reference = new Reference(string.IsNullOrEmpty(id) ? string.Empty : "#" + id)
                    {
                        DigestMethod = SignedXml.XmlDsigSHA1Url
                    };
                    reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                    reference.AddTransform(new XmlDsigC14NTransform());
                    signedXml.AddReference(reference);
                    var keyInfo = new KeyInfo();
                    keyInfo.AddClause(new KeyInfoX509Data(certificado));
                    signedXml.KeyInfo = keyInfo;
                    signedXml.ComputeSignature();
                    var signature = document.ImportNode(signedXml.GetXml(), true);
                    if (element == document.DocumentElement)
                        element.AppendChild(signature);
                    else
                        element.ParentNode!.InsertAfter(signature, element);
                }

                XMLStringAssinado = document.OuterXml;
                return 0;
            }
            catch (Exception ex) when (ex is CryptographicException or XmlException or InvalidOperationException)
            {
                mensagemResultado = ex.Message;
                return 3;
            }
        }
    }
}
