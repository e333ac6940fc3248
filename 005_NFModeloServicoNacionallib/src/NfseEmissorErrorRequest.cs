/*
 * Emissor request carrying a failure message for a claimed key.
 */
namespace NFModeloServicoNacional_lib;

public sealed record NfseEmissorErrorRequest(
    string Key,
    NfseClaim Claim,
    string Message) : NfseEmissorRequest(Key, Claim);
