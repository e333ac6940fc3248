/*
 * Builds bounded, single-line history texts for a fiscal note recovered after a
 * duplicate-submission response. There is a success form and a failure form, and only the failure
 * form adds the validation reason. Each field passes through Normalize, which collapses whitespace
 * and control characters and substitutes a Portuguese fallback, and Limit then caps the whole
 * text. The original SEFAZ return is capped on its own at 1800 characters before joining, leaving
 * room for the other fields under the 4000-character total. Any formatting exception is caught and
 * replaced by a fixed message.
 */
using System.Globalization;
using System.Text;

namespace SyriVia.Services.Invoices
{
    public static class FiscalDuplicateRecoveryHistoryFormatter
    {
        public const int MaxHistoryLength = 4000;
        public const int MaxOriginalReturnLength = 1800;

        public static string CreateSuccess(FiscalDuplicateRecoveryHistoryData data)
        {
            try
            {
                // A null data object is replaced by an empty one, so every field prints its
                // fallback instead of throwing.
                data ??= new FiscalDuplicateRecoveryHistoryData();
                return Limit(
                    "Nota fiscal marcada como autorizada após recuperação por duplicidade. "
                    + CreateDetails(data, includeValidationReason: false),
                    MaxHistoryLength);
            }
            catch
            {
                return "Nota fiscal marcada como autorizada após recuperação por duplicidade. "
                    + "Detalhes adicionais não puderam ser formatados.";
            }
        }

        public static string CreateFailure(FiscalDuplicateRecoveryHistoryData data)
        {
            try
            {
                data ??= new FiscalDuplicateRecoveryHistoryData();
                return Limit(
                    "Duplicidade detectada, mas não autoaceita. "
                    + CreateDetails(data, includeValidationReason: true),
                    MaxHistoryLength);
            }
            catch
            {
                return "Duplicidade detectada, mas não autoaceita. Os detalhes da falha não puderam ser formatados.";
            }
        }

        public static string NormalizeOriginalReturn(string value)
        {
            return Limit(Normalize(value, "não informado"), MaxOriginalReturnLength);
        }

        /// <summary>
        /// Fields are joined with "; " in a fixed order and the text ends with a period. The
        /// validation reason sits between Série and the SEFAZ return, and only in the failure form.
        /// </summary>
        private static string CreateDetails(FiscalDuplicateRecoveryHistoryData data, bool includeValidationReason)
        {
            var parts = new System.Collections.Generic.List<string>
            {
                "Documento: " + Normalize(data.Documento, "não informado"),
                "Número: " + FormatPositive(data.Numero),
                "Série: " + FormatNonNegative(data.Serie)
            };
            if (includeValidationReason)
            {
                parts.Add("Motivo da validação: " + Normalize(data.MotivoValidacao, "não informado"));
            }
            parts.Add("Retorno original da SEFAZ: " + NormalizeOriginalReturn(data.RetornoOriginal));
            parts.Add("Chave autorizada/consultada: " + Normalize(data.Chave, "não informada"));
            parts.Add("Protocolo: " + Normalize(data.NumeroProtocolo, "não informado"));
            parts.Add("Status do protocolo: " + FormatStatus(data.StatusProtocolo));
            parts.Add("Motivo do protocolo: " + Normalize(data.MotivoProtocolo, "não informado"));
            parts.Add("dhAut: " + FormatDate(data.DataAutorizacao));
            return string.Join("; ", parts) + ".";
        }

        private static string Normalize(string value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            var builder = new StringBuilder(value.Length);
            var lastWasWhitespace = false;
            foreach (var character in value)
            {
                if (char.IsWhiteSpace(character) || char.IsControl(character))
                {
                    // Runs of whitespace or control characters become a single space, and leading
                    // ones add nothing because the builder is still empty. For example "  a\r\n b
                    // " becomes "a b".
                    if (!lastWasWhitespace && builder.Length > 0)
                    {
                        builder.Append(' ');
                    }
                    lastWasWhitespace = true;
                    continue;
                }

                builder.Append(character);
                lastWasWhitespace = false;
            }

            var normalized = builder.ToString().Trim();
            // Input made only of non-whitespace control characters passes IsNullOrWhiteSpace but
            // ends up empty here, so the fallback is returned.
            return normalized.Length == 0 ? fallback : normalized;
        }

        private static string Limit(string value, int maximumLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maximumLength)
            {
                return value ?? string.Empty;
            }
            // The ellipsis is one character long. With a 4000 limit the first 3999 characters are
            // kept, trailing spaces are trimmed and "…" is appended, so the result is at most 4000
            // characters.
            return value[..(maximumLength - "…".Length)].TrimEnd() + "…";
        }

        private static string FormatPositive(int? value)
        {
            // Null, zero and negative numbers all print as "não informado".
            return value is > 0 ? value.Value.ToString(CultureInfo.InvariantCulture) : "não informado";
        }

        private static string FormatNonNegative(int? value)
        {
            // Zero is accepted as a series, unlike the number and the protocol status, which must
            // be positive.
            return value is >= 0 ? value.Value.ToString(CultureInfo.InvariantCulture) : "não informada";
        }

        private static string FormatStatus(int? value)
        {
            return value is > 0 ? value.Value.ToString(CultureInfo.InvariantCulture) : "não informado";
        }

        private static string FormatDate(System.DateTime? value)
        {
            // A DateTime at its default value counts as missing. Otherwise the round-trip "O"
            // pattern keeps the full timestamp and its Kind.
            return value.HasValue && value.Value != default
                ? value.Value.ToString("O", CultureInfo.InvariantCulture)
                : "não informada";
        }
    }
}
