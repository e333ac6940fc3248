/*
 * String-keyed requests: a claim request names a note and an operation, and an attempt request
 * adds signed XML and optional recovery data.
 */
namespace NFModeloServicoNacional_lib
{
    public record NfseEmissorRequest(string Key, NfseClaim Claim);

    public sealed record NfseEmissorClaimRequest(string Key, long NoteId, NfseOperation Operation);

    public sealed record NfseEmissorAttemptRequest(string Key, NfseClaim Claim, string SignedXml,
        string? RecoveryResponse = null, int? RecoveryHttpStatus = null) : NfseEmissorRequest(Key, Claim);
}
