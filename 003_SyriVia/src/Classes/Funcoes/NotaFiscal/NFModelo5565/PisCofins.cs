/*
 * Computes an item's PIS and COFINS with the same logic in two classes, which differ only in their
 * type enum. Each constructor stores the quantity and unit value and zeroes the rate and results.
 * The caller then sets the rate and type and calls Calc, which overwrites all three outputs on
 * every call. Only the listed non-taxed types produce zeros. Every other value, including enum
 * members not named in the switch, is computed like the taxed cases.
 */
namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565
{
    public class Pis
    {
        public decimal Valor_unitario { get; set; }
        /// <summary>
        /// Percentage: 1.65 means 1.65%.
        /// </summary>
        public decimal Aliquota { get; set; }
        public decimal Quantidade { get; set; }
        public decimal Base_calculo { get; set; }
        public decimal Valor_aliquota { get; set; }
        public decimal Valor_final { get; set; }
        public eTipoPis Tipo_pis { get; set; }

        public Pis(decimal quantidade, decimal valor_unitario)
        {
            this.Quantidade = quantidade;
            this.Valor_unitario = valor_unitario;
            this.Aliquota = 0;
            this.Base_calculo = 0;
            this.Valor_aliquota = 0;
            this.Valor_final = 0;
        }

        /// <summary>
        /// Example: unit 10, quantity 4, rate 1.65 gives Base_calculo 40, Valor_aliquota 0.165 and
        /// Valor_final 0.66, with full decimal precision and no rounding.
        /// </summary>
        public void Calc()
        {
            switch (this.Tipo_pis)
            {
                case eTipoPis.TRIB_CUM:
                case eTipoPis.TRIB_DIF:
                case eTipoPis.TRIB_QTD_x_ALIQ:
                case eTipoPis.TRIB_MONO:
                case eTipoPis.OUTRAS:
                    // Base and final value use the item total, while Valor_aliquota is per unit.
                    // TRIB_QTD_x_ALIQ is computed the same ad valorem way as the others.
                    this.Base_calculo = this.Valor_unitario * this.Quantidade;
                    this.Valor_aliquota = this.Valor_unitario * (this.Aliquota / 100);
                    this.Valor_final = this.Base_calculo * (this.Aliquota / 100);
                    break;
                case eTipoPis.ISENTA:
                case eTipoPis.SEM_INCIDENCIA:
                case eTipoPis.OperacaoAquisicaoIsencao:
                case eTipoPis.OperacaoAquisicaoAlíquotaZero:
                case eTipoPis.OperacaoAquisicaoIncidenciaContribuicao:
                    // Explicit zeroing keeps values from an earlier Calc with a taxed type from
                    // surviving a change to a non-taxed type.
                    this.Base_calculo = 0;
                    this.Valor_aliquota = 0;
                    this.Valor_final = 0;
                    break;
                // Reached by any type not listed above, so the computation applies unless a type
                // is added to the zeroing group.
                default:
                    this.Base_calculo = this.Valor_unitario * this.Quantidade;
                    this.Valor_aliquota = this.Valor_unitario * (this.Aliquota / 100);
                    this.Valor_final = this.Base_calculo * (this.Aliquota / 100);
                    break;
            }
        }
    }

    /// <summary>
    /// Mirrors Pis line for line. At rate 7.6 on a base of 40, Valor_final is 3.04.
    /// </summary>
    public class Cofins
    {
        public decimal Valor_unitario { get; set; }
        public decimal Aliquota { get; set; }
        public decimal Quantidade { get; set; }
        public decimal Base_calculo { get; set; }
        public decimal Valor_aliquota { get; set; }
        public decimal Valor_final { get; set; }
        public eTipoCofins Tipo_cofins { get; set; }

        public Cofins(decimal quantidade, decimal valor_unitario)
        {
            this.Quantidade = quantidade;
            this.Valor_unitario = valor_unitario;
            this.Aliquota = 0;
            this.Base_calculo = 0;
            this.Valor_aliquota = 0;
            this.Valor_final = 0;
        }

        public void Calc()
        {
            switch (this.Tipo_cofins)
            {
                case eTipoCofins.TRIB_CUM:
                case eTipoCofins.TRIB_DIF:
                case eTipoCofins.TRIB_QTD_x_ALIQ:
                case eTipoCofins.TRIB_MONO:
                case eTipoCofins.OUTRAS:
                    this.Base_calculo = this.Valor_unitario * this.Quantidade;
                    this.Valor_aliquota = this.Valor_unitario * (this.Aliquota / 100);
                    this.Valor_final = this.Base_calculo * (this.Aliquota / 100);
                    break;
                case eTipoCofins.ISENTA:
                case eTipoCofins.SEM_INCIDENCIA:
                case eTipoCofins.OperacaoAquisicaoIsencao:
                case eTipoCofins.OperacaoAquisicaoAlíquotaZero:
                case eTipoCofins.OperacaoAquisicaoIncidenciaContribuicao:
                    this.Base_calculo = 0;
                    this.Valor_aliquota = 0;
                    this.Valor_final = 0;
                    break;
                // As in Pis, unlisted types fall through to the taxed computation.
                default:
                    this.Base_calculo = this.Valor_unitario * this.Quantidade;
                    this.Valor_aliquota = this.Valor_unitario * (this.Aliquota / 100);
                    this.Valor_final = this.Base_calculo * (this.Aliquota / 100);
                    break;
            }
        }
    }
}
