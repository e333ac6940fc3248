/*
 * Classifies a certificate failure as local, transmitter or signing, using a structured SEFAZ code
 * or else a code prefixed to the message text.
 */
using System;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.Funcoes.Certificados
{
    public static class CertificateErrorClassifier
    {
        /// <summary>
        /// Matches three leading digits followed by a colon or hyphen, so "285: ..." yields 285.
        /// </summary>
        private static readonly Regex SefazPrefix = new(@"^\s*(?<code>\d{3})\s*[:\-]", RegexOptions.Compiled);
        /// <summary>
        /// Matches local codes S001 to S005 in any case; the word boundary rejects longer tokens
        /// such as S0012.
        /// </summary>
        private static readonly Regex LocalPrefix = new(@"^\s*(?<code>S00[1-5])(?:\s*[:\-]|\b)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        public static CertificateErrorClassification Classify(string? message, int? structuredSefazCode = null)
        {
            // A structured code, even 0, skips message parsing, so a local prefix in the message
            // is then ignored.
            var code = structuredSefazCode?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(code))
            {
                var local = LocalPrefix.Match(message ?? string.Empty);
                if (local.Success)
                    return new CertificateErrorClassification { Kind = CertificateErrorKind.Local, Code = local.Groups["code"].Value.ToUpperInvariant() };
                var prefix = SefazPrefix.Match(message ?? string.Empty);
                code = prefix.Success ? prefix.Groups["code"].Value : string.Empty;
            }

            // Only 280–286 and 290–296 classify; anything else, such as 297, yields the default
            // result with an empty Code.
            if (int.TryParse(code, out var value))
            {
                if (value is >= 280 and <= 286)
                    return new CertificateErrorClassification { Kind = CertificateErrorKind.Transmitter, Code = value.ToString() };
                if (value is >= 290 and <= 296)
                    return new CertificateErrorClassification { Kind = CertificateErrorKind.Signing, Code = value.ToString() };
            }
            return new CertificateErrorClassification();
        }
    }
}
