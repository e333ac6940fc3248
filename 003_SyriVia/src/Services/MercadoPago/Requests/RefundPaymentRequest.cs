/*
 * Names the payment to refund, an optional whole-number amount in Valor, and the credentials for
 * the call.
 */
using SyriVia.Services.PagSeguro.Objetos.Charges;
using SyriVia.Services.GatewaysPagamentos.PagSeguro.Objetos.Charges;

namespace SyriVia.Services.MercadoPago.Requests
{
    public class RefundPaymentRequest 
    {
        public string PaymentId { get; set; }
        public int? Valor { get; set; }
        public CredentialsRequest CredenciaisMercadoPago { get; set; }
    }
}
