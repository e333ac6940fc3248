/*
 * Holds a note's identification: database id, access key, UF, random code, model, series, number,
 * dates, emission and billing types, environment, purpose, process, prepaid indicator and optional
 * government-purchase data. The constructor picks Codigo at random; Modelo defaults to 62, Serie
 * to 1 and Tipo to eTipoEmissao.Normal, and the rest start at their type defaults. Chave and
 * Digito_Verificador are stored as given, never computed from the other fields here.
 */
using System;

namespace NFModelo62_lib.NF
{
    [Serializable]
    public class Identificacao
    {
        private long _notaFiscalID;
        private string _chave;
        private string _uf;
        private int _codigo;
        /// <summary>
        /// Defaults to 62, the model number in the library's name; callers can still overwrite it.
        /// </summary>
        private int _modelo = 62;
        private int _serie = 1;
        private int _numero;
        /// <summary>
        /// Emissao and Saida_entrada are non-nullable, so an unset value reads as
        /// DateTime.MinValue.
        /// </summary>
        private DateTime _emissao;
        private DateTime _saida_entrada;
        private eTipoEmissao _tipo = eTipoEmissao.Normal;
        private eTipoFaturamento _faturamento_tipo;
        /// <summary>
        /// A plain int with no validation, like Codigo_Municipio and IndPrePago.
        /// </summary>
        private int site_autorizador;
        private int _codigo_municipio;
        private int _dv;
        private eAmbienteNFCom _ambiente;
        private eFinalidade _finalidade;
        private eProcesso _processo;

        private int _indPrePago;
        /// <summary>
        /// Starts null and stays null unless a CompraGovernamental is assigned, whose own setter
        /// enforces the reduction range.
        /// </summary>
        private CompraGovernamental _compraGovernamental;

        public Identificacao()
        {
            var rnd = new Random();

            // Next excludes its upper bound, so Codigo lands between 1000000 and 9999998, always
            // seven digits; assigning Codigo later overrides it.
            _codigo = rnd.Next(1000000, 9999999);
        }

        public long NotaFiscalID
        {
            get { return _notaFiscalID; }
            set { _notaFiscalID = value; }
        }

        public string Chave
        {
            get { return _chave; }
            set { _chave = value; }
        }

        public string Uf
        {
            get { return _uf; }
            set { _uf = value; }
        }

        public int Codigo
        {
            get { return _codigo; }
            set { _codigo = value; }
        }

        public int Modelo
        {
            get { return _modelo; }
            set { _modelo = value; }
        }

        public int Serie
        {
            get { return _serie; }
            set { _serie = value; }
        }

        public int Numero
        {
            get { return _numero; }
            set { _numero = value; }
        }

        public DateTime Emissao
        {
            get { return _emissao; }
            set { _emissao = value; }
        }

        public DateTime Saida_entrada
        {
            get { return _saida_entrada; }
            set { _saida_entrada = value; }
        }

        public eTipoEmissao Tipo
        {
            get { return _tipo; }
            set { _tipo = value; }
        }

        public eTipoFaturamento Faturamento_Tipo
        {
            get { return _faturamento_tipo; }
            set { _faturamento_tipo = value; }
        }

        public int Site_Autorizador
        {
            get { return site_autorizador; }
            set { site_autorizador = value; }
        }

        public int Codigo_Municipio
        {
            get { return _codigo_municipio; }
            set { _codigo_municipio = value; }
        }

        public int Digito_Verificador
        {
            get { return _dv; }
            set { _dv = value; }
        }

        public eAmbienteNFCom Ambiente
        {
            get { return _ambiente; }
            set { _ambiente = value; }
        }

        public eFinalidade Finalidade
        {
            get { return _finalidade; }
            set { _finalidade = value; }
        }

        public eProcesso Processo
        {
            get { return _processo; }
            set { _processo = value; }
        }

        public int IndPrePago
        {
            get { return _indPrePago; }
            set { _indPrePago = value; }
        }

        public CompraGovernamental CompraGovernamental
        {
            get { return _compraGovernamental; }
            set { _compraGovernamental = value; }
        }
    }
}
