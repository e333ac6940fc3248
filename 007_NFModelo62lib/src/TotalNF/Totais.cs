/*
 * Collects the totals of one document. Product/service total, document total, discount and other
 * amounts are stored as decimals, and the ICMS, withholding and IBS/CBS groups are held as child
 * objects. No value is computed or cross-checked here.
 */
using System;

namespace NFModelo62_lib.TotalNF
{
    /// <summary>
    /// Totais da NF-e.
    /// </summary>
    [Serializable]
    public class Totais
    {

        #region Total Prod/Serv

        public decimal Total_Prod_Serv
        {
            get { return _total_prod_serv; }
            set { _total_prod_serv = value; }
        }
        private decimal _total_prod_serv;

        #endregion

        #region ICMS
        /// <summary>
        /// Starts null, so assign it before reading its members, or member access throws
        /// NullReferenceException.
        /// </summary>
        public ICMSTotal ICMS
        {
            get { return _icms; }
            set { _icms = value; }
        }
        private ICMSTotal _icms;

        #endregion

        #region RetTrib
        /// <summary>
        /// Also null until assigned, like the ICMS group.
        /// </summary>
        public RetTribTotal RetTrib
        {
            get { return _retTrib; }
            set { _retTrib = value; }
        }
        private RetTribTotal _retTrib;
        #endregion

        #region Total NF
        public decimal Total_NF
        {
            get { return _nf; }
            set { _nf = value; }
        }
        private decimal _nf;

        #endregion
        #region Total Desconto
        public decimal Total_Desconto
        {
            get { return _total_desconto; }
            set { _total_desconto = value; }
        }
        private decimal _total_desconto;

        #endregion
        #region Outro
        public decimal OUTRO
        {
            get { return _OUTRO; }
            set { _OUTRO = value; }
        }
        private decimal _OUTRO;

        #endregion

        #region IBS/CBS
        /// <summary>
        /// Auto-property that stays null until a caller sets it.
        /// </summary>
        public IBSCBSTotal IBSCBSTot { get; set; }
        #endregion

        #region Valor Total do Documento Fiscal Eletrônico
        /// <summary>
        /// Kept separate from Total_NF. Nothing here derives one from the other, so each must be
        /// set by the caller.
        /// </summary>
        public decimal vTotDFe { get; set; }
        #endregion

    }
}
