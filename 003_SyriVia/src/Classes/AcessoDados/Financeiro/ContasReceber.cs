/*
 * Defines the data objects for accounts receivable: the receivable itself with its settle, split,
 * group and cancel fields, a result type for batch settlement, a flattened receivable row with
 * client and creator names, and a payment log record. Each object is a mutable holder: properties
 * read and write fields, and none of them validates input or keeps related fields in step. The
 * only computed members are GeradoEm, GeradoPor and TotalCount, and each of them is worked out
 * from other members every time it is read.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Financeiro
{
    public class ContasReceber
    {
        /// <summary>
        /// Values of Status: 0 open (a receber); 9 cancelled (set with Cancelado = 1, as the
        /// reactivation does).
        /// </summary>
        public enum StatusConta
        {
            /// <summary>
            /// Status is declared as Int32, not as this enum, so code has to cast:
            /// (int)StatusConta.Cancelado is 9. Any other integer can still be stored in Status.
            /// </summary>
            AReceber = 0,
            Cancelado = 9
        }

        private Int32 contaReceberID;
        private Nullable<Guid> guid;
        /// <summary>
        /// Origin and destination account ids are both optional. Nothing here links them to other
        /// receivable records.
        /// </summary>
        private Nullable<Int32> contaOrigemID;
        private Nullable<Int32> contaDestinoID;
        private Int32 empresaID;
        private Int64 pessoaID;
        private String descricao;
        private String documento;
        private DateTime dataTitulo;
        private DateTime dataVencimento;
        private Decimal valor;
        private Decimal valorRecebidoRetorno;
        private Decimal valorAntigo;
        private String parcela;
        private String numeroLancamento;
        private Int32 status;
        private Int32 origem;
        /// <summary>
        /// Settled flag, settler id and settlement date are separate fields. Setting Quitado does
        /// not fill the other two. The same holds for the Parcelado and Agrupado groups.
        /// </summary>
        private Boolean quitado;
        private Nullable<Int32> quitadoID;
        private Nullable<DateTime> dataQuitado;
        private Boolean parcelado;
        private Nullable<Int32> parceladoID;
        private Nullable<DateTime> dataParcelado;
        private Boolean agrupado;
        private Nullable<Int32> agrupadoID;
        private Nullable<DateTime> dataAgrupado;
        /// <summary>
        /// Nullable Boolean, unlike the plain Boolean on Boletos and the remittance and return
        /// classes. Null is neither true nor false, so a test such as Cancelado == true treats null
        /// as not cancelled.
        /// </summary>
        private Nullable<Boolean> cancelado;
        private Nullable<Int32> canceladoID;
        private Nullable<DateTime> dataCancelado;
        private Int32 cadastroID;
        private DateTime dataCadastro;
        private Nullable<Int32> modificaID;
        private Nullable<DateTime> dataModifica;
        private Int32 pagamentoGateway;
        private String pagamentoGatewayGUID;
        private Nullable<Int32> pagamentoGatewayStatus;
        private String pagamentoGatewayStatusMensagem;
        private Int32 formaPagamento;
        private String nossoNumeroBoleto;
        private String cadastro;

        #region Dados da conta do contas a receber

        public Int32 ContaReceberID
        {
            get { return contaReceberID; }
            set { contaReceberID = value; }
        }
        public Nullable<Guid> GUID
        {
            get { return guid; }
            set { guid = value; }
        }
        public Nullable<Int32> ContaOrigemID
        {
            get { return contaOrigemID; }
            set { contaOrigemID = value; }
        }
        public Nullable<Int32> ContaDestinoID
        {
            get { return contaDestinoID; }
            set { contaDestinoID = value; }
        }
        public Int32 EmpresaID
        {
            get { return empresaID; }
            set { empresaID = value; }
        }
        public Int64 PessoaID
        {
            get { return pessoaID; }
            set { pessoaID = value; }
        }
        public String Descricao
        {
            get { return descricao; }
            set { descricao = value; }
        }
        public String Documento
        {
            get { return documento; }
            set { documento = value; }
        }
        public DateTime DataTitulo
        {
            get { return dataTitulo; }
            set { dataTitulo = value; }
        }
        public DateTime DataVencimento
        {
            get { return dataVencimento; }
            set { dataVencimento = value; }
        }
        public Decimal Valor
        {
            get { return valor; }
            set { valor = value; }
        }
        /// <summary>
        /// These fields share names with fields on Boletos, but nothing here keeps the two in step;
        /// each object has to be assigned on its own.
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
        public String Parcela
        {
            get { return parcela; }
            set { parcela = value; }
        }
        public String NumeroLancamento
        {
            get { return numeroLancamento; }
            set { numeroLancamento = value; }
        }
        public Int32 Status
        {
            get { return status; }
            set { status = value; }
        }
        /// <summary>
        /// Integer with default 0. No enum or range restricts it in this class.
        /// </summary>
        public Int32 Origem
        {
            get { return origem; }
            set { origem = value; }
        }
        public Boolean Quitado
        {
            get { return quitado; }
            set { quitado = value; }
        }
        public Nullable<Int32> QuitadoID
        {
            get { return quitadoID; }
            set { quitadoID = value; }
        }
        public Nullable<DateTime> DataQuitado
        {
            get { return dataQuitado; }
            set { dataQuitado = value; }
        }
        public Boolean Parcelado
        {
            get { return parcelado; }
            set { parcelado = value; }
        }
        public Nullable<Int32> ParceladoID
        {
            get { return parceladoID; }
            set { parceladoID = value; }
        }
        public Nullable<DateTime> DataParcelado
        {
            get { return dataParcelado; }
            set { dataParcelado = value; }
        }
        public Boolean Agrupado
        {
            get { return agrupado; }
            set { agrupado = value; }
        }
        public Nullable<Int32> AgrupadoID
        {
            get { return agrupadoID; }
            set { agrupadoID = value; }
        }
        public Nullable<DateTime> DataAgrupado
        {
            get { return dataAgrupado; }
            set { dataAgrupado = value; }
        }
        public Nullable<Boolean> Cancelado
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
        /// Plain Int32 here, while Boletos.GatewayPagamentoID is nullable. An unset gateway reads 0
        /// here but null on the boleto.
        /// </summary>
        public Int32 PagamentoGateway
        {
            get { return pagamentoGateway; }
            set { pagamentoGateway = value; }
        }
        public String PagamentoGatewayGUID
        {
            get { return pagamentoGatewayGUID; }
            set { pagamentoGatewayGUID = value; }
        }
        public Nullable<Int32> PagamentoGatewayStatus
        {
            get { return pagamentoGatewayStatus; }
            set { pagamentoGatewayStatus = value; }
        }
        public String PagamentoGatewayStatusMensagem
        {
            get { return pagamentoGatewayStatusMensagem; }
            set { pagamentoGatewayStatusMensagem = value; }
        }
        public Int32 FormaPagamento
        {
            get { return formaPagamento; }
            set { formaPagamento = value; }
        }
        /// <summary>
        /// Stored on its own; this class does not match it against Boletos.NossoNumero.
        /// </summary>
        public String NossoNumeroBoleto
        {
            get { return nossoNumeroBoleto; }
            set { nossoNumeroBoleto = value; }
        }

        /// <summary>
        /// Nome completo do usuário que cadastrou o registro
        /// </summary>
        public String Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }

        /// <summary>
        /// Data/hora de geração formatada: "dd/mm/yyyy HH:mm:ss"
        /// </summary>
        public string GeradoEm
        {
            // Computed from DataCadastro each time it is read. MM is the month, mm would be
            // minutes, and HH uses the 24-hour clock. The "/" in a custom format is the current
            // culture's date separator. An unset DataCadastro gives DateTime.MinValue formatted,
            // not an empty string.
            get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        /// <summary>
        /// Identificação do usuário que fez o cadastro
        /// </summary>
        public string GeradoPor
        {
            // Read-only alias of Cadastro; it returns null while Cadastro is unset.
            get { return cadastro; }
        }
        #endregion
    }

    /// <summary>
    /// Resultado consolidado das baixas em lote pelo recebimento ao agrupador.
    /// </summary>
    public sealed class GroupedReceivableSettlementResult : ErrorComando
    {
        /// <summary>
        /// Indica se a operação foi executada.
        /// </summary>
        public bool Executed { get; set; }

        /// <summary>
        /// Quantidade de títulos que receberam a baixa efetiva.
        /// </summary>
        public int SettledCount { get; set; }

        /// <summary>
        /// Quantidade de títulos que receberam apenas a normalização.
        /// </summary>
        public int NormalizedCount { get; set; }

        /// <summary>
        /// Total de títulos tratados na operação agregada.
        /// </summary>
        public int TotalCount
        {
            // Not stored: it is recomputed on each read. For example, 3 settled and 2 normalized
            // give 5. Changing either count changes the total at once.
            get { return SettledCount + NormalizedCount; }
        }
    }

    /// <summary>
    /// A flattened row for one receivable. It carries the client name (Cliente) and the creator
    /// name (Cadastro) as strings. It has no link or conversion to ContasReceber.
    /// </summary>
    public class ContasReceberBoleto
    {
        public Int32 ContaReceberID { get; set; }
        public Int32 EmpresaID { get; set; }
        public Int64 PessoaID { get; set; }
        public String NumeroLancamento { get; set; }
        public DateTime DataTitulo { get; set; }
        public DateTime DataVencimento { get; set; }
        public Decimal Valor { get; set; }
        public String Descricao { get; set; }
        public String Cliente { get; set; }
        public String Documento { get; set; }
        public String TipoFinan { get; set; }
        /// <summary>
        /// Nullable here, while ContasReceber.DataCadastro is not, so a row can have no creation
        /// date.
        /// </summary>
        public Nullable<DateTime> DataCadastro { get; set; }
        public String Cadastro { get; set; }
    }

    /// <summary>
    /// A record of one payment event. It keeps the route, content type, selected headers, raw
    /// payload, external and order references, the status before and after, the action applied, and
    /// whether it succeeded.
    /// </summary>
    public class PagamentoLogs
    {
        public Int32 LogPagamentoID { get; set; }
        public Nullable<Guid> GUID { get; set; }
        public Int32 EmpresaID { get; set; }
        /// <summary>
        /// The links to receivable, boleto and person are all nullable, so a log can be stored
        /// without any of them. BoletoID is Int64, the same type as Boletos.BoletoID.
        /// </summary>
        public Nullable<Int32> ContaReceberID { get; set; }
        public Nullable<Int64> BoletoID { get; set; }
        public Nullable<Int64> PessoaID { get; set; }
        public Nullable<Int32> GatewayTipo { get; set; }
        public Nullable<Int32> TipoPagamento { get; set; }
        public String Rota { get; set; }
        public String ContentType { get; set; }
        public String HeadersRelevantes { get; set; }
        public String PayloadBruto { get; set; }
        public String IdentificadorExterno { get; set; }
        public String ReferenciaPedido { get; set; }
        public String StatusAnterior { get; set; }
        /// <summary>
        /// Statuses are kept as free text, so they can hold values from any source without
        /// conversion to the integer status used in ContasReceber.
        /// </summary>
        public String StatusNovo { get; set; }
        public String AcaoAplicada { get; set; }
        public Boolean Sucesso { get; set; }
        public String Mensagem { get; set; }
        public String IP { get; set; }
        public Int32 CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
    }

}
