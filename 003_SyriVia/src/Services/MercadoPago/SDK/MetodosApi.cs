/*
 * Builds the relative path and HTTP verb for each Mercado Pago call as a tuple that
 * Endpoints.RequestAsync takes directly. Lookup methods put their inputs in an escaped query
 * string, appending optional parameters only when they are not blank.
 */
using System;
using System.Net.Http;

namespace SyriVia.Services.MercadoPago.SDK
{
    public static class MetodosApi
    {
        public static (string metodo, HttpMethod tipo) CriarPagamento()
        {
            return ("/v1/payments", HttpMethod.Post);
        }

        public static (string metodo, HttpMethod tipo) ConsultarPagamento(string paymentId)
        {
            return ($"/v1/payments/{paymentId}", HttpMethod.Get);
        }

        /// <summary>
        /// Shares the consult path; only the PUT verb and the body the caller sends set this call
        /// apart.
        /// </summary>
        public static (string metodo, HttpMethod tipo) CancelarPagamento(string paymentId)
        {
            return ($"/v1/payments/{paymentId}", HttpMethod.Put);
        }

        public static (string metodo, HttpMethod tipo) ReembolsarPagamento(string paymentId)
        {
            return ($"/v1/payments/{paymentId}/refunds", HttpMethod.Post);
        }

        /// <summary>
        /// The amount is formatted with invariant culture and two decimals, so 1234.5 becomes
        /// '1234.50' even under a culture whose decimal separator is a comma. bin must not be null,
        /// since Uri.EscapeDataString throws ArgumentNullException on null; a blank paymentMethodId
        /// or publicKey is left out.
        /// </summary>
        public static (string metodo, HttpMethod tipo) ConsultarParcelamento(decimal amount, string bin, string paymentMethodId = null, string publicKey = null)
        {
            var amountStr = amount.ToString("0.00", global::System.Globalization.CultureInfo.InvariantCulture);
            var query     = $"?amount={Uri.EscapeDataString(amountStr)}&bin={Uri.EscapeDataString(bin)}";
            if (!string.IsNullOrWhiteSpace(paymentMethodId))
                query += $"&payment_method_id={Uri.EscapeDataString(paymentMethodId)}";
            if (!string.IsNullOrWhiteSpace(publicKey))
                query += $"&public_key={Uri.EscapeDataString(publicKey)}";

            return ($"/v1/payment_methods/installments{query}", HttpMethod.Get);
        }

        public static (string metodo, HttpMethod tipo) BuscarPaymentMethodPorBin(string bin, string publicKey = null)
        {
            var query = $"?bin={Uri.EscapeDataString(bin)}";
            if (!string.IsNullOrWhiteSpace(publicKey))
                query += $"&public_key={Uri.EscapeDataString(publicKey)}";

            return ($"/v1/payment_methods/search{query}", HttpMethod.Get);
        }

        /// <summary>
        /// Both paymentMethodId and bin are escaped unconditionally, so neither may be null here.
        /// </summary>
        public static (string metodo, HttpMethod tipo) BuscarIssuer(string paymentMethodId, string bin, string publicKey = null)
        {
            var query = $"?payment_method_id={Uri.EscapeDataString(paymentMethodId)}&bin={Uri.EscapeDataString(bin)}";
            if (!string.IsNullOrWhiteSpace(publicKey))
                query += $"&public_key={Uri.EscapeDataString(publicKey)}";

            return ($"/v1/payment_methods/card_issuers{query}", HttpMethod.Get);
        }
    }
}
