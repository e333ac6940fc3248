/*
 * Produces and checks XML-DSig enveloped signatures over the NFS-e element that carries an Id
 * attribute. Sign parses the XML and finds exactly one target element by local name in the NFS-e
 * namespace. It signs that element with the certificate's RSA key and appends the Signature as the
 * target's next sibling. HasValidSignature checks the reverse: exactly one target and one
 * signature sharing a parent, a single reference to the target's Id, one of the two algorithm sets
 * Sign can emit, the same transform order, and one embedded certificate. Only then does it verify
 * cryptographically. Both paths load XML through SecureLoad.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Security.Cryptography.X509Certificates;

namespace NFModeloServicoNacional_lib;

public sealed class NfseXmlSigner
{
    public string Sign(
        string xml,
        string targetLocalName,
        X509Certificate2 certificate,
        NfseXmlSignatureProfile profile = NfseXmlSignatureProfile.SefinNacional)
    {
        if (certificate == null || !certificate.HasPrivateKey)
        {
            throw new CryptographicException("Certificado A1 sem chave privada.");
        }

        var document = SecureLoad(xml);
        // Single throws when the target element is missing or appears more than once, so an
        // ambiguous document is never signed.
        var element = document.GetElementsByTagName(targetLocalName, "http://www.sped.fazenda.gov.br/nfse")
            .Cast<XmlElement>().Single();
        var id = element.GetAttribute("Id");
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new InvalidDataException("Elemento " + targetLocalName + " sem Id.");
        }

        var signed = new SignedXml(document) { SigningKey = certificate.GetRSAPrivateKey() };
        // The Campinas profile selects inclusive C14N with RSA-SHA1 and a SHA-1 digest. Every
        // other profile selects exclusive C14N with RSA-SHA256 and a SHA-256 digest.
        bool usesSha1 = profile == NfseXmlSignatureProfile.Campinas;
        signed.SignedInfo.CanonicalizationMethod = usesSha1
            ? SignedXml.XmlDsigC14NTransformUrl
            : SignedXml.XmlDsigExcC14NTransformUrl;
        signed.SignedInfo.SignatureMethod = usesSha1
            ? SignedXml.XmlDsigRSASHA1Url
            : SignedXml.XmlDsigRSASHA256Url;

        var reference = new Reference("#" + id)
        {
            DigestMethod = usesSha1 ? SignedXml.XmlDsigSHA1Url : SignedXml.XmlDsigSHA256Url
        };
        // The enveloped transform comes before canonicalization; HasValidSignature requires
        // exactly this order.
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(usesSha1
            ? new XmlDsigC14NTransform()
            : new XmlDsigExcC14NTransform());
        signed.AddReference(reference);

        var keyInfo = new KeyInfo();
        keyInfo.AddClause(new KeyInfoX509Data(certificate));
        signed.KeyInfo = keyInfo;
        signed.ComputeSignature();
        // Appending to the parent, not the target, places the Signature as a sibling, which is the
        // layout HasValidSignature demands.
        element.ParentNode!.AppendChild(document.ImportNode(signed.GetXml(), true));
        return document.OuterXml;
    }

    public static bool HasValidSignature(string xml, string targetLocalName)
    {
        var document = SecureLoad(xml);
        var targets = document.GetElementsByTagName(targetLocalName, "http://www.sped.fazenda.gov.br/nfse");
        var signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
        // Requiring exactly one target and one signature in the whole document rejects extra or
        // relocated signatures before any cryptographic work is done.
        if (targets.Count != 1 || signatures.Count != 1 ||
            targets[0] is not XmlElement target ||
            signatures[0] is not XmlElement signature ||
            signature.ParentNode != target.ParentNode)
        {
            return false;
        }

        string? targetId = target.GetAttribute("Id");
        var usMgr = new XmlNamespaceManager(document.NameTable);
        usMgr.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
        var references = signature.SelectNodes("ds:SignedInfo/ds:Reference", usMgr);
        if (string.IsNullOrEmpty(targetId) || references?.Count != 1 ||
            references[0] is not XmlElement reference || reference.GetAttribute("URI") != "#" + targetId)
        {
            return false;
        }

        var canonicalization = signature.SelectSingleNode(
            "ds:SignedInfo/ds:CanonicalizationMethod/@Algorithm", usMgr)?.Value;
        var method = signature.SelectSingleNode(
            "ds:SignedInfo/ds:SignatureMethod/@Algorithm", usMgr)?.Value;
        var digest = reference.SelectSingleNode(
            "ds:DigestMethod/@Algorithm", usMgr)?.Value;
        // Only two complete combinations pass: exclusive C14N, RSA-SHA256 and SHA-256, or
        // inclusive C14N, RSA-SHA1 and SHA-1. Mixing them, for example exclusive C14N with a SHA-1
        // digest, returns false.
        bool approved = canonicalization == SignedXml.XmlDsigExcC14NTransformUrl &&
                        method == SignedXml.XmlDsigRSASHA256Url &&
                        digest == SignedXml.XmlDsigSHA256Url ||
                        canonicalization == SignedXml.XmlDsigC14NTransformUrl &&
                        method == SignedXml.XmlDsigRSASHA1Url &&
                        digest == SignedXml.XmlDsigSHA1Url;
        if (!approved)
        {
            return false;
        }

        var transforms = reference.SelectNodes("ds:Transforms/ds:Transform", usMgr);
        // The second transform must use the same algorithm as SignedInfo canonicalization,
        // matching what Sign writes for each profile.
        if (transforms?.Count != 2 ||
            transforms[0] is not XmlElement envelope ||
            transforms[1] is not XmlElement c14n ||
            envelope.GetAttribute("Algorithm") != SignedXml.XmlDsigEnvelopedSignatureTransformUrl ||
            c14n.GetAttribute("Algorithm") != canonicalization)
        {
            return false;
        }

        var certificates = signature.SelectNodes("ds:KeyInfo/ds:X509Data/ds:X509Certificate", usMgr);
        if (certificates?.Count != 1)
        {
            return false;
        }

        using var certificate = new X509Certificate2(Convert.FromBase64String(certificates[0]!.InnerText));
        var signed = new SignedXml(document) { Resolver = null };
        signed.LoadXml(signature);
        // GetIdElement must resolve the Id back to the very element checked above. The true
        // argument verifies only the signature with the embedded certificate's key and builds no
        // certificate chain.
        return signed.GetIdElement(document, targetId) == target && signed.CheckSignature(certificate, true);
    }

    internal static XmlDocument SecureLoad(string xml)
    {
        // Prohibiting DTDs and dropping the resolver blocks entity expansion and external fetches.
        // Input is capped at 33,554,432 characters, which is 32 Mi.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 33_554_432
        };
        using var text = new StringReader(xml);
        using var reader = XmlReader.Create(text, settings);
        // Whitespace is preserved so the canonical form, and with it the digest, matches the text
        // as received.
        var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        document.Load(reader);
        return document;
    }
}
