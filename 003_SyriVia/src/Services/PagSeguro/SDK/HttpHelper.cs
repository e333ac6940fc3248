/*
 * Sends requests to the gateway in one of three modes chosen by the constructor. The first sends
 * JSON with a fixed Bearer token. The second puts email and token in the query and returns parsed
 * XML. The third sends JSON with a Bearer token from an OAuth2 client-credentials exchange over a
 * client certificate. Each instance owns one HttpClient whose base address, headers and 100-second
 * timeout are set once and reused by every send. Each send logs its outcome through LogHttp and
 * turns a non-success status into a PSException built from the response body.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyriVia.Services.PagSeguro.SDK
{
    public class HttpHelper
    {
        /// <summary>
        /// Shared by the file-name builder and the cleanup, so the cleanup deletes only files that
        /// carry this prefix.
        /// </summary>
        private const string LogFilePrefix = "pagseguro-";

        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;
        private readonly bool _isXmlMode;
        private readonly string _token;
        private readonly string _email;
        /// <summary>
        /// Acts as the on/off switch for file logging; with false, LogHttp returns before touching
        /// the disk.
        /// </summary>
        private readonly bool _enableSandboxLogs;

        public string Email => _email;
        public string Token => _token;

        /// <summary>
        /// Field initializers run before constructor bodies, so AutenticarPix can read this while
        /// the Pix constructor is still running.
        /// </summary>
        private readonly string _sdkVersion = "1.0.9";

        /// <summary>
        /// Static, so appends from every instance in the process are serialized, not just one
        /// instance's.
        /// </summary>
        private static readonly object LogLock = new object();

        /// <summary>
        /// JSON mode: every request carries the token as a Bearer header plus an api-sdk header
        /// naming the SDK version.
        /// </summary>
        public HttpHelper(string baseUrl, string token, bool enableSandboxLogs = false)
        {
            _isXmlMode = false;
            _baseUrl = baseUrl;
            _token = token;
            _enableSandboxLogs = enableSandboxLogs;

            var handler = new HttpClientHandler
            {
                SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 | SslProtocols.Tls11
            };
            _httpClient = new HttpClient(handler);
            _httpClient.BaseAddress = new Uri(_baseUrl);
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("SyriVia.SDK/REST-" + _sdkVersion);
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            _httpClient.DefaultRequestHeaders.Add("api-sdk", $"dotnet-{_sdkVersion}");
            _httpClient.Timeout = TimeSpan.FromSeconds(100);
        }

        /// <summary>
        /// XML mode sets no Authorization header, because SendXmlRequestAsync puts email and token
        /// in each query string instead.
        /// </summary>
        public HttpHelper(string baseUrl, string email, string token, bool enableSandboxLogs = false)
        {
            _isXmlMode = true;
            _baseUrl = baseUrl;
            _email = email;
            _token = token;
            _enableSandboxLogs = enableSandboxLogs;

            var handler = new HttpClientHandler
            {
                SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 | SslProtocols.Tls11
            };
            _httpClient = new HttpClient(handler);
            _httpClient.BaseAddress = new Uri(_baseUrl);
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("SyriVia.SDK/XML-" + _sdkVersion);
            _httpClient.Timeout = TimeSpan.FromSeconds(100);
        }

        /// <summary>
        /// Pix mode blocks on a network call. The token exchange runs synchronously before the main
        /// client exists, and if it fails, a PSException is thrown from this constructor. The
        /// certificate is attached both to the exchange client and to the long-lived client, so
        /// later calls also present it.
        /// </summary>
        public HttpHelper(string baseUrl, string clientId, string clientSecret, X509Certificate2 cert, bool enableSandboxLogs = false)
        {
            _isXmlMode = false;
            _baseUrl = baseUrl;
            _enableSandboxLogs = enableSandboxLogs;

            string token = AutenticarPix(baseUrl, clientId, clientSecret, cert);
            _token = token;

            var handler = new HttpClientHandler();
            handler.ClientCertificates.Add(cert);
            handler.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 | SslProtocols.Tls11;
            _httpClient = new HttpClient(handler);
            _httpClient.BaseAddress = new Uri(_baseUrl);
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("SyriVia.SDK/PIX-" + _sdkVersion);
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            _httpClient.DefaultRequestHeaders.Add("api-sdk", $"dotnet-{_sdkVersion}");
            _httpClient.Timeout = TimeSpan.FromSeconds(100);
        }

        /// <summary>
        /// Exchanges the client id and secret, sent as HTTP Basic credentials over a
        /// client-certificate connection, for an access token. It uses a separate short-lived
        /// client with a 30-second timeout. baseUrl must end with '/' because the path is appended
        /// by plain concatenation.
        /// </summary>
        private string AutenticarPix(string baseUrl, string clientId, string clientSecret, X509Certificate2 cert)
        {
            string endpoint = baseUrl + "pix/oauth2";

            using var handler = new HttpClientHandler();
            handler.ClientCertificates.Add(cert);

            using var httpClient = new HttpClient(handler);
            httpClient.Timeout = TimeSpan.FromSeconds(30);

            // Basic credentials are Base64 of "clientId:clientSecret" in UTF-8; for id "a" and
            // secret "b" the header value is YTpi.
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{clientId}:{clientSecret}"));

            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("SyriVia.SDK/PIX-" + _sdkVersion);
            httpClient.DefaultRequestHeaders.Add("api-sdk", $"dotnet-{_sdkVersion}");

            var payload = new
            {
                grant_type = "client_credentials",
                scope = "cob.write cob.read pix.write pix.read webhook.write webhook.read payloadlocation.write payloadlocation.read"
            };

            var content = new StringContent(
                JsonConvert.SerializeObject(payload),
                Encoding.UTF8,
                "application/json"
            );

            // Waits synchronously, since this method is called from a constructor, which cannot
            // await.
            HttpResponseMessage response = httpClient.PostAsync(endpoint, content).GetAwaiter().GetResult();
            var responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            if (!response.IsSuccessStatusCode)
            {
                LogHttp(
                    "PagSeguro PIX OAuth2 error",
                    endpoint,
                    HttpMethod.Post,
                    (int)response.StatusCode,
                    JsonConvert.SerializeObject(payload),
                    responseBody,
                    false
                );

                throw PSException.Build(responseBody, (int)response.StatusCode);
            }

            // The success entry passes null as the response body, so the access token is not
            // written to the log.
            LogHttp(
                "PagSeguro PIX OAuth2 success",
                endpoint,
                HttpMethod.Post,
                (int)response.StatusCode,
                JsonConvert.SerializeObject(payload),
                null,
                false
            );

            var json = JsonConvert.DeserializeObject<dynamic>(responseBody);
            // A 2xx response without access_token still fails, as a 422 unprocessable_entity
            // PSException.
            if (json?.access_token == null)
                throw new PSException(422, "unprocessable_entity", "Token de acesso não encontrado na resposta da API Pix.");

            // access_token is a dynamic JSON value, converted to string at runtime on return.
            return json.access_token;
        }

        /// <summary>
        /// Serializes body to JSON only when it is not null, so a call without a body sends no
        /// content. On success it returns the Newtonsoft JSON tree as dynamic, read by field name.
        /// On failure it logs, then throws PSException.Build with the status code.
        /// </summary>
        public async Task<dynamic> SendRequestAsync(string endpoint, HttpMethod method, object body = null)
        {
            var request = new HttpRequestMessage(method, endpoint);
            string requestBody = null;

            if (body != null)
            {
                requestBody = JsonConvert.SerializeObject(body);
                request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
            }

            var response = await _httpClient.SendAsync(request);
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                LogHttp(
                    "PagSeguro HTTP error",
                    endpoint,
                    method,
                    (int)response.StatusCode,
                    requestBody,
                    responseContent,
                    false
                );

                throw PSException.Build(responseContent, (int)response.StatusCode);
            }

            LogHttp(
                "PagSeguro HTTP success",
                endpoint,
                method,
                (int)response.StatusCode,
                requestBody,
                responseContent,
                false
            );

            return JsonConvert.DeserializeObject(responseContent);
        }

        /// <summary>
        /// endpoint is relative to the base address. The body is sent as form-encoded text only for
        /// non-GET methods with a non-blank body, so a body passed with GET is dropped.
        /// </summary>
        public async Task<XmlDocument> SendXmlRequestAsync(string endpoint, HttpMethod method, string body = null)
        {
            // Email and token travel in the query string, URL-encoded so values containing
            // '&', '+' or '=' keep the query intact.
            string url = $"{endpoint}?email={Uri.EscapeDataString(_email ?? string.Empty)}&token={Uri.EscapeDataString(_token ?? string.Empty)}";
            var request = new HttpRequestMessage(method, url);

            if (!string.IsNullOrWhiteSpace(body) && method != HttpMethod.Get)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");
            }

            var response = await _httpClient.SendAsync(request);
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // Logs endpoint rather than url, so the query-string email and token stay out of
                // the log entry.
                LogHttp(
                    "PagSeguro XML error",
                    endpoint,
                    method,
                    (int)response.StatusCode,
                    body,
                    responseContent,
                    true
                );

                throw PSException.Build(responseContent, (int)response.StatusCode);
            }

            // The success log is written only after the XML parses. Unparsable 2xx content throws
            // a 502 invalid_response with the raw body in its message, and nothing is logged.
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(responseContent);
            }
            catch (Exception)
            {
                throw new PSException(502, "invalid_response", "Resposta inválida do PagSeguro. Não foi possível interpretar o XML. (" + responseContent + ")");
            }

            LogHttp(
                "PagSeguro XML success",
                endpoint,
                method,
                (int)response.StatusCode,
                body,
                responseContent,
                true
            );

            return doc;
        }

        /// <summary>
        /// Every failure inside, including disk errors, is swallowed, so logging never changes a
        /// request's outcome. Each call first purges this prefix's files older than 30 days, then
        /// writes the entry to its own file.
        /// </summary>
        private void LogHttp(
            string title,
            string endpoint,
            HttpMethod method,
            int statusCode,
            string requestBody,
            string responseBody,
            bool isXml)
        {
            try
            {
                if (!_enableSandboxLogs) return;

                string baseDir = AppContext.BaseDirectory;
                string logDir = System.IO.Path.Combine(baseDir, "Logs");
                // CreateDirectory does nothing when the folder already exists, so calling it on
                // every entry is harmless.
                System.IO.Directory.CreateDirectory(logDir);

                CleanupOldLogs(logDir, LogFilePrefix, 30);

                string fileName = BuildLogFileName(LogFilePrefix, requestBody, responseBody, isXml);
                string logFile = System.IO.Path.Combine(logDir, fileName);

                var logBuilder = new StringBuilder();
                logBuilder.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {title}");
                logBuilder.AppendLine($"Method: {method}");
                logBuilder.AppendLine($"Endpoint: {endpoint}");
                logBuilder.AppendLine($"StatusCode: {statusCode}");
                logBuilder.AppendLine($"ContentType: {(isXml ? "xml" : "json")}");

                if (!string.IsNullOrWhiteSpace(requestBody))
                    logBuilder.AppendLine($"RequestBody: {requestBody}");

                if (!string.IsNullOrWhiteSpace(responseBody))
                    logBuilder.AppendLine($"ResponseBody: {responseBody}");

                logBuilder.AppendLine(new string('-', 80));

                // The lock covers only the append; two entries with the same millisecond and id
                // share one file and are appended in turn.
                lock (LogLock)
                {
                    System.IO.File.AppendAllText(logFile, logBuilder.ToString());
                }
            }
            catch
            {
                // Nunca deixa log quebrar a API
            }
        }

        /// <summary>
        /// Builds prefix, local time to the millisecond, then a sanitized id; for id "CHAR-1" at
        /// 14:05:09.123 the name is pagseguro-&lt;yyyyMMdd&gt;-140509123-CHAR-1.log.
        /// </summary>
        private static string BuildLogFileName(
            string prefix,
            string requestBody,
            string responseBody,
            bool isXml)
        {
            string technicalDate = DateTime.Now.ToString("yyyyMMdd-HHmmssfff");
            string logId = ExtractLogId(requestBody, responseBody, isXml);

            return $"{prefix}{technicalDate}-{SanitizeFilePart(logId)}.log";
        }

        /// <summary>
        /// Prefers an id from the response, parsed as XML or JSON according to isXml, then an id
        /// from the request body parsed as JSON, then "sem-id". In XML mode the request body is
        /// form-encoded, so that JSON fallback yields null.
        /// </summary>
        private static string ExtractLogId(string requestBody, string responseBody, bool isXml)
        {
            try
            {
                if (isXml)
                {
                    var responseIdXml = ExtractIdFromXml(responseBody);

                    if (!string.IsNullOrWhiteSpace(responseIdXml))
                        return responseIdXml;
                }
                else
                {
                    var responseIdJson = ExtractIdFromJson(responseBody);

                    if (!string.IsNullOrWhiteSpace(responseIdJson))
                        return responseIdJson;
                }

                var requestIdJson = ExtractIdFromJson(requestBody);

                if (!string.IsNullOrWhiteSpace(requestIdJson))
                    return requestIdJson;
            }
            catch
            {
            }

            return "sem-id";
        }

        /// <summary>
        /// Checks root-level keys in fixed order and returns the first non-blank value;
        /// {"id":"","code":"X"} gives "X". An array, or text that is not JSON, returns null through
        /// the catch.
        /// </summary>
        private static string ExtractIdFromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                var obj = JsonConvert.DeserializeObject<JObject>(json);
                if (obj == null)
                    return null;

                var possibleKeys = new[]
                {
                    "id",
                    "payment_id",
                    "external_reference",
                    "txid",
                    "endToEndId",
                    "code"
                };

                foreach (var key in possibleKeys)
                {
                    var value = obj.SelectToken(key)?.ToString();

                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Each XPath matches the first element of that name anywhere in the document. Paths are
        /// tried in order, so an id element anywhere wins over any code element.
        /// </summary>
        private static string ExtractIdFromXml(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return null;

            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xml);

                var possibleXPaths = new[]
                {
                    "//id",
                    "//code",
                    "//txid",
                    "//endToEndId",
                    "//reference_id"
                };

                foreach (var xpath in possibleXPaths)
                {
                    var value = doc.SelectSingleNode(xpath)?.InnerText;

                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_', replaces anything else with '_', trims '_' at both
        /// ends and caps the result at 80 characters. "ABC 1/2" becomes "ABC_1_2"; "://" becomes
        /// "___", trims to empty and falls back to "sem-id".
        /// </summary>
        private static string SanitizeFilePart(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "sem-id";

            var sb = new StringBuilder();

            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                    sb.Append(c);
                else
                    sb.Append('_');
            }

            string result = sb.ToString().Trim('_');

            if (result.Length > 80)
                result = result.Substring(0, 80);

            return string.IsNullOrWhiteSpace(result) ? "sem-id" : result;
        }

        /// <summary>
        /// Deletes files matching prefix*.log whose last write is more than the given number of
        /// days before local now; any I/O error ends the sweep silently.
        /// </summary>
        private static void CleanupOldLogs(string logDir, string prefix, int days)
        {
            try
            {
                DateTime limite = DateTime.Now.AddDays(-days);

                foreach (var file in System.IO.Directory.GetFiles(logDir, prefix + "*.log"))
                {
                    var info = new System.IO.FileInfo(file);

                    if (info.Exists && info.LastWriteTime < limite)
                        info.Delete();
                }
            }
            catch
            {
            }
        }
    }
}
