/*
 * Checks a cancellation reason after trimming it into normalizedReason, with null becoming empty.
 * It returns a failed InvalidReason result when the text is under 15 or over 255 characters. A
 * null return means the reason passed, so callers test for null before going on.
 */
namespace SyriVia.BusinessObject
{
    public static class InvoiceCancellationReasonPolicy
    {
        public static InvoiceCancellationResultBO Validate(string reason, out string normalizedReason)
        {
            normalizedReason = (reason ?? string.Empty).Trim();
            if (normalizedReason.Length < 15)
            {
                return InvoiceCancellationResultBO.Failed(
                    InvoiceCancellationReasonCodes.InvalidReason,
                    "O motivo do cancelamento deve ter no mínimo 15 caracteres.");
            }

            if (normalizedReason.Length > 255)
            {
                return InvoiceCancellationResultBO.Failed(
                    InvoiceCancellationReasonCodes.InvalidReason,
                    "O motivo do cancelamento deve ter no máximo 255 caracteres.");
            }

            return null;
        }
    }
}
