/*
 * Stores one item's import tax data for a fiscal note as settable properties with no calculation:
 * the base, rate and value, plus customs expenses and IOF. It also exposes the audit timestamp and
 * recorder as read-only text.
 */
namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_itens_Imposto_Importacao
    {
        #region Membros

        long id; 
        Guid guid; 
        long nFItenID, notaFiscalID;
        /// <summary>
        /// Two declarations share this line; the three decimals default to 0, and Valor is not
        /// derived from BaseCalculo and Aliquota.
        /// </summary>
        string tipo; decimal baseCalculo, valor, aliquota; 
        /// <summary>
        /// DespesaAduaneira and IOF are stored separately and are not added into BaseCalculo here.
        /// </summary>
        decimal despesaAduaneira, iOF; 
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
        public decimal DespesaAduaneira { get => despesaAduaneira; set => despesaAduaneira = value; }
        public decimal IOF { get => iOF; set => iOF = value; }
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
