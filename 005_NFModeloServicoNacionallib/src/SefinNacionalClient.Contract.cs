/*
 * Sends DPS documents, events and lookups to the national NFS-e service over mutual TLS as JSON,
 * and turns each HTTP reply into an NfseTransportResult. Every public method builds a relative
 * path and hands it to SendAsync. Lookups and submissions are parsed by NfseResponseParser, and
 * the two event calls by NfseCancellationConfirmation. SendAsync reports each exchange, or each
 * failure, to the single optional observer. Timeouts and HTTP failures come back as Uncertain
 * results instead of exceptions. Only cancellation requested by the caller's token propagates.
 * Instances built from a certificate own their HttpClient and dispose it.
 */
using NFModeloServicoNacional_lib.SEFIN;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http.Headers;

namespace NFModeloServicoNacional_lib;

public interface ISefinNacionalClient : IDisposable
{
    Task<NfseTransportResult> SendDpsAsync(
        string requestJson,
        CancellationToken cancellationToken = default);

    Task<NfseTransportResult> GetByDpsAsync(
        string idDps,
        CancellationToken cancellationToken = default);

    Task<NfseTransportResult> GetByKeyAsync(
        string key,
        CancellationToken cancellationToken = default);

    Task<NfseTransportResult> SendEventAsync(
        string key,
        string requestJson,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Transports that cannot observe exchanges report false, and the observer is ignored (each
    /// implementer writes its own body: net48 has no default interface members).
    /// </summary>
    bool TryObserveExchange(Action<NfseHttpExchange> observer);

    Task<NfseTransportResult> GetCancellationAsync(
        string key,
        CancellationToken cancellationToken = default);
}

public sealed class SefinNacionalClient : ISefinNacionalClient
{
    public static readonly Uri ProductionBase = SefinUrl.Producao;
    public static readonly Uri RestrictedProductionBase = SefinUrl.ProducaoRestrita;
    private readonly HttpClient _http;
    private readonly bool _ownsClient;
    private readonly string _sendDpsPath;
    private readonly bool _stripDpsPrefix;
    private readonly bool _supportsEvents;
    /// <summary>
    /// Only one observer is held; a later TryObserveExchange call replaces the earlier one.
    /// </summary>
    private Action<NfseHttpExchange>? _observer;

    /// <summary>
    /// This transport can always observe, so the observer is stored and true is returned.
    /// </summary>
    public bool TryObserveExchange(Action<NfseHttpExchange> observer)
    {
        _observer = observer;
        return true;
    }

    /// <summary>
    /// An observer exception is logged and swallowed, and a logging failure is swallowed too.
    /// Diagnostics therefore never change the fiscal result returned to the caller.
    /// </summary>
    private void Observe(NfseHttpExchange exchange)
    {
        try
        {
            _observer?.Invoke(exchange);
        }
        catch (Exception diagnosticError)
        {
            try { Log.Write("Falha na preservação do retorno HTTP: " + diagnosticError.Message); }
            catch { }
        }
    }

    public SefinNacionalClient(X509Certificate2 certificate, int environment)
        : this(certificate, SefinUrl.Obter(environment),
            sendDpsPath: "nfse", stripDpsPrefix: false, supportsEvents: true)
    {
    }

    internal SefinNacionalClient(
        X509Certificate2 certificate,
        Uri baseAddress,
        string sendDpsPath,
        bool stripDpsPrefix,
        bool supportsEvents)
    {
        // Without a private key the client certificate cannot authenticate the TLS handshake, so
        // construction fails early.
        if (certificate == null || !certificate.HasPrivateKey)
        {
            throw new AuthenticationException("Certificado A1 válido é obrigatório para a SEFIN Nacional.");
        }

        // The certificate is attached manually and only TLS 1.2 or 1.3 is offered. The timeout
        // comes from the shared request timeout policy.
        var handler = new HttpClientHandler
        {
            ClientCertificateOptions = ClientCertificateOption.Manual,
            SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
        };
        handler.ClientCertificates.Add(certificate);
        _http = new HttpClient(handler)
        {
            BaseAddress = baseAddress,
            Timeout = TimeSpan.FromSeconds(SyriVia.Services.Fiscal.SefazRequestTimeoutPolicy.ResolveTimeoutSeconds())
        };
        _ownsClient = true;
        _sendDpsPath = sendDpsPath;
        _stripDpsPrefix = stripDpsPrefix;
        _supportsEvents = supportsEvents;
    }

    /// <summary>
    /// An injected client is not owned, so Dispose leaves it alone. This constructor keeps the DPS
    /// prefix and enables events.
    /// </summary>
    public SefinNacionalClient(HttpClient httpClient)
    {
        _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _sendDpsPath = "nfse";
        _supportsEvents = true;
    }

    public Task<NfseTransportResult> SendDpsAsync(
        string requestJson,
        CancellationToken cancellationToken = default)
    {
        return SendAsync(HttpMethod.Post, _sendDpsPath, requestJson, cancellationToken);
    }

    public Task<NfseTransportResult> GetByDpsAsync(
        string idDps,
        CancellationToken cancellationToken = default)
    {
        string id = ValidateIdentifier(idDps);
        // When stripping is on, a leading "DPS" is removed in any letter case, so "DPS123" is
        // queried as "dps/123".
        if (_stripDpsPrefix && id.StartsWith("DPS", StringComparison.OrdinalIgnoreCase))
        {
            id = id[3..];
        }

        return SendAsync(
            HttpMethod.Get,
            "dps/" + Uri.EscapeDataString(id),
            null,
            cancellationToken);
    }

    public Task<NfseTransportResult> GetByKeyAsync(
        string key,
        CancellationToken cancellationToken = default)
    {
        return SendAsync(
            HttpMethod.Get,
            "nfse/" + Uri.EscapeDataString(ValidateIdentifier(key)),
            null,
            cancellationToken);
    }

    public Task<NfseTransportResult> GetCancellationAsync(
        string key,
        CancellationToken cancellationToken = default)
    {
        // Transports without event support answer immediately with an Uncertain result and empty
        // content, making no request.
        if (!_supportsEvents)
        {
            return Task.FromResult(new NfseTransportResult(NfseOutcomeKind.Uncertain, null, "", null, null,
                "Consulta municipal de eventos indisponível."));
        }

        // The query goes to one fixed event path under the key, and the reply is read as a
        // cancellation confirmation for that key.
        return SendAsync(
            HttpMethod.Get,
            "nfse/" + Uri.EscapeDataString(ValidateIdentifier(key)) + "/eventos/101101/1",
            null,
            cancellationToken,
            cancellationKey: key);
    }

    public Task<NfseTransportResult> SendEventAsync(
        string key,
        string requestJson,
        CancellationToken cancellationToken = default)
    {
        if (!_supportsEvents)
        {
            return Task.FromResult(new NfseTransportResult(NfseOutcomeKind.Uncertain, null, "", null, null,
                "O endpoint municipal de eventos ainda não foi publicado."));
        }

        return SendAsync(
            HttpMethod.Post,
            "nfse/" + Uri.EscapeDataString(ValidateIdentifier(key)) + "/eventos",
            requestJson,
            cancellationToken,
            cancellationKey: key);
    }

    /// <summary>
    /// The path is relative and resolves against the client's BaseAddress. A null json sends no
    /// body. Passing cancellationKey switches parsing to the cancellation confirmation.
    /// </summary>
    private async Task<NfseTransportResult> SendAsync(
        HttpMethod method,
        string path,
        string? json,
        CancellationToken cancellationToken,
        string? cancellationKey = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (json != null)
        {
            request.Content = new StringContent(json, new UTF8Encoding(false), "application/json");
        }

        try
        {
            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken)
                .ConfigureAwait(false);
            // The body was already buffered by ResponseContentRead, so this reads it from memory.
            string content = await response.Content
                .ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);
            // The observer gets the status code, body, media type and full URL with query and
            // fragment removed, before the result is parsed.
            Observe(new NfseHttpExchange((int)response.StatusCode, content,
                response.Content.Headers.ContentType?.MediaType,
                new Uri(_http.BaseAddress!, path).GetLeftPart(UriPartial.Path)));
            return cancellationKey == null
                ? NfseResponseParser.Parse(response.StatusCode, content)
                : NfseCancellationConfirmation.Parse(response.StatusCode, content, cancellationKey);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation that the caller did not request is the HttpClient timeout. The
            // request may still have reached the service, so the outcome is Uncertain. This
            // filtered clause must stay ahead of the plain catch below.
            Observe(new NfseHttpExchange(null, "", null, null, "Timeout HTTP; resultado fiscal incerto."));
            return new NfseTransportResult(NfseOutcomeKind.Uncertain, null, "", null, null,
                "Timeout HTTP; resultado fiscal incerto.");
        }
        catch (HttpRequestException ex)
        {
            // Connection or TLS failures are also Uncertain, with the exception message appended
            // to the status text.
            Observe(new NfseHttpExchange(null, "", null, null, "Falha HTTP: " + ex.Message));
            return new NfseTransportResult(NfseOutcomeKind.Uncertain, null, "", null, null,
                "Falha HTTP; resultado fiscal incerto: " + ex.Message);
        }
        catch (OperationCanceledException)
        {
            // Caller-requested cancellation is still reported to the observer and then rethrown
            // unchanged.
            Observe(new NfseHttpExchange(null, "", null, null, "Operação interrompida; nenhum retorno completo disponível."));
            throw;
        }
    }

    private static string ValidateIdentifier(string value)
    {
        // Identifiers must be 1 to 100 ASCII letters or digits. For example, "ABC123" passes,
        // while "ABC-123" or a 101-character value throws.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 100 || value.Any(c => !char.IsAsciiLetterOrDigit(c)))
        {
            throw new ArgumentException("Identificador fiscal inválido.");
        }

        return value;
    }

    public void Dispose()
    {
        // Only the HttpClient created by the certificate constructor is disposed.
        if (_ownsClient)
        {
            _http.Dispose();
        }
    }
}
