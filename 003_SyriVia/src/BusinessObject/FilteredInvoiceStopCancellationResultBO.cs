/*
 * Reports a filtered stop of invoice cancellation as counts of matched, eligible, ignored, blocked
 * and stopped invoices, with the single-month requirement, summary, protocol and message. Allowed
 * starts true.
 */
namespace SyriVia.BusinessObject
{
    public class FilteredInvoiceStopCancellationResultBO
    {
        public bool Allowed { get; set; } = true;
        public long MatchedCount { get; set; }
        public long EligibleCount { get; set; }
        public long IgnoredCount { get; set; }
        public long BlockedByProcessingCount { get; set; }
        public long StoppedCount { get; set; }
        public bool RequiresSingleMonth { get; set; }
        public int MaxWithoutMonthlyFilter { get; set; } = 1000;
        public string PeriodSummary { get; set; } = string.Empty;
        public string Protocol { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }
}
