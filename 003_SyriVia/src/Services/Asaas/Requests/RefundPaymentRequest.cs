/*
 * Refund input: a payment id or an installment id, an optional Valor held as a nullable int, and
 * credentials.
 */
using Newtonsoft.Json;

namespace SyriVia.Services.Asaas.Requests
{
    public class RefundPaymentRequest
    {
        public string PaymentId { get; set; } = string.Empty;
        public int? Valor { get; set; }
        public string InstallmentId { get; set; }
        public CredentialsRequest CredenciaisAsaas { get; set; }
    }
}
