namespace SyriVia.Services.Payments;

public class PaymentNotificationService { }
