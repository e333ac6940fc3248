/*
 * Carries the credentials and the GUID of the billet to look up.
 */
namespace SyriVia.Services.TorveDor.Requests
{
    public class ConsultBilletRequest
    {
        public CredentialsRequest? CredenciaisTorveDor { get; set; }
        public string GuidBoleto { get; set; } = string.Empty;
    }
}
