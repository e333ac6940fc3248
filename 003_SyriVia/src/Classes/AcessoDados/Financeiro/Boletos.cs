/*
 * Holds the data of one boleto as a mutable object: the payer ("sacado") identity and address,
 * document and due dates, amount and interest, fine and discount settings, the nosso número and
 * linha digitável, and links to a bank account, a payment gateway, a receivable, a remittance and
 * a return. Each property reads and writes its own private field with no validation, formatting or
 * derived values, so whatever a caller assigns is what later code reads back. Besides the
 * properties, the class offers only one method, an internal shallow copy for callers that need a
 * separate instance to change.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Financeiro
{
    public class Boletos
    {
        /// <summary>
        /// Until they are assigned, these fields keep their type defaults: strings are null (not
        /// empty), numbers are 0, Booleans are false, each DateTime is DateTime.MinValue and each
        /// Nullable field is null. Code that reads an unfilled object has to allow for a null
        /// string and a zero date.
        /// </summary>
        private Int64 boletoID;
        private Int32 empresaID;
        private Nullable<Int64> pessoaID;
        private String nomeSacado;
        private String cPFCNPJSacado;
        private String enderecoSacado;
        private String numeroSacado;
        private String complementoSacado;
        private String bairroSacado;
        private String cidadeSacado;
        private String estadoSacado;
        private String cepSacado;
        private DateTime dataDocumento;
        private DateTime dataVencimento;
        private String numeroDocumento;
        private Nullable<Decimal> valorDocumento;
        private String nossoNumero;
        private String linhaDigitavel;
        private Boolean comRegistro;
        private Nullable<Int32> contaBancariaID;
        private Nullable<Int32> gatewayPagamentoID;
        private Int32 contaReceberID;
        private Nullable<Int32> remessaID;
        private Nullable<Int32> retornoID;
        private Decimal valorRecebidoRetorno;
        private Decimal valorAntigo;
        private Decimal percentualJurosDiaAtraso;
        private Decimal valorJurosDiaAtraso;
        private Decimal percentualMultaAtraso;
        private Decimal valorMultaAtraso;
        private Decimal percentualDesconto;
        private Decimal valorOutrosAcrescimos;
        private Int32 cadastroID;
        private DateTime dataCadastro;
        private Nullable<Int32> modificaID;
        private Nullable<DateTime> dataModifica;
        private Boolean cancelado;
        private Nullable<Int32> canceladoID;
        private Nullable<DateTime> dataCancelado;
        private String cobreBemX_Agencia;
        private String cobreBemX_Conta;
        private String cobreBemX_Formato;
        private String cobreBemX_ArquivoLicenca;
        private String cobreBemX_CodigoCedente;
        private String cobreBemX_OutroDadoConfiguracao1;
        private String cobreBemX_OutroDadoConfiguracao2;
        private String cobreBemX_InicioNossoNumero;
        private String cobreBemX_FimNossoNumero;
        private String cobreBemX_ProximoNossoNumero;
        private String cobreBemX_Demonstrativo;
        private String cobreBemX_InstrucoesCaixa;
        private String cobreBemX_TipoDocumentoCobranca;
        private String cobreBemX_URLLogotipo;
        private Nullable<Guid> guid;
        private String guidBoleto;
        private String status;
        private Nullable<DateTime> dataPagamento;
        private String descricao;
        private String link;
        private Boolean registroOnline;
        private Int32 tipoRegistroOnline;
        private String emailSacado;
        private String telefoneSacado;

        /// <summary>
        /// Retorna uma copia superficial usada apenas dentro da camada util.
        /// </summary>
        internal Boletos CopyForDueDateUpdate()
        {
            // MemberwiseClone copies every field, auto-property values included. Every field here
            // is a value type, a Nullable, a Guid or an immutable string, so assigning a property
            // on the copy, such as a new DataVencimento, leaves the original instance unchanged.
            return (Boletos)this.MemberwiseClone();
        }

        public Int64 BoletoID
        {
            get { return boletoID; }
            set { boletoID = value; }
        }
        public Int32 EmpresaID
        {
            get { return empresaID; }
            set { empresaID = value; }
        }
        /// <summary>
        /// Unlike ContasReceber.PessoaID, which is a plain Int64, this is nullable, so a boleto can
        /// exist without a linked person.
        /// </summary>
        public Nullable<Int64> PessoaID
        {
            get { return pessoaID; }
            set { pessoaID = value; }
        }
        public String NomeSacado
        {
            get { return nomeSacado; }
            set { nomeSacado = value; }
        }
        /// <summary>
        /// Stored exactly as given; nothing in this class strips punctuation or checks the CPF/CNPJ
        /// digits.
        /// </summary>
        public String CPFCNPJSacado
        {
            get { return cPFCNPJSacado; }
            set { cPFCNPJSacado = value; }
        }
        public String EnderecoSacado
        {
            get { return enderecoSacado; }
            set { enderecoSacado = value; }
        }
        public String NumeroSacado
        {
            get { return numeroSacado; }
            set { numeroSacado = value; }
        }
        public String ComplementoSacado
        {
            get { return complementoSacado; }
            set { complementoSacado = value; }
        }
        public String BairroSacado
        {
            get { return bairroSacado; }
            set { bairroSacado = value; }
        }
        public String CidadeSacado
        {
            get { return cidadeSacado; }
            set { cidadeSacado = value; }
        }
        public String EstadoSacado
        {
            get { return estadoSacado; }
            set { estadoSacado = value; }
        }
        /// <summary>
        /// Kept as a string, which preserves leading zeros; a numeric type would turn "01310100"
        /// into 1310100.
        /// </summary>
        public String CepSacado
        {
            get { return cepSacado; }
            set { cepSacado = value; }
        }
        /// <summary>
        /// Both dates are non-nullable, so an unset date reads as DateTime.MinValue instead of
        /// null. Any check for a missing due date has to compare against that value.
        /// </summary>
        public DateTime DataDocumento
        {
            get { return dataDocumento; }
            set { dataDocumento = value; }
        }
        public DateTime DataVencimento
        {
            get { return dataVencimento; }
            set { dataVencimento = value; }
        }
        public String NumeroDocumento
        {
            get { return numeroDocumento; }
            set { numeroDocumento = value; }
        }
        /// <summary>
        /// This is the only nullable amount on the boleto. Null means no amount was set, which is
        /// different from a zero amount. All the other money fields fall back to 0.
        /// </summary>
        public Nullable<Decimal> ValorDocumento
        {
            get { return valorDocumento; }
            set { valorDocumento = value; }
        }
        public String NossoNumero
        {
            get { return nossoNumero; }
            set { nossoNumero = value; }
        }
        /// <summary>
        /// Held as a separate string; this class does not compute or check it against NossoNumero,
        /// ValorDocumento or DataVencimento.
        /// </summary>
        public String LinhaDigitavel
        {
            get { return linhaDigitavel; }
            set { linhaDigitavel = value; }
        }
        public Boolean ComRegistro
        {
            get { return comRegistro; }
            set { comRegistro = value; }
        }
        /// <summary>
        /// Both links are optional. A boleto can have a bank account, a gateway, both or neither,
        /// and this class does not enforce any rule between them.
        /// </summary>
        public Nullable<Int32> ContaBancariaID
        {
            get { return contaBancariaID; }
            set { contaBancariaID = value; }
        }
        public Nullable<Int32> GatewayPagamentoID
        {
            get { return gatewayPagamentoID; }
            set { gatewayPagamentoID = value; }
        }
        /// <summary>
        /// Not nullable, so a boleto with no linked receivable reads 0 here instead of null.
        /// </summary>
        public Int32 ContaReceberID
        {
            get { return contaReceberID; }
            set { contaReceberID = value; }
        }
        /// <summary>
        /// These four auto-properties sit next to ContaReceberID and hold the values of a
        /// receivable: its status, settled flag, entry number and due date. They are not
        /// synchronised with any ContasReceber instance. ContaReceberStatus is nullable here, while
        /// ContasReceber.Status is a plain Int32.
        /// </summary>
        public Nullable<Int32> ContaReceberStatus { get; set; }
        public Boolean ContaReceberQuitado { get; set; }
        public String ContaReceberNumeroLancamento { get; set; }
        public Nullable<DateTime> ContaReceberDataVencimento { get; set; }
        /// <summary>
        /// Nullable Int32, whereas BoletosRemessa.RemessaID is Int64. Moving a remittance id into
        /// this property needs an explicit conversion, and with a checked conversion any id above
        /// 2,147,483,647 throws OverflowException.
        /// </summary>
        public Nullable<Int32> RemessaID
        {
            get { return remessaID; }
            set { remessaID = value; }
        }
        /// <summary>
        /// Same type pattern as RemessaID: Nullable Int32 here, but BoletosRetorno.RetornoID is
        /// Int64.
        /// </summary>
        public Nullable<Int32> RetornoID
        {
            get { return retornoID; }
            set { retornoID = value; }
        }
        /// <summary>
        /// ContasReceber also has properties named ValorRecebidoRetorno and ValorAntigo. No code
        /// here copies values between the two classes, so each side has to be filled on its own.
        /// </summary>
        public Decimal ValorRecebidoRetorno
        {
            get { return valorRecebidoRetorno; }
            set { valorRecebidoRetorno = value; }
        }
        public Decimal ValorAntigo
        {
            get { return valorAntigo; }
            set { valorAntigo = value; }
        }
        /// <summary>
        /// Interest and fine each have both a percentage and a value. Both members of each pair can
        /// be set at the same time, and no property here works out one from the other or chooses
        /// which one applies.
        /// </summary>
        public Decimal PercentualJurosDiaAtraso
        {
            get { return percentualJurosDiaAtraso; }
            set { percentualJurosDiaAtraso = value; }
        }
        public Decimal ValorJurosDiaAtraso
        {
            get { return valorJurosDiaAtraso; }
            set { valorJurosDiaAtraso = value; }
        }
        public Decimal PercentualMultaAtraso
        {
            get { return percentualMultaAtraso; }
            set { percentualMultaAtraso = value; }
        }
        public Decimal ValorMultaAtraso
        {
            get { return valorMultaAtraso; }
            set { valorMultaAtraso = value; }
        }
        /// <summary>
        /// The discount is stored only as a percentage, and the other additions only as a value;
        /// neither has a counterpart field in this class.
        /// </summary>
        public Decimal PercentualDesconto
        {
            get { return percentualDesconto; }
            set { percentualDesconto = value; }
        }
        public Decimal ValorOutrosAcrescimos
        {
            get { return valorOutrosAcrescimos; }
            set { valorOutrosAcrescimos = value; }
        }
        public Int32 CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }
        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }
        /// <summary>
        /// Modification auditing: both fields are nullable and stay null until a caller assigns
        /// them. Setting one does not fill the other.
        /// </summary>
        public Nullable<Int32> ModificaID
        {
            get { return modificaID; }
            set { modificaID = value; }
        }
        public Nullable<DateTime> DataModifica
        {
            get { return dataModifica; }
            set { dataModifica = value; }
        }
        /// <summary>
        /// Cancelled flag, canceller id and cancellation date are three independent fields. Setting
        /// Cancelado to true does not set CanceladoID or DataCancelado, so callers have to assign
        /// all three together.
        /// </summary>
        public Boolean Cancelado
        {
            get { return cancelado; }
            set { cancelado = value; }
        }
        public Nullable<Int32> CanceladoID
        {
            get { return canceladoID; }
            set { canceladoID = value; }
        }
        public Nullable<DateTime> DataCancelado
        {
            get { return dataCancelado; }
            set { dataCancelado = value; }
        }
        /// <summary>
        /// The CobreBemX_ properties are per-boleto copies of string settings. Each one is stored
        /// as text with no parsing or checks.
        /// </summary>
        public String CobreBemX_Agencia
        {
            get { return cobreBemX_Agencia; }
            set { cobreBemX_Agencia = value; }
        }
        public String CobreBemX_Conta
        {
            get { return cobreBemX_Conta; }
            set { cobreBemX_Conta = value; }
        }
        public String CobreBemX_Formato
        {
            get { return cobreBemX_Formato; }
            set { cobreBemX_Formato = value; }
        }
        public String CobreBemX_ArquivoLicenca
        {
            get { return cobreBemX_ArquivoLicenca; }
            set { cobreBemX_ArquivoLicenca = value; }
        }
        public String CobreBemX_CodigoCedente
        {
            get { return cobreBemX_CodigoCedente; }
            set { cobreBemX_CodigoCedente = value; }
        }
        public String CobreBemX_OutroDadoConfiguracao1
        {
            get { return cobreBemX_OutroDadoConfiguracao1; }
            set { cobreBemX_OutroDadoConfiguracao1 = value; }
        }
        public String CobreBemX_OutroDadoConfiguracao2
        {
            get { return cobreBemX_OutroDadoConfiguracao2; }
            set { cobreBemX_OutroDadoConfiguracao2 = value; }
        }
        /// <summary>
        /// The start, end and next nosso número values are strings. Comparing them directly uses
        /// text order: "9" sorts after "10", so a range check has to parse them to numbers first.
        /// </summary>
        public String CobreBemX_InicioNossoNumero
        {
            get { return cobreBemX_InicioNossoNumero; }
            set { cobreBemX_InicioNossoNumero = value; }
        }
        public String CobreBemX_FimNossoNumero
        {
            get { return cobreBemX_FimNossoNumero; }
            set { cobreBemX_FimNossoNumero = value; }
        }
        public String CobreBemX_ProximoNossoNumero
        {
            get { return cobreBemX_ProximoNossoNumero; }
            set { cobreBemX_ProximoNossoNumero = value; }
        }
        public String CobreBemX_Demonstrativo
        {
            get { return cobreBemX_Demonstrativo; }
            set { cobreBemX_Demonstrativo = value; }
        }
        public String CobreBemX_InstrucoesCaixa
        {
            get { return cobreBemX_InstrucoesCaixa; }
            set { cobreBemX_InstrucoesCaixa = value; }
        }
        public String CobreBemX_TipoDocumentoCobranca
        {
            get { return cobreBemX_TipoDocumentoCobranca; }
            set { cobreBemX_TipoDocumentoCobranca = value; }
        }
        public String CobreBemX_URLLogotipo
        {
            get { return cobreBemX_URLLogotipo; }
            set { cobreBemX_URLLogotipo = value; }
        }
        /// <summary>
        /// There are two separate identifiers: GUID is a Nullable Guid, and GUIDBoleto is a free
        /// string. This class does not convert between them or keep them in step.
        /// </summary>
        public Nullable<Guid> GUID
        {
            get { return guid; }
            set { guid = value; }
        }
        public String GUIDBoleto
        {
            get { return guidBoleto; }
            set { guidBoleto = value; }
        }
        /// <summary>
        /// Free text, unlike the integer Status on ContasReceber. No set of allowed values is
        /// enforced here.
        /// </summary>
        public String Status
        {
            get { return status; }
            set { status = value; }
        }
        public Nullable<DateTime> DataPagamento
        {
            get { return dataPagamento; }
            set { dataPagamento = value; }
        }
        public String Descricao
        {
            get { return descricao; }
            set { descricao = value; }
        }
        public String Link
        {
            get { return link; }
            set { link = value; }
        }
        /// <summary>
        /// RegistroOnline is a flag and TipoRegistroOnline an integer with default 0. Nothing here
        /// ties one to the other, so the type can be non-zero while the flag is false.
        /// </summary>
        public Boolean RegistroOnline
        {
            get { return registroOnline; }
            set { registroOnline = value; }
        }
        public Int32 TipoRegistroOnline
        {
            get { return tipoRegistroOnline; }
            set { tipoRegistroOnline = value; }
        }
        /// <summary>
        /// Optional payer contact data, stored as strings with no format check.
        /// </summary>
        public String EmailSacado
        {
            get { return emailSacado; }
            set { emailSacado = value; }
        }
        public String TelefoneSacado
        {
            get { return telefoneSacado; }
            set { telefoneSacado = value; }
        }
    }
}
