/*
 * Holds plain data for the IBS/CBS tax calculation. IBSCBSConfig carries the configured CST,
 * classification, rates, government-purchase settings and rate reductions. IBSCBSCalc carries the
 * same kind of inputs plus the base, the computed values and the amounts for government purchase,
 * reversal, deferral and return. Neither class computes anything; both only store what callers
 * set.
 */
using System.Data.SqlTypes;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;


namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62
{
    public sealed class IBSCBSConfig
    {
        /// <summary>
        /// Defaults to "" rather than null, so readers can use CST and classification without a
        /// null check.
        /// </summary>
        public string CST { get; set; } = "";
        public string ClassificacaoTributaria { get; set; } = "";

        /// <summary>
        /// Nullable so that "not set" stays distinct from any numeric indicator.
        /// </summary>
        public int? IndicadorDoacao { get; set; }

        public decimal AliqIBSUF { get; set; }
        public decimal AliqIBSMun { get; set; }
        public decimal AliqCBS { get; set; }

        public decimal AliqEfetUF { get; set; }
        public decimal AliqEfetMun { get; set; }
        public decimal AliqEfetCBS { get; set; }

        /// <summary>
        /// The nullable members keep "not set" apart from zero, while CompraGovApos2033 defaults to
        /// false.
        /// </summary>
        public int? CompraGovTipoEnte { get; set; }
        public bool CompraGovApos2033 { get; set; }
        public decimal? CompraGovRedutorPercentual { get; set; }

        public decimal ReducaoAliqIBSUF { get; set; }
        public decimal ReducaoAliqIBSMun { get; set; }
        public decimal ReducaoAliqCBS { get; set; }

    }

    public sealed class IBSCBSCalc
    {
        public string CST { get; set; } = "";
        public string ClassificacaoTributaria { get; set; } = "";

        public int? IndicadorDoacao { get; set; }

        public decimal BaseCalculo { get; set; }

        public decimal AliqIBSUF { get; set; }
        public decimal AliqIBSMun { get; set; }
        public decimal AliqCBS { get; set; }

        public decimal AliqEfetUF { get; set; }
        public decimal AliqEfetMun { get; set; }
        public decimal AliqEfetCBS { get; set; }

        public decimal ValorIBSUF { get; set; }
        public decimal ValorIBSMun { get; set; }
        /// <summary>
        /// Stored apart from the UF and municipal parts; nothing here keeps it equal to their sum.
        /// </summary>
        public decimal ValorIBS { get; set; }
        public decimal ValorCBS { get; set; }
       
        /// <summary>
        /// These are nullable, unlike the other values, so government-purchase amounts can be
        /// absent instead of zero.
        /// </summary>
        public decimal? TribGov_AliqIBSUF { get; set; }
        public decimal? TribGov_ValorIBSUF { get; set; }
        public decimal? TribGov_AliqIBSMun { get; set; }
        public decimal? TribGov_ValorIBSMun { get; set; }

        public decimal? TribGov_AliqCBS { get; set; }
        public decimal? TribGov_ValorCBS { get; set; }

        public decimal IBS_Estorno { get; set; }
        public decimal CBS_Estorno { get; set; }

        public decimal IBSUF_Diferimento { get; set; }
        public decimal IBSMun_Diferimento { get; set; }
        public decimal CBS_Diferimento { get; set; }

        public decimal IBSUF_Devolucao { get; set; }
        public decimal IBSMun_Devolucao { get; set; }
        public decimal CBS_Devolucao { get; set; }
        public decimal ReducaoAliqIBSUF { get; set; }
        public decimal ReducaoAliqIBSMun { get; set; }
        public decimal ReducaoAliqCBS { get; set; }
    }
}
