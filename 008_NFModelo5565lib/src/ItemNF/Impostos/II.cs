/*
 * Keeps a base, DespAdu, a value and IOF as four independent decimals that start at zero. Setting
 * the base does not change the value.
 */
namespace NFModelo5565_lib.ItemNF.Impostos
{
    [System.Serializable()]
    public class II
    {
        decimal _bc;
        decimal _despadu;
        decimal _valor;
        decimal _iof;

        public decimal Base_Calculo
        {
            get { return _bc; }
            set { _bc = value; }
        }

        public decimal DespAdu
        {
            get { return _despadu; }
            set { _despadu = value; }
        }

        public decimal Valor
        {
            get { return _valor; }
            set { _valor = value; }
        }

        public decimal IOF
        {
            get { return _iof; }
            set { _iof = value; }
        }
    }
}
