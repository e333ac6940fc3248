/*
 * Kebab-case keys for realtime payment notifications, with paid and released events for
 * habilitation and monthly charges.
 */
namespace SyriVia.Services.Payments;

public static class PaymentRealtimeNotificationTypes
{
    public const string HabilitationPaid = "habilitation-paid";
    public const string HabilitationReleased = "habilitation-released";
    public const string MonthlyPaid = "monthly-paid";
    public const string MonthlyReleased = "monthly-released";
}
