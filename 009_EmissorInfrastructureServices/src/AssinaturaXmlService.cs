/*
 * Signs XML elements with XML-DSig and checks signatures. AssinarXml works on every element whose
 * tag name matches. For each one it builds a signature over RSA-SHA256, with a SHA-256 digest of
 * the element named by its id attribute, and appends that signature inside the element. The
 * document passed in is changed in place and also returned. ValidarAssinatura checks only the
 * first ds:Signature in document order, using the key carried in that signature's KeyInfo.
 */
using System;
using System.Linq;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Emissor.Core.Interfaces;

namespace Emissor.Infrastructure.Services;
public class AssinaturaXmlService : IAssinaturaXmlService
{
    public XmlDocument AssinarXml(XmlDocument documento, string tagAssinatura, string idAtributo, X509Certificate2 certificado)
    {
        // The key is fetched and checked before the document is touched, so a certificate without
        // an RSA private key fails with the XML unchanged.
        var privateKey = certificado.GetRSAPrivateKey();
        if (privateKey == null)
        {
            throw new InvalidOperationException("O certificado não possui chave privada RSA.");
        }

        XmlNodeList elementos = documento.GetElementsByTagName(tagAssinatura);
        if (elementos.Count == 0)
        {
            throw new InvalidOperationException($"Tag '{tagAssinatura}' não encontrada no XML.");
        }

        // GetElementsByTagName returns a live list; copying it first keeps the loop's sequence
        // fixed while signature nodes are inserted into the same document.
        foreach (XmlElement elemento in elementos.Cast<XmlElement>().ToList())
        {
            // A missing or empty id aborts the whole call, so elements handled earlier in the loop
            // stay signed.
            string idValor = elemento.GetAttribute(idAtributo);
            if (string.IsNullOrEmpty(idValor))
            {
                throw new InvalidOperationException($"Atributo '{idAtributo}' não encontrado na tag '{tagAssinatura}'.");
            }

            // Each element gets its own SignedXml over the whole document, so the "#id" reference
            // can be resolved anywhere in it.
            var signedXml = new SignedXml(documento)
            {
                SigningKey = privateKey
            };

            var reference = new Reference("#" + idValor);
            // The enveloped transform leaves the Signature element that will be appended inside
            // this element out of the digest; without it, appending the signature would change the
            // signed content.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigC14NTransform());
            reference.DigestMethod = SignedXml.XmlDsigSHA256Url;
            signedXml.AddReference(reference);
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigCanonicalizationUrl;

            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificado));
            signedXml.KeyInfo = keyInfo;

            signedXml.ComputeSignature();
            XmlElement signatureElement = signedXml.GetXml();
            // Before the new signature is appended, the first ds:Signature found under the element
            // is removed, so re-signing replaces it instead of adding another.
            XmlNodeList existingSignatures = elemento.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
            if (existingSignatures.Count > 0)
            {
                elemento.RemoveChild(existingSignatures[0]);
            }

            // GetXml produces a node owned by another XmlDocument, so it must be imported before
            // it can be appended here.
            elemento.AppendChild(documento.ImportNode(signatureElement, true));
        }

        return documento;
    }

    public bool ValidarAssinatura(XmlDocument documento)
    {
        var signedXml = new SignedXml(documento);
        // With no signature present the result is false rather than an exception.
        XmlNodeList nodeList = documento.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
        if (nodeList.Count == 0)
        {
            return false;
        }

        signedXml.LoadXml((XmlElement)nodeList[0]!);
        // With no argument, CheckSignature verifies using the key taken from the signature's own
        // KeyInfo.
        return signedXml.CheckSignature();
    }
}
