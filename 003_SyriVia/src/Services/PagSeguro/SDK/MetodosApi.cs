/*
 * Maps each gateway operation to a relative URL and an HTTP method name as plain strings, with no
 * network access. The REST and Pix paths begin with '/' and so resolve from the host root of a
 * client's base address. The XML paths have no leading slash and resolve under the base path, and
 * those entries add a third content-type string.
 */
using System.Net.Http;

namespace SyriVia.Services.PagSeguro.SDK
{
    public static class MetodosApi
    {
        // ============================================================
        // 💳 REST — Pagamentos modernos e Pix
        // ============================================================
        public static (string Url, string Method) CriarCobranca() => ("/charges", "POST");

        /// <summary>
        /// Ids are concatenated into the path exactly as given.
        /// </summary>
        public static (string Url, string Method) ConsultarCobranca(string chargeId) => ("/charges/" + chargeId, "GET");

        public static (string Url, string Method) CancelarCobranca(string chargeId) => ("/charges/" + chargeId + "/cancel", "POST");

        public static (string Url, string Method) ReembolsarCobranca(string chargeId) => ("/charges/" + chargeId + "/refund", "POST");

        /// <summary>
        /// credito picks CREDIT_CARD or DEBIT_CARD, and all values go into the query as given. For
        /// true, 15000, "123456", 12, 3 the result is
        /// /charges/fees/calculate?payment_methods=CREDIT_CARD&amp;value=15000&amp;max_installments=12&amp;max_installments_no_interest=3&amp;credit_card_bin=123456.
        /// </summary>
        public static (string Url, string Method) ConsultarParcelamento(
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

        public static (string Url, string Method) GerarChavePublica() => ("/public-keys", "POST");

        // ============================================================
        // 📄 XML — API Transacional Legado
        // ============================================================
        public static (string Url, string Method, string Accept) ConsultarPagamentoPorNotificationCodeXml(string notificationCode) =>
            ("v3/transactions/notifications/" + notificationCode, "GET", "application/xml");

        /// <summary>
        /// The element named Accept holds a content type: form-encoded for the cancel, refund and
        /// session posts, application/xml for the notification lookup.
        /// </summary>
        public static (string Url, string Method, string Accept) CancelarTransacaoXml() => ("v2/transactions/cancels", "POST", "application/x-www-form-urlencoded");

        public static (string Url, string Method, string Accept) ReembolsarTransacaoXml() => ("v2/transactions/refunds", "POST", "application/x-www-form-urlencoded");

        public static (string Url, string Method, string Accept) ObterSessionIdXml() => ("v2/sessions", "POST", "application/x-www-form-urlencoded");

        // ============================================================
        // 📱 Pix — API v2 Official PagSeguro
        // ============================================================
        public static (string Url, string Method) PixCriarCobranca(string txid) => ($"/instant-payments/cob/{txid}", "PUT");

        /// <summary>
        /// Creating, reading and cancelling a Pix charge share one path keyed by txid and differ
        /// only by PUT, GET and PATCH.
        /// </summary>
        public static (string Url, string Method) PixConsultarCobranca(string txid) => ($"/instant-payments/cob/{txid}", "GET");

        public static (string Url, string Method) PixCancelarCobranca(string txid) => ($"/instant-payments/cob/{txid}", "PATCH");

        /// <summary>
        /// Refund paths nest the txid under the e2eid; PUT creates the refund and GET reads the
        /// same path.
        /// </summary>
        public static (string Url, string Method) PixSolicitarDevolucao(string e2eid, string txid) =>
            ($"/instant-payments/pix/{e2eid}/devolucao/{txid}", "PUT");

        public static (string Url, string Method) PixConsultarDevolucao(string e2eid, string txid) =>
            ($"/instant-payments/pix/{e2eid}/devolucao/{txid}", "GET");
    }
}
