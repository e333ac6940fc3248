/*
 * Holds IBS and CBS totals for one fiscal note record, linked by NotaFiscalID, as auto-properties
 * with no logic. Unlike the other totals class, it keeps no creation user or date beyond
 * CadastroID.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Totais_IBSCBS
    {
        public long ID { get; set; }
        public Guid GUID { get; set; }
        public long NotaFiscalID { get; set; }
        public int CadastroID { get; set; }
        public decimal Base_IBSCBS { get; set; }
        public decimal Valor_IBS { get; set; }
        public decimal Valor_IBS_UF { get; set; }
        public decimal Valor_IBS_Mun { get; set; }
        /// <summary>
        /// Stored, not computed: Valor_IBS_UF 30 and Valor_IBS_Mun 20 leave this at 0 until the
        /// caller sets it to 50.
        /// </summary>
        public decimal Valor_IBS_Total { get; set; }
        public decimal Valor_CBS { get; set; }
        /// <summary>
        /// The remaining amounts are stored independently; unset ones read 0, which cannot be told
        /// apart from a real zero.
        /// </summary>
        public decimal IBS_UF_Diferimento { get; set; }
        public decimal IBS_Mun_Diferimento { get; set; }
        public decimal CBS_Diferimento { get; set; }
        public decimal IBS_UF_Devolucao { get; set; }
        public decimal IBS_Mun_Devolucao { get; set; }
        public decimal CBS_Devolucao { get; set; }
        public decimal IBS_Estorno { get; set; }
        public decimal CBS_Estorno { get; set; }
        public decimal Total_IBS_Mono { get; set; }
        public decimal Total_CBS_Mono { get; set; }
        public decimal IBS_CredPres { get; set; }
        public decimal IBS_CredPresCondSus { get; set; }
        public decimal CBS_CredPres { get; set; }
        public decimal CBS_CredPresCondSus { get; set; }
        public decimal Total_IBS_MonoReten { get; set; }
        public decimal Total_CBS_MonoReten { get; set; }
        public decimal Total_IBS_MonoRet { get; set; }
        public decimal Total_CBS_MonoRet { get; set; }
    }
}
