using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyriVia.Services.TorveDor
{
    /// <summary>
    /// Error raised for any non-success HTTP reply from TorveDor, with the status and the raw body.
    /// </summary>
    public class BnException : Exception
    {
        public int StatusCode { get; }
        public string RawContent { get; }

        public BnException(int statusCode, string message, string? rawContent = null) : base(message)
        {
            StatusCode = statusCode;
            RawContent = rawContent ?? string.Empty;
        }

        /// <summary>
        /// Takes the reply's Message (or its errors joined by line); a body that is not JSON becomes the
        /// message as it stands. Never throws.
        /// </summary>
        public static BnException Build(string json, int statusCode)
        {
            string? message = null;
            try
            {
                if (JsonConvert.DeserializeObject(json ?? string.Empty) is JObject root)
                {
                    message = root.GetValue("Message", StringComparison.OrdinalIgnoreCase)?.ToString();
                    if (root.GetValue("Errors", StringComparison.OrdinalIgnoreCase) is JArray errors && errors.Count > 0)
                        message = string.Join(Environment.NewLine, errors.Select(e =>
                            (e as JObject)?.GetValue("Message", StringComparison.OrdinalIgnoreCase)?.ToString() ?? e.ToString()));
                }
            }
            catch (JsonException)
            {
            }

            if (string.IsNullOrWhiteSpace(message))
                message = string.IsNullOrWhiteSpace(json) ? $"Erro {statusCode} do TorveDor." : json.Trim();
            return new BnException(statusCode, message!, json);
        }
    }
}
