/*
 * Holds one company's outgoing-mail settings as a plain mutable object. It stores identity and
 * owner keys, the SMTP server, the sender, the credentials, and the port and SSL choice, along
 * with who recorded the settings and when. Two read-only views format those audit fields for
 * display.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Configuracoes
{
    public class ConfiguracoesEmail
    {
        //GERAL
        private long configuracaoEmailID;
        private Guid? guid;
        private int empresaID;

        // SMTP DO CLIENTE
        private string servidorSMTP;
        private string emailRemetente;
        private string usuario;
        private string senha;
        /// <summary>
        /// Porta and sSL are nullable, so null is distinct from 0 or false and means no value was
        /// given.
        /// </summary>
        private int? porta;
        private bool? sSL;

        private int cadastroID;
        private DateTime dataCadastro;
        private string cadastro;

        /// <summary>
        /// Kept apart from senha, and nothing in this class sets one from the other, so whoever
        /// fills the object must keep them consistent.
        /// </summary>
        private bool senhaPreenchida;

        #region GETSET
        public long ConfiguracaoEmailID { get => configuracaoEmailID; set => configuracaoEmailID = value; }
        public Guid? GUID { get => guid; set => guid = value; }
        public int EmpresaID { get => empresaID; set => empresaID = value; }
        public string ServidorSMTP { get => servidorSMTP; set => servidorSMTP = value; }
        public string EmailRemetente { get => emailRemetente; set => emailRemetente = value; }
        public string Usuario { get => usuario; set => usuario = value; }
        public string Senha { get => senha; set => senha = value; }
        public int? Porta { get => porta; set => porta = value; }
        public bool? SSL { get => sSL; set => sSL = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }
        public string Cadastro { get => cadastro; set => cadastro = value; }
        /// <summary>
        /// "/" and ":" in this custom pattern take the current culture's date and time separators,
        /// and an unset DataCadastro prints DateTime.MinValue.
        /// </summary>
        public string GeradoEm => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => cadastro;
        public bool SenhaPreenchida { get => senhaPreenchida; set => senhaPreenchida = value; }
        #endregion

    }
}
