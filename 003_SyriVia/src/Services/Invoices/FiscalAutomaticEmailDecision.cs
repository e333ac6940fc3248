/*
 * Two immutable results for automatic fiscal e-mail: one says whether sending is allowed, the
 * other whether a message was queued. Blocked copies a decision's Disabled flag and message. That
 * keeps a switched-off setting distinguishable from a failure after the decision becomes an
 * enqueue result.
 */
namespace SyriVia.Services.Invoices;

public sealed record FiscalAutomaticEmailDecision(bool Allowed, bool Disabled, string Message)
{
    public static FiscalAutomaticEmailDecision Enabled() => new(true, false, string.Empty);
    public static FiscalAutomaticEmailDecision Suppressed(string message) => new(false, true, message);
    public static FiscalAutomaticEmailDecision Failure(string message) => new(false, false, message);
}

public sealed record FiscalEmailEnqueueResult(bool Enqueued, bool Disabled, string Message)
{
    public static FiscalEmailEnqueueResult Queued() => new(true, false, string.Empty);
    public static FiscalEmailEnqueueResult Failure(string message) => new(false, false, message);
    public static FiscalEmailEnqueueResult Blocked(FiscalAutomaticEmailDecision decision)
        => new(false, decision.Disabled, decision.Message);
}
