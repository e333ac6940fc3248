/*
 * Groups a claim, its document snapshot and optional send and cancellation attempts.
 */
namespace NFModeloServicoNacional_lib
{
    public sealed record NfseEmissorWork(
        NfseClaim Claim,
        NfseEmissorDocument Document,
        NfseAttempt? SendAttempt,
        NfseCancellationAttempt? CancelAttempt);
}
