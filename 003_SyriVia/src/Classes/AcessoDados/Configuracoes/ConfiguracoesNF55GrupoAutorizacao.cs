/*
 * Holds one authorization-group entry for the NF55 settings: a name, a company type and a CNPJ or
 * CPF string. It also carries the usual identity, owner and audit fields, plus two flags for
 * pending changes.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Configuracoes
{
    public class ConfiguracoesNF55GrupoAutorizacao
    {
        private long configuracaoNF55GrupoAutorizacaoID;
        private Guid? guid;
        private int empresaID;
        private string nome;
        private string tipoEmpresa;
        /// <summary>
        /// Stored as given; nothing here strips punctuation or validates the digits.
        /// </summary>
        private string cNPJCPF;

        private string cadastro;
        private int cadastroID;
        private DateTime dataCadastro;

        #region GETSET
        public long ConfiguracaoNF55GrupoAutorizacaoID { get => configuracaoNF55GrupoAutorizacaoID; set => configuracaoNF55GrupoAutorizacaoID = value; }
        public Guid? GUID { get => guid; set => guid = value; }
        public int EmpresaID { get => empresaID; set => empresaID = value; }
        public string Nome { get => nome; set => nome = value; }
        public string TipoEmpresa { get => tipoEmpresa; set => tipoEmpresa = value; }
        public string CNPJCPF { get => cNPJCPF; set => cNPJCPF = value; }
        public string Cadastro { get => cadastro; set => cadastro = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }
        public string GeradoEm => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => cadastro;

        /// <summary>
        /// Separate flags, both false on a new instance, and setting one does not clear the other.
        /// </summary>
        public bool Inserting { get; set; }
        public bool Updating { get; set; }
        #endregion
    }

}
