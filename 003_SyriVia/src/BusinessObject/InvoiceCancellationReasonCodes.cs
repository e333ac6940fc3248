/*
 * String codes stored in InvoiceCancellationResultBO.ReasonCode. Queued marks success, Failed is
 * the fallback for a blank code, and InvalidReason comes from reason validation.
 */
namespace SyriVia.BusinessObject
{
    public static class InvoiceCancellationReasonCodes
    {
        public const string Queued = "Queued";
        public const string AlreadyPending = "AlreadyPending";
        public const string AlreadyCancelled = "AlreadyCancelled";
        public const string NotSent = "NotSent";
        public const string InvalidReason = "InvalidReason";
        public const string NotAllowed = "NotAllowed";
        public const string NotFound = "NotFound";
        public const string Failed = "Failed";
    }
}
