/*
 * Holds a company's invoice-note settings: starting number, default observation, and decimal
 * places for quantity and unit value, plus identity, owner and audit fields. Unlike the NF55, NF62
 * and service settings, it has no series or environment fields.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Configuracoes
{
    public class ConfiguracoesNotaFatura
    {
        //GERAL
        private long configuracaoNotaFaturaID;
        private Guid? guid;
        private int empresaID;
        private int numeroIncial;
        private string observacaoPadrao;
        /// <summary>
        /// Decimal-place counts stored as ints with no range check; both start at 0 until set.
        /// </summary>
        private int casasDecimaisQtde;
        private int casasDecimaisValorUnit;
        
        private int cadastroID;
        private DateTime dataCadastro;
        private string cadastro;

        #region GETSET
        public long ConfiguracaoNotaFaturaID { get => configuracaoNotaFaturaID; set => configuracaoNotaFaturaID = value; }
        public Guid? GUID { get => guid; set => guid = value; }
        public int EmpresaID { get => empresaID; set => empresaID = value; }
        public int NumeroIncial { get => numeroIncial; set => numeroIncial = value; }
        public string ObservacaoPadrao { get => observacaoPadrao; set => observacaoPadrao = value; }
        public int CasasDecimaisQtde { get => casasDecimaisQtde; set => casasDecimaisQtde = value; }
        public int CasasDecimaisValorUnit { get => casasDecimaisValorUnit; set => casasDecimaisValorUnit = value; }

        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }
        public string Cadastro { get => cadastro; set => cadastro = value; }

        /// <summary>
        /// Renders DataCadastro as day/month/year with 24-hour time, and GeradoPor returns cadastro
        /// unchanged.
        /// </summary>
        public string GeradoEm => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => cadastro;

        #endregion
    }
}
