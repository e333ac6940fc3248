/*
 * Pairs a lowercase id string with a credentials object.
 */
namespace SyriVia.Services.PagSeguro.Requests
{
    public class ConsultPaymentRequest
    {
        public string id { get; set; }
        public CredentialsRequest CredenciaisPagSeguro { get; set; }
    }
}
