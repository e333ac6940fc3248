/*
 * Holds three CIDE decimals as plain storage. Nothing here derives the value from the base and
 * rate, so callers set all three and keep them consistent.
 */
namespace NFModelo5565_lib.ItemNF
{
    [System.Serializable()]
    public class CIDE
    {
        decimal _bc_cide;
        decimal _aliq_cide;
        decimal _valor_cide;

        public decimal Base_CIDE
        {
            get { return _bc_cide; }
            set { _bc_cide = value; }
        }

        public decimal Aliquota_CIDE
        {
            get { return _aliq_cide; }
            set { _aliq_cide = value; }
        }

        public decimal Valor_CIDE
        {
            get { return _valor_cide; }
            set { _valor_cide = value; }
        }
    }
}
