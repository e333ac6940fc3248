using System.Security.Cryptography.X509Certificates;
using Emissor.Infrastructure.Services;
using NFModeloServicoNacional_lib;

namespace SyncNFe;

/// <summary>
/// 005's NfseWorkflow store on the emitter: one claimed note (the work api/NFSeNacional/reservar
/// handed out), its state kept by the web system's API through the api/NFSeNacional/* routes of
/// 009's client, every call under the note's claim and the company key. The API reserves the number
/// and builds the XML when it prepares the note (Preparar, the workflow's prepareXml); the
/// certificate is the company's, chosen in the emitter.
/// </summary>
public sealed class NfseEmissorWorkflowStore : INfseWorkflowStore
{
    private readonly INfseEmissorWebServiceClient _client;
    private readonly string _key;
    private readonly NfseEmissorWork _work;
    private readonly X509Certificate2 _certificate;

    public NfseEmissorWorkflowStore(INfseEmissorWebServiceClient client, string key, NfseEmissorWork work, X509Certificate2 certificate)
    {
        _client = client;
        _key = key;
        _work = work;
        _certificate = certificate;
    }

    private NfseClaim Claim => _work.Claim;

    public Task<NfseDocument> LoadAsync(long noteId, CancellationToken cancellationToken = default)
        => Task.FromResult(_work.Document.ToDocument());

    /// <summary>The workflow's prepareXml: the API reserves the DPS number and builds the DPS (or the cancel request).</summary>
    public async Task<string> PrepareAsync(NfseDocument document, NfseOperation operation, CancellationToken cancellationToken)
    {
        var prepared = await _client.PrepareNfseAsync(new NfseEmissorRequest(_key, Claim), cancellationToken);
        if (operation == NfseOperation.Send)
        {
            document.Number = prepared.Number;
            document.IdDps = prepared.IdDps;
        }

        return prepared.Xml;
    }

    /// <summary>The API reserves the number when it prepares the DPS (PrepareAsync).</summary>
    public Task ReserveNumberAsync(NfseDocument document, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task<NfseAttempt?> GetActiveAttemptAsync(long noteId, int environment, CancellationToken cancellationToken = default)
        => Task.FromResult(_work.SendAttempt);

    /// <summary>The API keeps the signed XML and answers the attempt with the request body it will hold for a resend.</summary>
    public Task<NfseAttempt> CreateAttemptAsync(NfseDocument document, string signedXml, string requestJson, string? hash, string origin, CancellationToken cancellationToken = default)
        => _client.CreateNfseAttemptAsync(new NfseEmissorAttemptRequest(_key, Claim, signedXml), cancellationToken);

    public Task UpdateAttemptAsync(long attemptId, string status, int? httpStatus, string? rawResponse, string? key, string? error, CancellationToken cancellationToken = default)
        => _client.RecordNfseResultAsync(new NfseEmissorResultRequest(_key, Claim, attemptId, status, httpStatus, rawResponse, key, error), cancellationToken);

    public Task CompleteSendAsync(NfseDocument document, NfseAttempt attempt, NfseTransportResult result, CancellationToken cancellationToken = default)
        => _client.FinalizeNfseAsync(new NfseEmissorFinalizeRequest(_key, Claim, attempt.Id, result.HttpStatus, result.RawResponse), cancellationToken);

    public Task<long> CreateCancellationAsync(NfseDocument document, string signedXml, string requestJson, string eventId, string hash, CancellationToken cancellationToken = default)
        => _client.CreateNfseCancellationAsync(new NfseEmissorAttemptRequest(_key, Claim, signedXml), cancellationToken);

    public Task<NfseCancellationAttempt?> GetActiveCancellationAsync(long noteId, CancellationToken cancellationToken = default)
        => Task.FromResult(_work.CancelAttempt);

    public Task UpdateCancellationAsync(long cancellationId, string status, int? httpStatus, string? rawResponse, string? error, CancellationToken cancellationToken = default)
        => _client.RecordNfseResultAsync(new NfseEmissorResultRequest(_key, Claim, cancellationId, status, httpStatus, rawResponse, null, error), cancellationToken);

    public Task CompleteCancellationAsync(NfseDocument document, long cancellationId, NfseTransportResult result, CancellationToken cancellationToken = default)
        => _client.FinalizeNfseAsync(new NfseEmissorFinalizeRequest(_key, Claim, cancellationId, result.HttpStatus, result.RawResponse), cancellationToken);

    /// <summary>A send's failure goes to erro-preparacao, a cancel's to cancelamento/erro.</summary>
    public Task FailAsync(long noteId, NfseOperation operation, string message, bool conclusive, CancellationToken cancellationToken = default)
        => operation == NfseOperation.Cancel
            ? _client.RecordNfseCancellationErrorAsync(new NfseEmissorErrorRequest(_key, Claim, message), cancellationToken)
            : _client.RecordNfsePreparationErrorAsync(new NfseEmissorErrorRequest(_key, Claim, message), cancellationToken);

    public Task AddAlertAsync(long noteId, long? attemptId, NfseOperation operation, string code, string message, CancellationToken cancellationToken = default)
        => _client.RecordNfseAlertAsync(new NfseEmissorAlertRequest(_key, Claim, attemptId, code, message), cancellationToken);

    public Task ReleaseClaimAsync(long noteId, CancellationToken cancellationToken = default)
        => _client.ReleaseNfseAsync(new NfseEmissorRequest(_key, Claim), cancellationToken);

    public Task<string?> GetCertificateSubjectAsync(int companyId, CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(_certificate.Subject);

    /// <summary>A cancellation SEFIN already holds: the API keeps it with the event that proves it.</summary>
    public Task<long> CreateRecoveredCancellationAsync(NfseDocument document, string signedXml, string requestJson, string eventId, string hash, NfseTransportResult evidence, CancellationToken cancellationToken = default)
        => _client.CreateNfseCancellationAsync(new NfseEmissorAttemptRequest(_key, Claim, signedXml, evidence.RawResponse, evidence.HttpStatus), cancellationToken);
}
