/*
 * Base for the issuer and recipient parties: documents, names, address, state registration, tax
 * flags, e-mail, foreign id and destination-state registration. Cnpj and Cpf pass through
 * Utils.limpaNaoNumerico on each set, and IE normalises exemption text, so what is read back can
 * differ from what was written. Everything else is stored unchanged.
 */
using System;

namespace NFModelo62_lib.NF
{
    [Serializable]
    public abstract class Pessoa
    {
        private string _cnpj;
        private string _cpf;

        private string _nome;
        private string _fantasia;

        private Endereco _endereco;

        private string _ie;
        private bool _ie_isento;
        private bool _produtorRural;
        private int _crt;
        private int? _indicador_ie;

        public string Cnpj
        {
            get { return _cnpj; }
            // For example, a CNPJ written with dots, slash and dash is stored as its bare digits.
            set { _cnpj = NFModelo62_lib.Utils.limpaNaoNumerico(value); }
        }

        public string Cpf
        {
            get { return _cpf; }
            set { _cpf = NFModelo62_lib.Utils.limpaNaoNumerico(value); }
        }

        public string Nome
        {
            get { return _nome; }
            set { _nome = value; }
        }

        public string Fantasia
        {
            get { return _fantasia; }
            set { _fantasia = value; }
        }

        public Endereco Endereco
        {
            get { return _endereco; }
            set { _endereco = value; }
        }

        public string IE
        {
            get { return _ie; }
            set
            {
                // ISENTO or ISENTA in any letter case becomes ISENTO, and anything else is reduced
                // to digits; ToUpper runs on the input, so assigning null throws
                // NullReferenceException.
                _ie = (value.ToUpper() == "ISENTO" || value.ToUpper() == "ISENTA") ? "ISENTO" :
                                                                                     NFModelo62_lib.Utils.limpaNaoNumerico(value);
            }
        }

        /// <summary>
        /// Not linked to IE: setting IE to ISENTO leaves this flag unchanged, and the reverse holds
        /// too.
        /// </summary>
        public bool IE_ISENTO
        {
            get { return _ie_isento; }
            set { _ie_isento = value; }
        }

        public bool ProdutorRural
        {
            get { return _produtorRural; }
            set { _produtorRural = value; }
        }

        public int CRT
        {
            get { return _crt; }
            set { _crt = value; }
        }

        public int? IndicadorIE
        {
            get { return _indicador_ie; }
            set { _indicador_ie = value; }
        }

        private string email;
        public string Email
        {
            get { return email; }
            set { email = value; }
        }

        private string _idEstrangeiro;
        public string IdEstrangeiro
        {
            get { return _idEstrangeiro; }
            set { _idEstrangeiro = value; }
        }

        private string ie_UF_Destino;
        public string IE_UF_Destino { get => ie_UF_Destino; set => ie_UF_Destino = value; }
        
    }
}
