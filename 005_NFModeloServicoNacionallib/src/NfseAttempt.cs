/*
 * Immutable record of one stored emission attempt and its outcome.
 */
namespace NFModeloServicoNacional_lib;

public sealed record NfseAttempt(long Id, string? SignedXml, string? RequestJson, string? Hash, string Status, string? RawResponse, string Key);
