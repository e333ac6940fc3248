/*
 * Holds the NF55 settings of the company given by EmpresaID as a mutable object. It stores the
 * environment type, series, starting number, decimal places for quantity and unit value, print
 * orientation, and the e-mail and technical-responsible switches. It also holds two lists of
 * authorization-group entries. Scalar properties map directly to private fields or auto-properties
 * with no checks.
 */
using System;
using System.Collections.Generic;

namespace SyriVia.Classes.AcessoDados.Configuracoes
{
    public class ConfiguracoesNF55
    {
        //GERAL
        private long configuracaoN55ID;
        private Guid? guid;
        private int empresaID;
        private int tipoAmbiente;
        private string serie;
        private int numeroIncial;
        private string observacaoPadrao;
        private int casasDecimaisQtde;
        private int casasDecimaisValorUnit;
        private int orientacaoImpressao;

        private string cadastro;
        private int cadastroID;
        private DateTime dataCadastro;

        #region GETSET
        public long ConfiguracaoN55ID { get => configuracaoN55ID; set => configuracaoN55ID = value; }
        public Guid? GUID { get => guid; set => guid = value; }
        public int EmpresaID { get => empresaID; set => empresaID = value; }
        public int TipoAmbiente { get => tipoAmbiente; set => tipoAmbiente = value; }
        public string Serie { get => serie; set => serie = value; }
        public int NumeroIncial { get => numeroIncial; set => numeroIncial = value; }
        public string ObservacaoPadrao { get => observacaoPadrao; set => observacaoPadrao = value; }
        public int CasasDecimaisQtde { get => casasDecimaisQtde; set => casasDecimaisQtde = value; }
        public int CasasDecimaisValorUnit { get => casasDecimaisValorUnit; set => casasDecimaisValorUnit = value; }
        public int OrientacaoImpressao { get => orientacaoImpressao; set => orientacaoImpressao = value; }
        /// <summary>
        /// Starts true, so a new instance sends mail automatically unless it is turned off.
        /// </summary>
        public bool EnviarEmailAutomatico { get; set; } = true;
        public bool ResponsavelTecnicoProprio55 { get => responsavelTecnicoProprio55; set => responsavelTecnicoProprio55 = value; }
        public string Cadastro { get => cadastro; set => cadastro = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }
        public string GeradoEm => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => cadastro;

        /// <summary>
        /// Neither list is created here, so both stay null until assigned and callers must check
        /// before iterating. DeletingItens uses the same item type as GrupoAutorizacaoItem.
        /// </summary>
        public List<ConfiguracoesNF55GrupoAutorizacao> GrupoAutorizacaoItem { get; set; }
        public List<ConfiguracoesNF55GrupoAutorizacao> DeletingItens { get; set; }

        /// <summary>
        /// Declared after its property but still true on every new instance, because field
        /// initializers run before the constructor body whatever their position.
        /// </summary>
        private bool responsavelTecnicoProprio55 = true;

        #endregion
    }

}
