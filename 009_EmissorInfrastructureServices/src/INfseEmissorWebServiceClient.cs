/*
 * Declares the asynchronous contract for an NFS-e emission web service client, covering lookup,
 * claiming, preparation, attempt and cancellation creation, and recording of results, errors and
 * alerts.
 */
using System.Threading;
using System.Threading.Tasks;

using NFModeloServicoNacional_lib;

namespace Emissor.Infrastructure.Services;

public interface INfseEmissorWebServiceClient
{
    /// <summary>
    /// This is the only member whose cancellation token is optional. It returns the identifiers for
    /// a key and operation as long values.
    /// </summary>
    Task<long[]> ListNfseAsync(string key, NfseOperation operation, CancellationToken ct = default);
    Task<NfseEmissorWork> ClaimNfseAsync(NfseEmissorClaimRequest request, CancellationToken ct);
    Task<NfseEmissorXml> PrepareNfseAsync(NfseEmissorRequest request, CancellationToken ct);
    Task<NfseAttempt> CreateNfseAttemptAsync(NfseEmissorAttemptRequest request, CancellationToken ct);
    /// <summary>
    /// Takes the same request type as attempt creation, but yields only a long rather than an
    /// NfseAttempt.
    /// </summary>
    Task<long> CreateNfseCancellationAsync(NfseEmissorAttemptRequest request, CancellationToken ct);
    Task RecordNfseResultAsync(NfseEmissorResultRequest request, CancellationToken ct);
    Task FinalizeNfseAsync(NfseEmissorFinalizeRequest request, CancellationToken ct);
    Task RecordNfseCancellationErrorAsync(NfseEmissorErrorRequest request, CancellationToken ct);
    /// <summary>
    /// Uses the same request type as cancellation error recording.
    /// </summary>
    Task RecordNfsePreparationErrorAsync(NfseEmissorErrorRequest request, CancellationToken ct);
    Task RecordNfseAlertAsync(NfseEmissorAlertRequest request, CancellationToken ct);
    Task ReleaseNfseAsync(NfseEmissorRequest request, CancellationToken ct);
}
