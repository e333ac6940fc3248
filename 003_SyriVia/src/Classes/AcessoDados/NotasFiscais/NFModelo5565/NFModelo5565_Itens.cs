/*
 * Holds one line item of a fiscal note as a plain in-memory record. Each member stores a value in
 * a private field or an auto-property, except GeradoEm and GeradoPor, which read a stored value
 * back in another form. No member computes, validates or rounds anything, so totals, tax amounts
 * and flags are exactly what the caller assigned. The item points up to its note through
 * NotaFiscalID and down to its tax and fuel sections through five reference properties; the
 * section classes shown carry their own NFItenID and NotaFiscalID fields for matching back. Some
 * fuel fields exist both here and in Itens_Combustivel, and nothing keeps the two copies in step.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Itens
    {
        /// <summary>
        /// Key of this item, a long like the NFItenID field on each section class; a section is
        /// tied to this item only when a caller sets those values equal.
        /// </summary>
        public long NFItenID
        {
            get { return nFItenID; }
            set { nFItenID = value; }
        }
        private long nFItenID;

        public Guid GUID
        {
            get { return guid; }
            set { guid = value; }
        }
        private Guid guid;

        public long NotaFiscalID
        {
            get { return notaFiscalID; }
            set { notaFiscalID = value; }
        }
        private long notaFiscalID;

        public string Tipo
        {
            get { return tipo; }
            set { tipo = value; }
        }
        private string tipo;

        /// <summary>
        /// Value-type members such as this int, the decimals and the plain bools start at 0 or
        /// false. An unset one therefore cannot be told apart from one set to 0 or false; only the
        /// nullable members further down can mark a value as not given.
        /// </summary>
        public int Origem
        {
            get { return origem; }
            set { origem = value; }
        }
        private int origem;

        public string Codigo
        {
            get { return codigo; }
            set { codigo = value; }
        }
        private string codigo;

        public string EAN
        {
            get { return eAN; }
            set { eAN = value; }
        }
        private string eAN;

        public string Descricao
        {
            get { return descricao; }
            set { descricao = value; }
        }
        private string descricao;

        public string NCM
        {
            get { return nCM; }
            set { nCM = value; }
        }
        private string nCM;

        public string NVE
        {
            get { return nVE; }
            set { nVE = value; }
        }
        private string nVE;

        public string CFOP
        {
            get { return cFOP; }
            set { cFOP = value; }
        }
        private string cFOP;

        public string Unidade
        {
            get { return unidade; }
            set { unidade = value; }
        }
        private string unidade;

        public decimal Quantidade
        {
            get { return quantidade; }
            set { quantidade = value; }
        }
        private decimal quantidade;

        public decimal ValorUnit
        {
            get { return valorUnit; }
            set { valorUnit = value; }
        }
        private decimal valorUnit;

        /// <summary>
        /// Stored as given, not derived: with Quantidade 3 and ValorUnit 2.50 this still reads 0
        /// until a caller assigns 7.50 or any other amount.
        /// </summary>
        public decimal ValorTotal
        {
            get { return valorTotal; }
            set { valorTotal = value; }
        }
        private decimal valorTotal;

        /// <summary>
        /// The ...Trib members form a second, independent set of EAN, unit, quantity and unit
        /// price. Nothing copies Unidade to UnidadeTrib or Quantidade to QuantidadeTrib, so both
        /// sets have to be filled separately.
        /// </summary>
        public string EANTrib
        {
            get { return eANTrib; }
            set { eANTrib = value; }
        }
        private string eANTrib;

        public string UnidadeTrib
        {
            get { return unidadeTrib; }
            set { unidadeTrib = value; }
        }
        private string unidadeTrib;

        public decimal QuantidadeTrib
        {
            get { return quantidadeTrib; }
            set { quantidadeTrib = value; }
        }
        private decimal quantidadeTrib;

        public decimal ValorUnitTrib
        {
            get { return valorUnitTrib; }
            set { valorUnitTrib = value; }
        }
        private decimal valorUnitTrib;

        /// <summary>
        /// Frete, Seguro, Desconto and Outro are plain per-item amounts; none of them is added to
        /// or subtracted from ValorTotal here.
        /// </summary>
        public decimal Frete
        {
            get { return frete; }
            set { frete = value; }
        }
        private decimal frete;

        public decimal Seguro
        {
            get { return seguro; }
            set { seguro = value; }
        }
        private decimal seguro;

        public decimal Desconto
        {
            get { return desconto; }
            set { desconto = value; }
        }
        private decimal desconto;

        public decimal Outro
        {
            get { return outro; }
            set { outro = value; }
        }
        private decimal outro;

        /// <summary>
        /// Reads false on a new instance until a caller sets it to true.
        /// </summary>
        public bool CompoeTotalNF
        {
            get { return compoeTotalNF; }
            set { compoeTotalNF = value; }
        }
        private bool compoeTotalNF;

        public string NumeroPedidoCompra
        {
            get { return numeroPedidoCompra; }
            set { numeroPedidoCompra = value; }
        }
        private string numeroPedidoCompra;

        public string ItemPedidoCompra
        {
            get { return itemPedidoCompra; }
            set { itemPedidoCompra = value; }
        }
        private string itemPedidoCompra;

        public string FCI
        {
            get { return fCI; }
            set { fCI = value; }
        }
        private string fCI;

        public decimal TotTrib
        {
            get { return totTrib; }
            set { totTrib = value; }
        }
        private decimal totTrib;

        public string Adicao
        {
            get { return adicao; }
            set { adicao = value; }
        }
        private string adicao;

        public string CEST
        {
            get { return cEST; }
            set { cEST = value; }
        }
        private string cEST;

        public string Indicador_Escala
        {
            get { return indicador_Escala; }
            set { indicador_Escala = value; }
        }
        private string indicador_Escala;

        public string CNPJ_Fabricante
        {
            get { return cNPJ_Fabricante; }
            set { cNPJ_Fabricante = value; }
        }
        private string cNPJ_Fabricante;

        public string Codigo_Beneficio
        {
            get { return codigo_Beneficio; }
            set { codigo_Beneficio = value; }
        }
        private string codigo_Beneficio;

        public string InfAdProd
        {
            get { return infAdProd; }
            set { infAdProd = value; }
        }
        private string infAdProd;

        public decimal Valor_IPI_Devolvido
        {
            get { return valor_IPI_Devolvido; }
            set { valor_IPI_Devolvido = value; }
        }
        private decimal valor_IPI_Devolvido;

        public decimal Percentual_IPI_Devolvido
        {
            get { return percentual_IPI_Devolvido; }
            set { percentual_IPI_Devolvido = value; }
        }
        private decimal percentual_IPI_Devolvido;

        public string Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }
        private string cadastro;

        public int CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }
        private int cadastroID;

        /// <summary>
        /// When never set, this holds DateTime.MinValue, which GeradoEm formats like any other date
        /// rather than showing a blank.
        /// </summary>
        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }
        private DateTime dataCadastro;

        /// <summary>
        /// Read-only text form of DataCadastro: two-digit day and month, four-digit year, and
        /// 24-hour time with seconds. In .NET custom formats, '/' and ':' are replaced by the
        /// current culture's date and time separators, so the text can differ between machines.
        /// </summary>
        public string GeradoEm
        {
            get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        /// <summary>
        /// Read-only alias of Cadastro; returns the same string, including null when Cadastro was
        /// never set.
        /// </summary>
        public string GeradoPor
        {
            get { return cadastro; }
        }

        /// <summary>
        /// CST, CSTPis and CSTCofins are ints, so a code written with a leading zero is held as its
        /// number ("04" becomes 4). The IBS/CBS section keeps its CST as a string instead.
        /// </summary>
        public int CST
        {
            get { return cst; }
            set { cst = value; }
        }
        private int cst;

        public decimal BaseIcms
        {
            get { return baseIcms; }
            set { baseIcms = value; }
        }
        private decimal baseIcms;

        public decimal AliqIcms
        {
            get { return aliqIcms; }
            set { aliqIcms = value; }
        }
        private decimal aliqIcms;

        /// <summary>
        /// ValorIcms, like ValorIpi, ValorPis, ValorCofins and ValorII, is stored beside its base
        /// and rate but never recomputed from them. A base of 100 and a rate of 18 leave ValorIcms
        /// at 0 until it is assigned.
        /// </summary>
        public decimal ValorIcms
        {
            get { return valorIcms; }
            set { valorIcms = value; }
        }
        private decimal valorIcms;

        public decimal ValorIpi
        {
            get { return valorIpi; }
            set { valorIpi = value; }
        }
        private decimal valorIpi;

        public decimal BaseIPI
        {
            get { return baseIPI; }
            set { baseIPI = value; }
        }
        private decimal baseIPI;

        public decimal AliqIpi
        {
            get { return aliqIpi; }
            set { aliqIpi = value; }
        }
        private decimal aliqIpi;

        /// <summary>
        /// These bool flags are plain auto-properties with no effect inside this class; whatever
        /// they mean comes from the code that reads them.
        /// </summary>
        public bool IpiAlteradoPeloUsuario { get; set; }
        public bool IpiCstSelecionado { get; set; }

        public bool IcmsLiberado { get; set; }
        /// <summary>
        /// Nullable bools have three states (null, true, false), so unlike the flags around them
        /// they can record that nothing was stated.
        /// </summary>
        public bool? AliquotaCreditoSimplesNacionalInformada { get; set; }
        public bool? ValorCreditoSimplesNacionalInformado { get; set; }
        public bool IcmsInterLiberado { get; set; }
        public bool IpiLiberado { get; set; }
        public bool PisLiberado { get; set; }
        public bool CofinsLiberado { get; set; }
        public bool IILiberado { get; set; }
        public bool CombustivelLiberado { get; set; }
        public bool IbsCbsLiberado { get; set; }


        public int CSTPis
        {
            get { return cSTPis; }
            set { cSTPis = value; }
        }
        private int cSTPis;

        public decimal BaseCalculoPis
        {
            get { return baseCalculoPis; }
            set { baseCalculoPis = value; }
        }
        private decimal baseCalculoPis;

        public decimal AliquotaPis
        {
            get { return aliquotaPis; }
            set { aliquotaPis = value; }
        }
        private decimal aliquotaPis;

        public decimal ValorPis
        {
            get { return valorPis; }
            set { valorPis = value; }
        }
        private decimal valorPis;

        public int CSTCofins
        {
            get { return cSTCofins; }
            set { cSTCofins = value; }
        }
        private int cSTCofins;

        public decimal BaseCalculoCofins
        {
            get { return baseCalculoCofins; }
            set { baseCalculoCofins = value; }
        }
        private decimal baseCalculoCofins;

        public decimal AliquotaCofins
        {
            get { return aliquotaCofins; }
            set { aliquotaCofins = value; }
        }
        private decimal aliquotaCofins;

        public decimal ValorCofins
        {
            get { return valorCofins; }
            set { valorCofins = value; }
        }
        private decimal valorCofins;

        public decimal BaseCalculoII
        {
            get { return baseCalculoII; }
            set { baseCalculoII = value; }
        }
        private decimal baseCalculoII;

        public decimal AliquotaII
        {
            get { return aliquotaII; }
            set { aliquotaII = value; }
        }
        private decimal aliquotaII;

        public decimal ValorII
        {
            get { return valorII; }
            set { valorII = value; }
        }
        private decimal valorII;

        public decimal DespesaAduaneira
        {
            get { return despesaAduaneira; }
            set { despesaAduaneira = value; }
        }
        private decimal despesaAduaneira;

        public decimal IOF_II
        {
            get { return iOF_II; }
            set { iOF_II = value; }
        }
        private decimal iOF_II;

        /// <summary>
        /// Nullable, so null marks "no value" as a state separate from any Guid that is assigned;
        /// the same holds for CombustivelGuid.
        /// </summary>
        public Guid? ImportacaoGuid
        {
            get { return importacaoGuid; }
            set { importacaoGuid = value; }
        }
        private Guid? importacaoGuid;

        public Guid? CombustivelGuid
        {
            get { return combustivelGuid; }
            set { combustivelGuid = value; }
        }
        private Guid? combustivelGuid;

        /// <summary>
        /// Codigo_ANP, UFConsumo, Percentual_Petroleo_GLP and Descricao_ANP also exist on
        /// NFModelo5565_itens_Combustivel. Setting one here does not change Itens_Combustivel, so
        /// code that writes one copy has to write the other if both are read.
        /// </summary>
        public string Codigo_ANP
        {
            get { return codigo_ANP; }
            set { codigo_ANP = value; }
        }
        private string codigo_ANP;

        public string UFConsumo
        {
            get { return uFConsumo; }
            set { uFConsumo = value; }
        }
        private string uFConsumo;

        public decimal Percentual_Petroleo_GLP
        {
            get { return percentual_Petroleo_GLP; }
            set { percentual_Petroleo_GLP = value; }
        }
        private decimal percentual_Petroleo_GLP;

        public string Descricao_ANP
        {
            get { return descricao_ANP; }
            set { descricao_ANP = value; }
        }
        private string descricao_ANP;

        /// <summary>
        /// An int, while the item and note keys are long.
        /// </summary>
        public int ProdutoID
        {
            get { return produtoID; }
            set { produtoID = value; }
        }
        private int produtoID;
        /// <summary>
        /// All five section references are null on a new item. Reading through one, such as
        /// Itens_IBSCBS.CST, throws NullReferenceException until that section has been assigned.
        /// </summary>
        public NFModelo5565_Itens_ICMS Itens_ICMS { get; set; }
        public NFModelo5565_Itens_ICMS_InterEstaduais Itens_ICMS_InterEstaduais { get; set; }
        public NFModelo5565_itens_IPI Itens_IPI { get; set; }
        public NFModelo5565_itens_Combustivel Itens_Combustivel { get; set; }
        public NFModelo5565_Itens_IBSCBS Itens_IBSCBS { get; set; }
    }
}
