/*
 * Holds one inserted fiscal note's identifiers, number, series, access key, URL and money totals
 * as plain settable properties with no logic. NotaFiscalID and ID are separate 64-bit properties,
 * and nothing here links them. GUID is a string here, not a Guid.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122
{
    public class NFInseridas
    {
        public long NotaFiscalID { get; set; }
        public int NumeroNF { get; set; }
        public string Serie { get; set; }
        public decimal Total { get; set; }
        public decimal BaseCalculo { get; set; }
        public decimal ICMS { get; set; }
        public decimal TotalIsento { get; set; }
        public decimal ValorAproxTribFederais { get; set; }
        public decimal ValorAproxTribEstaduais { get; set; }
        public decimal ValorAproxTribMunicipais { get; set; }
        public string Chave { get; set; }
        public Int64 ID { get; set; }
        public string GUID { get; set; }
        public string Url { get; set; }

    }
}
