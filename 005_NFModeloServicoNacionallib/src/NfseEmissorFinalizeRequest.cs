/*
 * Emissor request finalizing a known attempt with optional HTTP response data.
 */
namespace NFModeloServicoNacional_lib;

public sealed record NfseEmissorFinalizeRequest(
    string Key,
    NfseClaim Claim,
    long AttemptId,
    int? HttpStatus,
    string? RawResponse) : NfseEmissorRequest(Key, Claim);
