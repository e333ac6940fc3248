/*
 * Carries one audit record of an invoice e-mail send as settable properties, with no behaviour of
 * its own. Each new instance gets its own EventId and a UTC creation time, and callers may
 * overwrite both.
 */
using System;
using System.Text.Json.Serialization;

namespace SyriVia.Services.Invoices;

public sealed class InvoiceEmailAuditEvent
{
    public Guid AttemptId { get; set; }
    public int Sequence { get; set; }
    public Guid EventId { get; set; } = Guid.NewGuid();
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public int CompanyId { get; set; }
    public int Model { get; set; }
    public long InvoiceId { get; set; }
    public Guid? InvoiceGuid { get; set; }
    public string Number { get; set; }
    public string Series { get; set; }
    public string Origin { get; set; }
    public string Mode { get; set; }
    public int? UserId { get; set; }
    /// <summary>
    /// Only UserName is left out of System.Text.Json output when null. Other null properties are
    /// written unless the serializer options say otherwise.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string UserName { get; set; }
    public string Process { get; set; }
    public string Status { get; set; }
    public string Message { get; set; }
    public string Recipients { get; set; }
    public string Subject { get; set; }
    public string Attachments { get; set; }
    public string SmtpHost { get; set; }
    public int? SmtpPort { get; set; }
    public int? SmtpCode { get; set; }
}
