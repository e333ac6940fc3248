/*
 * Holds one item's PIS data for a fiscal note as plain settable properties: the CST, base,
 * quantity, percentage and per-unit rates, and the value. The read-only pair formats the audit
 * timestamp and returns the recorder name.
 */
namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_itens_PIS
    {
        #region Membros

        long id;
        Guid guid;
        long nFItenID, notaFiscalID;
        string tipo;
        int cST;
        /// <summary>
        /// Both Aliquota and AliquotaReais are kept, and nothing chooses between them. Valor is not
        /// derived: for example, Quantidade 100 and AliquotaReais 0.5 leave Valor at 0 until it is
        /// set.
        /// </summary>
        decimal baseCalculo, quantidade, aliquota, aliquotaReais, valor; 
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
        /// <summary>
        /// CST is an int, so a code written with a leading zero loses it when formatted.
        /// </summary>
        public int CST { get => cST; set => cST = value; }
        public decimal BaseCalculo { get => baseCalculo; set => baseCalculo = value; }
        public decimal Quantidade { get => quantidade; set => quantidade = value; }
        public decimal Aliquota { get => aliquota; set => aliquota = value; }
        public decimal AliquotaReais { get => aliquotaReais; set => aliquotaReais = value; }
        public decimal Valor { get => valor; set => valor = value; }
        public string Cadastro { get => cadastro; set => cadastro = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }

        #endregion

        #region Propriedades Apenas Leitura
        public string GeradoEm => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => cadastro;
        #endregion


    }
}
