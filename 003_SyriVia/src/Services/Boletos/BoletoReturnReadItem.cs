/*
 * Holds one title read from a bank return file: the nosso número in raw, base, digit and formatted
 * forms, plus document number, amounts, dates, the movement code and its reasons. Strings default
 * to empty and the reasons list to a new list, so readers need no null checks.
 */
using System;
using System.Collections.Generic;

namespace SyriVia.Services.Boletos
{
    public class BoletoReturnReadItem
    {
        public string NossoNumero { get; set; } = string.Empty;
        /// <summary>
        /// BradescoReturnBoletoMatcher tries this key first, after stripping non-digits and leading
        /// zeros.
        /// </summary>
        public string NossoNumeroBase { get; set; } = string.Empty;
        public string NossoNumeroDigito { get; set; } = string.Empty;
        public string NossoNumeroFormatado { get; set; } = string.Empty;
        public string NumeroDocumento { get; set; } = string.Empty;
        public string LinhaDigitavel { get; set; } = string.Empty;
        public decimal ValorTitulo { get; set; }
        public decimal ValorPago { get; set; }
        public DateTime? DataVencimento { get; set; }
        public DateTime? DataCredito { get; set; }
        public string CodigoMovimentoRetorno { get; set; } = string.Empty;
        public string DescricaoMovimentoRetorno { get; set; } = string.Empty;
        public List<string> MotivosOcorrencia { get; set; } = new List<string>();
    }
}
