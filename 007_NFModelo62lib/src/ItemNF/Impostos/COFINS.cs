/*
 * Holds one item's COFINS figures: the CST, base, rate and value, each in a plain backing field
 * with no checks and no arithmetic, so Valor_COFINS is never computed from base and rate here.
 */
namespace NFModelo62_lib.ItemNF.Impostos
{
    [System.Serializable]
    public class COFINS
    {
        private eTributacaoPIS_COFINS _cst;

        private decimal _bc_cofins;
        private decimal _aliq_cofins;
        private decimal _valor_cofins;

        public bool RegistroInformado { get; set; }

        public eTributacaoPIS_COFINS CST
        {
            get { return _cst; }
            set { _cst = value; }
        }

        public decimal Base_COFINS
        {
            get { return _bc_cofins; }
            set { _bc_cofins = value; }
        }

        public decimal Aliquota_COFINS
        {
            get { return _aliq_cofins; }
            set { _aliq_cofins = value; }
        }

        public decimal Valor_COFINS
        {
            get { return _valor_cofins; }
            set { _valor_cofins = value; }
        }

        /// <summary>
        /// Starts true, and CSTOriginal starts empty, so a new instance reads as having a valid CST
        /// until a caller sets otherwise.
        /// </summary>
        public bool CSTValido { get; set; } = true;

        public string CSTOriginal { get; set; } = string.Empty;
    }
}
