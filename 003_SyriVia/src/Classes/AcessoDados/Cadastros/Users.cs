/*
 * A mutable record of a user account: id, optional company id, Login and Senha strings, activity
 * flags, display name, thumbnail data, audit fields, an access-type number with a label, and
 * private token fields. Two flows each pair a flag with an optional Guid and date: Recovery with
 * RecoveryGUID and RecoveryData, and Confirmado with ConfirmadoGUID and ConfirmadoDataValidade.
 * The class only stores these values. No member checks that a flag agrees with its Guid or date,
 * or that a date has passed.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class Users
    {
        private int userID;
        /// <summary>
        /// Nullable here, unlike the int EmpresaID in UsersEmpresas, so a user object can hold no
        /// company id at all.
        /// </summary>
        private int? empresaID;
        private string login;
        private string senha;
        private bool ativo;
        private Guid? guid;
        private string nome;
        private bool userPrincipal;
        private bool recovery;
        private Guid? recoveryGUID;
        private DateTime? recoveryData;
        private bool confirmado;
        private Guid? confirmadoGUID;
        private DateTime? confirmadoDataValidade;
        /// <summary>
        /// The four thumbnail fields are set independently; Thumb_ImagemTamanho is not computed
        /// from Thumb_Imagem.
        /// </summary>
        private string thumb_Imagem;
        private string thumb_ImagemNome;
        private string thumb_ImagemExtencao;
        private long thumb_ImagemTamanho;

        /// <summary>
        /// cadastro is returned by both Cadastro and GeradoPor.
        /// </summary>
        private string cadastro;
        private int cadastroID;
        private DateTime dataCadastro;
        /// <summary>
        /// A flag that nothing here sets or reads.
        /// </summary>
        private bool userLogadoAtual;
        private long tipoAcesso;
        private string cNPJCPF;
        public int UserID
        {
            get { return userID; }
            set { userID = value; }
        }

        public int? EmpresaID
        {
            get { return empresaID; }
            set { empresaID = value; }
        }

        public string Login
        {
            get { return login; }
            set { login = value; }
        }

        public string Senha
        {
            get { return senha; }
            set { senha = value; }
        }

        public bool Ativo
        {
            get { return ativo; }
            set { ativo = value; }
        }

        public Guid? GUID
        {
            get { return guid; }
            set { guid = value; }
        }

        public string Nome
        {
            get { return nome; }
            set { nome = value; }
        }

        public bool UserPrincipal
        {
            get { return userPrincipal; }
            set { userPrincipal = value; }
        }

        public bool Recovery
        {
            get { return recovery; }
            set { recovery = value; }
        }

        public Guid? RecoveryGUID
        {
            get { return recoveryGUID; }
            set { recoveryGUID = value; }
        }

        public DateTime? RecoveryData
        {
            get { return recoveryData; }
            set { recoveryData = value; }
        }

        public bool Confirmado
        {
            get { return confirmado; }
            set { confirmado = value; }
        }

        public Guid? ConfirmadoGUID
        {
            get { return confirmadoGUID; }
            set { confirmadoGUID = value; }
        }

        public DateTime? ConfirmadoDataValidade
        {
            get { return confirmadoDataValidade; }
            set { confirmadoDataValidade = value; }
        }

        public string Thumb_Imagem
        {
            get { return thumb_Imagem; }
            set { thumb_Imagem = value; }
        }

        public string Thumb_ImagemNome
        {
            get { return thumb_ImagemNome; }
            set { thumb_ImagemNome = value; }
        }

        public string Thumb_ImagemExtencao
        {
            get { return thumb_ImagemExtencao; }
            set { thumb_ImagemExtencao = value; }
        }

        public long Thumb_ImagemTamanho
        {
            get { return thumb_ImagemTamanho; }
            set { thumb_ImagemTamanho = value; }
        }

        public string Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }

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

        public bool UserLogadoAtual
        {
            get { return userLogadoAtual; }
            set { userLogadoAtual = value; }
        }

        /// <summary>
        /// Formats dataCadastro day-first with a 24-hour clock, using the current culture's date
        /// and time separators; unset, it prints DateTime.MinValue.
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

        public long TipoAcesso
        {
            get { return tipoAcesso; }
            set { tipoAcesso = value; }
        }

        /// <summary>
        /// Only a TipoAcesso of exactly 1 gives "Administrador". Every other value, including the
        /// default 0 and numbers such as 2, gives "Usuário".
        /// </summary>
        public string TipoAcesso_Str
        {
            get
            {
                if(TipoAcesso == 1)
                    return "Administrador";
                else
                    return "Usuário";
            }
        }

        public string CNPJCPF
        {
            get { return cNPJCPF; }
            set { cNPJCPF = value; }
        }

        /// <summary>
        /// The array is returned by reference, so changing its bytes through a caller's copy also
        /// changes this object's value. The two timestamps are nullable and no member here sets
        /// them.
        /// </summary>
        public byte[] PrivateTokenHash { get; set; }
        public DateTime? PrivateTokenCreatedAt { get; set; }
        public DateTime? PrivateTokenLastUsedAt { get; set; }

    }
}
