/*
 * Emissor request carrying an alert code and message; attempt id optional.
 */
namespace NFModeloServicoNacional_lib;

public sealed record NfseEmissorAlertRequest(
    string Key,
    NfseClaim Claim,
    long? AttemptId,
    string Code,
    string Message) : NfseEmissorRequest(Key, Claim);
