/*
 * One link row that joins a training, by its long TreinamentoID, to a topic, by its int
 * TopicoTreinamentoID. It has its own id, a Guid, a Descricao and audit fields, which GeradoEm and
 * GeradoPor expose the same way Treinamentos does.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class TreinamentosTopicosTreinamentos
    {
        private long treinamentoTopicoTreinamentoID;
        private Guid guid;
        private long treinamentoID;
        private int topicoTreinamentoID;

        private int cadastroID;
        private DateTime dataCadastro;
        private string cadastro;
        public long TreinamentoTopicoTreinamentoID
        {
            get { return treinamentoTopicoTreinamentoID; }
            set { treinamentoTopicoTreinamentoID = value; }
        }

        public Guid GUID
        {
            get { return guid; }
            set { guid = value; }
        }

        public long TreinamentoID
        {
            get { return treinamentoID; }
            set { treinamentoID = value; }
        }
        public int TopicoTreinamentoID
        {
            get { return topicoTreinamentoID; }
            set { topicoTreinamentoID = value; }
        }
        /// <summary>
        /// A public field rather than a property, so property-only consumers skip it, such as
        /// System.Text.Json with default options or property-based data binding.
        /// </summary>
        public string Descricao;

        public int CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }

        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }

        public string Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }

        /// <summary>
        /// Same day-first, 24-hour format as the other audit views; an unset DataCadastro prints
        /// DateTime.MinValue.
        /// </summary>
        public string GeradoEm
        {
            get
            {
                return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
            }
        }

        public string GeradoPor
        {
            get
            {
                return cadastro;
            }
        }
    }
}
