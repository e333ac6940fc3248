/*
 * Holds the access token and a flag selecting the sandbox environment.
 */
namespace SyriVia.Services.TorveDor.Requests
{
    public class CredentialsRequest
    {
        public bool Sandbox { get; set; }
        public string AccessToken { get; set; } = string.Empty;
    }
}
