/*
 * Lists GalaxPay transactions in two HTTP steps: a POST for a read-scoped access token, then a GET
 * on the transactions path with that token. Both steps go through SendAsync, which turns any
 * non-success status into an HttpRequestException carrying the body and parses a success body as a
 * JSON object. BaseUrl picks the production or sandbox address from settings.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyriVia.Services.GatewaysPagamentos.GalaxPay.Requests;

namespace SyriVia.Services.GatewaysPagamentos.GalaxPay
{
    /// <summary>
    /// Client of the GalaxPay v2 API: a token from POST /token (Basic auth with Galax ID and Hash),
    /// then the call with that Bearer token. The base address comes from the settings
    /// (Gateways:GalaxPayUrl, Gateways:GalaxPaySandboxUrl), defaulting to the public ones.
    /// </summary>
    public class GalaxPayGateway
    {
        /// <summary>
        /// One HttpClient is shared by every instance and call, with a 100-second timeout per
        /// request.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };

        /// <summary>
        /// GET /transactions for the payment-day window; the reply as JSON (its "Transactions" array).
        /// A non-success reply throws HttpRequestException with the body.
        /// </summary>
        public async Task<JObject> ListTransactionsAsync(ListTransactionsRequest request, CancellationToken cancellationToken = default)
        {
            // A null request and missing credentials are both rejected before any network call.
            if (request?.Credenciais == null)
                throw new ArgumentException("Credenciais GalaxPay não informadas.", nameof(request));

            var baseUrl = BaseUrl(request.Credenciais.Sandbox);
            // A new token is fetched on each listing, so every call makes two requests: the token
            // first, then the transactions.
            var token = await TokenAsync(baseUrl, request.Credenciais, cancellationToken).ConfigureAwait(false);

            // startAt and limit are always sent as invariant digits. Status is escaped and added
            // only when not blank. Each date becomes payDayFrom or payDayTo in yyyy-MM-dd form,
            // with the time of day dropped.
            var query = "transactions?startAt=" + request.StartAt.ToString(CultureInfo.InvariantCulture)
                        + "&limit=" + request.Limit.ToString(CultureInfo.InvariantCulture)
                        + (string.IsNullOrWhiteSpace(request.Status) ? "" : "&status=" + Uri.EscapeDataString(request.Status))
                        + (request.DateFrom.HasValue ? "&payDayFrom=" + request.DateFrom.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "")
                        + (request.DateTo.HasValue ? "&payDayTo=" + request.DateTo.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "");
            // Relative resolution keeps the base path only because BaseUrl ends it with '/'.
            // Without that slash the last path segment would be replaced.
            using var message = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(baseUrl), query));
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return await SendAsync(message, cancellationToken).ConfigureAwait(false);
        }

        private static async Task<string> TokenAsync(string baseUrl, CredentialsRequest credenciais, CancellationToken cancellationToken)
        {
            // Resolved against the base, so the token endpoint sits under the same versioned path
            // as transactions.
            using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(baseUrl), "token"))
            {
                Content = new StringContent(
                    JsonConvert.SerializeObject(new { grant_type = "authorization_code", scope = "transactions.read" }),
                    Encoding.UTF8, "application/json")
            };
            // The Basic credentials are ClientId:ClientSecret, UTF-8 encoded, then Base64.
            message.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(credenciais.ClientId + ":" + credenciais.ClientSecret)));
            var reply = await SendAsync(message, cancellationToken).ConfigureAwait(false);
            // A success reply with a missing or blank access_token is treated as an error too.
            var token = reply["access_token"]?.ToString();
            if (string.IsNullOrWhiteSpace(token))
                throw new HttpRequestException("GalaxPay não devolveu o token de acesso.");
            return token!;
        }

        private static async Task<JObject> SendAsync(HttpRequestMessage message, CancellationToken cancellationToken)
        {
            using var response = await Client.SendAsync(message, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check so the exception message can include it.
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"GalaxPay respondeu {(int)response.StatusCode}: {body}");
            // An empty success body gives an empty JObject. A body that is not a JSON object makes
            // JObject.Parse throw.
            return string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
        }

        private static string BaseUrl(bool sandbox)
        {
            var url = sandbox
                ? Utils.Configuracoes.Texto("Gateways", "GalaxPaySandboxUrl", "https://api.sandbox.cloud.galaxpay.com.br/v2/")
                : Utils.Configuracoes.Texto("Gateways", "GalaxPayUrl", "https://api.galaxpay.com.br/v2/");
            // A trailing slash is added when the configured address lacks one, keeping the
            // relative resolution above correct.
            return url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
        }
    }
}
