namespace SyriVia.Services.Payments;

/// <summary>
/// A payment notification as the web host received it: the route it came in on
/// ("Payments/Notification/{gateway}/{payment type}", see Utils.GetPaymentNotificationUrl), the raw
/// body, its content type, the headers worth keeping and the caller's address. Logged with the
/// settlement (PagamentoLogs).
/// </summary>
public sealed class PaymentNotificationEnvelope
{
    public string Route { get; set; } = string.Empty;
    public string ContentType { get; set; } = "application/json";
    public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public string RawBody { get; set; } = string.Empty;
    public string? RemoteIp { get; set; }
}
