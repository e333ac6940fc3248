/*
 * Records one audit row for each A1 certificate upload or use event in the CertificadoA1Auditoria
 * table. Insert maps each field of the data object to a named SQL parameter and runs the statement
 * through the Connection created in the constructor.
 */
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.Configuracoes
{
    /// <summary>
    /// Camada de acesso a dados da auditoria de upload/uso do certificado A1.
    /// </summary>
    public class CertificadoA1Auditoria
    {
        /// <summary>
        /// Connection whose ComandoSQL receives the insert text and its parameters; created once
        /// per instance in the constructor and used by Insert.
        /// </summary>
        private readonly Connection _cn;

        public CertificadoA1Auditoria()
        {
            _cn = new Connection();
        }

        public ErrorComando Insert(AcessoDados.Configuracoes.CertificadoA1Auditoria classe)
        {
            _cn.ComandoSQL.CommandText = "\n                INSERT INTO CertificadoA1Auditoria\n                    (EmpresaID, CadastroID, Origem, Acao, Justificativa, IP, UserAgent, NomeArquivoOriginal, Extensao, TamanhoBytes,\n                     Status, TipoFalha, Subject, Thumbprint, Validade, DetalheTecnico)\n                VALUES\n                    (@EmpresaID, @CadastroID, @Origem, @Acao, @Justificativa, @IP, @UserAgent, @NomeArquivoOriginal, @Extensao, @TamanhoBytes,\n                     @Status, @TipoFalha, @Subject, @Thumbprint, @Validade, @DetalheTecnico)";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", classe.EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", classe.CadastroID));
            // Text fields fall back to an empty string, so every parameter carries a value; a null
            // Origem or TipoFalha is stored as '' rather than NULL.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Origem", classe.Origem ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Acao", classe.Acao ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Justificativa", classe.Justificativa ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IP", classe.IP ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UserAgent", classe.UserAgent ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeArquivoOriginal", classe.NomeArquivoOriginal ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Extensao", classe.Extensao ?? string.Empty));
            // The cast to object makes the compiler choose the SqlParameter(name, value)
            // constructor for the size.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TamanhoBytes", (object)classe.TamanhoBytes));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", classe.Status ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoFalha", classe.TipoFalha ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Subject", classe.Subject ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Thumbprint", classe.Thumbprint ?? string.Empty));
            // Validade is nullable: with no date the parameter is DBNull.Value, so a missing
            // expiry is stored as NULL, unlike the text fields that become ''.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Validade", classe.Validade.HasValue ? (object)classe.Validade.Value : System.DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DetalheTecnico", classe.DetalheTecnico ?? string.Empty));

            // The ErrorComando from ExecutaComando is returned as is, so the caller must check it
            // to know whether the row was written.
            return _cn.ExecutaComando(false);
        }
    }
}
