/*
 * Identifies a payment to look up by its id string, with the credentials for the call.
 */
using SyriVia.Services.PagSeguro.Objetos.Charges;
using SyriVia.Services.GatewaysPagamentos.PagSeguro.Objetos.Charges;

namespace SyriVia.Services.MercadoPago.Requests
{
    public class ConsultPaymentRequest
    {
        public string PaymentId { get; set; }

        public CredentialsRequest CredenciaisMercadoPago { get; set; }
    }
}
