/*
 * Reads and writes requests in the SolicitacoesAlteracaoDadosComerciais table through one shared
 * Connection command. Insert and UpdateStatus write rows. SelectPendingByEmpresaID, SelectByGUID
 * and SelectList all build on SelectBaseSql and turn rows into objects through Map. Each public
 * method clears the shared command's parameters and replaces its text before running, so one
 * instance handles one call at a time. When a UsuarioBO is supplied, its EmpresaID and UserID
 * override the values on the object passed to Insert, and UpdateStatus refuses to run without it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public class SolicitacoesAlteracaoDadosComerciais
    {
        /// <summary>
        /// Single connection whose ComandoSQL is reused by every query; parameters left from the
        /// previous call are cleared before each new statement is set.
        /// </summary>
        private readonly Connection _cn;
        /// <summary>
        /// Optional user context; when null, Insert keeps the IDs on the passed object and
        /// UpdateStatus returns an error without touching the database.
        /// </summary>
        private readonly UsuarioBO _userBO;

        public SolicitacoesAlteracaoDadosComerciais(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Resolves the company and creator IDs, rejects non-positive ones, then inserts and writes
        /// the generated ID and GUID back into the ref object. For example, if _userBO.EmpresaID is
        /// 7 and classe.EmpresaID is 3, the row is stored with 7 and classe.EmpresaID becomes 7
        /// after success.
        /// </summary>
        public ErrorComando Insert(ref AcessoDados.Cadastros.SolicitacoesAlteracaoDadosComerciais classe)
        {
            var empresaID = GetEmpresaID(classe.EmpresaID);
            var cadastroID = GetCadastroID(classe.CadastroID);

            // Both IDs must be positive. With no user context and classe.CadastroID of 0, this
            // returns an error with LinhasAfetadas -1 before any SQL is built, and the message
            // speaks of missing user data.
            if (empresaID <= 0 || cadastroID <= 0)
            {
                return BuildUserError(nameof(Insert));
            }

            // The table and identity column names are passed with the INSERT text so the utility
            // builds the final command. The OUTPUT clause returns the new identity and GUID as a
            // result set.
            var sql = Utils.Get_InsertSQL_DBCCCHECKIDENT(
                nameof(AcessoDados.Cadastros.SolicitacoesAlteracaoDadosComerciais),
                nameof(classe.SolicitacaoAlteracaoDadosComerciaisID),
                @"
                INSERT INTO SolicitacoesAlteracaoDadosComerciais
                (
                    EmpresaID,
                    PessoaID,
                    UserID,
                    UserGUID,
                    SolicitanteNome,
                    SolicitanteEmail,
                    DescricaoSolicitacao,
                    Status,
                    ObservacaoFinanceiro,
                    CadastroID,
                    ResolvidoPorUserID,
                    DataResolucao
                )
                OUTPUT INSERTED.SolicitacaoAlteracaoDadosComerciaisID, INSERTED.GUID
                VALUES
                (
                    @EmpresaID,
                    @PessoaID,
                    @UserID,
                    @UserGUID,
                    @SolicitanteNome,
                    @SolicitanteEmail,
                    @DescricaoSolicitacao,
                    @Status,
                    @ObservacaoFinanceiro,
                    @CadastroID,
                    @ResolvidoPorUserID,
                    @DataResolucao
                )");

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sql;
            AddCommonParameters(classe, empresaID, cadastroID);

            var retorno = new ErrorComando();
            // Run as a select rather than ExecutaComando because the OUTPUT clause returns the
            // inserted row.
            var dt = _cn.ExecutaSelect(ref retorno);

            // The object is updated only when the command succeeded and a row came back; otherwise
            // its IDs stay as given, and retorno is still returned to the caller.
            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                classe.SolicitacaoAlteracaoDadosComerciaisID = dt.Rows[0]["SolicitacaoAlteracaoDadosComerciaisID"].GetValue<int>();
                classe.GUID = dt.Rows[0]["GUID"] == DBNull.Value ? null : (Guid?)dt.Rows[0]["GUID"];
                classe.EmpresaID = empresaID;
                classe.CadastroID = cadastroID;
            }

            return retorno;
        }

        /// <summary>
        /// Resolves a request still pending. The WHERE on Status = 0 means a second call on an
        /// already resolved request matches no rows and changes nothing. ResolvidoPorUserID comes
        /// from the user context, and DataResolucao from the server clock through GETDATE().
        /// </summary>
        public ErrorComando UpdateStatus(Guid guid, int status, string observacaoFinanceiro)
        {
            if (_userBO == null)
            {
                return BuildUserError(nameof(UpdateStatus));
            }

            // Status 0 is treated as pending here and in SelectPendingByEmpresaID.
            const int statusPendente = 0;

            var sql = @"
                UPDATE SolicitacoesAlteracaoDadosComerciais
                SET Status = @Status,
                    ObservacaoFinanceiro = @ObservacaoFinanceiro,
                    ResolvidoPorUserID = @ResolvidoPorUserID,
                    DataResolucao = GETDATE()
                WHERE GUID = @GUID
                  AND Status = @StatusPendente";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", guid));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", status));
            // Blank or whitespace-only observations are stored as NULL; others are trimmed, so "
            // ok " is stored as "ok".
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ObservacaoFinanceiro", string.IsNullOrWhiteSpace(observacaoFinanceiro) ? DBNull.Value : observacaoFinanceiro.Trim()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ResolvidoPorUserID", _userBO.UserID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusPendente", statusPendente));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Returns only the newest pending request for the company: rows are ordered by ID
        /// descending and SelectSingle keeps the first. Returns null when none is pending or the
        /// query fails.
        /// </summary>
        public AcessoDados.Cadastros.SolicitacoesAlteracaoDadosComerciais SelectPendingByEmpresaID(int empresaID)
        {
            const int statusPendente = 0;

            var sql = $@"{SelectBaseSql()}
                WHERE sac.EmpresaID = @EmpresaID
                  AND sac.Status = @Status
                ORDER BY sac.SolicitacaoAlteracaoDadosComerciaisID DESC";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", statusPendente));

            return SelectSingle();
        }

        /// <summary>
        /// Returns null when no request has this GUID or the query fails.
        /// </summary>
        public AcessoDados.Cadastros.SolicitacoesAlteracaoDadosComerciais SelectByGUID(Guid guid)
        {
            var sql = $@"{SelectBaseSql()}
                WHERE sac.GUID = @GUID";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", guid));

            return SelectSingle();
        }

        /// <summary>
        /// Newest first by DataCadastro, with ties broken by ID. Returns an empty list, not null,
        /// when the query fails or finds nothing.
        /// </summary>
        public List<AcessoDados.Cadastros.SolicitacoesAlteracaoDadosComerciais> SelectList()
        {
            var sql = $@"{SelectBaseSql()}
                ORDER BY sac.DataCadastro DESC, sac.SolicitacaoAlteracaoDadosComerciaisID DESC";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sql;

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            return MapList(dt, retorno);
        }

        /// <summary>
        /// The INNER JOIN on Empresas drops requests whose EmpresaID has no company row. The other
        /// joins are LEFT, so a missing person or user yields NULL columns. The aliases are the
        /// names Map reads; for example, Cadastro is the name of the user in CadastroID. NOLOCK
        /// reads do not wait on locks and may see uncommitted data.
        /// </summary>
        private string SelectBaseSql()
        {
            return @"
                SELECT sac.*,
                       p.GUID AS PessoaGUID,
                       e.RazaoSocial AS EmpresaRazaoSocial,
                       e.NomeFantasia AS EmpresaNomeFantasia,
                       e.CNPJ AS EmpresaDocumento,
                       e.EmailContato AS EmpresaEmailContato,
                       uc.Nome AS Cadastro,
                       ur.Nome AS ResolvidoPor
                FROM SolicitacoesAlteracaoDadosComerciais sac WITH (NOLOCK)
                LEFT JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = sac.PessoaID
                INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = sac.EmpresaID
                LEFT JOIN Users uc WITH (NOLOCK) ON uc.UserID = sac.CadastroID
                LEFT JOIN Users ur WITH (NOLOCK) ON ur.UserID = sac.ResolvidoPorUserID";
        }

        /// <summary>
        /// Runs whatever CommandText and parameters the caller set. A failed query and an empty
        /// result both give null, so callers cannot tell them apart.
        /// </summary>
        private AcessoDados.Cadastros.SolicitacoesAlteracaoDadosComerciais SelectSingle()
        {
            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);

            if (!retorno.Success || dt == null || dt.Rows.Count == 0)
            {
                return null;
            }

            return Map(dt.Rows[0]);
        }

        /// <summary>
        /// Takes the result of a select already run, so that select's errors map to an empty list.
        /// </summary>
        private List<AcessoDados.Cadastros.SolicitacoesAlteracaoDadosComerciais> MapList(DataTable dt, ErrorComando retorno)
        {
            var lista = new List<AcessoDados.Cadastros.SolicitacoesAlteracaoDadosComerciais>();

            if (!retorno.Success || dt == null || dt.Rows.Count == 0)
            {
                return lista;
            }

            foreach (DataRow row in dt.Rows)
            {
                lista.Add(Map(row));
            }

            return lista;
        }

        /// <summary>
        /// Nullable columns are checked for DBNull before conversion; the ID, status, creator and
        /// date columns are read with GetValue on the assumption that they hold values.
        /// </summary>
        private AcessoDados.Cadastros.SolicitacoesAlteracaoDadosComerciais Map(DataRow row)
        {
            return new AcessoDados.Cadastros.SolicitacoesAlteracaoDadosComerciais
            {
                SolicitacaoAlteracaoDadosComerciaisID = row["SolicitacaoAlteracaoDadosComerciaisID"].GetValue<int>(),
                GUID = row["GUID"] == DBNull.Value ? null : (Guid?)row["GUID"],
                EmpresaID = row["EmpresaID"].GetValue<int>(),
                PessoaID = row["PessoaID"] == DBNull.Value ? null : Convert.ToInt64(row["PessoaID"]),
                PessoaGUID = row["PessoaGUID"] == DBNull.Value ? null : (Guid?)row["PessoaGUID"],
                UserID = row["UserID"] == DBNull.Value ? null : Convert.ToInt32(row["UserID"]),
                UserGUID = row["UserGUID"] == DBNull.Value ? null : (Guid?)row["UserGUID"],
                EmpresaRazaoSocial = GetString(row, "EmpresaRazaoSocial"),
                EmpresaNomeFantasia = GetString(row, "EmpresaNomeFantasia"),
                EmpresaDocumento = GetString(row, "EmpresaDocumento"),
                EmpresaEmailContato = GetString(row, "EmpresaEmailContato"),
                SolicitanteNome = GetString(row, "SolicitanteNome"),
                SolicitanteEmail = GetString(row, "SolicitanteEmail"),
                DescricaoSolicitacao = GetString(row, "DescricaoSolicitacao"),
                Status = row["Status"].GetValue<int>(),
                ObservacaoFinanceiro = GetString(row, "ObservacaoFinanceiro"),
                CadastroID = row["CadastroID"].GetValue<int>(),
                DataCadastro = row["DataCadastro"].GetValue<DateTime>(),
                Cadastro = GetString(row, "Cadastro"),
                ResolvidoPorUserID = row["ResolvidoPorUserID"] == DBNull.Value ? null : Convert.ToInt32(row["ResolvidoPorUserID"]),
                DataResolucao = row["DataResolucao"] == DBNull.Value ? null : (DateTime?)row["DataResolucao"],
                ResolvidoPor = GetString(row, "ResolvidoPor")
            };
        }

        /// <summary>
        /// Null optional values are sent as DBNull so the columns store NULL. ObservacaoFinanceiro
        /// gets the same trim-or-NULL rule as in UpdateStatus.
        /// </summary>
        private void AddCommonParameters(AcessoDados.Cadastros.SolicitacoesAlteracaoDadosComerciais classe, int empresaID, int cadastroID)
        {
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", classe.PessoaID ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UserID", classe.UserID ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UserGUID", classe.UserGUID ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SolicitanteNome", classe.SolicitanteNome ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SolicitanteEmail", classe.SolicitanteEmail ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DescricaoSolicitacao", classe.DescricaoSolicitacao ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", classe.Status));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ObservacaoFinanceiro", string.IsNullOrWhiteSpace(classe.ObservacaoFinanceiro) ? DBNull.Value : classe.ObservacaoFinanceiro.Trim()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", cadastroID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ResolvidoPorUserID", classe.ResolvidoPorUserID ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataResolucao", classe.DataResolucao ?? (object)DBNull.Value));
        }

        /// <summary>
        /// User context wins: with _userBO.EmpresaID of 7, this returns 7 whatever the argument is.
        /// With no _userBO, or a null EmpresaID, the argument is returned.
        /// </summary>
        private int GetEmpresaID(int empresaID)
        {
            return _userBO?.EmpresaID != null
                ? Convert.ToInt32(_userBO.EmpresaID)
                : empresaID;
        }

        /// <summary>
        /// Same rule for the creator: the context's UserID replaces the object's CadastroID
        /// whenever it is set.
        /// </summary>
        private int GetCadastroID(int cadastroID)
        {
            return _userBO?.UserID != null
                ? Convert.ToInt32(_userBO.UserID)
                : cadastroID;
        }

        /// <summary>
        /// Checking Columns.Contains lets mapping work on result sets that lack a column, returning
        /// null instead of throwing.
        /// </summary>
        private static string GetString(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? row[column].ToString() : null;
        }

        /// <summary>
        /// LinhasAfetadas -1 marks that no command was run.
        /// </summary>
        private static ErrorComando BuildUserError(string action)
        {
            return new ErrorComando
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = $"Erro ao processar a ação {action}. Dados do usuário não informados."
            };
        }
    }
}
