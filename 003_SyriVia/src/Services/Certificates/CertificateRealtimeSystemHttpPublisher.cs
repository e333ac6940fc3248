/*
 * Posts a certificate status notification as JSON to the "Internal/CertificateStatus/Notify" path
 * under a base URL, authenticating with a shared-secret header. The secret and base URL are each
 * taken from the explicit argument first, then infrastructure configuration, then a fallback in
 * Utils. TryPublishAsync turns serialization, network and non-success responses into a logged
 * warning and false. The PublishAsync overloads discard that result.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace SyriVia.Services.Certificates;

public static class CertificateRealtimeSystemHttpPublisher
{
    private const string SecretHeaderName = "X-SyncNFe-Certificate-Realtime-Secret";

    public static Task PublishAsync(CertificateRealtimeNotification notification)
    {
        return PublishAsync(notification, null, null);
    }

    public static async Task PublishAsync(
        CertificateRealtimeNotification notification,
        string? configuredSecret,
        string? configuredSystemBaseUrl)
    {
        _ = await TryPublishAsync(notification, configuredSecret, configuredSystemBaseUrl);
    }

    public static async Task<bool> TryPublishAsync(
        CertificateRealtimeNotification notification,
        string? configuredSecret,
        string? configuredSystemBaseUrl)
    {
        // A missing notification or a non-positive company id skips sending and returns false
        // without logging.
        if (notification == null ||
            notification.EmpresaID <= 0)
        {
            return false;
        }

        var secret = ResolveSecret(configuredSecret);
        var systemBaseUrl = ResolveSystemBaseUrl(configuredSystemBaseUrl);

        // If no secret or base URL can be resolved, nothing is sent and false is returned without
        // a warning.
        if (string.IsNullOrWhiteSpace(secret) ||
            string.IsNullOrWhiteSpace(systemBaseUrl))
        {
            return false;
        }

        var url = Utils.CombineUrl(systemBaseUrl, "Internal/CertificateStatus/Notify");

        try
        {
            // A new client per call with a four-second timeout; a timeout surfaces as an exception
            // handled by the catch below.
            using var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(4)
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            // Added without validation, so the header value is sent as-is.
            request.Headers.TryAddWithoutValidation(SecretHeaderName, secret);
            var json = JsonConvert.SerializeObject(notification);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await client.SendAsync(request);
            // Only the numeric status code is logged, not the response body.
            if (!response.IsSuccessStatusCode)
            {
                Trace.TraceWarning(
                    "Atualiza\u00E7\u00E3o de certificado em tempo real n\u00E3o aceita pelo System. Status: " +
                    ((int)response.StatusCode));
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning(
                "Erro ao enviar atualiza\u00E7\u00E3o de certificado em tempo real ao System: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Explicit and configured values are trimmed before use; the final Utils fallback is returned
    /// untrimmed.
    /// </summary>
    private static string ResolveSecret(string? configuredSecret)
    {
        if (!string.IsNullOrWhiteSpace(configuredSecret))
        {
            return configuredSecret.Trim();
        }

        var configured = Utils.Configuracoes.Infraestrutura.SegredoCertificadoRealtime;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }

        return Utils.PublicLoginBridgeSecret;
    }

    /// <summary>
    /// Same precedence as the secret, ending with the system path from Utils.
    /// </summary>
    private static string? ResolveSystemBaseUrl(string? configuredSystemBaseUrl)
    {
        if (!string.IsNullOrWhiteSpace(configuredSystemBaseUrl))
        {
            return configuredSystemBaseUrl.Trim();
        }

        var configured = Utils.Configuracoes.Infraestrutura.UrlCertificadoRealtime;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured.Trim();
        }

        return Utils.pathSistema;
    }
}
