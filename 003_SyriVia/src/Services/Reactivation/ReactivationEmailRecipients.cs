/*
 * Builds semicolon-separated recipient lists for reactivation emails: Internal returns the two
 * fixed internal addresses, and Welcome puts the customer first, followed by them, or returns
 * empty when the customer has none.
 */
namespace SyriVia.Services.Reactivation;

internal static class ReactivationEmailRecipients
{
    private const string SupportEmail = "suporte@empresa.example";
    private const string FinancialEmail = "financeiro@empresa.example";

    internal static string Internal() => Join(SupportEmail, FinancialEmail);

    internal static string Welcome(string customerEmail)
    {
        var customer = Join(customerEmail);
        return string.IsNullOrWhiteSpace(customer) ? string.Empty : Join(customer, SupportEmail, FinancialEmail);
    }

    /// <summary>
    /// Each input may hold several entries separated by comma or semicolon; entries are trimmed,
    /// blanks dropped and case-insensitive duplicates removed, e.g. " a;A, b" yields "a;b".
    /// </summary>
    private static string Join(params string[] emails)
    {
        return string.Join(
            ";",
            emails
                .SelectMany(email => (email ?? string.Empty).Split([',', ';'], StringSplitOptions.RemoveEmptyEntries))
                .Select(email => email.Trim())
                .Where(email => !string.IsNullOrWhiteSpace(email))
                .Distinct(StringComparer.OrdinalIgnoreCase));
    }
}
