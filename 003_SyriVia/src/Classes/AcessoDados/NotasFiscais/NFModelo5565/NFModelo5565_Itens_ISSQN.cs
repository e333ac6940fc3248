/*
 * Carries one item's ISSQN data for a fiscal note: the base, rate and value, deductions and
 * discounts, the municipality, service and country codes, and the incentive flags. The properties
 * only store values; nothing computes Valor from BaseCalculo and Aliquota or applies the
 * deductions. The read-only pair at the end turns the audit fields into display text.
 */
namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_itens_ISSQN
    {
        #region Membros
             

        long id; 
        Guid guid; 
        long nFItenID, notaFiscalID; 
        string tipo; 
        decimal baseCalculo, valor, aliquota; 
        /// <summary>
        /// Non-nullable ints default to 0, so an unset municipality or service-list item cannot be
        /// told apart from an explicit 0.
        /// </summary>
        int codigoMunicipioFatoGerador, itemListaServicos; 
        decimal valorDeducao, outro, descIncond, descCond; 
        decimal iSSRet; 
        int indISS; 
        /// <summary>
        /// CodigoServico is text while ItemListaServicos is an int; the class keeps them separate
        /// and does not check that they agree.
        /// </summary>
        string codigoServico; 
        /// <summary>
        /// These two codes are nullable, unlike CodigoMunicipioFatoGerador, so null marks an absent
        /// value and readers must handle it before using .Value.
        /// </summary>
        int? codigoMunicipioIncideImposto;
        int? codigoPais;
        string numeroProcesso;
        /// <summary>
        /// IndIncentivo reads false when it was never set.
        /// </summary>
        bool indIncentivo;
        string cadastro;
        int cadastroID;
        DateTime dataCadastro;

        #endregion

        #region Propriedades

        public long ID { get => id; set => id = value; }
        public Guid GUID { get => guid; set => guid = value; }
        public long NFItenID { get => nFItenID; set => nFItenID = value; }
        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public string Tipo { get => tipo; set => tipo = value; }
        public decimal BaseCalculo { get => baseCalculo; set => baseCalculo = value; }
        public decimal Valor { get => valor; set => valor = value; }
        public decimal Aliquota { get => aliquota; set => aliquota = value; }
        public int CodigoMunicipioFatoGerador { get => codigoMunicipioFatoGerador; set => codigoMunicipioFatoGerador = value; }
        public int ItemListaServicos { get => itemListaServicos; set => itemListaServicos = value; }
        public decimal ValorDeducao { get => valorDeducao; set => valorDeducao = value; }
        public decimal Outro { get => outro; set => outro = value; }
        public decimal DescIncond { get => descIncond; set => descIncond = value; }
        public decimal DescCond { get => descCond; set => descCond = value; }
        public decimal ISSRet { get => iSSRet; set => iSSRet = value; }
        public int IndISS { get => indISS; set => indISS = value; }
        public string CodigoServico { get => codigoServico; set => codigoServico = value; }
        public int? CodigoMunicipioIncideImposto { get => codigoMunicipioIncideImposto; set => codigoMunicipioIncideImposto = value; }
        public int? CodigoPais { get => codigoPais; set => codigoPais = value; }
        public string NumeroProcesso { get => numeroProcesso; set => numeroProcesso = value; }
        public bool IndIncentivo { get => indIncentivo; set => indIncentivo = value; }
        public string Cadastro { get => cadastro; set => cadastro = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }

        #endregion

        #region Propriedades Apenas Leitura
        /// <summary>
        /// Gives day/month/year text with 24-hour time and current-culture separators; GeradoPor
        /// below is null if Cadastro was never set.
        /// </summary>
        public string GeradoEm => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => cadastro;
        #endregion


    }
}
