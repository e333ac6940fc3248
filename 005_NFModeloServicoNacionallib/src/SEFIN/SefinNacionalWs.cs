/*
 * Implements the national NFS-e web service by passing each call straight to one
 * SefinNacionalClient, built in the constructor from the certificate and environment number, with
 * no logic of its own. Disposing the wrapper disposes that client, so any call made after Dispose
 * reaches a disposed client.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace NFModeloServicoNacional_lib.SEFIN;

public sealed class SefinNacionalWs : INfseNacionalWS
{
    /// <summary>
    /// Created in the constructor and released only through Dispose.
    /// </summary>
    private readonly SefinNacionalClient _client;

    /// <summary>
    /// Returns whatever the client reports about registering the observer for HTTP exchanges.
    /// </summary>
    public bool TryObserveExchange(Action<NfseHttpExchange> observer)
    {
        return _client.TryObserveExchange(observer);
    }

    public SefinNacionalWs(X509Certificate2 certificate, int ambiente)
    {
        _client = new SefinNacionalClient(certificate, ambiente);
    }

    public Task<NfseTransportResult> SendDpsAsync(string requestJson, CancellationToken cancellationToken = default)
    {
        return _client.SendDpsAsync(requestJson, cancellationToken);
    }

    public Task<NfseTransportResult> GetByDpsAsync(string idDps, CancellationToken cancellationToken = default)
    {
        return _client.GetByDpsAsync(idDps, cancellationToken);
    }

    public Task<NfseTransportResult> GetByKeyAsync(string key, CancellationToken cancellationToken = default)
    {
        return _client.GetByKeyAsync(key, cancellationToken);
    }

    public Task<NfseTransportResult> SendEventAsync(string key, string requestJson, CancellationToken cancellationToken = default)
    {
        return _client.SendEventAsync(key, requestJson, cancellationToken);
    }

    public void Dispose()
    {
        _client.Dispose();
    }

    public Task<NfseTransportResult> GetCancellationAsync(string key, CancellationToken cancellationToken = default)
    {
        return _client.GetCancellationAsync(key, cancellationToken);
    }
}
