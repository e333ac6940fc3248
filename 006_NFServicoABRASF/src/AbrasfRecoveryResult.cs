/*
 * Holds the tallies of one recovery run and the path of its report.
 */
namespace NFServicoABRASF;

public sealed record AbrasfRecoveryResult(int Saved, int Existing, int Missing, int Failed, string ReportPath)
{
    /// <summary>
    /// Returns 1 when at least one note was missing or failed, otherwise 0.
    /// </summary>
    public int ExitCode => Missing + Failed > 0 ? 1 : 0;
}
