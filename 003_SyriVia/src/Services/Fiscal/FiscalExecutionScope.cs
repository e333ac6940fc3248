/*
 * Immutable record pairing a required operation name and pending range with optional company and
 * entity IDs.
 */
namespace SyriVia.Services.Fiscal;

public sealed record FiscalExecutionScope
{
    public required string Operation { get; init; }
    public required FiscalPendingRange Range { get; init; }
    public int? CompanyId { get; init; }
    public long? EntityId { get; init; }
}
