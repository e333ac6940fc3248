/*
 * Parses payment date text leniently and defines two mutable result objects for payment
 * notification handling and reconciliation. Parse tries exact Brazilian day-first formats, then
 * general invariant-culture parsing, then general pt-BR parsing, and returns null when the input
 * is blank or nothing matches. The result classes hold no shared state.
 */
using System;
using System.Text.Json.Serialization;

namespace SyriVia.Services.Payments;

internal static class PaymentDateParser
{
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    /// <summary>
    /// Every pattern puts the day before the month; FFFFFFF accepts zero to seven fractional-second
    /// digits and zzz an offset such as -03:00, so "5/3/2024 14:30" matches "d/M/yyyy H:mm" as 5
    /// March.
    /// </summary>
    private static readonly string[] BrazilianFormats =
    {
        "d/M/yyyy", "dd/MM/yyyy",
        "d/M/yyyy H:mm", "dd/MM/yyyy HH:mm",
        "d/M/yyyy H:mm:ss", "dd/MM/yyyy HH:mm:ss",
        "d/M/yyyy H:mm:ss.FFFFFFF", "dd/MM/yyyy HH:mm:ss.FFFFFFF",
        "d/M/yyyy'T'H:mm", "dd/MM/yyyy'T'HH:mm",
        "d/M/yyyy'T'H:mm:ss", "dd/MM/yyyy'T'HH:mm:ss",
        "d/M/yyyy'T'H:mm:ss.FFFFFFF", "dd/MM/yyyy'T'HH:mm:ss.FFFFFFF",
        "d/M/yyyy H:mm zzz", "dd/MM/yyyy HH:mm zzz",
        "d/M/yyyy H:mm:ss zzz", "dd/MM/yyyy HH:mm:ss zzz",
        "d/M/yyyy H:mm:ss.FFFFFFF zzz", "dd/MM/yyyy HH:mm:ss.FFFFFFF zzz",
        "d/M/yyyy'T'H:mmzzz", "dd/MM/yyyy'T'HH:mmzzz",
        "d/M/yyyy'T'H:mm:sszzz", "dd/MM/yyyy'T'HH:mm:sszzz",
        "d/M/yyyy'T'H:mm:ss.FFFFFFFzzz", "dd/MM/yyyy'T'HH:mm:ss.FFFFFFFzzz"
    };

    public static DateTime? Parse(string? value)
    {
        // Null becomes an empty string before trimming, so null, empty and whitespace-only input
        // all return null here.
        var text = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Exact day-first formats run first so "05/03/2024" reads as 5 March, not May 3;
        // AssumeLocal marks values without an offset as local time, and values with an offset are
        // converted to local time.
        if (DateTime.TryParseExact(text, BrazilianFormats, PtBr,
                global::System.Globalization.DateTimeStyles.AllowLeadingWhite |
                global::System.Globalization.DateTimeStyles.AllowTrailingWhite |
                global::System.Globalization.DateTimeStyles.AllowInnerWhite |
                global::System.Globalization.DateTimeStyles.AssumeLocal,
                out var exact))
            return exact;

        // Catches ISO-style text such as "2024-03-05T14:30:00Z" that no Brazilian pattern covers.
        if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                global::System.Globalization.DateTimeStyles.AllowLeadingWhite |
                global::System.Globalization.DateTimeStyles.AllowTrailingWhite |
                global::System.Globalization.DateTimeStyles.AllowInnerWhite |
                global::System.Globalization.DateTimeStyles.AssumeLocal,
                out var invariant))
            return invariant;

        // Last fallback, using pt-BR culture's own date patterns and month names.
        if (DateTime.TryParse(text, PtBr,
                global::System.Globalization.DateTimeStyles.AllowLeadingWhite |
                global::System.Globalization.DateTimeStyles.AllowTrailingWhite |
                global::System.Globalization.DateTimeStyles.AllowInnerWhite |
                global::System.Globalization.DateTimeStyles.AssumeLocal,
                out var brazil))
            return brazil;

        return null;
    }
}

public sealed class PaymentNotificationProcessResult
{
    public bool Success { get; set; }
    public bool IsBadRequest { get; set; }
    public string? ErrorCode { get; set; }
    public string? Message { get; set; }
    public object? ResponsePayload { get; set; }
}

public sealed class PaymentReconciliationResult
{
    public bool Success { get; set; }
    internal bool IgnoredWithoutLocalTarget { get; set; }
    public bool DuplicateStatus { get; set; }
    public bool StatusChanged { get; set; }
    public bool PaymentConfirmed { get; set; }
    public string? Message { get; set; }
    public Newtonsoft.Json.Linq.JObject? Payload { get; set; }
}
