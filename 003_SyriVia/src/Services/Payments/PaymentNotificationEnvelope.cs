namespace SyriVia.Services.Payments;

public sealed class PaymentNotificationEnvelope { }
