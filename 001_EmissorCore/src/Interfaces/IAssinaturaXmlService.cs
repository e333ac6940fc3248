using System.Xml;
using System.Security.Cryptography.X509Certificates;

namespace Emissor.Core.Interfaces;

/// <summary>
/// Contract for signing and checking invoice XML; implementations receive the certificate from the
/// caller rather than loading it, so A1 and A3 go through the same path.
/// </summary>
public interface IAssinaturaXmlService
{
    /// <summary>
    /// Assina um XML com certificado digital (A1 ou A3)
    /// </summary>
    /// <param name="documento">Documento XML a ser assinado</param>
    /// <param name="tagAssinatura">Tag onde será inserida a assinatura (ex: infNFe)</param>
    /// <param name="idAtributo">Atributo ID do elemento a ser assinado</param>
    /// <param name="certificado">Certificado digital</param>
    /// <returns>Documento XML assinado</returns>
    XmlDocument AssinarXml(XmlDocument documento, string tagAssinatura, string idAtributo, X509Certificate2 certificado);

    /// <summary>
    /// Valida a assinatura de um documento XML
    /// </summary>
    /// <param name="documento">Documento XML assinado</param>
    /// <returns>True se a assinatura é válida</returns>
    bool ValidarAssinatura(XmlDocument documento);
}
