/*
 * ICMS taxation options, each carrying a Description attribute text.
 */
using System.ComponentModel;

namespace SyriVia.Enuns
{
    public enum eTributacaoICMS
    {
        [Description("Integral")]
        INTEGRAL = 0,
        [Description("ReducaoBC")]
        REDUCAOBC = 20,
        [Description("Isenta")]
        ISENTA = 40,
        [Description("NaoTributada")]
        NAOTRIBUTADA = 41,
        [Description("Diferimento")]
        DIFERIMENTO = 51,
        [Description("Outros")]
        OUTROS = 90,
        /// <summary>
        /// Shares the value 90 with OUTROS, so a stored 90 cannot show which of the two was meant.
        /// </summary>
        [Description("Outros_SN")]
        OUTROS_SN = 90,
        [Description("SEM_CST")]
        INDSEMCST = 1
    }
}
