using NFModelo5565_lib.TotalRTC;

namespace NFModelo5565_lib
{
    /// <summary>
    /// Invoice totals block; ICMS, ISSQN, Retencoes and IBSCBSTot stay null until assigned, so
    /// readers must null-check them.
    /// </summary>
    [System.SerializableAttribute()]
    public class Total
    {
        private ICMSTotal _icms;
        private ISSQNTotal _issqn;
        private RetencoesTrib _retencoes;

        public ICMSTotal ICMS
        {
            get { return _icms; }
            set { _icms = value; }
        }

        public ISSQNTotal ISSQN
        {
            get { return _issqn; }
            set { _issqn = value; }
        }

        /// <summary>
        /// Retenções tributárias para PIS, COFINS, IRRF, CSLL.
        /// </summary>
        public RetencoesTrib Retencoes
        {
            get { return _retencoes; }
            set { _retencoes = value; }
        }

        /// <summary>
        /// Valor total do imposto seletivo
        /// </summary>
        public decimal ISTot { get; set; }
        
        /// <summary>
        /// Informações de totalização do IBSCBS
        /// </summary>
        public IBSCBSTotal IBSCBSTot { get; set; }

        /// <summary>
        /// Valor total da NFe
        /// </summary>
        public decimal vNFTot { get; set; }
    }
}
