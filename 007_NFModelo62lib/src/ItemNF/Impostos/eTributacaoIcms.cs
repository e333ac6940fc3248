using System.ComponentModel;

namespace NFModelo62_lib.ItemNF.Impostos
{
    /// <summary>
    /// Indica o tipo de tributação do ICMS.
    /// </summary>
    public enum eTributacaoICMS
    {
        /// <summary>
        /// Normal.
        /// </summary>
        [Description("Integral")]
        INTEGRAL = 0,
        /// <summary>
        /// Redução de base de cálculo.
        /// </summary>
        [Description("ReducaoBC")]
        REDUCAOBC = 20,
        /// <summary>
        /// Isenta.
        /// </summary>
        [Description("Isenta")]
        ISENTA = 40,
        /// <summary>
        /// Não tributada.
        /// </summary>
        [Description("NaoTributada")]
        NAOTRIBUTADA = 41,
        /// <summary>
        /// Diferimento.
        /// </summary>
        [Description("Diferimento")]
        DIFERIMENTO = 51,
        /// <summary>
        /// Outros.
        /// </summary>
        [Description("Outros")]
        OUTROS = 90,
        /// <summary>
        /// Outros SN
        /// </summary>
        [Description("Outros_SN")]
        OUTROS_SN = 9000
    }
}
