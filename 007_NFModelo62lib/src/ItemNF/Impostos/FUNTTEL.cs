/*
 * Carries one item's FUNTTEL base, rate and value as plain decimals; nothing here computes the
 * value from the other two, so callers must keep all three consistent.
 */
namespace NFModelo62_lib.ItemNF.Impostos
{
    [System.Serializable]
    public class FUNTTEL
    {
        private decimal _bc_funttel;
        private decimal _aliq_funttel;
        private decimal _valor_funttel;

        public decimal Base_FUNTTEL
        {
            get { return _bc_funttel; }
            set { _bc_funttel = value; }
        }

        public decimal Aliquota_FUNTTEL
        {
            get { return _aliq_funttel; }
            set { _aliq_funttel = value; }
        }

        public decimal Valor_FUNTTEL
        {
            get { return _valor_funttel; }
            set { _valor_funttel = value; }
        }
    }
}
