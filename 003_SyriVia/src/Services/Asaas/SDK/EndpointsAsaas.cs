/*
 * Thin Asaas REST client. MetodosApi builds (path, verb) pairs, and Endpoints picks the production
 * or sandbox base URL and forwards each pair to HttpHelper. HttpHelper sends an optional JSON body
 * with the access_token header and returns the response parsed as an untyped Json.NET value, or
 * null for a blank body. A non-success status is turned into an AsException by AsException.Build,
 * which flattens the API's errors array into one message plus a list of AsExceptionItem. In
 * sandbox mode each received response, success or error, is also written to its own timestamped
 * file under Logs, and files older than 30 days are pruned first.
 */
using SyriVia.Services.Asaas.Objetos;
using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using System.Security.Authentication;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Linq;
using SyriVia.Services.Asaas.Requests;

namespace SyriVia.Services.Asaas.SDK
{
    /// <summary>
    /// One API error entry. Null arguments become empty strings, so consumers can format the
    /// properties without null checks.
    /// </summary>
    public sealed class AsExceptionItem
    {
            public AsExceptionItem(string code, string description, string normalizedMessage)
            {
                Code = code ?? string.Empty;
                Description = description ?? string.Empty;
                NormalizedMessage = normalizedMessage ?? string.Empty;
            }
        
            public string Code { get; }
            public string Description { get; }
            public string NormalizedMessage { get; }
    }

    /// <summary>
    /// StatusCode is the HTTP status, Error a short error code, RawContent the response body (empty
    /// if none), and Errors a read-only list that is never null.
    /// </summary>
    public class AsException : Exception
    {
            public int StatusCode { get; }
            public string Error { get; }
            public string RawContent { get; }
            public IReadOnlyList<AsExceptionItem> Errors { get; }
        
            public AsException(
                int statusCode,
                string error,
                string message,
                IEnumerable<AsExceptionItem> errors = null,
                string rawContent = null) : base(message)
        
            {
                StatusCode = statusCode;
                Error = error;
                RawContent = rawContent ?? string.Empty;
                // With no explicit errors, a single item is built from error and message. The list
                // is copied to a read-only wrapper.
                Errors = (errors ?? BuildDefaultErrors(error, message)).ToList().AsReadOnly();
            }
        
            /// <summary>
            /// Turns an error body into an exception. A non-empty "errors" array yields one item
            /// and one message line per entry. Otherwise a single item is built from the top-level
            /// error/code and message/description keys. A body that fails to parse falls to the
            /// catch.
            /// </summary>
            public static AsException Build(string json, int statusCode)
            {
                try
                {
                    var root = JsonConvert.DeserializeObject<JObject>(json);
                    // Json.NET returns null here for a body such as the literal null, which gets
                    // the generic unknown-error message.
                    if (root == null)
                    {
                        return new AsException(statusCode, "asaas_error", "Erro desconhecido do Asaas.");
                    }
                    var errorsArray = root["errors"] as JArray;
                    // An empty array does not take this branch; it falls through to the
                    // single-error path below.
                    if (errorsArray != null && errorsArray.Count > 0)
                    {
                        var messages = new System.Text.StringBuilder();
                        var errors = new List<AsExceptionItem>();
        
                        foreach (var item in errorsArray)
                        {
                            var code = item?["code"]?.ToString();
                            var description = item?["description"]?.ToString();
                            // Each item keeps the raw code and description alongside the helper's
                            // text, so callers can choose either.
                            var normalizedMessage = AsaasErrosHelper.ObterDescricaoErro(code, description);
        
                            errors.Add(new AsExceptionItem(code, description, normalizedMessage));
        
                            // Entries without a code contribute just the helper text. With a code,
                            // the line reads "CODE - text".
                            messages.AppendLine(string.IsNullOrWhiteSpace(code)
                                ? normalizedMessage
                                : $"{code} - {normalizedMessage}");
                        }
        
                        // Error takes the first entry's code, or "asaas_error" when absent. Trim
                        // drops the newline AppendLine left after the last line.
                        return new AsException(
                            statusCode,
                            errorsArray.FirstOrDefault()?["code"]?.ToString() ?? "asaas_error",
                            messages.ToString().Trim(),
                            errors,
                            json);
                    }
        
                    // Fallback order: "error", then "code", then "asaas_error"; for the message:
                    // "message", then "description", then the raw body.
                    var error = root["error"]?.ToString() ?? root["code"]?.ToString() ?? "asaas_error";
                    var message = root["message"]?.ToString() ?? root["description"]?.ToString() ?? json;
                    var normalized = AsaasErrosHelper.ObterDescricaoErro(error, message);
        
                    return new AsException(
                        statusCode,
                        error,
                        normalized,
                        new[] { new AsExceptionItem(error, message, normalized) },
                        json);
                }
                catch
                {
                    // Reached when the body is not a JSON object (for example plain text or an
                    // array). A 401 gets a fixed authentication message; any other status uses the
                    // raw body as the message, or the generic text when it is blank.
                    if (statusCode == 401)
                    {
                        return new AsException(statusCode, "unauthorized", "Nao foi possivel autenticar no Asaas.", null, json);
                    }
        
                    return new AsException(statusCode, "asaas_error", string.IsNullOrWhiteSpace(json) ? "Erro desconhecido do Asaas." : json, null, json);
                }
            }
        
            /// <summary>
            /// Lazy iterator. It is materialized once by ToList in the constructor.
            /// </summary>
            private static IEnumerable<AsExceptionItem> BuildDefaultErrors(string error, string message)
            {
                yield return new AsExceptionItem(error, message, message);
            }
    }

    public class Endpoints
    {
        private const string ApiBaseUrl = "https://www.asaas.com/api/";
        private const string ApiBaseSandboxUrl = "https://sandbox.asaas.com/api/";
        private readonly HttpHelper _httpHelper;

        public Endpoints(string accessToken, bool sandbox)
        {
            // The sandbox flag does two things: it selects the sandbox base URL and it turns on
            // file logging in HttpHelper.
            _httpHelper = new HttpHelper(sandbox ? ApiBaseSandboxUrl : ApiBaseUrl, accessToken, sandbox);
        }

        /// <summary>
        /// value1 is a path relative to the base URL, value2 an HTTP verb name such as "GET",
        /// turned into an HttpMethod.
        /// </summary>
        public Task<object> RequestAsync(
            (string value1, string value2) metodoApi,
            object body = null)
        {
            return _httpHelper.SendRequestAsync(metodoApi.value1, new HttpMethod(metodoApi.value2), body);
        }
    }

    /// <summary>
    /// Each instance owns its own HttpClient, built once with the token and base URL fixed for its
    /// lifetime.
    /// </summary>
    public class HttpHelper
    {
        private const string LogFilePrefix = "asaas-";
        private static readonly object LogLock = new object();
        private readonly HttpClient _httpClient;
        private readonly bool _enableSandboxLogs;

        public HttpHelper(
            string baseUrl,
            string accessToken,
            bool enableSandboxLogs = false)
        {
            _enableSandboxLogs = enableSandboxLogs;

            var handler = new HttpClientHandler
            {
                SslProtocols = SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13
            };

            _httpClient = new HttpClient(handler)
            {
                BaseAddress = new Uri(baseUrl),
                Timeout = TimeSpan.FromSeconds(100)
            };

            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("SyriVia.SDK/ASAAS-1.0.0");
            // The token travels as the access_token header on every request sent by this client.
            _httpClient.DefaultRequestHeaders.Add("access_token", accessToken);
            _httpClient.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        }

        public async Task<object> SendRequestAsync(
            string endpoint,
            HttpMethod method,
            object body = null)
        {
            var request = new HttpRequestMessage(method, endpoint);
            string requestBody = null;

            // Without a body no content is attached, as for the GET and DELETE pairs in
            // MetodosApi.
            if (body != null)
            {
                requestBody = JsonConvert.SerializeObject(body);
                request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
            }

            // Transport failures and timeouts are not caught here; they propagate to the caller
            // unchanged.
            var response = await _httpClient.SendAsync(request);
            // The body is read before the status check, so an error body is available both to the
            // log and to AsException.Build.
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                LogHttp("Asaas HTTP error", endpoint, method, (int)response.StatusCode, requestBody, responseContent);
                throw AsException.Build(responseContent, (int)response.StatusCode);
            }

            LogHttp("Asaas HTTP success", endpoint, method, (int)response.StatusCode, requestBody, responseContent);

            // A successful blank body returns null, so callers must handle null results.
            if (string.IsNullOrWhiteSpace(responseContent))
            {
                return null;
            }

            // The untyped overload yields a Json.NET token (object, array or primitive); callers
            // convert it themselves.
            return JsonConvert.DeserializeObject(responseContent);
        }

        /// <summary>
        /// Writes one log file per call, only when sandbox logging is on. Any I/O error is
        /// swallowed so logging cannot break a request.
        /// </summary>
        private void LogHttp(
            string title,
            string endpoint,
            HttpMethod method,
            int statusCode,
            string requestBody,
            string responseBody)
        {
            try
            {
                if (!_enableSandboxLogs)
                {
                    return;
                }

                var logDir = Path.Combine(AppContext.BaseDirectory, "Logs");
                Directory.CreateDirectory(logDir);
                // Pruning runs on every logged call, before the new file is written.
                CleanupOldLogs(logDir, LogFilePrefix, 30);

                // The file name carries a millisecond timestamp, so each call usually gets its own
                // file. Two calls in the same millisecond append to the same file.
                var path = Path.Combine(logDir, $"{LogFilePrefix}{DateTime.Now:yyyyMMdd-HHmmssfff}.log");
                var content = new StringBuilder();
                content.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {title}");
                content.AppendLine($"Method: {method}");
                content.AppendLine($"Endpoint: {endpoint}");
                content.AppendLine($"StatusCode: {statusCode}");
                if (!string.IsNullOrWhiteSpace(requestBody))
                {
                    content.AppendLine($"RequestBody: {requestBody}");
                }
                if (!string.IsNullOrWhiteSpace(responseBody))
                {
                    content.AppendLine($"ResponseBody: {responseBody}");
                }
                content.AppendLine(new string('-', 80));

                // The static lock serializes writes across all instances in the process.
                lock (LogLock)
                {
                    File.AppendAllText(path, content.ToString());
                }
            }
            catch
            {
                // Nao atrapalha o fluxo principal por erro de log.
            }
        }

        /// <summary>
        /// Deletes files matching the prefix whose last write is older than the given number of
        /// days. Any error stops the sweep silently.
        /// </summary>
        private static void CleanupOldLogs(string logDir, string prefix, int days)
        {
            try
            {
                var maxDate = DateTime.Now.AddDays(-days);
                foreach (var file in Directory.GetFiles(logDir, prefix + "*.log"))
                {
                    var info = new FileInfo(file);
                    if (info.Exists && info.LastWriteTime < maxDate)
                    {
                        info.Delete();
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Builds the (path, verb) pairs that Endpoints.RequestAsync consumes.
    /// </summary>
    public static class MetodosApi
    {
        public static (string value1, string value2) CriarCliente()
        {
            return ("v3/customers", "POST");
        }

        /// <summary>
        /// Blank filters are skipped and values are URL-escaped. For example, ListarClientes("123",
        /// null) gives "v3/customers?cpfCnpj=123&amp;limit=20". Unlike ListarPagamentos, limit is
        /// passed through uncapped.
        /// </summary>
        public static (string value1, string value2) ListarClientes(string cpfCnpj, string email, int limit = 20)
        {
            var query = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(cpfCnpj))
            {
                query.Add("cpfCnpj=" + Uri.EscapeDataString(cpfCnpj));
            }
            if (!string.IsNullOrWhiteSpace(email))
            {
                query.Add("email=" + Uri.EscapeDataString(email));
            }
            query.Add($"limit={limit}");

            return ("v3/customers?" + string.Join("&", query), "GET");
        }

        public static (string value1, string value2) CriarPagamento()
        {
            return ("v3/payments", "POST");
        }

        public static (string value1, string value2) ListarPagamentos(
            DateTime? paymentDateFrom,
            DateTime? paymentDateTo,
            string status,
            string billingType,
            int offset,
            int limit,
            string externalReference = null)
        {
            // limit is forced into 1..100 and a negative offset becomes 0. For example, limit 0
            // and offset -5 give "limit=100&offset=0".
            var query = new System.Collections.Generic.List<string>
            {
                $"limit={NormalizeLimit(limit)}",
                $"offset={Math.Max(0, offset)}"
            };
            AddQuery(query, "status", status);
            AddQuery(query, "billingType", billingType);
            AddQuery(query, "externalReference", externalReference);

            if (paymentDateFrom.HasValue)
            {
                // Only the date part is sent, formatted with the invariant culture, as
                // paymentDate[ge] (from) and paymentDate[le] (to).
                query.Add("paymentDate[ge]=" + paymentDateFrom.Value.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            }

            if (paymentDateTo.HasValue)
            {
                query.Add("paymentDate[le]=" + paymentDateTo.Value.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            }

            return ("v3/payments?" + string.Join("&", query), "GET");
        }

        public static (string value1, string value2) ConsultarPagamento(string paymentId)
        {
            // The id is appended as given, without escaping.
            return ("v3/payments/" + paymentId, "GET");
        }

        public static (string value1, string value2) DeletarPagamento(string paymentId)
        {
            return ("v3/payments/" + paymentId, "DELETE");
        }

        public static (string value1, string value2) ReembolsarPagamento(string paymentId)
        {
            return ("v3/payments/" + paymentId + "/refund", "POST");
        }

        public static (string value1, string value2) ReembolsarParcelamento(string installmentId)
        {
            return ("v3/installments/" + installmentId + "/refund", "POST");
        }

        public static (string value1, string value2) TokenizarCartao()
        {
            return ("v3/creditCard/tokenizeCreditCard", "POST");
        }

        public static (string value1, string value2) ConsultarPixQrCode(string paymentId)
        {
            return ("v3/payments/" + paymentId + "/pixQrCode", "GET");
        }

        public static (string value1, string value2) ConsultarLinhaDigitavel(string paymentId)
        {
            return ("v3/payments/" + paymentId + "/identificationField", "GET");
        }

        /// <summary>
        /// Zero or negative means 100, and anything above is capped. For example, 250 gives 100 and
        /// 30 stays 30.
        /// </summary>
        private static int NormalizeLimit(int limit)
        {
            if (limit <= 0)
            {
                return 100;
            }
            return Math.Min(limit, 100);
        }

        /// <summary>
        /// Values are trimmed, then escaped; blank values add nothing to the query.
        /// </summary>
        private static void AddQuery(System.Collections.Generic.List<string> query, string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                query.Add(name + "=" + Uri.EscapeDataString(value.Trim()));
            }
        }
    }
}
