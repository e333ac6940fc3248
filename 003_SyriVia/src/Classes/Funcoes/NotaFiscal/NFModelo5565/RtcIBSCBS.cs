/*
 * Plain property bag for one item's IBS and CBS figures, grouped by name prefix. The groups are
 * state, municipal and CBS rates with their related amounts; reversal; several monophasic groups
 * and their item totals; credit transfer; competence adjustment; government purchase; regular
 * taxation; and two presumed-credit groups. Nothing here computes or checks any value, so every
 * relation between a rate and its amount must be kept by whoever fills the object. Decimal
 * properties start at zero and most strings start null. The only exceptions are CST and
 * ClassificacaoTributaria, which start empty.
 */
namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565
{
    public class RtcIBSCBS
    {
        /// <summary>
        /// Defaults to false; nothing in this class links it to the other values, so consumers must
        /// test it themselves.
        /// </summary>
        public bool Possui { get; set; }

        /// <summary>
        /// Nullable, so "not given" stays distinguishable from any number.
        /// </summary>
        public int? IndicadorDoacao { get; set; }

        public decimal BaseCalculo { get; set; }

        public decimal ValorIBS { get; set; }

        /// <summary>
        /// Each rate and its value are independent setters; changing a rate does not update the
        /// matching value.
        /// </summary>
        public decimal AliqIBSUF { get; set; }
        public decimal ValorIBSUF { get; set; }
        public decimal IBSUF_Dif { get; set; }
        public decimal IBSUF_PercDif { get; set; }
        public decimal IBSUF_Dev { get; set; }
        public decimal IBSUF_PercRed { get; set; }

        public decimal AliqIBSMun { get; set; }
        public decimal ValorIBSMun { get; set; }
        public decimal IBSMun_Dif { get; set; }
        public decimal IBSMun_PercDif { get; set; }
        public decimal IBSMun_Dev { get; set; }
        public decimal IBSMun_PercRed { get; set; }

        public decimal AliqCBS { get; set; }
        public decimal ValorCBS { get; set; }
        public decimal CBS_Dif { get; set; }
        public decimal CBS_PercDif { get; set; }
        public decimal CBS_Dev { get; set; }
        public decimal CBS_PercRed { get; set; }

        public decimal IBS_Estorno { get; set; }
        public decimal CBS_Estorno { get; set; }

        /// <summary>
        /// The monophasic groups hold quantity, ad rem rates and resulting values side by side, and
        /// none is derived from another here.
        /// </summary>
        public decimal Mono_Qtd { get; set; }
        public decimal Mono_AdRemIBS { get; set; }
        public decimal Mono_AdRemCBS { get; set; }
        public decimal Mono_ValorIBS { get; set; }
        public decimal Mono_ValorCBS { get; set; }

        public decimal MonoReten_Qtd { get; set; }
        public decimal MonoReten_AdRemIBS { get; set; }
        public decimal MonoReten_ValorIBS { get; set; }
        public decimal MonoReten_AdRemCBS { get; set; }
        public decimal MonoReten_ValorCBS { get; set; }

        public decimal MonoRet_Qtd { get; set; }
        public decimal MonoRet_AdRemIBS { get; set; }
        public decimal MonoRet_ValorIBS { get; set; }
        public decimal MonoRet_AdRemCBS { get; set; }
        public decimal MonoRet_ValorCBS { get; set; }

        public decimal MonoDif_PercIBS { get; set; }
        public decimal MonoDif_ValorIBS { get; set; }
        public decimal MonoDif_PercCBS { get; set; }
        public decimal MonoDif_ValorCBS { get; set; }

        /// <summary>
        /// These item totals are not summed from the monophasic groups above; they must be assigned
        /// explicitly.
        /// </summary>
        public decimal Mono_TotIBSMonoItem { get; set; }
        public decimal Mono_TotCBSMonoItem { get; set; }

        public decimal TransfCred_ValorIBS { get; set; }
        public decimal TransfCred_ValorCBS { get; set; }

        /// <summary>
        /// Competence is a free string with no format enforced here.
        /// </summary>
        public string AjusteCompet_CompetApur { get; set; }
        public decimal AjusteCompet_ValorIBS { get; set; }
        public decimal AjusteCompet_ValorCBS { get; set; }

        public decimal TribCompraGov_AliqIBSUF { get; set; }
        public decimal TribCompraGov_ValorIBSUF { get; set; }
        public decimal TribCompraGov_AliqIBSMun { get; set; }
        public decimal TribCompraGov_ValorIBSMun { get; set; }
        public decimal TribCompraGov_AliqCBS { get; set; }
        public decimal TribCompraGov_ValorCBS { get; set; }

        /// <summary>
        /// Unlike CST below, these strings start null.
        /// </summary>
        public string TribReg_CSTReg { get; set; }
        public string TribReg_ClassificacaoTributariaReg { get; set; }

        public decimal TribReg_AliqEfetUF { get; set; }
        public decimal TribReg_ValorUF { get; set; }
        public decimal TribReg_AliqEfetMun { get; set; }
        public decimal TribReg_ValorMun { get; set; }
        public decimal TribReg_AliqEfetCBS { get; set; }
        public decimal TribReg_ValorCBS { get; set; }

        public decimal CredPres_Base { get; set; }
        public string CredPres_Codigo { get; set; }
        public decimal CredPres_IBS { get; set; }
        public decimal CredPres_PercIBS { get; set; }
        public decimal CredPres_IBS_CondSus { get; set; }
        public decimal CredPres_CBS { get; set; }
        public decimal CredPres_PercCBS { get; set; }
        public decimal CredPres_CBS_CondSus { get; set; }

        public string CredPresZFM_CompetApur { get; set; }
        /// <summary>
        /// Nullable, so an unset type is kept separate from zero.
        /// </summary>
        public int? CredPresZFM_Tipo { get; set; }
        public decimal CredPresZFM_Valor { get; set; }

        /// <summary>
        /// Initialized to "", so reading CST or ClassificacaoTributaria without assignment yields
        /// an empty string rather than null.
        /// </summary>
        public string CST { get; set; } = "";
        public string ClassificacaoTributaria { get; set; } = "";
    }
}
