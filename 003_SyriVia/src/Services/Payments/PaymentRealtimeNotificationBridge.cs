/*
 * Holds one process-wide publisher delegate and forwards payment notifications to it, doing
 * nothing until Configure has set one.
 */
using System;
using System.Threading.Tasks;

namespace SyriVia.Services.Payments
{
    public static class PaymentRealtimeNotificationBridge
    {
        private static Func<PaymentRealtimeNotification, Task> _publisher;

        public static void Configure(Func<PaymentRealtimeNotification, Task> publisher)
        {
            _publisher = publisher;
        }

        public static async Task PublishAsync(PaymentRealtimeNotification notification)
        {
            // Copied to a local so a concurrent Configure call cannot swap the delegate between
            // the null check and the call.
            var publisher = _publisher;

            // Notifications without a positive company id are dropped silently.
            if (publisher == null || notification == null || notification.EmpresaID <= 0)
            {
                return;
            }

            try
            {
                await publisher(notification);
            }
            catch (Exception ex)
            {
                // Failures are only traced, so callers never see a publishing exception.
                System.Diagnostics.Trace.TraceWarning("Erro ao publicar atualização financeira em tempo real: " + ex.Message);
            }
        }
    }
}
