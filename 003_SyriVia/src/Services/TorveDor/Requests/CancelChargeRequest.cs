/*
 * Carries the credentials and billet GUID needed to cancel a charge.
 */
namespace SyriVia.Services.TorveDor.Requests
{
    public class CancelChargeRequest
    {
        public CredentialsRequest? CredenciaisTorveDor { get; set; }
        public string GuidBoleto { get; set; } = string.Empty;
    }
}
