/*
 * Stores one bank account record as private fields behind get/set properties, plus two read-only
 * properties derived from other fields. No member validates or converts what it stores. Keeping
 * related values consistent, such as ConcederDesconto with PrazoDesconto and ValorDesconto, is
 * left to the code that fills and reads the object. Most members start at their type defaults,
 * with null strings, zero numbers and false flags. The exceptions are tipoRegistroOnline, tokenApi
 * and registroOnlineConfiguracaoJson, which have explicit initialisers. GeradoEm and GeradoPor are
 * recomputed from dataCadastro and cadastro on each read, so they always reflect the latest values
 * set.
 */
using System;
using System.Data.Common;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class ContasBancarias
    {
        #region _Properties

        private int contaBancariaID;

        private int empresaID;

        private int bancoID;

        private string banco;

        private string bancoCodigo;

        private string agencia;

        private string nomeAgencia;

        private string conta;

        private string nomeGerente;

        private string telefone;

        private bool ativo;

        private string cadastro;

        private int cadastroID;

        /// <summary>
        /// This field is not nullable, so a record whose date was never set holds
        /// DateTime.MinValue. GeradoEm then renders that as 01/01/0001 00:00:00, with the
        /// separators following the current culture.
        /// </summary>
        private DateTime dataCadastro;

        /// <summary>
        /// This field is nullable, so a record with no GUID assigned reads as null rather than
        /// Guid.Empty.
        /// </summary>
        private Guid? guid;

        private string bancoCarteira;

        private string carteiraCodigo;

        private string carteiraDescricao;

        private int carteiraID;

        private string codigo;

        private bool aceitarPosVencimento;

        private int prazoVencimento;

        private decimal percentualMulta;

        /// <summary>
        /// This field backs JuroslMulta under the same spelling. Like percentualMulta, it is a
        /// decimal with no range check, so zero or negative values are kept exactly as set.
        /// </summary>
        private decimal juroslMulta;

        /// <summary>
        /// This flag is stored independently of prazoDesconto and valorDesconto. Setting it to
        /// false does not clear those two values, so readers must check the flag before using them.
        /// </summary>
        private bool concederDesconto;

        private int prazoDesconto;

        private decimal valorDesconto;

        private int tipoArquivoFormato;

        private string especieDocumento;

        private string descricao;

        /// <summary>
        /// The starting numbers are kept as strings rather than ints. Any leading zeros or
        /// non-digit characters are stored as given, and nothing parses them here.
        /// </summary>
        private string numeroIniciaBoleto;

        private string numeroIniciaSequenciaRemessaBoleto;

        /// <summary>
        /// This flag has three states: null means it was never set, which is distinct from an
        /// explicit false. Callers must handle null before treating it as a bool.
        /// </summary>
        private bool? registroOnline;

        /// <summary>
        /// This field starts at 1 rather than 0. A new instance therefore already carries that
        /// type, even while registroOnline is still null or false.
        /// </summary>
        private int tipoRegistroOnline = 1;

        /// <summary>
        /// This field is initialised to an empty string, so a new instance returns "" rather than
        /// null. The setter still accepts null, and after that the getter returns null.
        /// </summary>
        private string tokenApi = string.Empty;

        /// <summary>
        /// Unlike the fields on either side, this one has no initialiser and starts as null.
        /// </summary>
        private string registroOnlineImpressaoDigitalCertificado;

        /// <summary>
        /// This field starts as an empty string, like tokenApi. Its text is stored as given, and
        /// nothing here parses or checks it as JSON.
        /// </summary>
        private string registroOnlineConfiguracaoJson = string.Empty;

        public int ContaBancariaID
        {
            get { return this.contaBancariaID; }
            set { this.contaBancariaID = value; }
        }

        public int EmpresaID
        {
            get { return this.empresaID; }
            set { this.empresaID = value; }
        }

        public int BancoID
        {
            get { return this.bancoID; }
            set { this.bancoID = value; }
        }

        public string Banco
        {
            get { return this.banco; }
            set { this.banco = value; }
        }

        public string BancoCodigo
        {
            get { return this.bancoCodigo; }
            set { this.bancoCodigo = value; }
        }

        public string Agencia
        {
            get { return this.agencia; }
            set { this.agencia = value; }
        }

        public string NomeAgencia
        {
            get { return this.nomeAgencia; }
            set { this.nomeAgencia = value; }
        }

        public string Conta
        {
            get { return this.conta; }
            set { this.conta = value; }
        }

        public string NomeGerente
        {
            get { return this.nomeGerente; }
            set { this.nomeGerente = value; }
        }

        public string Telefone
        {
            get { return this.telefone; }
            set { this.telefone = value; }
        }

        public bool Ativo
        {
            get { return this.ativo; }
            set { this.ativo = value; }
        }

        public string Cadastro
        {
            get { return this.cadastro; }
            set { this.cadastro = value; }
        }

        public int CadastroID
        {
            get { return this.cadastroID; }
            set { this.cadastroID = value; }
        }

        public DateTime DataCadastro
        {
            get { return this.dataCadastro; }
            set { this.dataCadastro = value; }
        }

        public Guid? GUID
        {
            get { return this.guid; }
            set { this.guid = value; }
        }

        public string BancoCarteira
        {
            get { return this.bancoCarteira; }
            set { this.bancoCarteira = value; }
        }

        public string CarteiraCodigo
        {
            get { return this.carteiraCodigo; }
            set { this.carteiraCodigo = value; }
        }

        public string CarteiraDescricao
        {
            get { return this.carteiraDescricao; }
            set { this.carteiraDescricao = value; }
        }

        public int CarteiraID
        {
            get { return this.carteiraID; }
            set { this.carteiraID = value; }
        }

        public string Codigo
        {
            get { return this.codigo; }
            set { this.codigo = value; }
        }

        public bool AceitarPosVencimento
        {
            get { return this.aceitarPosVencimento; }
            set { this.aceitarPosVencimento = value; }
        }

        public int PrazoVencimento
        {
            get { return this.prazoVencimento; }
            set { this.prazoVencimento = value; }
        }

        public decimal PercentualMulta
        {
            get { return this.percentualMulta; }
            set { this.percentualMulta = value; }
        }

        public decimal JuroslMulta
        {
            get { return this.juroslMulta; }
            set { this.juroslMulta = value; }
        }

        public bool ConcederDesconto
        {
            get { return this.concederDesconto; }
            set { this.concederDesconto = value; }
        }

        public int PrazoDesconto
        {
            get { return this.prazoDesconto; }
            set { this.prazoDesconto = value; }
        }

        public decimal ValorDesconto
        {
            get { return this.valorDesconto; }
            set { this.valorDesconto = value; }
        }

        public int TipoArquivoFormato
        {
            get { return this.tipoArquivoFormato; }
            set { this.tipoArquivoFormato = value; }
        }

        public string EspecieDocumento
        {
            get { return this.especieDocumento; }
            set { this.especieDocumento = value; }
        }

        public string Descricao
        {
            get { return this.descricao; }
            set { this.descricao = value; }
        }

        public string NumeroIniciaBoleto
        {
            get { return this.numeroIniciaBoleto; }
            set { this.numeroIniciaBoleto = value; }
        }

        public string NumeroIniciaSequenciaRemessaBoleto
        {
            get { return this.numeroIniciaSequenciaRemessaBoleto; }
            set { this.numeroIniciaSequenciaRemessaBoleto = value; }
        }

        public bool? RegistroOnline
        {
            get { return this.registroOnline; }
            set { this.registroOnline = value; }
        }

        public int TipoRegistroOnline
        {
            get { return this.tipoRegistroOnline; }
            set { this.tipoRegistroOnline = value; }
        }

        public string TokenApi
        {
            get { return this.tokenApi; }
            set { this.tokenApi = value; }
        }

        public string RegistroOnlineImpressaoDigitalCertificado
        {
            get { return this.registroOnlineImpressaoDigitalCertificado; }
            set { this.registroOnlineImpressaoDigitalCertificado = value; }
        }

        public string RegistroOnlineConfiguracaoJson
        {
            get { return this.registroOnlineConfiguracaoJson; }
            set { this.registroOnlineConfiguracaoJson = value; }
        }

        /// <summary>
        /// GeradoEm has no setter and is formatted from dataCadastro on every read: two-digit day
        /// and month, four-digit year, then 24-hour time. In a custom format string, "/" and ":"
        /// are replaced by the current culture's date and time separators, so the text can differ
        /// between cultures.
        /// </summary>
        public string GeradoEm
        {
            get { return this.dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        /// <summary>
        /// GeradoPor is a read-only alias of Cadastro. It follows every change to Cadastro and is
        /// null while Cadastro is null.
        /// </summary>
        public string GeradoPor
        {
            get { return this.cadastro; }
        }

        #endregion
    }
}
