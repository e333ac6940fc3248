/*
 * Wraps only a credentials object, the sole input it carries.
 */
namespace SyriVia.Services.PagSeguro.Requests
{
    public class ConsultSessionRequest
    {
        public CredentialsRequest CredenciaisPagSeguro { get; set; }
    }
}
