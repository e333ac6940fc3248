/*
 * Stores one item's IPI data for a fiscal note as settable properties with no logic. It holds the
 * classification codes, the producer document, the seal code and quantity, the CST, and the base,
 * quantity, rate and value. Two read-only properties format the audit timestamp and return the
 * recorder name.
 */
namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_itens_IPI
    {
        #region Membros

        long id;
        Guid guid;
        long nFItenID, notaFiscalID;
        /// <summary>
        /// These codes are strings, so leading zeros and formatting characters are kept exactly as
        /// given; nothing here strips or validates them.
        /// </summary>
        string classeEnquadramento, cNPJProdutor, 
            codigoSelo;
        decimal quantidadeSelo;
        string codigoEnquadramento;
        string tipo;
        int cST;
        /// <summary>
        /// Quantidade and Aliquota sit beside BaseCalculo with no rule that chooses between a
        /// base-times-rate value and a quantity-based one, so Valor is whatever the caller assigns.
        /// </summary>
        decimal baseCalculo, quantidade, valor, aliquota; 
        string cadastro;
        int cadastroID;
        DateTime dataCadastro;

        #endregion

        #region Propriedades

        public long ID { get => id; set => id = value; }
        public Guid GUID { get => guid; set => guid = value; }
        public long NFItenID { get => nFItenID; set => nFItenID = value; }
        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public string ClasseEnquadramento { get => classeEnquadramento; set => classeEnquadramento = value; }
        public string CNPJProdutor { get => cNPJProdutor; set => cNPJProdutor = value; }
        public string CodigoSelo { get => codigoSelo; set => codigoSelo = value; }
        public decimal QuantidadeSelo { get => quantidadeSelo; set => quantidadeSelo = value; }
        public string CodigoEnquadramento { get => codigoEnquadramento; set => codigoEnquadramento = value; }
        public string Tipo { get => tipo; set => tipo = value; }
        public int CST { get => cST; set => cST = value; }
        public decimal BaseCalculo { get => baseCalculo; set => baseCalculo = value; }
        public decimal Quantidade { get => quantidade; set => quantidade = value; }
        public decimal Valor { get => valor; set => valor = value; }
        public decimal Aliquota { get => aliquota; set => aliquota = value; }
        public string Cadastro { get => cadastro; set => cadastro = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }

        #endregion

        #region Propriedades Apenas Leitura
        /// <summary>
        /// Formats DataCadastro with 24-hour time, for example 09:30:00 rather than 9:30:00 AM.
        /// </summary>
        public string GeradoEm => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => cadastro;
        #endregion


    }
}
