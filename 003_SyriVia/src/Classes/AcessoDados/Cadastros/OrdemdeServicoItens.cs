/*
 * Holds one item line of an order: its own ID, the parent OrdemServicoID, a text, quantity, unit
 * price, a stored total, creator data, a status code and a cancel flag. It also carries Inserting
 * and Updating markers that the class itself never sets or reads. Three read-only properties
 * format the numbers for display.
 */
using System;
using System.Globalization;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class OrdemdeServicoItens
    {
        #region Propriedades
        private long ordemdeServicoItemID;
        public long OrdemdeServicoItemID { get { return ordemdeServicoItemID; } set { ordemdeServicoItemID = value; } }

        private Guid? guid;
        public Guid? GUID { get { return guid; } set { guid = value; } }

        private long ordemServicoID;
        public long OrdemServicoID { get { return ordemServicoID; } set { ordemServicoID = value; } }

        private string discriminacao;
        public string Discriminacao { get { return discriminacao; } set { discriminacao = value; } }

        private decimal quantidade;
        public decimal Quantidade { get { return quantidade; } set { quantidade = value; } }

        private decimal valorUnit;
        public decimal ValorUnit { get { return valorUnit; } set { valorUnit = value; } }

        private decimal valorTotal;
        /// <summary>
        /// Stored as given; the class never computes it from Quantidade times ValorUnit, so the
        /// three can disagree.
        /// </summary>
        public decimal ValorTotal { get { return valorTotal; } set { valorTotal = value; } }

        private string cadastro;
        public string Cadastro { get { return cadastro; } set { cadastro = value; } }

        private int cadastroID;
        public int CadastroID { get { return cadastroID; } set { cadastroID = value; } }

        private DateTime dataCadastro;
        public DateTime DataCadastro { get { return dataCadastro; } set { dataCadastro = value; } }

        private int statusOrdem;
        public int StatusOrdem { get { return statusOrdem; } set { statusOrdem = value; } }

        private bool cancelado;
        public bool Cancelado { get { return cancelado; } set { cancelado = value; } }


        public string GeradoEm { get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); } }
        public string GeradoPor { get { return cadastro; } }

        /// <summary>
        /// Two independent auto-properties that both default to false; nothing prevents both being
        /// true at once.
        /// </summary>
        public bool Inserting { get; set; }
        public bool Updating { get; set; }

        /// <summary>
        /// Uses the current thread culture, so 3 shows as 3.00 or 3,00 depending on its decimal
        /// separator.
        /// </summary>
        public string Quantidade_Str { get { return quantidade.ToString("F2"); } }
        /// <summary>
        /// Pinned to pt-BR whatever the thread culture is, so 1234.5 shows as R$ 1.234,50. A new
        /// CultureInfo is built on each read.
        /// </summary>
        public string ValorUnit_Str { get { return valorUnit.ToString("C", new CultureInfo("pt-BR")); } }
        public string ValorTotal_Str { get { return valorTotal.ToString("C", new CultureInfo("pt-BR")); } }
        #endregion
    }
}
