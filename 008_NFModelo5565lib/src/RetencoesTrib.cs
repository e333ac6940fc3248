namespace NFModelo5565_lib
{
    /// <summary>
    /// Plain holder of federal tax withholdings for the invoice totals; every value is a decimal
    /// that defaults to zero, so an unset withholding reads as zero, not as absent.
    /// </summary>
    [System.SerializableAttribute()]
    public class RetencoesTrib
    {
        /// <summary>
        /// PIS, COFINS and CSLL carry only amounts; IRRF and INSS each pair a base with an amount,
        /// and nothing here checks that the amount fits its base.
        /// </summary>
        private decimal _pis;
        private decimal _cofins;
        private decimal _csll;
        private decimal _bc_irrf;
        private decimal _irrf;
        private decimal _bc_prev;
        private decimal _prev;

        /// <summary>
        /// PIS retido
        /// </summary>
        public decimal PIS
        {
            get { return _pis; }
            set { _pis = value; }
        }

        /// <summary>
        /// COFINS retida
        /// </summary>
        public decimal COFINS
        {
            get { return _cofins; }
            set { _cofins = value; }
        }

        /// <summary>
        /// CSLL retida
        /// </summary>
        public decimal CSLL
        {
            get { return _csll; }
            set { _csll = value; }
        }

        /// <summary>
        /// Base de cálculo do IRRF retido
        /// </summary>
        public decimal Base_Calculo_IRRF
        {
            get { return _bc_irrf; }
            set { _bc_irrf = value; }
        }
        /// <summary>
        /// Valor do IRRF retido
        /// </summary>
        public decimal IRRF
        {
            get { return _irrf; }
            set { _irrf = value; }
        }

        /// <summary>
        /// Base de cálculo do INSS retido
        /// </summary>
        public decimal Base_INSS
        {
            get { return _bc_prev; }
            set { _bc_prev = value; }
        }

        /// <summary>
        /// Valor do INSS retido
        /// </summary>
        public decimal INSS
        {
            get { return _prev; }
            set { _prev = value; }
        }
    }
}
