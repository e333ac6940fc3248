/*
 * Input for handling a webhook: the parsed notification plus credentials, with a separate
 * AsaasAccessToken beside CredenciaisAsaas.
 */
using SyriVia.Services.Asaas.Objetos;

namespace SyriVia.Services.Asaas.Requests
{
    public class NotificationPaymentRequest
    {
        public string AsaasAccessToken { get; set; }
        public AsaasWebhookNotification Notification { get; set; }
        public CredentialsRequest CredenciaisAsaas { get; set; }
    }
}
