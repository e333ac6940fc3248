/*
 * Holds the IBS and CBS section of one item, grouped by the headings below into UF, municipal,
 * CBS, Mono, credit, adjustment, government-purchase, regular and presumed-credit blocks. Keys,
 * codes, BaseCalculo and ValorIBS are plain values, while the block members are nullable, so null
 * can record that a block was left out, separately from a zero amount. Nothing here computes a
 * value from a rate and a base, or checks that a block is complete; each property keeps exactly
 * what was assigned. NFModelo5565_Itens reaches an instance through its Itens_IBSCBS property.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Itens_IBSCBS
    {
        public long ID { get; set; }
        public Guid GUID { get; set; }
        /// <summary>
        /// NFItenID and NotaFiscalID share name and long type with the keys on NFModelo5565_Itens,
        /// but nothing here copies them from that item; a caller has to set them.
        /// </summary>
        public long NFItenID { get; set; }
        public long NotaFiscalID { get; set; }
        public int CadastroID { get; set; }

        /// <summary>
        /// CST and ClassificacaoTributaria are strings, so leading zeros survive. The item class
        /// keeps its other CST codes as ints, where "04" would become 4.
        /// </summary>
        public string CST { get; set; }
        public string ClassificacaoTributaria { get; set; }
        /// <summary>
        /// Nullable int: null means no indicator was given, distinct from 0.
        /// </summary>
        public int? IndicadorDoacao { get; set; }
        
        /// <summary>
        /// Reads 0 when unset and cannot mark "not given" the way the nullable members below can.
        /// </summary>
        public decimal BaseCalculo { get; set; }

        /// <summary>
        /// Not summed from the UF and Mun parts: with ValorIBSUF 10 and ValorIBSMun 5, this still
        /// reads 0 until assigned.
        /// </summary>
        public decimal ValorIBS { get; set; }

        // IBS UF
        public decimal? AliqIBSUF { get; set; }
        /// <summary>
        /// Each rate, value, deferral, return and reduction member is set on its own. A rate and
        /// BaseCalculo together do not fill ValorIBSUF, and the same holds for the Mun and CBS
        /// blocks.
        /// </summary>
        public decimal? ValorIBSUF { get; set; }
        public decimal? IBSUF_Dif { get; set; }
        public decimal? IBSUF_PercDif { get; set; }
        public decimal? IBSUF_Dev { get; set; }
        public decimal? IBSUF_PercRed { get; set; }

        // IBS Mun
        public decimal? AliqIBSMun { get; set; }
        public decimal? ValorIBSMun { get; set; }
        public decimal? IBSMun_Dif { get; set; }
        public decimal? IBSMun_PercDif { get; set; }
        public decimal? IBSMun_Dev { get; set; }
        public decimal? IBSMun_PercRed { get; set; }

        // CBS
        public decimal? AliqCBS { get; set; }
        public decimal? ValorCBS { get; set; }
        public decimal? CBS_Dif { get; set; }
        public decimal? CBS_PercDif { get; set; }
        public decimal? CBS_Dev { get; set; }
        public decimal? CBS_PercRed { get; set; }

        // Estorno/Créditos
        public decimal? IBS_Estorno { get; set; }
        public decimal? CBS_Estorno { get; set; }

        // Monofásico Principal
        public decimal? Mono_Qtd { get; set; }
        public decimal? Mono_AdRemIBS { get; set; }
        public decimal? Mono_AdRemCBS { get; set; }
        public decimal? Mono_ValorIBS { get; set; }
        public decimal? Mono_ValorCBS { get; set; }

        // Monofásico Retenção
        public decimal? MonoReten_Qtd { get; set; }
        public decimal? MonoReten_AdRemIBS { get; set; }
        public decimal? MonoReten_ValorIBS { get; set; }
        public decimal? MonoReten_AdRemCBS { get; set; }
        public decimal? MonoReten_ValorCBS { get; set; }

        // Monofásico Retido Anteriormente
        public decimal? MonoRet_Qtd { get; set; }
        public decimal? MonoRet_AdRemIBS { get; set; }
        public decimal? MonoRet_ValorIBS { get; set; }
        public decimal? MonoRet_AdRemCBS { get; set; }
        public decimal? MonoRet_ValorCBS { get; set; }

        // Monofásico Diferido
        public decimal? MonoDif_PercIBS { get; set; }
        public decimal? MonoDif_ValorIBS { get; set; }
        public decimal? MonoDif_PercCBS { get; set; }
        public decimal? MonoDif_ValorCBS { get; set; }

        // Monofásico Totais
        public decimal? Mono_TotIBSMonoItem { get; set; }
        public decimal? Mono_TotCBSMonoItem { get; set; }

        // Transferência de Crédito
        public decimal? TransfCred_ValorIBS { get; set; }
        public decimal? TransfCred_ValorCBS { get; set; }

        // Ajustes de Competência
        public string AjusteCompet_CompetApur { get; set; }
        public decimal? AjusteCompet_ValorIBS { get; set; }
        public decimal? AjusteCompet_ValorCBS { get; set; }

        // Compra Governamental
        public decimal? TribCompraGov_AliqIBSUF { get; set; }
        public decimal? TribCompraGov_ValorIBSUF { get; set; }
        public decimal? TribCompraGov_AliqIBSMun { get; set; }
        public decimal? TribCompraGov_ValorIBSMun { get; set; }
        public decimal? TribCompraGov_AliqCBS { get; set; }
        public decimal? TribCompraGov_ValorCBS { get; set; }

        // Tributação Regular
        public string TribReg_CSTReg { get; set; }
        public string TribReg_ClassificacaoTributariaReg { get; set; }
        public decimal? TribReg_AliqEfetUF { get; set; }
        public decimal? TribReg_ValorUF { get; set; }
        public decimal? TribReg_AliqEfetMun { get; set; }
        public decimal? TribReg_ValorMun { get; set; }
        public decimal? TribReg_AliqEfetCBS { get; set; }
        public decimal? TribReg_ValorCBS { get; set; }

        // Crédito Presumido
        public decimal? CredPres_Base { get; set; }
        public string CredPres_Codigo { get; set; }
        public decimal? CredPres_IBS { get; set; }
        public decimal? CredPres_PercIBS { get; set; }
        public decimal? CredPres_IBS_CondSus { get; set; }
        public decimal? CredPres_CBS { get; set; }
        public decimal? CredPres_PercCBS { get; set; }
        public decimal? CredPres_CBS_CondSus { get; set; }

        // Crédito Presumido ZFM
        public string CredPresZFM_CompetApur { get; set; }
        /// <summary>
        /// Nullable int type code; null when not given, separate from 0.
        /// </summary>
        public int? CredPresZFM_Tipo { get; set; }
        public decimal? CredPresZFM_Valor { get; set; }
    }
}
