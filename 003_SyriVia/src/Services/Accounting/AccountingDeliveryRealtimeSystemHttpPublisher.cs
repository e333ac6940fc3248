/*
 * Posts a JSON notice that a company's accounting delivery changed to another system's internal
 * HTTP endpoint, authenticated by a shared-secret header. Both PublishAsync overloads funnel into
 * TryPublishAsync. That method validates the ids, resolves the secret and base URL (argument
 * first, then infrastructure settings, then a fallback) and sends one POST. Rejected responses and
 * exceptions raised while sending are caught, traced and reported as false.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SyriVia.Services.Accounting
{
    public sealed class AccountingDeliveryRealtimeNotification
    {
        public int EmpresaID { get; set; }
        public long EnvioContabilidadeID { get; set; }
        public string Type { get; set; } = "history-changed";
        /// <summary>
        /// Local time, set when the object is constructed, not when it is sent.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    public static class AccountingDeliveryRealtimeSystemHttpPublisher
    {
        private const string SecretHeaderName = "X-SyncNFe-Accounting-Delivery-Realtime-Secret";

        public static Task PublishAsync(AccountingDeliveryRealtimeNotification notification)
        {
            // Null arguments make both the secret and the URL come from configuration.
            return PublishAsync(notification, null, null);
        }

        public static async Task PublishAsync(AccountingDeliveryRealtimeNotification notification, string configuredSecret, string configuredSystemBaseUrl)
        {
            // The bool result is discarded, so callers of this overload cannot tell whether the
            // notice was accepted.
            await TryPublishAsync(notification, configuredSecret, configuredSystemBaseUrl).ConfigureAwait(false);
        }

        public static async Task<bool> TryPublishAsync(AccountingDeliveryRealtimeNotification notification, string configuredSecret, string configuredSystemBaseUrl)
        {
            // Both ids must be positive; for example, EmpresaID 0 returns false without any
            // request.
            if (notification == null || notification.EmpresaID <= 0 || notification.EnvioContabilidadeID <= 0)
                return false;

            string secret = ResolveSecret(configuredSecret);
            string systemBaseUrl = ResolveSystemBaseUrl(configuredSystemBaseUrl);
            // If either value is still blank after the fallbacks, nothing is sent.
            if (string.IsNullOrWhiteSpace(secret) || string.IsNullOrWhiteSpace(systemBaseUrl))
                return false;

            var endpoint = Utils.CombineUrl(systemBaseUrl, "Internal/AccountingDeliveryStatus/Notify");

            try
            {
                // Each call creates its own client with a 4-second timeout; a timeout surfaces as
                // an exception caught below.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(4) })
                using (var request = new HttpRequestMessage(HttpMethod.Post, endpoint))
                {
                    // The secret is added as-is, skipping header value validation.
                    request.Headers.TryAddWithoutValidation(SecretHeaderName, secret);

                    // The whole notification is serialized, including Type and CreatedAt.
                    string json = JsonConvert.SerializeObject(notification);
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                    using (var response = await client.SendAsync(request).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            Trace.TraceWarning("Atualização do envio contábil em tempo real não aceita pelo System. Status: " + ((int)response.StatusCode).ToString());
                            return false;
                        }

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Erro ao enviar atualização do envio contábil em tempo real ao System: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The argument and configured values are trimmed; the bridge-secret fallback is returned
        /// untrimmed.
        /// </summary>
        private static string ResolveSecret(string configuredSecret)
        {
            if (!string.IsNullOrWhiteSpace(configuredSecret))
                return configuredSecret.Trim();

            string secret = Utils.Configuracoes.Infraestrutura.SegredoContabilidadeRealtime;
            if (!string.IsNullOrWhiteSpace(secret))
                return secret.Trim();

            return Utils.PublicLoginBridgeSecret;
        }

        /// <summary>
        /// Same precedence as ResolveSecret; the final fallback is returned untrimmed.
        /// </summary>
        private static string ResolveSystemBaseUrl(string configuredSystemBaseUrl)
        {
            if (!string.IsNullOrWhiteSpace(configuredSystemBaseUrl))
                return configuredSystemBaseUrl.Trim();

            string configured = Utils.Configuracoes.Infraestrutura.UrlContabilidadeRealtime;
            if (!string.IsNullOrWhiteSpace(configured))
                return configured.Trim();

            return Utils.pathSistema;
        }
    }
}
