/*
 * Holds one record made of an int ID, a code, description text and six independent flags. Each
 * value is a private field behind a plain get/set property, so nothing is validated on assignment.
 */
namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class NaturezaOperecao
    {
        #region Propriedades
        /// <summary>
        /// A plain int that defaults to 0, while the NaturezaID property on NATOP62 is int?.
        /// </summary>
        private int naturezaID;
        public int NaturezaID { get { return naturezaID; } set { naturezaID = value; } }

        private string codigo;
        public string Codigo { get { return codigo; } set { codigo = value; } }

        private string descricao;
        public string Descricao { get { return descricao; } set { descricao = value; } }

        /// <summary>
        /// Nothing links these six flags to one another: any combination, such as Importacao and
        /// Exportacao both true, is accepted.
        /// </summary>
        private bool foraEstado;
        public bool ForaEstado { get { return foraEstado; } set { foraEstado = value; } }

        private bool devolucao;
        public bool Devolucao { get { return devolucao; } set { devolucao = value; } }

        private bool entrada;
        public bool Entrada { get { return entrada; } set { entrada = value; } }

        private bool importacao;
        public bool Importacao { get { return importacao; } set { importacao = value; } }

        private bool exportacao;
        public bool Exportacao { get { return exportacao; } set { exportacao = value; } }

        private bool iSSQN;
        public bool ISSQN { get { return iSSQN; } set { iSSQN = value; } }
        #endregion
    }
}
