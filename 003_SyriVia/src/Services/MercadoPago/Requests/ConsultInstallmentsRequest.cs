/*
 * Carries the inputs for an installments query, matching the amount, bin and payment_method_id
 * parameters of MetodosApi.ConsultarParcelamento.
 */
using SyriVia.Services.PagSeguro.Objetos.Charges;
using SyriVia.Services.GatewaysPagamentos.PagSeguro.Objetos.Charges;

namespace SyriVia.Services.MercadoPago.Requests
{
    public class ConsultInstallmentsRequest
    {
        public CredentialsRequest CredenciaisMercadoPago { get; set; }
        public decimal ValorTotal { get; set; }
        public string CartaoBin { get; set; }
        public string PaymentMethodId { get; set; }
    }
}
