namespace NFModeloServicoNacional_lib;

/// <summary>
/// Wraps the SEFIN client of one note so that every HTTP exchange is kept in the artifact storage
/// under the current attempt (AttemptId, set by the workflow once the attempt exists). A storage
/// failure is only logged; the fiscal result passes through unchanged.
/// </summary>
internal sealed class NfseAuditedClient : ISefinNacionalClient
{
    private readonly ISefinNacionalClient _inner;
    private readonly NfseArtifactStorage _storage;
    private readonly NfseDocument _document;
    private readonly bool _cancellation;
    private readonly Action<string> _log;

    public NfseAuditedClient(ISefinNacionalClient inner, NfseArtifactStorage storage, NfseDocument document, bool cancellation, Action<string> log)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _storage = storage;
        _document = document;
        _cancellation = cancellation;
        _log = log ?? Log.Write;
        _inner.TryObserveExchange(Preserve);
    }

    public long? AttemptId { get; set; }

    private void Preserve(NfseHttpExchange exchange)
    {
        if (!_storage.TrySaveExchange(_document, AttemptId, _cancellation, exchange, out var error))
            _log($"Falha ao preservar retorno HTTP NFS-e. NotaID={_document.Id} TentativaID={AttemptId}: {error}");
    }

    public Task<NfseTransportResult> SendDpsAsync(string requestJson, CancellationToken cancellationToken = default) => _inner.SendDpsAsync(requestJson, cancellationToken);
    public Task<NfseTransportResult> GetByDpsAsync(string idDps, CancellationToken cancellationToken = default) => _inner.GetByDpsAsync(idDps, cancellationToken);
    public Task<NfseTransportResult> GetByKeyAsync(string key, CancellationToken cancellationToken = default) => _inner.GetByKeyAsync(key, cancellationToken);
    public Task<NfseTransportResult> SendEventAsync(string key, string requestJson, CancellationToken cancellationToken = default) => _inner.SendEventAsync(key, requestJson, cancellationToken);
    public Task<NfseTransportResult> GetCancellationAsync(string key, CancellationToken cancellationToken = default) => _inner.GetCancellationAsync(key, cancellationToken);

    /// <summary>The exchanges are already observed by this wrapper; no second observer is taken.</summary>
    public bool TryObserveExchange(Action<NfseHttpExchange> observer) => false;

    public void Dispose() => _inner.Dispose();
}
