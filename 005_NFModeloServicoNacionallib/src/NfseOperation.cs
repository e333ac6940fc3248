namespace NFModeloServicoNacional_lib;

public enum NfseOperation
{
    Send,
    Cancel
}

public enum NfseOutcomeKind
{
    Authorized,
    FiscalRejected,
    Cancelled,
    TechnicalFailure,
    /// <summary>
    /// Used when the response cannot be classified, so the note is held for a person to check and
    /// not retried on its own.
    /// </summary>
    NeedsReview
}

/// <summary>
/// Transport-neutral result. Transport code must produce this value and must not touch ambient runtime state.
/// </summary>
public sealed record NfseTransportResult(
    NfseOutcomeKind Kind,
    int? HttpStatus,
    string? RawResponse,
    string? FinalXml = null,
    string? Key = null,
    string? Message = null,
    long? Number = null);
