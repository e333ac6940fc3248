using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using static SyriVia.Utils;

namespace NFServicoABRASF.Servico
{
    /// <summary>
    /// The municipal ABRASF web service over SOAP 1.1: posts the envelope LoteRPS_Abrasf builds and
    /// returns the answer's text. The address of each environment is a setting: the environment
    /// variable SYNCNFE_NFSE_ABRASF_URL_PRODUCAO / _HOMOLOGACAO, else the appSettings
    /// NFSeAbrasfUrlProducao / NFSeAbrasfUrlHomologacao of the program's .config file.
    /// </summary>
    public sealed class AbrasfWS : IAbrasfTransport
    {
        private static readonly HttpClient SharedClient = new() { Timeout = TimeSpan.FromSeconds(120) };
        private readonly HttpClient http;

        public AbrasfWS(X509Certificate2? certificate = null)
        {
            if (certificate is null)
            {
                http = SharedClient;
                return;
            }
            var handler = new HttpClientHandler { ClientCertificateOptions = ClientCertificateOption.Manual };
            handler.ClientCertificates.Add(certificate);
            http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(120) };
        }

        public static Uri Address(eAmbiente environment)
        {
            string name = environment == eAmbiente.Producao ? "PRODUCAO" : "HOMOLOGACAO";
            string setting = environment == eAmbiente.Producao ? "NFSeAbrasfUrlProducao" : "NFSeAbrasfUrlHomologacao";
            string? value = Environment.GetEnvironmentVariable("SYNCNFE_NFSE_ABRASF_URL_" + name);
            if (string.IsNullOrWhiteSpace(value)) value = ConfigurationManager.AppSettings[setting];
            if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri? address))
                throw new InvalidOperationException($"Endereço do web service ABRASF ({setting}) não configurado.");
            return address;
        }

        public async Task<string> PostAsync(eAmbiente environment, string xml, CancellationToken cancellationToken = default)
        {
            // The SOAP action is the operation element inside Body, e.g. RecepcionarLoteRps.
            string operation = AbrasfArchiveXml.Load(xml).SelectSingleNode("//*[local-name()='Body']/*[1]")?.LocalName ?? string.Empty;
            using var request = new HttpRequestMessage(HttpMethod.Post, Address(environment))
            {
                Content = new StringContent(xml, new UTF8Encoding(false), "text/xml")
            };
            request.Headers.Add("SOAPAction", "\"http://nfse.abrasf.org.br/" + operation + "\"");
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A SOAP fault comes with status 500 and is still an answer the caller reads.
            if (!response.IsSuccessStatusCode && !(response.StatusCode == HttpStatusCode.InternalServerError && body.Contains("Fault")))
                throw new AbrasfHttpException(response.StatusCode, body);
            return body;
        }
    }

    /// <summary>An HTTP error answer of the ABRASF web service, with its status and body kept.</summary>
    public sealed class AbrasfHttpException : HttpRequestException
    {
        public AbrasfHttpException(HttpStatusCode statusCode, string responseBody)
            : base($"O web service ABRASF respondeu HTTP {(int)statusCode}.")
        {
            StatusCode = statusCode;
            ResponseBody = responseBody ?? string.Empty;
        }

        public HttpStatusCode? StatusCode { get; }

        public string ResponseBody { get; }
    }

    /// <summary>
    /// The synchronous client of the older send path (EnviarLote, EnviarLoteCancelamento,
    /// ConsultaLote): each call posts the signed envelope it is given through AbrasfWS.
    /// </summary>
    public sealed class IntegracaoNFSeCampinasAbrasfWS : InfseCampinasWS
    {
        private readonly eAmbiente ambiente;

        public IntegracaoNFSeCampinasAbrasfWS(eAmbiente ambiente)
        {
            this.ambiente = ambiente;
        }

        public X509Certificate2 Certificate { get; set; }

        public string enviarLote(XmlDocument xdoc) => Post(xdoc);

        public string consultaLote(XmlDocument xdoc) => Post(xdoc);

        public string cancelarNFSe(XmlDocument xdoc) => Post(xdoc);

        private string Post(XmlDocument xdoc) =>
            new AbrasfWS(Certificate).PostAsync(ambiente, xdoc.OuterXml).GetAwaiter().GetResult();
    }
}
