namespace NFModelo5565_lib
{
    /// <summary>
    /// Carrier data; CNPJ, CPF and IE keep digits only, while name, address, city and UF are stored
    /// as given.
    /// </summary>
    [System.SerializableAttribute()]
    public class Transportador
    {
        private string _cnpj;
        private string _cpf;
        private string _nome;
        private string _ie;
        private string _ender;
        private string _mun;
        private string _uf;

        /// <summary>
        /// CNPJ do transportador
        /// </summary>
        public string CNPJ
        {
            get { return _cnpj; }
            // Strips every non-digit, so both masked and plain input store the same value; null or
            // empty becomes an empty string, never null.
            set { _cnpj = Utils.limpaNaoNumerico(value); }
        }

        /// <summary>
        /// CPF do transportador
        /// </summary>
        public string CPF
        {
            get { return _cpf; }
            set { _cpf = Utils.limpaNaoNumerico(value); }
        }

        /// <summary>
        /// Razão social/Nome do transportador
        /// </summary>
        public string Nome
        {
            get { return _nome; }
            set { _nome = value; }
        }

        /// <summary>
        /// Inscrição estadual do transportador
        /// </summary>
        public string IE
        {
            get { return _ie; }
            // Only digits survive, so a letter-based IE value becomes an empty string.
            set { _ie = Utils.limpaNaoNumerico(value); }
        }

        /// <summary>
        /// Endereço do transportador
        /// </summary>
        public string Endereco
        {
            get { return _ender; }
            set { _ender = value; }
        }

        /// <summary>
        /// Nome do município do transportador
        /// </summary>
        public string Municipio
        {
            get { return _mun; }
            set { _mun = value; }
        }

        /// <summary>
        /// UF do transportador
        /// </summary>
        public string UF
        {
            get { return _uf; }
            set { _uf = value; }
        }
    }
}
