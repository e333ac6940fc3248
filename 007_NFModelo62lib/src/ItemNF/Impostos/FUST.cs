/*
 * Stores one item's FUST base, rate and value in plain decimal fields with no validation or
 * arithmetic, built the same way as the FUNTTEL holder.
 */
namespace NFModelo62_lib.ItemNF.Impostos
{
    [System.Serializable]
    public class FUST
    {
        private decimal _bc_fust;
        private decimal _aliq_fust;
        private decimal _valor_fust;
        public decimal Base_FUST
        {
            get { return _bc_fust; }
            set { _bc_fust = value; }
        }

        public decimal Aliquota_FUST
        {
            get { return _aliq_fust; }
            set { _aliq_fust = value; }
        }

        public decimal Valor_FUST
        {
            get { return _valor_fust; }
            set { _valor_fust = value; }
        }
    }
}
