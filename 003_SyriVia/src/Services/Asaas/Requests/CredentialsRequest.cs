/*
 * Per-call credentials: the API token, the webhook auth token and a Sandbox flag that defaults to
 * false, which selects the production URL.
 */
namespace SyriVia.Services.Asaas.Requests
{
    public class CredentialsRequest
    {
        public string AccessToken { get; set; } = string.Empty;
        public string WebhookAuthToken { get; set; } = string.Empty;
        public bool Sandbox { get; set; } = false;
    }
}
