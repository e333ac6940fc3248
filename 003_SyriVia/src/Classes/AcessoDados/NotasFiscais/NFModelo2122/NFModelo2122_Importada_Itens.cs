/*
 * Holds one item row of an imported invoice: description, unit value, several quantities, ICMS,
 * PIS/PASEP and COFINS rates and amounts, approximate federal, state and municipal tax values,
 * SICI and DICI group codes, and audit fields. Setters store values unchecked. A few read-only
 * properties format money with the pt-BR culture or repeat audit data. The header class holds
 * these rows in its NotaFiscalItem and DeletingItens lists. The Inserting and Updating flags are
 * left for callers to set and read.
 */
using System;
using System.Collections.Generic;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122
{
    /// <summary>
    /// There is no constructor, so amounts and codes start at 0, GUID at Guid.Empty, DataCadastro
    /// at DateTime.MinValue, strings and List_Prod at null, and both flags at false.
    /// </summary>
    public class NFModelo2122_Importada_Itens
    {
        private Int64 nfItenID;
        /// <summary>
        /// This is non-nullable, unlike the header's Guid?, so an unset item reads Guid.Empty
        /// rather than null.
        /// </summary>
        private Guid guid;
        /// <summary>
        /// Nullable, so an item can exist with no header id. Nothing here checks that it matches
        /// the NotaFiscalID of the header whose list holds the item.
        /// </summary>
        private Int64? notaFiscalID;
        private Int64? id;
        private Int64? idGARMELIXSyncNFe;
        private String descricao;
        private decimal valorUnit;
        private decimal baseCalculo;
        private decimal iCMS;
        private decimal reducaoBC;
        private String unidade;
        /// <summary>
        /// QtdeContratada, QtdeFornecida, QtdeFaturada and Quantidade are stored independently and
        /// never derived from one another. Of these, only qtdeFornecida feeds ValorUnit_Str.
        /// </summary>
        private decimal qtdeContratada;
        private decimal qtdeFornecida;
        private decimal aliquotaICMS;
        private decimal servIsento;
        private decimal outrosValores;
        private decimal desconto;
        private decimal valorAproxTribFederais;
        private decimal aliqValorAproxTribFederais;
        private decimal valorAproxTribEstaduais;
        private decimal aliqValorAproxTribEstaduais;
        private decimal valorAproxTribMunicipais;
        private decimal aliqValorAproxTribMunicipais;
        /// <summary>
        /// Nullable, so a missing classification stays null instead of turning into 0.
        /// </summary>
        private Int32? codigoClassificacao;
        private String cadastro;
        private int cadastroID;
        private DateTime dataCadastro;
        /// <summary>
        /// The SICI and DICI group fields are non-nullable ints, so "not set" and code 0 cannot be
        /// told apart.
        /// </summary>
        private Int32 grupoSiciBanda;
        private Int32 grupoSiciTecnologia;
        private Int32 qtdeSiciBanda;
        private bool qtdeSiciBandaDedicada;
        private string numeroContrato;
        private decimal qtdeFaturada;
        private decimal tarifaAplicada;
        private decimal aliquotaPISPASEP;
        private decimal pISPASEP;
        private decimal aliquotaCOFINS;
        private decimal cOFINS;
        private string tipoIsencao;
        private string indicadorDescontoJudicial;
        private decimal descontoIncondicional;
        private string cST;
        private int grupoDiciTipoProduto;
        private int grupoDiciMeioAcesso;
        private int grupoDiciTipoAtendimento;
        private int grupoDiciTipoTecnologia;
        private decimal baseCalculoPISPASEP;
        /// <summary>
        /// Stored as given. It is not computed here from unit value, quantity or discounts, and
        /// ValorTotal_Str prints this stored figure.
        /// </summary>
        private decimal valorTotal;
        private Int64 servicoID;
        private decimal quantidade;
        /// <summary>
        /// Holds a list of the nested ProdCod pairs. It starts null, and no accessor in this class
        /// exposes it.
        /// </summary>
        private List<ProdCod> List_Prod;

        /// <summary>
        /// Each accessor from here to ValorTotal reads or writes its field directly, with no range
        /// or sign checks.
        /// </summary>
        public Int64 NFItenID { get { return this.nfItenID; } set { this.nfItenID = value; } }
        public Guid GUID { get { return this.guid; } set { this.guid = value; } }
        public Int64? NotaFiscalID { get { return this.notaFiscalID; } set { this.notaFiscalID = value; } }
        public Int64? ID { get { return this.id; } set { this.id = value; } }
        /// <summary>
        /// The property name differs from its backing field idGARMELIXSyncNFe.
        /// </summary>
        public Int64? IDVSCOMSyncNFe { get { return this.idGARMELIXSyncNFe; } set { this.idGARMELIXSyncNFe = value; } }
        public string Descricao { get { return this.descricao; } set { this.descricao = value; } }
        public decimal ValorUnit { get { return this.valorUnit; } set { this.valorUnit = value; } }
        public decimal BaseCalculo { get { return this.baseCalculo; } set { this.baseCalculo = value; } }
        public decimal ICMS { get { return this.iCMS; } set { this.iCMS = value; } }
        public decimal ReducaoBC { get { return this.reducaoBC; } set { this.reducaoBC = value; } }
        public string Unidade { get { return this.unidade; } set { this.unidade = value; } }
        public decimal QtdeContratada { get { return this.qtdeContratada; } set { this.qtdeContratada = value; } }
        public decimal QtdeFornecida { get { return this.qtdeFornecida; } set { this.qtdeFornecida = value; } }
        public decimal AliquotaICMS { get { return this.aliquotaICMS; } set { this.aliquotaICMS = value; } }
        public decimal ServIsento { get { return this.servIsento; } set { this.servIsento = value; } }
        public decimal OutrosValores { get { return this.outrosValores; } set { this.outrosValores = value; } }
        public decimal Desconto { get { return this.desconto; } set { this.desconto = value; } }
        public decimal ValorAproxTribFederais { get { return this.valorAproxTribFederais; } set { this.valorAproxTribFederais = value; } }
        public decimal AliqValorAproxTribFederais { get { return this.aliqValorAproxTribFederais; } set { this.aliqValorAproxTribFederais = value; } }
        public decimal ValorAproxTribEstaduais { get { return this.valorAproxTribEstaduais; } set { this.valorAproxTribEstaduais = value; } }
        public decimal AliqValorAproxTribEstaduais { get { return this.aliqValorAproxTribEstaduais; } set { this.aliqValorAproxTribEstaduais = value; } }
        public decimal ValorAproxTribMunicipais { get { return this.valorAproxTribMunicipais; } set { this.valorAproxTribMunicipais = value; } }
        public decimal AliqValorAproxTribMunicipais { get { return this.aliqValorAproxTribMunicipais; } set { this.aliqValorAproxTribMunicipais = value; } }
        public Int32? CodigoClassificacao { get { return this.codigoClassificacao; } set { this.codigoClassificacao = value; } }
        public string Cadastro { get { return this.cadastro; } set { this.cadastro = value; } }
        public int CadastroID { get { return this.cadastroID; } set { this.cadastroID = value; } }
        public DateTime DataCadastro { get { return this.dataCadastro; } set { this.dataCadastro = value; } }
        public Int32 GrupoSiciBanda { get { return this.grupoSiciBanda; } set { this.grupoSiciBanda = value; } }
        public Int32 GrupoSiciTecnologia { get { return this.grupoSiciTecnologia; } set { this.grupoSiciTecnologia = value; } }
        public Int32 QtdeSiciBanda { get { return this.qtdeSiciBanda; } set { this.qtdeSiciBanda = value; } }
        public bool QtdeSiciBandaDedicada { get { return this.qtdeSiciBandaDedicada; } set { this.qtdeSiciBandaDedicada = value; } }
        public string NumeroContrato { get { return this.numeroContrato; } set { this.numeroContrato = value; } }
        public decimal QtdeFaturada { get { return this.qtdeFaturada; } set { this.qtdeFaturada = value; } }
        public decimal TarifaAplicada { get { return this.tarifaAplicada; } set { this.tarifaAplicada = value; } }
        public decimal AliquotaPISPASEP { get { return this.aliquotaPISPASEP; } set { this.aliquotaPISPASEP = value; } }
        public decimal PISPASEP { get { return this.pISPASEP; } set { this.pISPASEP = value; } }
        public decimal AliquotaCOFINS { get { return this.aliquotaCOFINS; } set { this.aliquotaCOFINS = value; } }
        public decimal COFINS { get { return this.cOFINS; } set { this.cOFINS = value; } }
        public string TipoIsencao { get { return this.tipoIsencao; } set { this.tipoIsencao = value; } }
        public string IndicadorDescontoJudicial { get { return this.indicadorDescontoJudicial; } set { this.indicadorDescontoJudicial = value; } }
        public decimal DescontoIncondicional { get { return this.descontoIncondicional; } set { this.descontoIncondicional = value; } }
        public string CST { get { return this.cST; } set { this.cST = value; } }
        public int GrupoDiciTipoProduto { get { return this.grupoDiciTipoProduto; } set { this.grupoDiciTipoProduto = value; } }
        public int GrupoDiciMeioAcesso { get { return this.grupoDiciMeioAcesso; } set { this.grupoDiciMeioAcesso = value; } }
        public int GrupoDiciTipoAtendimento { get { return this.grupoDiciTipoAtendimento; } set { this.grupoDiciTipoAtendimento = value; } }
        public int GrupoDiciTipoTecnologia { get { return this.grupoDiciTipoTecnologia; } set { this.grupoDiciTipoTecnologia = value; } }
        public decimal BaseCalculoPISPASEP { get { return this.baseCalculoPISPASEP; } set { this.baseCalculoPISPASEP = value; } }
        public decimal ValorTotal { get { return this.valorTotal; } set { this.valorTotal = value; } }

        // Campos Derivados / Calculados
        public string GeradoEm { get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); } }
        public string GeradoPor { get { return this.cadastro; } }
        /// <summary>
        /// Formats a computed amount, not the stored ValorUnit: supplied quantity times unit value,
        /// with both discount fields added. Example: qtdeFornecida 2, valorUnit 10, desconto 1.5,
        /// descontoIncondicional 0.5 give 20 + 2 = 22, shown as R$ 22,00.
        /// </summary>
        public string ValorUnit_Str { get { return ((qtdeFornecida * valorUnit) + (desconto + descontoIncondicional)).ToString("C", new System.Globalization.CultureInfo("pt-BR")); } }
        public string ValorTotal_Str { get { return ValorTotal.ToString("C", new System.Globalization.CultureInfo("pt-BR")); } }
        public string Desconto_Str { get { return Desconto.ToString("C", new System.Globalization.CultureInfo("pt-BR")); } }
        /// <summary>
        /// Uses the currency format on a quantity, so 3 renders as R$ 3,00.
        /// </summary>
        public string QtdeContratada_Str { get { return QtdeContratada.ToString("C", new System.Globalization.CultureInfo("pt-BR")); } }

        public Int64 ServicoID
        {
            get { return servicoID; }
            set { servicoID = value; }
        }

        /// <summary>
        /// A fourth quantity field, separate from the contracted, supplied and billed ones.
        /// </summary>
        public decimal Quantidade { get { return this.quantidade; } set { this.quantidade = value; } }

        /// <summary>
        /// Plain flags that default to false and are not read anywhere in this class. Both can be
        /// true at once.
        /// </summary>
        public bool Inserting { get; set; }
        public bool Updating { get; set; }
        /// <summary>
        /// Pairs an Int64 code with a name. It is the element type of List_Prod.
        /// </summary>
        public class ProdCod
        {
            public Int64 Codigo { get; set; }

            public string Nome { get; set; }
        }

    }
}
