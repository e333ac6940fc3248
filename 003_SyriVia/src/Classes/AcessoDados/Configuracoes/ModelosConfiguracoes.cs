/*
 * Holds configuration records tied to an EmpresaID as plain objects, with private fields behind
 * get/set properties that perform no validation. Both types carry the same audit trio and the
 * read-only GeradoEm and GeradoPor views used by the registration models, with GeradoEm formatting
 * DataCadastro as dd/MM/yyyy HH:mm:ss.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Configuracoes
{
    public class ConfiguracoesPersonalizacao
    {
        private long configuracaoPersonalizacaoID;
        private Guid? guid;
        private int empresaID;
        /// <summary>
        /// Logo_Imagem is a string, so any binary image must be turned into text by the caller
        /// before it is stored here; the name, extension and size fields beside it are not checked
        /// against it.
        /// </summary>
        private string logo_Imagem;
        private string logo_ImagemNome;
        private string logo_ImagemExtencao;
        private long logo_ImagemTamanho;
        /// <summary>
        /// The flag and the count are separate fields with no link in this class; on a new instance
        /// the flag is false and PaginacaoResult is 0.
        /// </summary>
        private bool paginacao;
        private int paginacaoResult;
        private int cadastroID;
        private DateTime dataCadastro;
        private string cadastro;

        public long ConfiguracaoPersonalizacaoID { get { return configuracaoPersonalizacaoID; } set { configuracaoPersonalizacaoID = value; } }
        public Guid? GUID { get { return guid; } set { guid = value; } }
        public int EmpresaID { get { return empresaID; } set { empresaID = value; } }
        public string Logo_Imagem { get { return logo_Imagem; } set { logo_Imagem = value; } }
        public string Logo_ImagemNome { get { return logo_ImagemNome; } set { logo_ImagemNome = value; } }
        public string Logo_ImagemExtencao { get { return logo_ImagemExtencao; } set { logo_ImagemExtencao = value; } }
        public long Logo_ImagemTamanho { get { return logo_ImagemTamanho; } set { logo_ImagemTamanho = value; } }
        public bool Paginacao { get { return paginacao; } set { paginacao = value; } }
        public int PaginacaoResult { get { return paginacaoResult; } set { paginacaoResult = value; } }
        public int CadastroID { get { return cadastroID; } set { cadastroID = value; } }
        public DateTime DataCadastro { get { return dataCadastro; } set { dataCadastro = value; } }
        public string Cadastro { get { return cadastro; } set { cadastro = value; } }
        public string GeradoEm { get { return this.dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); } }
        public string GeradoPor { get { return cadastro; } }
    }

    /// <summary>
    /// Two boolean preferences, both false on a new instance, plus the same key, GUID, EmpresaID
    /// and audit fields as ConfiguracoesPersonalizacao.
    /// </summary>
    public class ConfiguracoesPreferencias
    {
        private long configuracaoPreferenciaID;
        private Guid? guid;
        private int empresaID;
        private bool travaCNPJCPFPessoas;
        private bool ocultarToursGuiados;
        private int cadastroID;
        private DateTime dataCadastro;
        private string cadastro;

        public long ConfiguracaoPreferenciaID { get { return configuracaoPreferenciaID; } set { configuracaoPreferenciaID = value; } }
        public Guid? GUID { get { return guid; } set { guid = value; } }
        public int EmpresaID { get { return empresaID; } set { empresaID = value; } }
        public bool TravaCNPJCPFPessoas { get { return travaCNPJCPFPessoas; } set { travaCNPJCPFPessoas = value; } }
        public bool OcultarToursGuiados { get { return ocultarToursGuiados; } set { ocultarToursGuiados = value; } }
        public int CadastroID { get { return cadastroID; } set { cadastroID = value; } }
        public DateTime DataCadastro { get { return dataCadastro; } set { dataCadastro = value; } }
        public string Cadastro { get { return cadastro; } set { cadastro = value; } }
        /// <summary>
        /// Read-only views computed on each read, so changing DataCadastro or Cadastro shows up in
        /// them at the next access.
        /// </summary>
        public string GeradoEm { get { return this.dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); } }
        public string GeradoPor { get { return cadastro; } }
    }
}
