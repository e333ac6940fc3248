/*
 * Holds a company's service-note settings as a mutable object. It stores the environment type, the
 * starting number and whether to use it, and two series fields. It also keeps situation, operation
 * and taxation values as strings and a default description, plus audit fields exposed through
 * GeradoEm and GeradoPor.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Configuracoes
{
    public class ConfiguracoesNFServico
    {
        //GERAL
        private long configuracaoNFServicoID;
        private Guid? guid;
        private int empresaID;
        private int tipoAmbiente;
        /// <summary>
        /// This starting number is a long, unlike the int starting numbers of the other settings
        /// classes. UsarNumeroInicial is a separate flag, so a number can be stored while the flag
        /// is false.
        /// </summary>
        private long numeroInicial;
        private string serie;
        private string seriePrestacao;
        /// <summary>
        /// Situacao, operacao and tributacao are free strings with no checks, and are null until
        /// set.
        /// </summary>
        private string situacao;
        private string operacao;
        private string tributacao;
        private string descricaoPadrao;
        private bool usarNumeroInicial;

        private string cadastro;
        private int cadastroID;
        private DateTime dataCadastro;

        #region GETSET
        public long ConfiguracaoNFServicoID { get => configuracaoNFServicoID; set => configuracaoNFServicoID = value; }
        public Guid? GUID { get => guid; set => guid = value; }
        public int EmpresaID { get => empresaID; set => empresaID = value; }
        public int TipoAmbiente { get => tipoAmbiente; set => tipoAmbiente = value; }
        public long NumeroInicial { get => numeroInicial; set => numeroInicial = value; }
        public string Serie { get => serie; set => serie = value; }
        public string SeriePrestacao { get => seriePrestacao; set => seriePrestacao = value; }
        public string Situacao { get => situacao; set => situacao = value; }
        public string Operacao { get => operacao; set => operacao = value; }
        public string Tributacao { get => tributacao; set => tributacao = value; }
        public string DescricaoPadrao { get => descricaoPadrao; set => descricaoPadrao = value; }
        public bool UsarNumeroInicial { get => usarNumeroInicial; set => usarNumeroInicial = value; }

        public string Cadastro { get => cadastro; set => cadastro = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }

        public string GeradoEm => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => cadastro;

        #endregion
    }

}
