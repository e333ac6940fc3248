using NFModelo5565_lib.ItemNF;
using System.Collections.Generic;

namespace NFModelo5565_lib
{
    /// <summary>The item's product group (prod).</summary>
    [System.Serializable]
    public class Produto
    {
        public string Codigo { get; set; }
        public string EAN { get; set; }
        public string Descricao { get; set; }
        public string NCM { get; set; }
        public string CEST { get; set; }
        /// <summary>indEscala: "S" relevant scale, "N" not.</summary>
        public string Indicador_Escala { get; set; }
        public string CNPJ_Fabricante { get; set; }
        public string Codigo_Beneficio { get; set; }
        public string Ex_tipi { get; set; }
        public string Genero { get; set; }
        public int CFOP { get; set; }
        public string Unidade { get; set; }
        public decimal Quantidade { get; set; }
        public decimal Valor_unitario { get; set; }
        public string EAN_Tributario { get; set; }
        public string Unidade_Tributaria { get; set; }
        public decimal Qtd_Tributaria { get; set; }
        public decimal Valor_Unit_tributaria { get; set; }
        public decimal Frete { get; set; }
        public decimal Seguro { get; set; }
        public decimal Desconto { get; set; }
        public decimal OutrasDesp { get; set; }
        /// <summary>indTot: the item's value counts in the note's total.</summary>
        public bool IndTotal { get; set; } = true;
        public string NumPedido { get; set; }
        public string NumItemPedido { get; set; }
        public string NumFCI { get; set; }
        public string NumRECOPI { get; set; }
        /// <summary>The import addition the item belongs to, as the web system numbers it.</summary>
        public string Adicao { get; set; }
        /// <summary>vTotTrib, the approximate total of taxes.</summary>
        public decimal TotTrib { get; set; }
        public List<DeclaracaoImportacao> DI { get; set; } = new List<DeclaracaoImportacao>();
        public OperacoesCombustiveis Combustiveis { get; set; }
    }
}
