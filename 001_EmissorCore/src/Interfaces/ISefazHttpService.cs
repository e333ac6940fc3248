using System.Threading.Tasks;
using System.Xml;
using System.Security.Cryptography.X509Certificates;

namespace Emissor.Core.Interfaces;

/// <summary>
/// Contract for the mutual-TLS transport to the SEFAZ. The envelope is sent as given, so any
/// wsa:Action header must already be in it; soapAction alone is not a substitute.
/// </summary>
public interface ISefazHttpService
{
    /// <summary>
    /// Envia requisição SOAP para a SEFAZ com autenticação mútua.
    /// O caller é responsável por montar o envelope SOAP 1.2 completo e, quando necessário,
    /// preencher o header soap12:Header/wsa:Action.
    /// </summary>
    /// <param name="url">URL do serviço SEFAZ</param>
    /// <param name="soapEnvelope">Envelope SOAP 1.2 montado pelo caller</param>
    /// <param name="certificado">Certificado para autenticação mútua</param>
    /// <param name="soapAction">Compatibilidade com chamadas antigas; mantido no proxy por retrocompatibilidade</param>
    /// <returns>Resposta XML da SEFAZ</returns>
    Task<XmlDocument> EnviarAsync(string url, XmlDocument soapEnvelope, X509Certificate2 certificado, string soapAction);
}
