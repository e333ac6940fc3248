namespace NFServicoABRASF;

/// <summary>
/// Totals of one run: companies handled, remittances processed, succeeded and failed, and whether
/// any technical failure happened (which keeps the company queued and makes the exit code 1).
/// </summary>
public sealed record AbrasfExecutionResult(int Companies, int Processed, int Succeeded, int Failed, bool TechnicalFailure)
{
    public static AbrasfExecutionResult Combine(params AbrasfExecutionResult[] results) =>
        (results ?? []).Where(result => result != null).Aggregate(
            new AbrasfExecutionResult(0, 0, 0, 0, false),
            (total, result) => new AbrasfExecutionResult(
                total.Companies + result.Companies,
                total.Processed + result.Processed,
                total.Succeeded + result.Succeeded,
                total.Failed + result.Failed,
                total.TechnicalFailure || result.TechnicalFailure));
}
