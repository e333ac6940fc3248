/*
 * Adds a COFINS situation code to the base, rate and value fields inherited from COFINSST.
 */
namespace NFModelo5565_lib.ItemNF.Impostos
{
    [System.Serializable()]
    public class COFINS : COFINSST
    {
        private eCST_COFINS _cst;

        public eCST_COFINS CST
        {
            get { return _cst; }
            set { _cst = value; }
        }
    }
}
