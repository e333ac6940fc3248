namespace NFModeloServicoNacional_lib;

/// <summary>
/// Result of a NACIONAL-S end-to-end processing request.
/// </summary>
/// <param name="Processed">The NFS-e number has been reserved in this application.</param>
/// <param name="TechnicalSuccess">The request reached the SEFIN service and the response was received.</param>
/// <param name="FiscalSuccess">The SEFIN did not cancel or reject the request.</param>
/// <param name="Status">Final application status.</param>
public sealed record NfseProcessResult(
    bool Processed,
    bool TechnicalSuccess,
    bool FiscalSuccess,
    string Status)
{
    public long? AuthorizedNumber { get; init; }

    public string? Message { get; init; }

    public long? AttemptId { get; init; }

    public int? HttpStatus { get; init; }

    public string? RawResponse { get; init; }

    /// <summary>
    /// Both stages passed, so every flag is true; Status carries the application-specific final
    /// state.
    /// </summary>
    public static NfseProcessResult Success(string status) => new(true, true, true, status);

    /// <summary>
    /// Processed and TechnicalSuccess stay true because a rejection still means the request was
    /// received and answered.
    /// </summary>
    public static NfseProcessResult FiscalFailure(string status) => new(true, true, false, status);

    /// <summary>
    /// All three flags are false, since failing before a response means nothing can be assumed
    /// about the number or the fiscal outcome.
    /// </summary>
    public static NfseProcessResult TechnicalFailure(string status) => new(false, false, false, status);
}
