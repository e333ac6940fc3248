/*
 * Holds the document-level ICMS totals together with the FCP, PIS, COFINS, discount and other
 * amounts. It derives from the per-item ICMS type, so a total can be passed wherever that type is
 * expected. Each property simply stores and returns its own backing field, and nothing is computed
 * here.
 */
using System;

namespace NFModelo62_lib.TotalNF
{
    [Serializable]
    public class ICMSTotal : NFModelo62_lib.ItemNF.Impostos.ICMS
    {
        private decimal _bc;
        private decimal _icms;
        private decimal _icmsdeson;
        private decimal _valor_FCP;
        private decimal _cofins;
        private decimal _pis;
        private decimal _desc;
        private decimal _outro;
        /// <summary>
        /// These two fields are nullable, unlike the others. Null therefore means "not provided",
        /// which is distinct from an amount of 0. The other amounts default to 0.
        /// </summary>
        private decimal? _funttel;
        private decimal? _fust;

        public decimal Base_Calculo
        {
            get { return _bc; }
            set { _bc = value; }
        }
        public decimal Valor_ICMS
        {
            get { return _icms; }
            set { _icms = value; }
        }
        public decimal ICMSDeson
        {
            get { return _icmsdeson; }
            set { _icmsdeson = value; }
        }
        public decimal Valor_FCP
        {
            get { return _valor_FCP; }
            set { _valor_FCP = value; }
        }
        public decimal COFINS
        {
            get { return _cofins; }
            set { _cofins = value; }
        }
        public decimal PIS
        {
            get { return _pis; }
            set { _pis = value; }
        }
        public decimal Desconto
        {
            get { return _desc; }
            set { _desc = value; }

        }
        public decimal Outro
        {
            get { return _outro; }
            set { _outro = value; }

        }
        public decimal? Valor_Funttel
        {
            get { return _funttel; }
            set { _funttel = value; }
        }
        public decimal? Valor_Fust
        {
            get { return _fust; }
            set { _fust = value; }
        }

    }
}
