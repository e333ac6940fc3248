/*
 * Outcome of an invoice cancellation request. Succeeded sets ReasonCode to Queued, while Failed
 * puts Failed in place of a blank or null code; both turn a null message into an empty string. A
 * new instance starts unsuccessful with code Failed.
 */
namespace SyriVia.BusinessObject
{
    public sealed class InvoiceCancellationResultBO
    {
        public bool Success { get; set; }
        public string ReasonCode { get; set; } = InvoiceCancellationReasonCodes.Failed;
        public string Message { get; set; } = string.Empty;

        public static InvoiceCancellationResultBO Succeeded(string message) => new()
        {
            Success = true,
            ReasonCode = InvoiceCancellationReasonCodes.Queued,
            Message = message ?? string.Empty
        };

        public static InvoiceCancellationResultBO Failed(string reasonCode, string message) => new()
        {
            Success = false,
            ReasonCode = string.IsNullOrWhiteSpace(reasonCode)
                ? InvoiceCancellationReasonCodes.Failed
                : reasonCode,
            Message = message ?? string.Empty
        };
    }
}
