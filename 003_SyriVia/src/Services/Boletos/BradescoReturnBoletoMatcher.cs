/*
 * Finds the local boleto that one Bradesco return item refers to and reports a status, the chosen
 * boleto and a message. Candidates are first reduced to non-null, non-cancelled records, one per
 * BoletoID. The item's nosso número base is the primary key. When that is empty, the document
 * number is used instead, and a hit must also agree on value and due date. Several nosso número
 * hits go to ResolveMultipleMatches, which narrows them by document number and then by value and
 * date. Every key is compared only after NormalizeNossoNumeroBase reduces it to digits with no
 * leading zeros.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyriVia.Services.Boletos
{
    /// <summary>
    /// Outcome of Match. On the document-number path NossoNumeroBase is empty unless the result is
    /// Matched, where it is taken from the matched boleto.
    /// </summary>
    public sealed class BradescoReturnBoletoMatchResult
    {
        public BradescoReturnBoletoMatchStatus Status { get; set; }
        public Classes.AcessoDados.Financeiro.Boletos Boleto { get; set; }
        public string NossoNumeroBase { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    public static class BradescoReturnBoletoMatcher
    {
        /// <summary>
        /// Keeps only the digits, then drops leading zeros, so "00.012-3" becomes "123". Null,
        /// blank, digit-free or all-zero input yields an empty string, which callers treat as
        /// having no key.
        /// </summary>
        public static string NormalizeNossoNumeroBase(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            string digits = new string(value.Trim().Where(char.IsDigit).ToArray());
            if (string.IsNullOrWhiteSpace(digits)) return string.Empty;

            string normalized = digits.TrimStart('0');
            return string.IsNullOrWhiteSpace(normalized) ? string.Empty : normalized;
        }

        public static BradescoReturnBoletoMatchResult Match(
            BoletoReturnReadItem item,
            IEnumerable<Classes.AcessoDados.Financeiro.Boletos> candidates)
        {
            if (item == null) return NoTarget(string.Empty, "Item do retorno Bradesco não informado.");

            // Keeps only records whose Cancelado equals false and the first record per BoletoID,
            // so a boleto listed twice is not counted as two matches.
            var safeCandidates = (candidates ?? Enumerable.Empty<Classes.AcessoDados.Financeiro.Boletos>())
                .Where(candidate => candidate != null && candidate.Cancelado == false)
                .GroupBy(candidate => candidate.BoletoID)
                .Select(group => group.First())
                .ToList();

            string nossoNumeroBase = NormalizeNossoNumeroBase(item.NossoNumeroBase);
            if (!string.IsNullOrWhiteSpace(nossoNumeroBase))
            {
                var matches = safeCandidates
                    .Where(candidate => string.Equals(NormalizeNossoNumeroBase(candidate.NossoNumero), nossoNumeroBase, StringComparison.Ordinal))
                    .ToList();
                // A single nosso número hit is accepted without checking value or date. With no
                // hit, the method stops here and never tries the document number.
                if (matches.Count == 1) return Matched(nossoNumeroBase, matches[0]);
                if (matches.Count > 1) return ResolveMultipleMatches(item, nossoNumeroBase, matches);
                return NoTarget(nossoNumeroBase, "Nosso Número Bradesco " + nossoNumeroBase + " não existe no V2.");
            }

            // Reached only when the item's base normalizes to empty.
            string numeroDocumento = NormalizeNossoNumeroBase(item.NumeroDocumento);
            if (string.IsNullOrWhiteSpace(numeroDocumento))
            {
                return NoTarget(string.Empty, "Retorno Bradesco sem Nosso Número base e sem Número do Documento.");
            }

            var documentMatches = safeCandidates
                .Where(candidate => string.Equals(NormalizeNossoNumeroBase(candidate.NumeroDocumento), numeroDocumento, StringComparison.Ordinal))
                .ToList();
            if (!documentMatches.Any())
            {
                return NoTarget(string.Empty, "Número do Documento Bradesco " + numeroDocumento + " não existe no V2.");
            }

            // Unlike a unique nosso número hit, a document-number hit must also agree on value and
            // due date.
            var valueMatches = documentMatches
                .Where(candidate => HasCompatibleValue(item, candidate) && HasCompatibleDueDate(item, candidate))
                .ToList();
            if (valueMatches.Count == 1) return Matched(NormalizeNossoNumeroBase(valueMatches[0].NossoNumero), valueMatches[0]);
            if (valueMatches.Count > 1) return Ambiguous(string.Empty, "Mais de um boleto corresponde ao Número do Documento Bradesco " + numeroDocumento + ".");

            // Document hits exist but none agrees on both value and date, so the first of them is
            // reported as the divergent boleto.
            return Divergent(
                documentMatches[0],
                string.Empty,
                "O Número do Documento Bradesco " + numeroDocumento + " diverge em valor ou vencimento do boleto local.");
        }

        /// <summary>
        /// Narrows by document number only if that leaves at least one candidate, then requires
        /// value and date agreement. For example, three hits, two sharing the document number and
        /// one of those agreeing on value and date, give Matched.
        /// </summary>
        private static BradescoReturnBoletoMatchResult ResolveMultipleMatches(
            BoletoReturnReadItem item,
            string nossoNumeroBase,
            List<Classes.AcessoDados.Financeiro.Boletos> matches)
        {
            string numeroDocumento = NormalizeNossoNumeroBase(item.NumeroDocumento);
            var narrowed = matches;

            if (!string.IsNullOrWhiteSpace(numeroDocumento))
            {
                var documentMatches = matches
                    .Where(candidate => string.Equals(NormalizeNossoNumeroBase(candidate.NumeroDocumento), numeroDocumento, StringComparison.Ordinal))
                    .ToList();
                if (documentMatches.Any()) narrowed = documentMatches;
            }

            var compatibleValueAndDate = narrowed
                .Where(candidate => HasCompatibleValue(item, candidate) && HasCompatibleDueDate(item, candidate))
                .ToList();
            if (compatibleValueAndDate.Count == 1) return Matched(nossoNumeroBase, compatibleValueAndDate[0]);
            // Reports matches[0], the first unnarrowed hit, not the first narrowed one.
            if (!compatibleValueAndDate.Any()) return Divergent(matches[0], nossoNumeroBase, "Boletos locais com Nosso Número " + nossoNumeroBase + " divergem em valor ou vencimento do retorno.");
            return Ambiguous(nossoNumeroBase, "Mais de um boleto local corresponde exatamente ao Nosso Número Bradesco " + nossoNumeroBase + ".");
        }

        /// <summary>
        /// Agreement is within one cent: 100.00 against 100.01 passes, 100.02 fails. A non-positive
        /// return value or a missing local value never agrees.
        /// </summary>
        private static bool HasCompatibleValue(BoletoReturnReadItem item, Classes.AcessoDados.Financeiro.Boletos candidate)
        {
            if (item.ValorTitulo <= 0 || candidate.ValorDocumento == null) return false;
            return Math.Abs(candidate.ValorDocumento.Value - item.ValorTitulo) <= 0.01M;
        }

        private static bool HasCompatibleDueDate(BoletoReturnReadItem item, Classes.AcessoDados.Financeiro.Boletos candidate)
        {
            // A missing return date or a local DateTime.MinValue never agrees. Only the calendar
            // date is compared, and time of day is ignored.
            if (item.DataVencimento == null || candidate.DataVencimento == DateTime.MinValue) return false;
            return candidate.DataVencimento.Date == item.DataVencimento.Value.Date;
        }

        /// <summary>
        /// Matched carries no message, while NoTarget and Ambiguous carry no boleto.
        /// </summary>
        private static BradescoReturnBoletoMatchResult Matched(string nossoNumeroBase, Classes.AcessoDados.Financeiro.Boletos boleto)
        {
            return new BradescoReturnBoletoMatchResult
            {
                Status = BradescoReturnBoletoMatchStatus.Matched,
                Boleto = boleto,
                NossoNumeroBase = nossoNumeroBase
            };
        }

        private static BradescoReturnBoletoMatchResult NoTarget(string nossoNumeroBase, string message)
        {
            return new BradescoReturnBoletoMatchResult
            {
                Status = BradescoReturnBoletoMatchStatus.NoLocalTarget,
                NossoNumeroBase = nossoNumeroBase,
                Message = message
            };
        }

        private static BradescoReturnBoletoMatchResult Ambiguous(string nossoNumeroBase, string message)
        {
            return new BradescoReturnBoletoMatchResult
            {
                Status = BradescoReturnBoletoMatchStatus.Ambiguous,
                NossoNumeroBase = nossoNumeroBase,
                Message = message
            };
        }

        /// <summary>
        /// The only non-match result that also carries a boleto, so the caller can see which local
        /// record diverged.
        /// </summary>
        private static BradescoReturnBoletoMatchResult Divergent(
            Classes.AcessoDados.Financeiro.Boletos boleto,
            string nossoNumeroBase,
            string message)
        {
            return new BradescoReturnBoletoMatchResult
            {
                Status = BradescoReturnBoletoMatchStatus.Divergent,
                Boleto = boleto,
                NossoNumeroBase = nossoNumeroBase,
                Message = message
            };
        }
    }
}
