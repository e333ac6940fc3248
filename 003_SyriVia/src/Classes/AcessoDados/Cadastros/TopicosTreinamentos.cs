/*
 * Pairs a training topic's integer id with its description text; both are plain properties with
 * default values and no validation.
 */
namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class TopicosTreinamentos
    {
        private int topicoTreinamentoID;
        public int TopicoTreinamentoID
        {
            get { return this.topicoTreinamentoID; }
            set { this.topicoTreinamentoID = value; }
        }
        private string descricao;
        public string Descricao
        {
            get { return this.descricao; }
            set { this.descricao = value; }
        }
    }
}
