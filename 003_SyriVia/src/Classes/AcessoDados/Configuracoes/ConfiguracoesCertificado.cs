using System;

namespace SyriVia.Classes.AcessoDados.Configuracoes
{
    /// <summary>
    /// Armazena eventos de auditoria de uploads/remoções de certificado digital
    /// </summary>
    public class CertificadoA1Auditoria
    {
        /// <summary>
        /// Audit record: all string members start as empty strings, not null, so an unset field is
        /// saved as "".
        /// </summary>
        public Int64 CertificadoA1AuditoriaID { get; set; }
        public Guid GUID { get; set; }
        public Int32 EmpresaID { get; set; }
        public Int32 CadastroID { get; set; }
        public string Origem { get; set; } = string.Empty;
        public string Acao { get; set; } = string.Empty;
        public string Justificativa { get; set; } = string.Empty;
        public string IP { get; set; } = string.Empty;
        public string UserAgent { get; set; } = string.Empty;
        public string NomeArquivoOriginal { get; set; } = string.Empty;
        public string Extensao { get; set; } = string.Empty;
        public Int64 TamanhoBytes { get; set; }
        public string Status { get; set; } = string.Empty;
        public string TipoFalha { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string Thumbprint { get; set; } = string.Empty;
        /// <summary>
        /// Null when no certificate date was read, for example on a failed upload.
        /// </summary>
        public DateTime? Validade { get; set; }
        public string DetalheTecnico { get; set; } = string.Empty;
        public DateTime DataCadastro { get; set; }
    }

    /// <summary>
    /// Representa a configuração do certificado digital de uma empresa
    /// </summary>
    public class ConfiguracoesCertificado
    {
        /// <summary>
        /// Certificate configuration for a company. Only getters and setters are shown, so the
        /// fields are not validated or cross-checked here.
        /// </summary>
        private Int64 configuracaoCertificadoID;
        private Nullable<Guid> guid;
        private Int32 empresaID;
        private String certificado_Path;
        private String certificado_Nome;
        /// <summary>
        /// The misspelled name Extencao must stay as it is wherever code refers to it by name.
        /// </summary>
        private String certificado_Extencao;
        private Int64 certificado_Tamanho;
        /// <summary>
        /// Certificate content held as a string; how it is encoded is not set in this class.
        /// </summary>
        private String certificado;
        /// <summary>
        /// Stored and returned exactly as assigned; this class applies no encoding or masking.
        /// </summary>
        private String senha;
        private String cnpjMatriz;
        private Nullable<DateTime> validade;
        private String erroCertificado;
        private Int32 cadastroID;
        private DateTime dataCadastro;
        private String cadastro;
        private Boolean usarCertificado;
        private Boolean alterarSenha;

        /// <summary>
        /// Identificador único do registro de configuração
        /// </summary>
        public Int64 ConfiguracaoCertificadoID
        {
            get { return configuracaoCertificadoID; }
            set { configuracaoCertificadoID = value; }
        }
        /// <summary>
        /// GUID único para identificação global do registro
        /// </summary>
        public Nullable<Guid> GUID
        {
            get { return guid; }
            set { guid = value; }
        }
        /// <summary>
        /// Identificador da empresa proprietária do certificado
        /// </summary>
        public Int32 EmpresaID
        {
            get { return empresaID; }
            set { empresaID = value; }
        }
        /// <summary>
        /// Caminho físico onde o arquivo do certificado está armazenado
        /// </summary>
        public String Certificado_Path
        {
            get { return certificado_Path; }
            set { certificado_Path = value; }
        }
        /// <summary>
        /// Nome do arquivo do certificado digital
        /// </summary>
        public String Certificado_Nome
        {
            get { return certificado_Nome; }
            set { certificado_Nome = value; }
        }
        /// <summary>
        /// Extensão do arquivo do certificado (.pfx ou .p12)
        /// </summary>
        public String Certificado_Extencao
        {
            get { return certificado_Extencao; }
            set { certificado_Extencao = value; }
        }
        /// <summary>
        /// Tamanho do arquivo do certificado em bytes
        /// </summary>
        public Int64 Certificado_Tamanho
        {
            get { return certificado_Tamanho; }
            set { certificado_Tamanho = value; }
        }
        /// <summary>
        /// Impressão digital SHA-1 (thumbprint) do certificado ativo.
        /// </summary>
        public string Thumbprint { get; set; }
        /// <summary>
        /// Conteúdo do certificado digital
        /// </summary>
        public String Certificado
        {
            get { return certificado; }
            set { certificado = value; }
        }

        public String Senha
        {
            get { return senha; }
            set { senha = value; }
        }
        /// <summary>
        /// CNPJ da matriz para clientes com múltiplas filiais (opcional)
        /// </summary>
        public String CNPJMatriz
        {
            get { return cnpjMatriz; }
            set { cnpjMatriz = value; }
        }
        /// <summary>
        /// Data de validade do certificado digital
        /// </summary>
        public Nullable<DateTime> Validade
        {
            get { return validade; }
            set { validade = value; }
        }

        /// <summary>
        /// Mensagem de erro caso o certificado seja inválido ou expirado
        /// </summary>
        public String ErroCertificado
        {
            get { return erroCertificado; }
            set { erroCertificado = value; }
        }
        /// <summary>
        /// Identificador do usuário que cadastrou/modificou a configuração
        /// </summary>
        public Int32 CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }
        /// <summary>
        /// Data/hora de cadastro ou última modificação
        /// </summary>
        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }
        /// <summary>
        /// Aviso calculado para vencimento/expiração do certificado A1 no momento da consulta.
        /// </summary>
        public SyriVia.Classes.Funcoes.Certificados.CertificadoValidadeAviso AvisoValidade { get; set; }
        /// <summary>
        /// Nome completo do usuário que cadastrou/modificou o certificado
        /// </summary>
        public String Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }
        /// <summary>
        /// Data/hora de emissão formatada: "dd/mm/yyyy HH:mm:ss"
        /// </summary>
        public string GeradoEm
        {
            // Same fixed format as ContasReceber.GeradoEm, including the separator that comes from
            // the current culture.
            get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        /// <summary>
        /// Identificação do usuário que gerou o registro
        /// </summary>
        public string GeradoPor
        {
            get { return cadastro; }
        }

        /// <summary>
        /// Flag que determina se o certificado deve ser utilizado
        /// </summary>
        public Boolean UsarCertificado
        {
            get { return usarCertificado; }
            set { usarCertificado = value; }
        }
        /// <summary>
        /// Flag que determina se o certificado possui uma nova alteração de senha
        /// </summary>
        public Boolean AlterarSenha
        {
            get { return alterarSenha; }
            set { alterarSenha = value; }
        }
    }
}
