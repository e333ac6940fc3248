using System;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Emissor.Core.Interfaces;

namespace Emissor.Infrastructure.Services;

/// <summary>
/// Serviço responsável pelos web services da SEFAZ. Executa conexões HTTPS via requisição POST (SOAP)
/// providenciando o uso de certificado X509 (A1 ou A3) com suporte a TLS 1.2 e TLS 1.3
/// e validação da cadeia do certificado do servidor.
/// </summary>
public class SefazHttpService : ISefazHttpService
{
    private readonly IHttpClientFactory _httpClientFactory;

    public SefazHttpService(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<XmlDocument> EnviarAsync(string url, XmlDocument soapEnvelope, X509Certificate2 certificado, string soapAction)
    {
        var handler = new HttpClientHandler
        {
            SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
            {
                // The server certificate is accepted only when there are no chain, name or
                // availability errors. Otherwise the request fails with HttpRequestException.
                return errors == System.Net.Security.SslPolicyErrors.None;
            }
        };

        // This certificate is presented to the server for TLS client authentication.
        handler.ClientCertificates.Add(certificado);

        using var client = new HttpClient(handler);
        // If the exchange exceeds 60 seconds, PostAsync throws TaskCanceledException.
        client.Timeout = TimeSpan.FromSeconds(60);

        var content = new StringContent(soapEnvelope.OuterXml, Encoding.UTF8, "application/soap+xml");
        
        // SOAPAction is sent only when a value is given.
        if (!string.IsNullOrEmpty(soapAction))
        {
            content.Headers.Add("SOAPAction", soapAction);
        }

        var response = await client.PostAsync(url, content);

        // The body is parsed whatever the HTTP status. A body that is not XML throws XmlException.
        var stringResponse = await response.Content.ReadAsStringAsync();
        
        var resultXml = new XmlDocument();
        resultXml.LoadXml(stringResponse);
        
        return resultXml;
    }
}
