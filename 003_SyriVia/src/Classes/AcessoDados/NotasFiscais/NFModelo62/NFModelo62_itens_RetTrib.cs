using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    /// <summary>
    /// Withholding values for one item, keyed by NFItenID and NotaFiscalID. The amounts are plain
    /// decimals, so a missing withholding shows up as zero.
    /// </summary>
    public class NFModelo62_itens_RetTrib
    {
        #region Campos
        private Int64 iD;
        /// <summary>
        /// Chave Automatica - Indice Incremental
        /// </summary>
        public Int64 ID
        {
            get { return iD; }
            set { iD = value; }
        }

        /// <summary>
        /// This class keeps its own backing field for GUID, while the sibling item classes use an
        /// auto-property; both start as Guid.Empty until they are assigned.
        /// </summary>
        private Guid guid;
        /// <summary>
        /// Campo chave de relevamento, representa a coluna chave de armazenamento.
        /// </summary>
        public Guid GUID
        {
            get { return guid; }
            set { guid = value; }
        }

        private Int64 nFItenID;
        /// <summary>
        /// Codigo de relacionamento: Tabela NFModelo62_Itens.ID
        /// </summary>
        public Int64 NFItenID
        {
            get { return nFItenID; }
            set { nFItenID = value; }
        }

        private Int64 notaFiscalID;
        /// <summary>
        /// Codigo de relacionamento: Tabela NFModelo62.ID
        /// </summary>
        public Int64 NotaFiscalID
        {
            get { return notaFiscalID; }
            set { notaFiscalID = value; }
        }

        private String tipo;
        /// <summary>
        /// Filtro sportado: Exportacao, Entrada, Saida
        /// </summary>
        public String Tipo
        {
            get { return tipo; }
            set { tipo = value; }
        }

        private Decimal pIS_Retencao;
        /// <summary>
        /// Valor da PIS Retido Anteriormente
        /// </summary>
        public Decimal PIS_Retencao
        {
            get { return pIS_Retencao; }
            set { pIS_Retencao = value; }
        }

        private Decimal cOFINS_Retencao;
        /// <summary>
        /// Valor do COFINS Retido Anteriormente
        /// </summary>
        public Decimal COFINS_Retencao
        {
            get { return cOFINS_Retencao; }
            set { cOFINS_Retencao = value; }
        }

        /// <summary>
        /// Despite its comment, the setter accepts any decimal, so whether this holds a rate or an
        /// amount depends on the code that fills it.
        /// </summary>
        private Decimal cSLL_Retencao;
        /// <summary>
        /// Aliquota da CSLL retido apartir do valor total do produto.
        /// </summary>
        public Decimal CSLL_Retencao
        {
            get { return cSLL_Retencao; }
            set { cSLL_Retencao = value; }
        }

        private Decimal base_IRRF_Retencao;
        /// <summary>
        /// Retorna o valor da base de retenção do IRRF
        /// </summary>
        public Decimal Base_IRRF_Retencao
        {
            get { return base_IRRF_Retencao; }
            set { base_IRRF_Retencao = value; }
        }

        /// <summary>
        /// Stored as given; nothing here computes the item total times the rate, so the value must
        /// be worked out before assignment.
        /// </summary>
        private Decimal iRRF_Retencao;
        /// <summary>
        /// Retorna o valor do IRRF Retido.
        /// ValorTotal item X IRRF
        /// </summary>
        public Decimal IRRF_Retencao
        {
            get { return iRRF_Retencao; }
            set { iRRF_Retencao = value; }
        }

        private Int32 cadastroID;
        /// <summary>
        /// Codigo do usuario do cadastro
        /// </summary>
        public Int32 CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }

        private DateTime dataCadastro;
        /// <summary>
        /// Data do cadastro
        /// </summary>
        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }

        #endregion
    }
}
