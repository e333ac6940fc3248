/*
 * Turns a free-text customer email field into a list of valid addresses for Asaas. The text is
 * split on semicolons and commas, and each piece is validated and lower-cased. Duplicates are
 * dropped, the first survivor becomes the primary email, and the rest are joined as additional
 * emails. NormalizeSingleEmail runs the same pipeline and keeps only the primary.
 */
using System.Linq;
using System.Net.Mail;

namespace SyriVia.Services.Asaas
{
    public sealed class AsaasEmailNormalizationResult
    {
        /// <summary>
        /// Null arguments become an empty string or empty array, so callers never see null
        /// properties.
        /// </summary>
        public AsaasEmailNormalizationResult(string primaryEmail, string additionalEmails, IReadOnlyList<string> validEmails)
        {
            PrimaryEmail = primaryEmail ?? string.Empty;
            AdditionalEmails = additionalEmails ?? string.Empty;
            ValidEmails = validEmails ?? Array.Empty<string>();
        }

        public string PrimaryEmail { get; }

        public string AdditionalEmails { get; }

        public IReadOnlyList<string> ValidEmails { get; }
    }

    public static class AsaasEmailNormalizer
    {
        private static readonly char[] Separators = new[] { ';', ',' };

        public static AsaasEmailNormalizationResult NormalizeCustomerEmails(string? value)
        {
            var validEmails = SplitEmailCandidates(value)
                .Select(TryNormalizeEmail)
                .Where(email => !string.IsNullOrWhiteSpace(email))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var primaryEmail = validEmails.Count > 0 ? validEmails[0] : string.Empty;
            var additionalEmails = validEmails.Count > 1
                ? string.Join(",", validEmails.Skip(1))
                : string.Empty;

            return new AsaasEmailNormalizationResult(primaryEmail, additionalEmails, validEmails.AsReadOnly());
        }

        public static string NormalizeSingleEmail(string? value)
        {
            return NormalizeCustomerEmails(value).PrimaryEmail;
        }

        private static IEnumerable<string> SplitEmailCandidates(string? value)
        {
            return (value ?? string.Empty)
                .Split(Separators, StringSplitOptions.RemoveEmptyEntries)
                .Select(email => email.Trim())
                .Where(email => !string.IsNullOrWhiteSpace(email));
        }

        /// <summary>
        /// Returns an empty string for any rejected candidate, which the caller filters out;
        /// MailAddress exceptions are swallowed the same way.
        /// </summary>
        private static string TryNormalizeEmail(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var trimmedValue = value.Trim();
            if (trimmedValue.Any(char.IsWhiteSpace) || trimmedValue.Count(c => c == '@') != 1)
            {
                return string.Empty;
            }

            try
            {
                var address = new MailAddress(trimmedValue);
                var normalized = address.Address;

                // Requiring the parsed address to equal the input rejects forms that MailAddress
                // accepts but rewrites, such as an address wrapped in angle brackets.
                if (!string.Equals(normalized, trimmedValue, StringComparison.OrdinalIgnoreCase))
                {
                    return string.Empty;
                }

                var atIndex = normalized.LastIndexOf('@');
                if (atIndex <= 0 || atIndex >= normalized.Length - 1)
                {
                    return string.Empty;
                }

                var domain = normalized[(atIndex + 1)..];
                // Domains without a dot, or starting or ending with one, are rejected even though
                // MailAddress accepted them.
                if (!domain.Contains('.') || domain.StartsWith(".") || domain.EndsWith("."))
                {
                    return string.Empty;
                }

                return normalized.ToLowerInvariant();
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
