/*
 * Posts a payment notification as JSON to the Internal/FinancialAccess/Notify path of a base URL
 * and authenticates it with a shared secret header. The secret and the base URL are each taken
 * from the explicit argument first, then from the infrastructure settings, then from a general
 * fallback in Utils. If either one ends up blank, nothing is sent. Every failure, including a
 * non-success status or a timeout, is only traced, so the caller's flow is never interrupted.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace SyriVia.Services.Payments
{
    public static class PaymentRealtimeSystemHttpPublisher
    {
        private const string SecretHeaderName = "X-ValbeVo-Financial-Realtime-Secret";

        public static Task PublishAsync(PaymentRealtimeNotification notification)
        {
            // Relies only on the configured sources, with no explicit secret or URL.
            return PublishAsync(notification, null, null);
        }

        public static async Task PublishAsync(PaymentRealtimeNotification notification, string configuredSecret, string configuredSystemBaseUrl)
        {
            if (notification == null || notification.EmpresaID <= 0)
            {
                return;
            }

            var resolvedSecret = ResolveSecret(configuredSecret);
            var resolvedSystemBaseUrl = ResolveSystemBaseUrl(configuredSystemBaseUrl);

            if (string.IsNullOrWhiteSpace(resolvedSecret) || string.IsNullOrWhiteSpace(resolvedSystemBaseUrl))
            {
                return;
            }

            var notifyUrl = Utils.CombineUrl(resolvedSystemBaseUrl, "Internal/FinancialAccess/Notify");

            try
            {
                // A new client is created for each call, with a four-second timeout. A timeout
                // surfaces as an exception and is caught below.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(4) })
                using (var request = new HttpRequestMessage(HttpMethod.Post, notifyUrl))
                {
                    // TryAddWithoutValidation sets the custom header without the format checks
                    // that Add applies.
                    request.Headers.TryAddWithoutValidation(SecretHeaderName, resolvedSecret);

                    // Uses Newtonsoft's default settings, so property names keep their C# casing,
                    // for example EmpresaID.
                    var json = JsonConvert.SerializeObject(notification);
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                    using (var response = await client.SendAsync(request))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            Trace.TraceWarning("Atualização financeira em tempo real não aceita pelo System. Status: " + ((int)response.StatusCode));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Erro ao enviar atualização financeira em tempo real ao System: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first non-blank value among the argument and the infrastructure setting,
        /// both trimmed. Otherwise it returns the Utils fallback unchanged.
        /// </summary>
        private static string ResolveSecret(string configuredSecret)
        {
            if (!string.IsNullOrWhiteSpace(configuredSecret))
            {
                return configuredSecret.Trim();
            }

            var logicSecret = Utils.Configuracoes.Infraestrutura.SegredoFinanceiroRealtime;
            if (!string.IsNullOrWhiteSpace(logicSecret))
            {
                return logicSecret.Trim();
            }

            return Utils.PublicLoginBridgeSecret;
        }

        /// <summary>
        /// Uses the same precedence as ResolveSecret, ending with the system path from Utils.
        /// </summary>
        private static string ResolveSystemBaseUrl(string configuredSystemBaseUrl)
        {
            if (!string.IsNullOrWhiteSpace(configuredSystemBaseUrl))
            {
                return configuredSystemBaseUrl.Trim();
            }

            var logicSystemBaseUrl = Utils.Configuracoes.Infraestrutura.UrlFinanceiroRealtime;
            if (!string.IsNullOrWhiteSpace(logicSystemBaseUrl))
            {
                return logicSystemBaseUrl.Trim();
            }

            return Utils.pathSistema;
        }
    }
}
