/*
 * Holds one item's IPI figures and computes them from a quantity and unit value fixed by the
 * constructor. The caller sets Tipo_ipi and Aliq_ipi, then calls Calc for the item and CalcFrete
 * for a separate freight amount. Both methods can rewrite the type and the rate: an exempt type
 * zeroes the rate, and a taxed type with a zero rate is reclassified as zero-rate. The call order
 * therefore matters, because the second call sees the type left by the first. Types that compute
 * nothing leave any earlier amounts untouched rather than resetting them.
 */
namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565
{
    public class Ipi
    {
        /// <summary>
        /// Holds the per-unit base, not the item total; Calc sets it to the unit value.
        /// </summary>
        private decimal _base_ipi;
        public decimal Base_ipi
        {
            get { return _base_ipi; }
            set { _base_ipi = value; }
        }

        private decimal _quantidade;
        public decimal Quantidade
        {
            get { return _quantidade; }
            set { _quantidade = value; }
        }

        private decimal _valor_unitario;
        public decimal Valor_unitario
        {
            get { return _valor_unitario; }
            set { _valor_unitario = value; }
        }

        private decimal _aliq_ipi;
        public decimal Aliq_ipi
        {
            get { return _aliq_ipi; }
            set { _aliq_ipi = value; }
        }

        /// <summary>
        /// Per-unit tax; Total_ipi is this multiplied by the quantity.
        /// </summary>
        private decimal _valor_ipi;
        public decimal Valor_ipi
        {
            get { return _valor_ipi; }
            set { _valor_ipi = value; }
        }

        private decimal _total_ipi;
        public decimal Total_ipi
        {
            get { return _total_ipi; }
            set { _total_ipi = value; }
        }

        private eTipoIpi _tipo_ipi;
        public eTipoIpi Tipo_ipi
        {
            get { return _tipo_ipi; }
            set { _tipo_ipi = value; }
        }

        private string _codEnquadramento;
        public string CodEnquadramento
        {
            get { return _codEnquadramento; }
            set { _codEnquadramento = value; }
        }

        /// <summary>
        /// Freight figures are kept apart from the item figures and only CalcFrete writes them.
        /// </summary>
        private decimal _base_ipi_frete;
        public decimal Base_ipi_frete
        {
            get { return _base_ipi_frete; }
            set { _base_ipi_frete = value; }
        }
        private decimal _valor_ipi_frete;

        public decimal Valor_ipi_frete
        {
            get { return _valor_ipi_frete; }
            set { _valor_ipi_frete = value; }
        }
        /// <summary>
        /// The rate starts at zero, so it must be set before Calc, or a taxed type will compute
        /// zero and be reclassified.
        /// </summary>
        public Ipi(decimal quantidade, decimal valor_unitario)
        {
            this._quantidade = quantidade;
            this._valor_unitario = valor_unitario;
        }

        public void Calc(bool cfop_Nao_Incide_vlTotal_imposto)
        {
            // For the two computing types, unit value 50, rate 10 and quantity 3 give base 50,
            // Valor_ipi 5 and Total_ipi 15. No rounding is applied.
            switch (this._tipo_ipi)
            {
                case eTipoIpi.SAIDA_TRIB:
                    this._base_ipi = this._valor_unitario;
                    this._valor_ipi = this._base_ipi * this._aliq_ipi / 100m;
                    this._total_ipi = this._valor_ipi * this._quantidade;
                    break;
                // Zeroes only the rate; base, per-unit and total amounts keep whatever they held
                // before.
                case eTipoIpi.SAIDA_ISENTA:
                    this._aliq_ipi = 0;
                    break;
                case eTipoIpi.OUTRAS_SAIDAS:
                    this._base_ipi = this._valor_unitario;
                    this._valor_ipi = this._base_ipi * this._aliq_ipi / 100m;
                    this._total_ipi = this._valor_ipi * this._quantidade;
                    break;
                case eTipoIpi.ENTRADA_REC_CRED:
                    break;
                case eTipoIpi.OUTRAS_ENT:
                    break;
                case eTipoIpi.SAIDA_ALIQ_ZERO:
                    break;
            }

            // Only SAIDA_TRIB is reclassified; OUTRAS_SAIDAS with a zero rate keeps its type. Its
            // amounts were already computed as zero above.
            if (this._tipo_ipi == eTipoIpi.SAIDA_TRIB && this._aliq_ipi == 0)
            {
                this._tipo_ipi = eTipoIpi.SAIDA_ALIQ_ZERO;
            }
        }

        /// <summary>
        /// The passed value is used whole as the freight base, without multiplying by quantity: 20
        /// at rate 10 gives 2.
        /// </summary>
        public void CalcFrete(decimal valor, bool cfop_Nao_Incide_vlTotal_imposto)
        {
            switch (this._tipo_ipi)
            {
                case eTipoIpi.SAIDA_TRIB:
                    this._base_ipi_frete = valor;
                    this._valor_ipi_frete = this._base_ipi_frete * this._aliq_ipi / 100m;
                    break;
                case eTipoIpi.SAIDA_ISENTA:
                    this._aliq_ipi = 0;
                    break;
                case eTipoIpi.OUTRAS_SAIDAS:
                    this._base_ipi_frete = valor;
                    this._valor_ipi_frete = this._base_ipi_frete * this._aliq_ipi / 100m;
                    break;
                case eTipoIpi.ENTRADA_REC_CRED:
                    break;
                case eTipoIpi.OUTRAS_ENT:
                    break;
                case eTipoIpi.SAIDA_ALIQ_ZERO:
                    break;
            }

            // If Calc already reclassified the type, this switch takes the SAIDA_ALIQ_ZERO branch,
            // and the freight fields stay unset.
            if (this._tipo_ipi == eTipoIpi.SAIDA_TRIB && this._aliq_ipi == 0)
            {
                this._tipo_ipi = eTipoIpi.SAIDA_ALIQ_ZERO;
            }
        }
    }
}
