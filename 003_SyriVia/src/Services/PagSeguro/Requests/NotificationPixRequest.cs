/*
 * Defines request models that each pair an action with a CredentialsRequest in
 * CredenciaisPagSeguro. The action is handling a charge or instant-payment notification, or
 * refunding a charge or instant payment.
 */
using SyriVia.Services.PagSeguro.Objetos.PIX;

namespace SyriVia.Services.PagSeguro.Requests
{
    /// <summary>
    /// Carries a token, an email and a certificate path and password as plain strings, together
    /// with the Sandbox flag and a key in PixChave.
    /// </summary>
    public class CredentialsRequest
    {
        public bool Sandbox { get; set; }
        public string Token { get; set; }
        public string Email { get; set; }
        public string PixChave { get; set; }
        public string PixCertificadoCaminho { get; set; }
        public string PixCertificadoSenha { get; set; }
    }

    public class NotificationChargeRequest
    {
        public string notificationCode { get; set; }
        public string notificationType { get; set; }
        public CredentialsRequest CredenciaisPagSeguro { get; set; }
    }

    public class NotificationPixRequest
    {
        public PIXResponseNotification PIXNotification { get; set; }
        public CredentialsRequest CredenciaisPagSeguro { get; set; }
    }

    public class RefundChargePaymentRequest
    {
        public string id { get; set; }
        /// <summary>
        /// valor is an int, so the refund amount is a whole number and a fractional value cannot be
        /// represented.
        /// </summary>
        public int valor { get; set; }
        public CredentialsRequest CredenciaisPagSeguro { get; set; }
    }

    public class RefundPixPaymentRequest
    {
        public string id { get; set; }
        /// <summary>
        /// The instant-payment refund needs e2eid in addition to id, unlike the charge refund
        /// above.
        /// </summary>
        public string e2eid { get; set; }
        public int valor { get; set; }
        public CredentialsRequest CredenciaisPagSeguro { get; set; }
    }
}
