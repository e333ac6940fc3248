using System.Net.Http;

namespace SyriVia.Services.PagSeguro.SDK
{
    /// <summary>
    /// Plain route builders that do no escaping. Ids and parameters are concatenated as given, so
    /// callers must pass URL-safe values.
    /// </summary>
    public static class MetodosApi
    {
        // ============================================================
        // 💳 REST — Pagamentos modernos e Pix
        // ============================================================
        public static (string endpoint, string metodo) CriarCobranca() => ("/charges", "POST");

        public static (string endpoint, string metodo) ConsultarCobranca(string chargeId) => ("/charges/" + chargeId, "GET");

        public static (string endpoint, string metodo) CancelarCobranca(string chargeId) => ("/charges/" + chargeId + "/cancel", "POST");

        public static (string endpoint, string metodo) ReembolsarCobranca(string chargeId) => ("/charges/" + chargeId + "/refund", "POST");

        /// <summary>
        /// The value is in cents, for example R$ 10,50 is 1050. A null BIN produces an empty
        /// credit_card_bin parameter.
        /// </summary>
        public static (string endpoint, string metodo) ConsultarParcelamento(
            bool credito,
            int valorCentavos,
            string cartaoBin,
            int maxParcelas,
            int maxParcelasSemJuros)
        {
            string payment_method = credito ? "CREDIT_CARD" : "DEBIT_CARD";
            string queryString =
                $"payment_methods={payment_method}" +
                $"&value={valorCentavos}" +
                $"&max_installments={maxParcelas}" +
                $"&max_installments_no_interest={maxParcelasSemJuros}" +
                $"&credit_card_bin={cartaoBin}";

            return ("/charges/fees/calculate?" + queryString, "GET");
        }

        public static (string endpoint, string metodo) GerarChavePublica() => ("/public-keys", "POST");

        // ============================================================
        // 📄 XML — API Transacional Legado
        // ============================================================
        public static (string url, string metodo, string contentType) ConsultarPagamentoPorNotificationCodeXml(string notificationCode) =>
            ("v3/transactions/notifications/" + notificationCode, "GET", "application/xml");

        public static (string url, string metodo, string contentType) CancelarTransacaoXml() => ("v2/transactions/cancels", "POST", "application/x-www-form-urlencoded");

        public static (string url, string metodo, string contentType) ReembolsarTransacaoXml() => ("v2/transactions/refunds", "POST", "application/x-www-form-urlencoded");

        public static (string url, string metodo, string contentType) ObterSessionIdXml() => ("v2/sessions", "POST", "application/x-www-form-urlencoded");

        // ============================================================
        // 📱 Pix — API v2 Official PagSeguro
        // ============================================================
        public static (string endpoint, string metodo) PixCriarCobranca(string txid) => ($"/instant-payments/cob/{txid}", "PUT");

        public static (string endpoint, string metodo) PixConsultarCobranca(string txid) => ($"/instant-payments/cob/{txid}", "GET");

        /// <summary>
        /// Cancellation uses PATCH on the charge itself. The body sets the status.
        /// </summary>
        public static (string endpoint, string metodo) PixCancelarCobranca(string txid) => ($"/instant-payments/cob/{txid}", "PATCH");

        /// <summary>
        /// e2eid identifies the received Pix payment, and txid here is the caller's return id. The
        /// same pair with PUT targets the same return.
        /// </summary>
        public static (string endpoint, string metodo) PixSolicitarDevolucao(string e2eid, string txid) =>
            ($"/instant-payments/pix/{e2eid}/devolucao/{txid}", "PUT");

        public static (string endpoint, string metodo) PixConsultarDevolucao(string e2eid, string txid) =>
            ($"/instant-payments/pix/{e2eid}/devolucao/{txid}", "GET");
    }
}
