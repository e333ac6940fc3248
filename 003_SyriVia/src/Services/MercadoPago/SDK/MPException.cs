/*
 * Turns a failed Mercado Pago reply into an exception carrying the HTTP status, the API's error
 * token and a Portuguese message. Build parses the JSON, swaps in translated text from
 * MercadoPagoErrosHelper when it returns any, and appends the cause descriptions.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;


namespace SyriVia.Services.MercadoPago.SDK
{
    public class MPException : Exception
    {
        public int StatusCode { get; }
        public string Error { get; }

        public MPException(int statusCode, string error, string message) : base(message)
        {
            StatusCode = statusCode;
            Error = error;
        }

        public static MPException Build(string json, int statusCode)
        {
            try
            {
                var obj = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(json);
                // Missing fields fall back to fixed defaults, which also covers a body that parses
                // to null.
                var message = obj?["message"]?.ToString() ?? "Erro desconhecido do MercadoPago.";
                var error = obj?["error"]?.ToString() ?? "mercadopago_error";

                var descricaoErroIntegracao = MercadoPagoErrosHelper.ObterDescricaoErroIntegracao(error);
                if (!string.IsNullOrWhiteSpace(descricaoErroIntegracao))
                {
                    message = descricaoErroIntegracao;
                }

                // A translation of the first cause's code beats one for the error token, which
                // beats the raw message. Example: causes with descriptions 'a' and 'b' append '
                // (Detalhes: a; b)'; blank descriptions are dropped.
                if (obj?["cause"] is JArray causes && causes.Count > 0)
                {
                    var primeiraCausa = causes.FirstOrDefault();
                    var descricaoCausa = MercadoPagoErrosHelper.ObterDescricaoErroIntegracao(primeiraCausa?["code"]?.ToString());
                    if (!string.IsNullOrWhiteSpace(descricaoCausa))
                    {
                        message = descricaoCausa;
                    }

                    var detalhesCausas = string.Join("; ", causes
                        .Select(c => c["description"]?.ToString())
                        .Where(d => !string.IsNullOrWhiteSpace(d)));
                    if (!string.IsNullOrWhiteSpace(detalhesCausas))
                    {
                        message += $" (Detalhes: {detalhesCausas})";
                    }
                }

                return new MPException(statusCode, error, message);
            }
            catch (Exception)
            {
                // Any parse failure, such as a non-JSON error page, puts the whole raw body in the
                // message under the generic error token.
                return new MPException(statusCode, "mercadopago_error", $"Erro MercadoPago: {json}");
            }
        }
    }
}
