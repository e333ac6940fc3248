/*
 * Adds a PIS situation code to the base, rate and value fields inherited from PISST.
 */
namespace NFModelo5565_lib.ItemNF.Impostos
{
    [System.Serializable()]
    public class PIS : PISST
    {
        private eCST_PIS _cst;

        public eCST_PIS CST
        {
            get { return _cst; }
            set { _cst = value; }
        }
    }
}
