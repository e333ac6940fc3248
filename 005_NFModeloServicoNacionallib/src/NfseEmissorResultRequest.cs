/*
 * Emissor request recording an attempt's status, with optional HTTP status, raw response, access
 * key and message.
 */
namespace NFModeloServicoNacional_lib;

public sealed record NfseEmissorResultRequest(
    string Key,
    NfseClaim Claim,
    long AttemptId,
    string Status,
    int? HttpStatus,
    string? RawResponse,
    string? AccessKey,
    string? Message) : NfseEmissorRequest(Key, Claim);
