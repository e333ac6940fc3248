/*
 * Holds the document totals of withheld PIS, COFINS, CSLL and IRRF. Each is a plain decimal
 * property over its own private field, with no calculation or validation.
 */
using System;
using System.Xml.Serialization;


namespace NFModelo62_lib.TotalNF
{
    /// <summary>
    /// Every amount is a non-nullable decimal, so an amount that was never set reads as 0 rather
    /// than as absent. A caller therefore cannot tell "no withholding" from "not filled in".
    /// </summary>
    [Serializable]
    public class RetTribTotal
    {
        #region PIS
        public decimal PIS_Retencao
        {
            get { return _pis_retencao; }
            set { _pis_retencao = value; }
        }
        private decimal _pis_retencao;

        #endregion

        #region COFINS
        public decimal COFINS_Retencao
        {
            get { return _cofins_retencao; }
            set { _cofins_retencao = value; }
        }
        private decimal _cofins_retencao;

        #endregion

        #region CSLL
        public decimal CSLL_Retencao
        {
            get { return _csll_retencao; }
            set { _csll_retencao = value; }
        }
        private decimal _csll_retencao;

        #endregion

        #region IRRF
        public decimal IRRF_Retencao
        {
            get { return _irrf_retencao; }
            set { _irrf_retencao = value; }
        }
        private decimal _irrf_retencao;

        #endregion
    }
}
