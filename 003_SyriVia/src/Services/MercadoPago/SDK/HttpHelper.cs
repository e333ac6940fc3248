/*
 * Sends JSON requests to the Mercado Pago API and returns the parsed reply. SendRequestAsync
 * copies extra headers, serializes the body and sends it with a bearer token; on a non-success
 * status it writes an error log and throws an MPException built from the reply body, and on
 * success it logs and returns the deserialized JSON. File logging runs only when the sandbox flag
 * is set and only for payment endpoints, writing one file per call under Logs and pruning old
 * files on each write. Every logging step swallows its own exceptions, so it cannot change the
 * request's outcome.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Security.Authentication;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SyriVia.Services.MercadoPago.SDK
{
    public class HttpHelper
    {
        /// <summary>
        /// Shared by file naming and cleanup, so cleanup deletes only files whose names start with
        /// it.
        /// </summary>
        private const string LogFilePrefix = "mercadopago-";
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly bool _enableSandboxLogs;
        private readonly string _sdkVersion = "1.0.0";
        /// <summary>
        /// Static, so appends from every instance are serialized, not only those of one client.
        /// </summary>
        private static readonly object LogLock = new object();

        public HttpHelper(string baseUrl, string accessToken, bool enableSandboxLogs = false)
        {
            // Trailing slashes are trimmed before this becomes BaseAddress; endpoint paths start
            // with '/' and so resolve from the host root.
            _baseUrl = baseUrl.TrimEnd('/');
            _enableSandboxLogs = enableSandboxLogs;

            var handler = new HttpClientHandler
            {
                SslProtocols = SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13
            };

            _httpClient = new HttpClient(handler)
            {
                BaseAddress = new Uri(_baseUrl),
                Timeout = TimeSpan.FromSeconds(100)
            };

            // Every request carries the user agent SyriVia.SDK/MP-1.0.0 and the access token as a
            // bearer credential, both set once here.
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"SyriVia.SDK/MP-{_sdkVersion}");
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        private void LogHttpError(string endpoint, HttpMethod method, int statusCode, string requestBody, string responseBody, string deviceId)
        {
            try
            {
                // Returns before touching the disk unless logging is on and the endpoint is a
                // payment path, so installment and card lookups never write files.
                if (!_enableSandboxLogs || !ShouldLog(endpoint)) return;

                string logDir = Path.Combine(AppContext.BaseDirectory, "Logs");
                Directory.CreateDirectory(logDir);
                // Pruning runs on every log write, keeping the folder to about thirty days of
                // files.
                CleanupOldLogs(logDir, LogFilePrefix);

                string logPath = Path.Combine(logDir, BuildLogFileName(LogFilePrefix, requestBody, responseBody));
                var sb = new StringBuilder();
                sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] MercadoPago HTTP error");
                sb.AppendLine($"Method: {method}");
                sb.AppendLine($"Endpoint: {endpoint}");
                sb.AppendLine($"StatusCode: {statusCode}");
                sb.AppendLine($"ContentType: json");
                if (!string.IsNullOrWhiteSpace(deviceId)) sb.AppendLine($"Header X-meli-session-id: {deviceId}");
                if (!string.IsNullOrWhiteSpace(requestBody)) sb.AppendLine($"RequestBody: {requestBody}");
                if (!string.IsNullOrWhiteSpace(responseBody)) sb.AppendLine($"ResponseBody: {responseBody}");
                sb.AppendLine(new string('-', 80));

                lock (LogLock)
                {
                    File.AppendAllText(logPath, sb.ToString());
                }
            }
            catch { }
        }

        /// <summary>
        /// Mirrors LogHttpError with a success heading; SendRequestAsync calls it only for
        /// non-empty success bodies.
        /// </summary>
        private void LogHttpSuccess(string endpoint, HttpMethod method, int statusCode, string requestBody, string responseBody, string deviceId)
        {
            try
            {
                if (!_enableSandboxLogs || !ShouldLog(endpoint)) return;

                string logDir = Path.Combine(AppContext.BaseDirectory, "Logs");
                Directory.CreateDirectory(logDir);
                CleanupOldLogs(logDir, LogFilePrefix);

                string logPath = Path.Combine(logDir, BuildLogFileName(LogFilePrefix, requestBody, responseBody));
                var sb = new StringBuilder();
                sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] MercadoPago HTTP success");
                sb.AppendLine($"Method: {method}");
                sb.AppendLine($"Endpoint: {endpoint}");
                sb.AppendLine($"StatusCode: {statusCode}");
                sb.AppendLine($"ContentType: json");
                if (!string.IsNullOrWhiteSpace(deviceId)) sb.AppendLine($"Header X-meli-session-id: {deviceId}");
                if (!string.IsNullOrWhiteSpace(requestBody)) sb.AppendLine($"RequestBody: {requestBody}");
                if (!string.IsNullOrWhiteSpace(responseBody)) sb.AppendLine($"ResponseBody: {responseBody}");
                sb.AppendLine(new string('-', 80));

                lock (LogLock)
                {
                    File.AppendAllText(logPath, sb.ToString());
                }
            }
            catch { }
        }

        /// <summary>
        /// Example: a reply with id 123 yields mercadopago-&lt;yyyyMMdd-HHmmssfff&gt;-123.log, so
        /// two calls share a file only if they fall in the same millisecond with the same id.
        /// </summary>
        private static string BuildLogFileName(string prefix, string requestBody, string responseBody)
        {
            var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmssfff");
            var id       = ExtractLogId(requestBody, responseBody);
            return $"{prefix}{timestamp}-{SanitizeFilePart(id)}.log";
        }

        private static bool ShouldLog(string endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint)) return false;
            // Case-insensitive substring test: '/v1/payments/55/refunds' matches, while
            // '/v1/payment_methods/search' does not, because 'payment_' differs from 'payments'.
            return endpoint.Contains("/v1/payments", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The response is checked before the request; when neither yields an id, the name part is
        /// 'sem-id'.
        /// </summary>
        private static string ExtractLogId(string requestBody, string responseBody)
        {
            try
            {
                var idFromResponse = ExtractIdFromJson(responseBody);
                if (!string.IsNullOrWhiteSpace(idFromResponse)) return idFromResponse;

                var idFromRequest = ExtractIdFromJson(requestBody);
                if (!string.IsNullOrWhiteSpace(idFromRequest)) return idFromRequest;
            }
            catch { }

            return "sem-id";
        }

        private static string ExtractIdFromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;

            try
            {
                var obj = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(json);
                if (obj == null) return null;

                // Keys are tried in this order and the first non-blank value wins; 'order.id' is a
                // path that reads id inside an order object, not a key containing a dot.
                string[] keys = { "id", "payment_id", "external_reference", "order.id", "transaction_id" };
                foreach (var key in keys)
                {
                    var value = obj.SelectToken(key)?.ToString();
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_', replaces anything else with '_', trims underscores
        /// at both ends and cuts to 80 characters. Example: 'ref/42 a' becomes 'ref_42_a', '#abc#'
        /// becomes 'abc', and '###' trims to empty and so returns 'sem-id'.
        /// </summary>
        private static string SanitizeFilePart(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "sem-id";

            var sb = new StringBuilder();
            foreach (var c in value)
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                    sb.Append(c);
                else
                    sb.Append('_');
            }

            var clean = sb.ToString().Trim('_');
            if (clean.Length > 80) clean = clean.Substring(0, 80);

            return string.IsNullOrWhiteSpace(clean) ? "sem-id" : clean;
        }

        /// <summary>
        /// Deletes prefix-matching files whose last write is older than the given days; with the
        /// default 30, a file last written 31 days ago is removed. Any failure ends the sweep
        /// silently.
        /// </summary>
        private static void CleanupOldLogs(string logDir, string prefix, int days = 30)
        {
            try
            {
                var dateLimit = DateTime.Now.AddDays(-days);
                foreach (var file in Directory.GetFiles(logDir, prefix + "*.log"))
                {
                    var fi = new FileInfo(file);
                    if (fi.Exists && fi.LastWriteTime < dateLimit)
                        fi.Delete();
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds the session header only because SendRequestAsync copies the caller's headers onto
        /// the request before calling this.
        /// </summary>
        private static string ExtractDeviceId(HttpRequestMessage request)
        {
            try
            {
                if (request.Headers.TryGetValues("X-meli-session-id", out var values))
                    return System.Linq.Enumerable.FirstOrDefault(values);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns a Newtonsoft token for a JSON reply, null for an empty success body, and throws
        /// MPException for any non-2xx status; transport failures and timeouts propagate from
        /// SendAsync.
        /// </summary>
        public async Task<object> SendRequestAsync(string endpoint,HttpMethod method, object body = null, IDictionary<string, string> extraHeaders = null)
        {
            var request = new HttpRequestMessage(method, endpoint);

            string requestBody = null;

            // Adicionar os headers extras aqui
            if (extraHeaders != null)
            {
                foreach (var header in extraHeaders)
                {
                    // Removing first lets a supplied header replace an existing value instead of
                    // adding a second one; content headers such as Content-Type are rejected by
                    // request.Headers.
                    request.Headers.Remove(header.Key);
                    request.Headers.Add(header.Key, header.Value);
                }
            }

            if (body != null)
            {
                requestBody    = JsonConvert.SerializeObject(body);
                request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
            }

            var deviceId = ExtractDeviceId(request);
            var response = await _httpClient.SendAsync(request);
            // The body is read before the status check so an error reply's JSON reaches
            // MPException.Build.
            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                LogHttpError(endpoint, method, (int)response.StatusCode, requestBody, content, deviceId);
                throw MPException.Build(content, (int)response.StatusCode);
            }

            // Returning here skips LogHttpSuccess, so empty success replies leave no log entry.
            if (string.IsNullOrWhiteSpace(content))
                return null;

            LogHttpSuccess(endpoint, method, (int)response.StatusCode, requestBody, content, deviceId);
            return JsonConvert.DeserializeObject(content);
        }
    }
}
