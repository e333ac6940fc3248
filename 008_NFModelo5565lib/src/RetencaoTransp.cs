namespace NFModelo5565_lib
{
    /// <summary>
    /// ICMS withholding on the transport service; no field here is computed from the others.
    /// </summary>
    [System.SerializableAttribute()]
    public class RetencaoTransp
    {
        private decimal _serv;
        private decimal _bc_ret;
        private decimal _aliq_icms;
        private decimal _icms;
        /// <summary>
        /// CFOP is kept as a string, so any leading zeros survive as given.
        /// </summary>
        private string _cfop;
        /// <summary>
        /// Stored as an int, so a code with leading zeros loses them; zero means unset.
        /// </summary>
        private int _codigo_mun;

        /// <summary>
        /// Valor do serviço de transporte
        /// </summary>
        public decimal Servico
        {
            get { return _serv; }
            set { _serv = value; }
        }

        /// <summary>
        /// BC da retenção do ICMS
        /// </summary>
        public decimal Base_ICMS
        {
            get { return _bc_ret; }
            set { _bc_ret = value; }
        }

        /// <summary>
        /// Aliquota da retenção
        /// </summary>
        public decimal Aliquota_ICMS
        {
            get { return _aliq_icms; }
            set { _aliq_icms = value; }
        }

        /// <summary>
        /// Valor do ICMS retido.
        /// </summary>
        public decimal ICMS
        {
            get { return _icms; }
            set { _icms = value; }
        }

        /// <summary>
        /// CFOP do serviço de transporte
        /// </summary>
        public string CFOP
        {
            get { return _cfop; }
            set { _cfop = value; }
        }

        /// <summary>
        /// Código do município de ocorrência do fato gerador do ICMS do transporte
        /// </summary>
        public int Codigo_Municipio
        {
            get { return _codigo_mun; }
            set { _codigo_mun = value; }
        }
    }
}
