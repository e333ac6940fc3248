/*
 * Carries one SICI report record for a company and period. It holds the same identification and
 * audit fields as the other report records in this namespace, plus a block of decimal structure
 * figures, a block of decimal financial figures and a list of UFPostosTrabalho entries. Every
 * settable property passes straight through to its private field, so values leave exactly as they
 * were set. Totals are stored as given, not computed from their parts. The read-only properties
 * turn the period and audit dates into display text, and the nested SICIResult carries an outcome
 * as a flag, a message and a URL.
 */
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using SyriVia.Classes.Funcoes.NotaFiscal.SICI_NFModelo2122;
using static SyriVia.Classes.Funcoes.NotaFiscal.SICI_NFModelo2122.SICI;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122
{
    public class NFModelo2122_SICI
    {
        /// <summary>
        /// The backing fields start at their type defaults: 0, false, null, 0m for the decimals and
        /// DateTime.MinValue for dataCadastro.
        /// </summary>
        private int siciID;
        private Guid? guid;
        private int empresaID;
        private string descricao;
        private int? ano;
        private int? mes;
        private string nomeArquivo;
        private string arquivo;
        private string cadastro;
        private int cadastroID;
        private DateTime dataCadastro;
        private bool cancelado;
        private Nullable<int> canceladoID;
        private Nullable<DateTime> dataCancelado;
        private string cancelador;
        private bool aprovada;
        private Nullable<int> aprovadaID;
        private Nullable<DateTime> dataAprovada;
        private bool attSICI;
        /// <summary>
        /// CodFistel and Sac are free strings; this class enforces no format or length on them.
        /// </summary>
        private string codFistel;
        private string sac;
        /// <summary>
        /// The structure figures come in Prestadora/Terceiros pairs for cabos and fibras, each with
        /// a matching Crescimento pair. They are decimal, so values keep their exact decimal
        /// places.
        /// </summary>
        private decimal estruturaCabosPrestadora;
        private decimal estruturaCabosTerceiros;
        private decimal estruturaCrescimentoCabosPrestadora;
        private decimal estruturaCrescimentoCabosTerceiros;
        private decimal estruturaFibrasPrestadora;
        private decimal estruturaFibrasTerceiros;
        private decimal estruturaCrescimentoFibrasPrestadora;
        private decimal estruturaCrescimentoFibrasTerceiros;
        /// <summary>
        /// Each financial figure is independent here; setting one changes no other.
        /// </summary>
        private decimal financeiroPropaganda;
        private decimal financeiroEquipamentos;
        private decimal financeiroSoftware;
        private decimal financeiroPesquisas;
        private decimal financeiroServicos;
        private decimal financeiroAtendimento;
        private decimal financeiroFaturamento;
        private decimal financeiroExploracao;
        private decimal financeiroProvimento;
        /// <summary>
        /// The class never sums the investment lines above into financeiroTotalInvestimentos. A
        /// caller that changes a part must also set the total if the two are to agree.
        /// </summary>
        private decimal financeiroTotalInvestimentos;
        private decimal financeiroReceitaBruta;
        private decimal financeiroReceitaLiquida;
        private decimal financeiroDespesasOperacao;
        private decimal financeiroDespesasPublicidade;
        private decimal financeiroDespesasVendas;
        private decimal financeiroDespesasInterconexao;
        /// <summary>
        /// financeiroDespesasTotal is likewise stored as given and is not derived from the four
        /// Despesas fields before it.
        /// </summary>
        private decimal financeiroDespesasTotal;
        /// <summary>
        /// Starts null because the class never creates the list. Readers must handle a null UFs as
        /// well as an empty one.
        /// </summary>
        private List<UFPostosTrabalho> ufs;

        public int SICIID { get { return this.siciID; } set { this.siciID = value; } }
        public Guid? GUID { get { return guid; } set { guid = value; } }
        public int EmpresaID { get { return this.empresaID; } set { this.empresaID = value; } }
        public string Descricao { get { return this.descricao; } set { this.descricao = value; } }
        public int? Ano { get { return this.ano; } set { this.ano = value; } }
        public int? Mes { get { return this.mes; } set { this.mes = value; } }
        public string NomeArquivo { get { return this.nomeArquivo; } set { this.nomeArquivo = value; } }
        public string Arquivo { get { return this.arquivo; } set { this.arquivo = value; } }
        public string Cadastro { get { return this.cadastro; } set { this.cadastro = value; } }
        public int CadastroID { get { return this.cadastroID; } set { this.cadastroID = value; } }
        public DateTime DataCadastro { get { return this.dataCadastro; } set { this.dataCadastro = value; } }
        public bool Cancelado { get { return this.cancelado; } set { this.cancelado = value; } }
        public Nullable<int> CanceladoID { get { return this.canceladoID; } set { this.canceladoID = value; } }
        public Nullable<DateTime> DataCancelado { get { return this.dataCancelado; } set { this.dataCancelado = value; } }
        public string Cancelador { get { return this.cancelador; } set { this.cancelador = value; } }
        public bool Aprovada { get { return this.aprovada; } set { this.aprovada = value; } }
        public Nullable<int> AprovadaID { get { return this.aprovadaID; } set { this.aprovadaID = value; } }
        public Nullable<DateTime> DataAprovada { get { return this.dataAprovada; } set { this.dataAprovada = value; } }
        /// <summary>
        /// GeradoEm formats DataCadastro day first with a 24-hour clock. An unset DataCadastro
        /// prints as 01/01/0001 00:00:00. GeradoPor returns Cadastro unchanged.
        /// </summary>
        public string GeradoEm { get { return DataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); } }
        public string GeradoPor { get { return Cadastro; } }

        /// <summary>
        /// Convert.ToDateTime turns a null DataAprovada into DateTime.MinValue, so an unapproved
        /// record shows 01/01/0001 00:00:00, not an empty string as DataCancelada_Str does.
        /// </summary>
        public string DataAprovada_Str { get { return Convert.ToDateTime(DataAprovada).ToString("dd/MM/yyyy HH:mm:ss"); } }
        /// <summary>
        /// A null DataCancelado, as on a record that was never cancelled, shows an empty string.
        /// </summary>
        public string DataCancelada_Str { get { return DataCancelado.HasValue ? DataCancelado.Value.ToString("dd/MM/yyyy HH:mm:ss") : string.Empty; } }
        /// <summary>
        /// Mes 1 to 12 map to Portuguese month names. A null Mes, 0, 13 or any other value falls to
        /// the default, Janeiro.
        /// </summary>
        public string Mes_Str
        {
            get
            {
                var retorno = "";

                switch (Mes)
                {
                    case 1:
                        retorno = "Janeiro";
                        break;
                    case 2:
                        retorno = "Fevereiro";
                        break;
                    case 3:
                        retorno = "Março";
                        break;
                    case 4:
                        retorno = "Abril";
                        break;
                    case 5:
                        retorno = "Maio";
                        break;
                    case 6:
                        retorno = "Junho";
                        break;
                    case 7:
                        retorno = "Julho";
                        break;
                    case 8:
                        retorno = "Agosto";
                        break;
                    case 9:
                        retorno = "Setembro";
                        break;
                    case 10:
                        retorno = "Outubro";
                        break;
                    case 11:
                        retorno = "Novembro";
                        break;
                    case 12:
                        retorno = "Dezembro";
                        break;
                    default:
                        retorno = "Janeiro";
                        break;
                }

                return retorno;
            }
        }
        public bool AttSICI { get { return this.attSICI; } set { this.attSICI = value; } }
        /// <summary>
        /// Builds the same period text as the sibling records: Mes = 7 gives "07", Mes = 12 gives
        /// "12", and a null Mes or Ano adds nothing. There is no status part because this record
        /// has no Status field.
        /// </summary>
        public string Descricao_Completa { get { return "Arquivo SICI Ref.:" + (Mes < 10 ? "0" + Mes : Mes.ToString()) + "/" + Ano; } }
        
        public string CodFistel { get { return this.codFistel; } set { this.codFistel = value; } }
        public string Sac { get { return this.sac; } set { this.sac = value; } }
        public decimal EstruturaCabosPrestadora { get { return this.estruturaCabosPrestadora; } set { this.estruturaCabosPrestadora = value; } }
        public decimal EstruturaCabosTerceiros { get { return this.estruturaCabosTerceiros; } set { this.estruturaCabosTerceiros = value; } }
        public decimal EstruturaCrescimentoCabosPrestadora { get { return this.estruturaCrescimentoCabosPrestadora; } set { this.estruturaCrescimentoCabosPrestadora = value; } }
        public decimal EstruturaCrescimentoCabosTerceiros { get { return this.estruturaCrescimentoCabosTerceiros; } set { this.estruturaCrescimentoCabosTerceiros = value; } }
        public decimal EstruturaFibrasPrestadora { get { return this.estruturaFibrasPrestadora; } set { this.estruturaFibrasPrestadora = value; } }
        public decimal EstruturaFibrasTerceiros { get { return this.estruturaFibrasTerceiros; } set { this.estruturaFibrasTerceiros = value; } }
        public decimal EstruturaCrescimentoFibrasPrestadora { get { return this.estruturaCrescimentoFibrasPrestadora; } set { this.estruturaCrescimentoFibrasPrestadora = value; } }
        public decimal EstruturaCrescimentoFibrasTerceiros { get { return this.estruturaCrescimentoFibrasTerceiros; } set { this.estruturaCrescimentoFibrasTerceiros = value; } }
        public decimal FinanceiroPropaganda { get { return this.financeiroPropaganda; } set { this.financeiroPropaganda = value; } }
        public decimal FinanceiroEquipamentos { get { return this.financeiroEquipamentos; } set { this.financeiroEquipamentos = value; } }
        public decimal FinanceiroSoftware { get { return this.financeiroSoftware; } set { this.financeiroSoftware = value; } }
        public decimal FinanceiroPesquisas { get { return this.financeiroPesquisas; } set { this.financeiroPesquisas = value; } }
        public decimal FinanceiroServicos { get { return this.financeiroServicos; } set { this.financeiroServicos = value; } }
        public decimal FinanceiroAtendimento { get { return this.financeiroAtendimento; } set { this.financeiroAtendimento = value; } }
        public decimal FinanceiroFaturamento { get { return this.financeiroFaturamento; } set { this.financeiroFaturamento = value; } }
        public decimal FinanceiroExploracao { get { return this.financeiroExploracao; } set { this.financeiroExploracao = value; } }
        public decimal FinanceiroProvimento { get { return this.financeiroProvimento; } set { this.financeiroProvimento = value; } }
        /// <summary>
        /// FinanceiroTotalInvestimentos returns exactly the value last set, whatever the individual
        /// investment properties hold.
        /// </summary>
        public decimal FinanceiroTotalInvestimentos { get { return this.financeiroTotalInvestimentos; } set { this.financeiroTotalInvestimentos = value; } }
        public decimal FinanceiroReceitaBruta { get { return this.financeiroReceitaBruta; } set { this.financeiroReceitaBruta = value; } }
        public decimal FinanceiroReceitaLiquida { get { return this.financeiroReceitaLiquida; } set { this.financeiroReceitaLiquida = value; } }
        public decimal FinanceiroDespesasOperacao { get { return this.financeiroDespesasOperacao; } set { this.financeiroDespesasOperacao = value; } }
        public decimal FinanceiroDespesasPublicidade { get { return this.financeiroDespesasPublicidade; } set { this.financeiroDespesasPublicidade = value; } }
        public decimal FinanceiroDespesasVendas { get { return this.financeiroDespesasVendas; } set { this.financeiroDespesasVendas = value; } }
        public decimal FinanceiroDespesasInterconexao { get { return this.financeiroDespesasInterconexao; } set { this.financeiroDespesasInterconexao = value; } }
        /// <summary>
        /// FinanceiroDespesasTotal returns exactly the value last set; it is not recomputed when a
        /// Despesas property changes.
        /// </summary>
        public decimal FinanceiroDespesasTotal { get { return this.financeiroDespesasTotal; } set { this.financeiroDespesasTotal = value; } }
        /// <summary>
        /// The setter stores the list reference it is given, so later changes made through that
        /// reference appear here too.
        /// </summary>
        public List<UFPostosTrabalho> UFs { get { return this.ufs; } set { this.ufs = value; } }

        /// <summary>
        /// A result shape with a success flag, a message and a navigation URL. Its properties start
        /// as false, null and null, and nothing in this class sets them.
        /// </summary>
        public class SICIResult
        {
            public bool Success { get; set; }
            public string Mensagem { get; set; }
            public string NavigateUrl { get; set; }
        }
    }
}
