/*
 * Carries one receivable lookup result with every member nullable; Agrupar checks ContaReceberID,
 * PessoaID and DataVencimento for null before using them.
 */
using System;

namespace SyriVia.Classes.AcessoDados.MenuSync
{
    public class FinanceInfo
    {
        public int? ContaReceberID { get; set; }
        public DateTime? DataVencimento { get; set; }
        public decimal? Valor { get; set; }
        public string DataVencimentoStr { get; set; }
        public long? PessoaID { get; set; }
        public string Descricao { get; set; }
    }
}
