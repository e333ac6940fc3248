/*
 * Holds the IBS/CBS tax data of one item as a tree of plain serializable objects. IBSCBS carries
 * the CST, the classification and an optional donation indicator, and points to an IBSCBS_Geral.
 * That object holds the base, the total ValorIBS, and optional blocks for UF, municipality and
 * CBS, plus blocks for government purchase, regular taxation and credit reversal. No type computes
 * anything: every amount is stored as the caller sets it. Every nested reference starts null, so
 * readers must check each block before use.
 */
using System;

namespace NFModelo62_lib.ItemNF.Impostos
{
    // ------------------------ IBS / CBS ------------------------
    [Serializable]
    public class IBSCBS
    {
        public string CST { get; set; }
        public string ClassificacaoTributaria { get; set; }
        /// <summary>
        /// Nullable so that an indicator that was never set stays distinct from an explicit zero.
        /// </summary>
        public int? IndicadorDoacao { get; set; }
        public IBSCBS_Geral Geral { get; set; }

        /// <summary>
        /// Geral starts null, so code that sets Geral.BaseCalculo must first assign a new
        /// IBSCBS_Geral or it throws NullReferenceException.
        /// </summary>
        public IBSCBS()
        {
            Geral = null;
            IndicadorDoacao = null;
        }
    }

    /// <summary>
    /// Every nested type also carries Serializable, because a formatter that requires the attribute
    /// fails on the first unmarked type it reaches in the IBSCBS graph.
    /// </summary>
    [Serializable]
    public class IBSCBS_Geral
    {
        public decimal BaseCalculo { get; set; }
        public IBSCBS_UF IBSUF { get; set; }
        public IBSCBS_Municipio IBSMun { get; set; }
        /// <summary>
        /// ValorIBS is stored on its own; no code here sums IBSUF.Valor and IBSMun.Valor into it,
        /// so the caller must keep them consistent.
        /// </summary>
        public decimal ValorIBS { get; set; }
        public IBSCBS_CBS CBS { get; set; }
        public IBSCBS_TribCompraGov TribCompraGov { get; set; }
        public IBSCBS_TribRegular TribRegular { get; set; }
        public IBSCBS_EstornoCred EstornoCredito { get; set; }

        public IBSCBS_Geral()
        {
            IBSUF = null;
            IBSMun = null;
            CBS = null;
            TribCompraGov = null;
            TribRegular = null;
            EstornoCredito = null;
        }
    }

    /// <summary>
    /// IBSCBS_UF, IBSCBS_Municipio and IBSCBS_CBS have identical members. Diferimento, Devolucao
    /// and Reducao stay null until assigned, so a missing adjustment reads as null rather than as
    /// zero amounts.
    /// </summary>
    [Serializable]
    public class IBSCBS_UF
    {
        public decimal Aliquota { get; set; }
        public IBSCBS_Diferimento Diferimento { get; set; }
        public IBSCBS_Devolucao Devolucao { get; set; }
        public IBSCBS_Reducao Reducao { get; set; }
        public decimal Valor { get; set; }

        public IBSCBS_UF()
        {
            Diferimento = null;
            Devolucao = null;
            Reducao = null;
        }
    }

    [Serializable]
    public class IBSCBS_Municipio
    {
        public decimal Aliquota { get; set; }
        public IBSCBS_Diferimento Diferimento { get; set; }
        public IBSCBS_Devolucao Devolucao { get; set; }
        public IBSCBS_Reducao Reducao { get; set; }
        public decimal Valor { get; set; }

        public IBSCBS_Municipio()
        {
            Diferimento = null;
            Devolucao = null;
            Reducao = null;
        }
    }

    [Serializable]
    public class IBSCBS_CBS
    {
        public decimal Aliquota { get; set; }
        public IBSCBS_Diferimento Diferimento { get; set; }
        public IBSCBS_Devolucao Devolucao { get; set; }
        public IBSCBS_Reducao Reducao { get; set; }
        public decimal Valor { get; set; }

        public IBSCBS_CBS()
        {
            Diferimento = null;
            Devolucao = null;
            Reducao = null;
        }
    }

    [Serializable]
    public class IBSCBS_Diferimento
    {
        public decimal PercentualDiferimento { get; set; }
        public decimal ValorDiferimento { get; set; }
    }

    [Serializable]
    public class IBSCBS_Devolucao
    {
        public decimal ValorDevolvido { get; set; }
    }

    [Serializable]
    public class IBSCBS_Reducao
    {
        public decimal PercentualReducao { get; set; }
        public decimal AliquotaEfetiva { get; set; }
        public decimal AliquotaBase { get; set; }
    }

    [Serializable]
    public class IBSCBS_TribCompraGov
    {
        public decimal AliquotaIBSUF { get; set; }
        public decimal ValorIBSUF { get; set; }
        public decimal AliquotaIBSMun { get; set; }
        public decimal ValorIBSMun { get; set; }
        public decimal AliquotaCBS { get; set; }
        public decimal ValorCBS { get; set; }
    }

    /// <summary>
    /// Unlike the other blocks, TribRegular carries its own CST and classification strings next to
    /// the effective rates and values for UF, municipality and CBS.
    /// </summary>
    [Serializable]
    public class IBSCBS_TribRegular
    {
        public string CSTReg { get; set; }
        public string ClassificacaoTributariaReg { get; set; }

        public decimal AliqEfetUF { get; set; }
        public decimal ValorUF { get; set; }

        public decimal AliqEfetMun { get; set; }
        public decimal ValorMun { get; set; }

        public decimal AliqEfetCBS { get; set; }
        public decimal ValorCBS { get; set; }
    }

    [Serializable]
    public class IBSCBS_EstornoCred
    {
        public decimal ValorIBSEstornado { get; set; }
        public decimal ValorCBSEstornado { get; set; }
    }
}
