/*
 * Input for querying one payment by id. Both extras, the PIX QR code and the boleto identification
 * field, are requested unless turned off.
 */
using Newtonsoft.Json;

namespace SyriVia.Services.Asaas.Requests
{
    public class ConsultPaymentRequest
    {
        public string PaymentId { get; set; } = string.Empty;
        public bool IncludePixQrCode { get; set; } = true;
        public bool IncludeBoletoIdentificationField { get; set; } = true;
        public CredentialsRequest CredenciaisAsaas { get; set; }
    }
}
