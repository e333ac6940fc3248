/*
 * Sends JSON requests to the TorveDor API through one HttpClient shared by every HttpHelper
 * instance; each instance only fixes its base address. SendRequestAsync serializes the body with
 * Json.NET and throws what BnException.Build returns on a non-success status. Otherwise it returns
 * the response as an untyped Json.NET token, or null for an empty body.
 */
using Newtonsoft.Json;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;

namespace SyriVia.Services.TorveDor.SDK

{
    public class HttpHelper
    {
        private readonly Uri _baseAddress;
        /// <summary>
        /// Static, so connections and default headers are set up once and reused across every
        /// instance.
        /// </summary>
        private static readonly HttpClient Client = CreateClient();

        public HttpHelper(string baseUrl)
        {
            _baseAddress = new Uri(baseUrl);
        }

        private static HttpClient CreateClient()
        {
            var handler = new HttpClientHandler
            {
                SslProtocols = SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13
            };

            var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(100)
            };

            client.DefaultRequestHeaders.UserAgent.ParseAdd("SyriVia.SDK/TORVEDOR-1.0.0");
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            return client;
        }

        public async Task<object?> SendRequestAsync(string endpoint, HttpMethod method, object? body = null, CancellationToken cancellationToken = default)
        {
            // Endpoints resolve relative to the base address, so a base path without a trailing
            // slash has its last segment replaced by the endpoint.
            using var request = new HttpRequestMessage(method, new Uri(_baseAddress, endpoint));

            if (body is not null)
            {
                string json = JsonConvert.SerializeObject(body);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            using var response = await Client.SendAsync(request, cancellationToken);
            // The body is read before the status check so the error payload can be passed into the
            // exception.
            string responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                throw BnException.Build(responseContent, (int)response.StatusCode);
            }

            if (string.IsNullOrWhiteSpace(responseContent))
            {
                return null;
            }

            return JsonConvert.DeserializeObject(responseContent);
        }
    }
}
