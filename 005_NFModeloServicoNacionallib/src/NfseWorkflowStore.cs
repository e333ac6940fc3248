/*
 * Declares the persistence contract for the V2 NACIONAL-S workflow: loading a note, reserving its
 * numbers, recording send attempts and cancellations, and logging failures and alerts. Each
 * attempt and cancellation is stored with its signed XML and request JSON and is later updated
 * with the HTTP status, raw response and error. The Complete methods take the NfseTransportResult
 * produced by transport code. Numbers must be reserved before signing and submission, and a
 * successful reservation does not mean authorization.
 */
namespace NFModeloServicoNacional_lib;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Persistence boundary used by the V2 NACIONAL-S workflow. The implementation owns database transactions.
/// </summary>
public interface INfseWorkflowStore
{
    Task<NfseDocument> LoadAsync(long noteId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Durably assigns and persists DPS and NFS-e numbers before the DPS signing/submission.
    /// The success of this task must be interpreted as an assigned number, not NFS-e authorization.
    /// </summary>
    Task ReserveNumberAsync(NfseDocument document, CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle the case where no attempt is returned; the
    /// lookup uses both the note id and the environment.
    /// </summary>
    Task<NfseAttempt?> GetActiveAttemptAsync(long noteId, int environment, CancellationToken cancellationToken = default);

    Task<NfseAttempt> CreateAttemptAsync(
        NfseDocument document,
        string signedXml,
        string requestJson,
        string? hash,
        string origin,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The attempt id comes from an NfseAttempt returned by CreateAttemptAsync; key and error are
    /// nullable, so an update may carry neither.
    /// </summary>
    Task UpdateAttemptAsync(
        long attemptId,
        string status,
        int? httpStatus,
        string? rawResponse,
        string? key,
        string? error,
        CancellationToken cancellationToken = default);

    Task CompleteSendAsync(
        NfseDocument document,
        NfseAttempt attempt,
        NfseTransportResult result,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The returned long is the id type that UpdateCancellationAsync and CompleteCancellationAsync
    /// take as cancellationId.
    /// </summary>
    Task<long> CreateCancellationAsync(
        NfseDocument document,
        string signedXml,
        string requestJson,
        string eventId,
        string hash,
        CancellationToken cancellationToken = default);

    Task<NfseCancellationAttempt?> GetActiveCancellationAsync(
        long noteId,
        CancellationToken cancellationToken = default);

    Task UpdateCancellationAsync(
        long cancellationId,
        string status,
        int? httpStatus,
        string? rawResponse,
        string? error,
        CancellationToken cancellationToken = default);

    Task CompleteCancellationAsync(
        NfseDocument document,
        long cancellationId,
        NfseTransportResult result,
        CancellationToken cancellationToken = default);

    Task FailAsync(
        long noteId,
        NfseOperation operation,
        string message,
        bool conclusive,
        CancellationToken cancellationToken = default);

    Task AddAlertAsync(
        long noteId,
        long? attemptId,
        NfseOperation operation,
        string code,
        string message,
        CancellationToken cancellationToken = default);

    Task ReleaseClaimAsync(long noteId, CancellationToken cancellationToken = default);

    Task<string?> GetCertificateSubjectAsync(int companyId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists a NACIONAL cancellation confirmed by SEFIN outside the normal workflow, namely
    /// during alert recovery.
    /// </summary>
    Task<long> CreateRecoveredCancellationAsync(
        NfseDocument document,
        string signedXml,
        string requestJson,
        string eventId,
        string hash,
        NfseTransportResult evidence,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Carries the same signed XML, request JSON, event id and hash inputs that CreateCancellationAsync
/// accepts, plus a Status string and a nullable RawResponse.
/// </summary>
public sealed record NfseCancellationAttempt(
    long Id,
    string SignedXml,
    string RequestJson,
    string EventId,
    string Hash,
    string Status,
    string? RawResponse);
