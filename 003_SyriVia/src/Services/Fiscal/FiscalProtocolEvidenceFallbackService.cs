/*
 * Request, candidate and result types for a bounded file search for fiscal protocol evidence. The
 * request carries note identifiers, known lots and scan limits. Each match becomes a candidate
 * holding signed XML, digest, lot and paths. The result gathers candidates, conflicting keys,
 * security violation reasons and scan counters.
 */
namespace SyriVia.Services.Fiscal;

public sealed class FiscalProtocolEvidenceSearchRequest
{
    public string RootPath { get; init; } = string.Empty;
    public string Cnpj { get; init; } = string.Empty;
    public long NotaFiscalID { get; init; }
    public int Model { get; init; }
    public int Environment { get; init; }
    public int Series { get; init; }
    public int Number { get; init; }
    public string ProtocolNumber { get; init; } = string.Empty;
    public IEnumerable<string> KnownLots { get; init; } = [];
    public TimeSpan TimeLimit { get; init; } = TimeSpan.FromSeconds(20);
    public int MaxFiles { get; init; } = 2_000;
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes per file, alongside 20 seconds and 2,000 files by
    /// default.
    /// </summary>
    public long MaxFileBytes { get; init; } = 10L * 1024 * 1024;
}

public sealed class FiscalProtocolEvidenceCandidate
{
    public string Key { get; init; } = string.Empty;
    public string SignedXml { get; init; } = string.Empty;
    public string DigestValue { get; init; } = string.Empty;
    public string LotNumber { get; init; } = string.Empty;
    public string RelativeXmlPath { get; init; } = string.Empty;
    public string RelativeProtocolPath { get; init; } = string.Empty;
    public string AbsoluteXmlPath { get; init; } = string.Empty;
}

public sealed class FiscalProtocolEvidenceSearchResult
{
    public IReadOnlyList<FiscalProtocolEvidenceCandidate> Candidates { get; init; } = [];
    public IReadOnlyList<string> ConflictingKeys { get; init; } = [];
    public IReadOnlyList<string> SecurityViolationReasons { get; init; } = [];
    public int InspectedFiles { get; init; }
    public bool LimitReached { get; init; }

    /// <summary>
    /// Both flags come from list counts, so the empty default lists read as false.
    /// </summary>
    public bool HasConflicts => ConflictingKeys.Count > 0;
    public bool HasSecurityViolation => SecurityViolationReasons.Count > 0;
}
