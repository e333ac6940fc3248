/*
 * Computes the next boleto nosso número for a company and bank account from the numbers already
 * stored. ReadSummary runs one batch: SQL counts the non-cancelled boletos and finds the largest
 * all-digit number, and the few values containing non-digits are normalized in C# with the same
 * rules. Next combines that summary with the configured initial number and an optional minimum.
 * For Bradesco, stored numbers are cut down to an 11-digit core and the 11-digit limit is
 * enforced.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace SyriVia.Services.Billet
{
    internal static class BoletoNumberSequence
    {
        internal const long BradescoMaximum = 99_999_999_999;

        /// <summary>
        /// For Bradesco, values of 15 or more characters take characters 4 to 14, and 12-character
        /// values drop their last character. Values still over 11 characters, or equal to eleven
        /// nines, are left out of the maximum but still counted.
        /// </summary>
        internal const string SummarySql = @"
SELECT COUNT_BIG(*) AS Quantidade,
       MAX(CASE WHEN @Bradesco = 0 OR
                          (LEN(n.Numero) <= 11 AND n.Numero <> '99999999999')
                THEN TRY_CONVERT(bigint, NULLIF(n.Numero, '')) END) AS MaiorNumero
FROM dbo.Boletos b
CROSS APPLY (SELECT CASE
    WHEN b.NossoNumero COLLATE Latin1_General_BIN2 LIKE '%[^0-9]%' THEN NULL
    WHEN @Bradesco = 1 AND LEN(b.NossoNumero) >= 15 THEN SUBSTRING(b.NossoNumero, 4, 11)
    WHEN @Bradesco = 1 AND LEN(b.NossoNumero) = 12 THEN LEFT(b.NossoNumero, 11)
    ELSE b.NossoNumero END AS Numero) n
WHERE b.EmpresaID = @EmpresaID AND b.ContaBancariaID = @ContaBancariaID
  AND (b.Cancelado = 0 OR b.Cancelado IS NULL);

-- Somente formatos excepcionais atravessam a rede; a contagem acima já os inclui.
SELECT DISTINCT b.NossoNumero COLLATE Latin1_General_BIN2 AS NossoNumero
FROM dbo.Boletos b
WHERE b.EmpresaID = @EmpresaID AND b.ContaBancariaID = @ContaBancariaID
  AND (b.Cancelado = 0 OR b.Cancelado IS NULL)
  AND b.NossoNumero COLLATE Latin1_General_BIN2 LIKE '%[^0-9]%';";

        private static readonly Regex NonDigits = new(@"\D", RegexOptions.Compiled);

        internal static BoletoNumberSummary ReadSummary(
            SqlCommand command,
            int empresaId,
            int contaBancariaId,
            bool bradesco)
        {
            command.CommandText = SummarySql;
            command.Parameters.Clear();
            command.Parameters.Add("@EmpresaID", SqlDbType.Int).Value = empresaId;
            command.Parameters.Add("@ContaBancariaID", SqlDbType.Int).Value = contaBancariaId;
            command.Parameters.Add("@Bradesco", SqlDbType.Bit).Value = bradesco;
            using SqlDataReader reader = command.ExecuteReader();
            if (!reader.Read()) throw new InvalidOperationException("O banco não retornou o resumo da numeração dos boletos.");

            var summary = new BoletoNumberSummary
            {
                Count = reader.GetInt64(0),
                Maximum = reader.IsDBNull(1) ? null : reader.GetInt64(1),
            };
            if (!reader.NextResult()) throw new InvalidOperationException("O banco não retornou os formatos excepcionais da numeração.");
            while (reader.Read())
            {
                // The second result set is DISTINCT, so this counts distinct exceptional strings,
                // not rows.
                summary.ExceptionalValueCount++;
                long? number = Normalize(reader.GetString(0), bradesco);
                if (number.HasValue && (!summary.Maximum.HasValue || number > summary.Maximum))
                {
                    summary.Maximum = number;
                }
            }
            return summary;
        }

        /// <summary>
        /// Mirrors the SQL CROSS APPLY after stripping non-digits. For example, with Bradesco,
        /// "001-12345678901-2" has 15 digits and yields 12345678901. Values with no digits, or more
        /// than 19 digits, return null.
        /// </summary>
        internal static long? Normalize(string number, bool bradesco)
        {
            string digits = NonDigits.Replace(number ?? string.Empty, string.Empty);
            if (digits.Length is 0) return null;
            if (bradesco)
            {
                if (digits.Length >= 15) digits = digits.Substring(3, 11);
                else if (digits.Length == 12) digits = digits[..11];
                if (digits.Length > 11 || digits == "99999999999") return null;
            }

            return long.TryParse(digits, out long value) ? value : null;
        }

        internal static long InitialNumber(string configuredNumber)
        {
            string digits = NonDigits.Replace(configuredNumber ?? string.Empty, string.Empty);
            // A blank, unparsable or zero setting falls back to 1; for example, "00-0" gives 1.
            return long.TryParse(digits, out long number) && number > 0 ? number : 1;
        }

        internal static long Next(BoletoNumberSummary summary, long initial, bool bradesco, long minimum = 0)
        {
            // For example, initial 100, Count 3 and Maximum 150 give max(100, 151, 103) = 151.
            // With Maximum null and Count 5 the result is 105, so the count alone still moves past
            // values that could not be read. checked turns an overflow of maximum + 1 or initial +
            // Count into an OverflowException.
            long floor = initial - 1;
            long maximum = Math.Max(floor, summary.Maximum ?? initial - 1);
            long next = checked(Math.Max(Math.Max(initial, maximum + 1), initial + summary.Count));
            // The minimum can only raise the result, and the Bradesco cap is checked after it.
            next = Math.Max(next, minimum);
            if (bradesco && next > BradescoMaximum)
            {
                throw new InvalidOperationException(
                    "Limite de 11 dígitos do nosso número do Bradesco atingido para esta conta bancária.");
            }

            return next;
        }
    }

    internal sealed class BoletoNumberSummary
    {
        public long Count { get; set; }
        public long? Maximum { get; set; }
        public int ExceptionalValueCount { get; set; }
    }
}
