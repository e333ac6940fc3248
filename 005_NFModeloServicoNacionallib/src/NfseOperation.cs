namespace NFModeloServicoNacional_lib;

// NfseOperation and NfseOutcomeKind are built from NfseProcessingResult.cs (the outcome set the
// workflow, parser and stores use); these copies stay here, out of the build.
#if NFSE_OPERATION_COPY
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
#endif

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
