/*
 * Data-access methods for users, covering login, company access and related records. The login
 * lookups find a user by login or document and check whether that user may use a given company,
 * either as its own company or through an active UsersEmpresas link to a company that is not
 * cancelled. The methods also build user objects from result rows, write denied-login logs, run
 * existence checks, insert contacts, and seed and normalize test data. Each query method runs on
 * the shared _cn command: it sets CommandText, adds parameters, then calls ExecutaSelect or
 * ExecutaComando, which report status through an ErrorComando.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Enuns;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Schema;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Users
    {
        /// <summary>
        /// Returns the first user whose Login equals the input, or whose CNPJCPF equals it after
        /// dbo.fn_NormalizaDocumentoAlfanumerico is applied to both sides. The user must be
        /// eligible for empresaId. For example, a user whose own EmpresaID is 5 but who has an
        /// active UsersEmpresas row for company 8 is found when empresaId is 8. Returns null when
        /// the query fails or finds nothing.
        /// </summary>
        public Classes.AcessoDados.Cadastros.Users SelectByLoginEmpresa(string Login, int empresaId)
        {
            // Empresas is joined on @EmpresaID rather than on u.EmpresaID, so the cancellation
            // check applies to the requested company. A null Cancelada counts as not cancelled,
            // and users with TipoAcesso 3 are excluded.
            var sql = @"
                SELECT TOP 1
                    u.UserID,
                    u.EmpresaID,
                    u.Login,
                    u.Senha,
                    u.Ativo,
                    u.GUID,
                    u.Nome,
                    u.UserPrincipal,
                    u.Recovery,
                    u.RecoveryGUID,
                    u.RecoveryData,
                    u.Confirmado,
                    u.ConfirmadoGUID,
                    u.ConfirmadoDataValidade,
                    u.Thumb_Imagem,
                    u.Thumb_ImagemNome,
                    u.Thumb_ImagemExtencao,
                    u.Thumb_ImagemTamanho,
                    u.CadastroID,
                    u.DataCadastro,
                    u.CNPJCPF,
                    u.TipoAcesso
                FROM Users u WITH (NOLOCK)
                INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = @EmpresaID
                WHERE (u.Login = @Login OR dbo.fn_NormalizaDocumentoAlfanumerico(u.CNPJCPF) = dbo.fn_NormalizaDocumentoAlfanumerico(@Login))
                  AND u.TipoAcesso <> 3
                  AND ISNULL(e.Cancelada, 0) = 0
                  AND (
                        u.EmpresaID = @EmpresaID
                        OR EXISTS (
                            SELECT 1
                            FROM UsersEmpresas ue WITH (NOLOCK)
                            WHERE ue.UserID = u.UserID
                              AND ue.EmpresaID = @EmpresaID
                              AND ue.Ativo = 1
                        )
                  )";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Login", Login));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaId));

            ErrorComando Err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref Err);
            // A failed query and an empty result both lead to null, so callers cannot tell them
            // apart.
            if (Err.Success && dt != null && dt.Rows.Count > 0)
            {
                // The selected columns use the plain names that BuildUserFromRow checks first, so
                // none of its fallback aliases are used here.
                return BuildUserFromRow(dt.Rows[0]);
            }

            return null;
        }

        /// <summary>
        /// The list comes unchanged from UsersEmpresas.SelectEmpresasAtivasByUserID, built with
        /// this accessor's _userBO.
        /// </summary>
        public List<AcessoDados.Cadastros.UsersEmpresas> SelectEmpresasAcessoByUserID(int userId)
        {
            UsersEmpresas bd = new UsersEmpresas(_userBO);
            return bd.SelectEmpresasAtivasByUserID(userId);
        }

        /// <summary>
        /// Returns true when empresaId is the user's own company and that company is not cancelled,
        /// or when the user has an active UsersEmpresas link to a company that is not cancelled.
        /// Unlike the login queries, it has no TipoAcesso filter. A query error yields false.
        /// </summary>
        public bool UserHasEmpresaAccess(int userId, int empresaId)
        {
            var sql = @"
                SELECT TOP 1 u.UserID
                FROM Users u WITH (NOLOCK)
                WHERE u.UserID = @UserID
                  AND (
                        EXISTS (
                            SELECT 1
                            FROM Empresas e WITH (NOLOCK)
                            WHERE e.EmpresaID = u.EmpresaID
                              AND e.EmpresaID = @EmpresaID
                              AND ISNULL(e.Cancelada, 0) = 0
                        )
                        OR EXISTS (
                            SELECT 1
                            FROM UsersEmpresas ue WITH (NOLOCK)
                            INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = ue.EmpresaID
                            WHERE ue.UserID = u.UserID
                              AND ue.EmpresaID = @EmpresaID
                              AND ue.Ativo = 1
                              AND ISNULL(e.Cancelada, 0) = 0
                        )
                  )";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UserID", userId));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaId));

            ErrorComando Err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref Err);
            return Err.Success && dt != null && dt.Rows.Count > 0;
        }

        public UsuarioBO SelectByUserIDEmpresaID(int userId, int empresaId, string IP)
        {
            var sql = @"
                SELECT TOP 1
                    u.UserID,
                    @EmpresaID as EmpresaID,
                    u.Login,
                    u.Senha,
                    u.Ativo,
                    u.GUID,
                    u.Nome as UserNome,
                    u.UserPrincipal,
                    u.Recovery,
                    u.RecoveryGUID,
                    u.RecoveryData,
                    u.Confirmado,
                    u.ConfirmadoGUID,
                    u.ConfirmadoDataValidade,
                    u.Thumb_Imagem as UserThumb,
                    u.Thumb_ImagemNome as UserThumbNome,
                    u.CadastroID,
                    u.DataCadastro,
                    e.TipoEmpresa,
                    e.TesteContato as EmpresaTesteContato,
                    e.RazaoSocial as EmpresaRazao,
                    e.NomeFantasia as EmpresaFantasia,
                    e.CNPJ as EmpresaCNPJ,
                    u.TipoAcesso
                FROM Users u WITH (NOLOCK)
                INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = @EmpresaID
                WHERE u.UserID = @UserID
                  AND u.TipoAcesso <> 3
                  AND ISNULL(e.Cancelada, 0) = 0
                  AND (
                        u.EmpresaID = @EmpresaID
                        OR EXISTS (
                            SELECT 1
                            FROM UsersEmpresas ue WITH (NOLOCK)
                            WHERE ue.UserID = u.UserID
                              AND ue.EmpresaID = @EmpresaID
                              AND ue.Ativo = 1
                        )
                  )";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UserID", userId));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaId));

            ErrorComando Err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref Err);
            if (Err.Success && dt != null && dt.Rows.Count > 0)
            {
                return BuildUsuarioBOFromLoginRow(dt.Rows[0], IP);
            }

            return null;
        }

        public void InsertLoginDeniedLog(string login, string ip, string motivo, int? userId = null, int? empresaId = null)
        {
            try
            {
                // The entry is written through a separate Logs accessor. Any exception it throws
                // is caught below.
                Logs bd = new Logs(null);
                AcessoDados.Logs log = new AcessoDados.Logs();
                log.EmpresaID = (empresaId.HasValue && empresaId.Value > 0) ? empresaId.Value : Utils.SyncEmpresaID;
                log.CadastroID = userId ?? Utils.SyncUserIDSistema;
                log.IDTabela = userId ?? 0;
                log.Tabela = "Auth";
                log.Tela = "Auth/Login";
                log.Log = "Acesso negado para '" + (login ?? string.Empty).Trim() + "': " + motivo;
                log.IP = string.IsNullOrWhiteSpace(ip) ? "0.0.0.0" : ip.Trim();
                bd.Insert(log);
            }
            catch
            {
                // log nunca bloqueia o login
            }
        }

        /// <summary>
        /// Finds a user in any company whose Login or raw CNPJCPF equals the input exactly. Unlike
        /// SelectByLoginEmpresa, it applies no normalization, no company check and no TipoAcesso
        /// filter. Returns the first row, or null on error or when nothing matches.
        /// </summary>
        public Classes.AcessoDados.Cadastros.Users SelectByLogin(string Login)
        {
            string sql = @"
				SELECT UserID, EmpresaID, Login, Senha, Ativo, GUID, Nome, UserPrincipal, Recovery, RecoveryGUID, RecoveryData, Confirmado, ConfirmadoGUID, 
                ConfirmadoDataValidade, Thumb_Imagem, Thumb_ImagemNome, Thumb_ImagemExtencao, Thumb_ImagemTamanho, CadastroID, DataCadastro, CNPJCPF, TipoAcesso
				FROM Users WITH (NOLOCK)
                WHERE Login = @Login or CNPJCPF = @Login";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Login", Login));

            ErrorComando Err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref Err);
            if (Err.Success && dt != null && dt.Rows.Count > 0)
            {
                return BuildUserFromRow(dt.Rows[0]);
            }

            return null;
        }

        /// <summary>
        /// Maps a row to a Users object. UserID, EmpresaID, Login, Senha, Ativo, GUID and
        /// UserPrincipal must exist. Every other column is guarded by Columns.Contains, so narrower
        /// result sets still map, with defaults of false, null, "", 0 or DateTime.MinValue. Nome
        /// and the thumbnail fields fall back to the UserNome, UserThumb and UserThumbNome aliases.
        /// An empty ToString() detects DBNull, because DBNull prints as "". The direct casts unbox,
        /// so column types must match exactly, for example bigint for Thumb_ImagemTamanho and int
        /// for CadastroID.
        /// </summary>
        private Classes.AcessoDados.Cadastros.Users BuildUserFromRow(DataRow row)
        {
            if (row == null)
                return null;

            var user = new Classes.AcessoDados.Cadastros.Users()
            {
                UserID = int.Parse(row["UserID"].ToString()),
                EmpresaID = (!string.IsNullOrWhiteSpace(row["EmpresaID"].ToString()) ? (int?)Convert.ToInt32(row["EmpresaID"]) : null),
                Login = row["Login"].ToString(),
                Senha = row["Senha"].ToString(),
                Ativo = (Boolean)row["Ativo"],
                GUID = (row["GUID"].ToString() == "" ? null : (Guid?)row["GUID"]),
                Nome = row.Table.Columns.Contains("Nome") ? row["Nome"].ToString() : row["UserNome"].ToString(),
                UserPrincipal = (Boolean)row["UserPrincipal"],
                Recovery = row.Table.Columns.Contains("Recovery") ? (Boolean)row["Recovery"] : false,
                RecoveryGUID = row.Table.Columns.Contains("RecoveryGUID") && row["RecoveryGUID"].ToString() != "" ? (Guid?)row["RecoveryGUID"] : null,
                RecoveryData = row.Table.Columns.Contains("RecoveryData") && row["RecoveryData"].ToString() != "" ? (DateTime?)row["RecoveryData"] : null,
                Confirmado = row.Table.Columns.Contains("Confirmado") ? (Boolean)row["Confirmado"] : false,
                ConfirmadoGUID = row.Table.Columns.Contains("ConfirmadoGUID") && row["ConfirmadoGUID"].ToString() != "" ? (Guid?)row["ConfirmadoGUID"] : null,
                ConfirmadoDataValidade = row.Table.Columns.Contains("ConfirmadoDataValidade") && row["ConfirmadoDataValidade"].ToString() != "" ? (DateTime?)row["ConfirmadoDataValidade"] : null,
                Thumb_Imagem = row.Table.Columns.Contains("Thumb_Imagem") ? row["Thumb_Imagem"].ToString() : row["UserThumb"].ToString(),
                Thumb_ImagemNome = row.Table.Columns.Contains("Thumb_ImagemNome") ? row["Thumb_ImagemNome"].ToString() : row["UserThumbNome"].ToString(),
                Thumb_ImagemExtencao = row.Table.Columns.Contains("Thumb_ImagemExtencao") ? row["Thumb_ImagemExtencao"].ToString() : "",
                Thumb_ImagemTamanho = row.Table.Columns.Contains("Thumb_ImagemTamanho") && row["Thumb_ImagemTamanho"] != DBNull.Value ? (long)row["Thumb_ImagemTamanho"] : 0,
                CadastroID = row.Table.Columns.Contains("CadastroID") && row["CadastroID"] != DBNull.Value ? (int)row["CadastroID"] : 0,
                DataCadastro = row.Table.Columns.Contains("DataCadastro") && row["DataCadastro"] != DBNull.Value ? (DateTime)row["DataCadastro"] : DateTime.MinValue,
                CNPJCPF = row.Table.Columns.Contains("CNPJCPF") ? row["CNPJCPF"].ToString() : "",
                TipoAcesso = row.Table.Columns.Contains("TipoAcesso") && row["TipoAcesso"] != DBNull.Value ? Convert.ToInt64(row["TipoAcesso"]) : 0
            };

            return user;
        }

        /// <summary>
        /// Builds a UsuarioBO from a Users object that carries no company data. TipoEmpresa
        /// defaults to Juridica and the company name and document fields are empty strings. For the
        /// thumbnail, an empty Thumb_Imagem gives the default avatar, and a value containing
        /// "/wwwroot/img/Avatar/Avatar" (case-sensitive) is kept as is. Any other value becomes
        /// Utils.pathSistema + "/Files/Users/Thumbs/" + Thumb_ImagemNome. A null GUID becomes
        /// Guid.Empty.
        /// </summary>
        private UsuarioBO BuildUsuarioBOFromUser(Classes.AcessoDados.Cadastros.Users user, string IP)
        {
            if (user == null)
                return null;

            UsuarioBO usuario = new UsuarioBO()
            {
                EmpresaID = user.EmpresaID,
                TipoEmpresa = eTipoEmpresa.Juridica,
                EmpresaNomeRazao = "",
                EmpresaSobrenomeNomeFantasia = "",
                EmpresaCPFCNPJ = "",
                UserID = user.UserID,
                UserGUID = user.GUID ?? Guid.Empty,
                UserNome = user.Nome,
                Login = user.Login,
                Senha = user.Senha,
                UserThumb = string.IsNullOrEmpty(user.Thumb_Imagem)
                    ? "/wwwroot/img/avatar/user.png"
                    : user.Thumb_Imagem.Contains("/wwwroot/img/Avatar/Avatar") ? user.Thumb_Imagem : Utils.pathSistema + "/Files/Users/Thumbs/" + user.Thumb_ImagemNome,
                Ativo = user.Ativo,
                Confirmado = user.Confirmado,
                UserPrincipal = user.UserPrincipal,
                IP = IP,
                TipoAcesso = (int)user.TipoAcesso
            };

            return usuario;
        }

        /// <summary>
        /// Expects the aliased columns produced by SelectByUserIDEmpresaID. A TipoEmpresa of "J"
        /// maps to Juridica and any other value maps to Fisica. EmpresaTesteContato is null only
        /// when its column is absent. GUID is cast directly, so it must not be null, and TipoAcesso
        /// is unboxed as int. Thumbnails follow the same three-way rule as BuildUsuarioBOFromUser.
        /// </summary>
        private UsuarioBO BuildUsuarioBOFromLoginRow(DataRow row, string IP)
        {
            if (row == null)
                return null;

            UsuarioBO usuario = new UsuarioBO()
            {
                EmpresaID = int.Parse(row["EmpresaID"].ToString()),
                TipoEmpresa = (row["TipoEmpresa"].ToString() == "J" ? eTipoEmpresa.Juridica : eTipoEmpresa.Fisica),
                EmpresaTesteContato = row.Table.Columns.Contains("EmpresaTesteContato") ? SNExtensions.GetValue<bool>(row["EmpresaTesteContato"], false) : (bool?)null,
                EmpresaNomeRazao = SNExtensions.GetValue<string>(row["EmpresaRazao"], ""),
                EmpresaSobrenomeNomeFantasia = SNExtensions.GetValue<string>(row["EmpresaFantasia"], ""),
                EmpresaCPFCNPJ = SNExtensions.GetValue<string>(row["EmpresaCNPJ"], ""),
                UserID = int.Parse(row["UserID"].ToString()),
                UserGUID = (Guid)row["GUID"],
                UserNome = row["UserNome"].ToString(),
                Login = row["Login"].ToString(),
                Senha = row["Senha"].ToString(),
                UserThumb = string.IsNullOrEmpty(row["UserThumb"].ToString())
                    ? "/wwwroot/img/avatar/user.png"
                    : row["UserThumb"].ToString().Contains("/wwwroot/img/Avatar/Avatar") ? row["UserThumb"].ToString() : Utils.pathSistema + "/Files/Users/Thumbs/" + row["UserThumbNome"].ToString(),
                Ativo = (Boolean)row["Ativo"],
                Confirmado = (Boolean)row["Confirmado"],
                UserPrincipal = (Boolean)row["UserPrincipal"],
                IP = IP,
                TipoAcesso = (int)row["TipoAcesso"]
            };

            return usuario;
        }

        /// <summary>
        /// Checks for an exact Login match only; a query error counts as not found.
        /// </summary>
        public bool SelectByLoginExists(string Login)
        {
            string sql = @"
            SELECT UserID 
            FROM Users WITH (NOLOCK) 
            WHERE Login = @Login";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Login", Login));

            ErrorComando Err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref Err);
            if (Err.Success && dt != null && dt.Rows.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// When a GUID is given, that user's own row is excluded. This lets an existing user keep
        /// their login without it counting as taken. The GUID is written into the SQL text in its
        /// standard string form.
        /// </summary>
        public bool SelectByUserExists(string Login, Guid? GUID = null)
        {
            string sql = $@"
                                    SELECT UserID 
                                    FROM Users WITH (NOLOCK) 
                                    WHERE Login = @Login 
                                    {(GUID == null ? "" : $" AND GUID <> '{GUID}'")}
                                ";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Login", Login));

            ErrorComando Err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref Err);
            if (Err.Success && dt != null && dt.Rows.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reports a match when CNPJCPF equals the input either exactly or after both sides pass
        /// through dbo.fn_NormalizaDocumentoAlfanumerico. The optional GUID exclusion works as in
        /// SelectByUserExists.
        /// </summary>
        public bool SelectByCNPJExists(string CNPJCPF, Guid? GUID = null)
        {
            string sql = $@"
                                    SELECT UserID 
                                    FROM Users WITH (NOLOCK) 
                                    WHERE (
                                        CNPJCPF = @CNPJCPF
                                        OR dbo.fn_NormalizaDocumentoAlfanumerico(CNPJCPF) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJCPF)
                                    ) 
                                    {(GUID == null ? "" : $" AND GUID <> '{GUID}'")}
                                ";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CNPJCPF", CNPJCPF));

            ErrorComando Err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref Err);
            if (Err.Success && dt != null && dt.Rows.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Convenience overload that discards the new contact's id.
        /// </summary>
        public ErrorComando InsertContato(string NomeCompleto, string NomeEmpresa, string Email, string Telefone, string Mensagem)
        {
            int contatoID;
            return InsertContato(NomeCompleto, NomeEmpresa, Email, Telefone, Mensagem, out contatoID);
        }

        /// <summary>
        /// The insert is passed to Utils.Get_InsertSQL_DBCCCHECKIDENT with the table name
        /// Contato_Teste and identity column ContatoID before it runs. ExecutaComando then returns
        /// the new id through contatoID.
        /// </summary>
        public ErrorComando InsertContato(string NomeCompleto, string NomeEmpresa, string Email, string Telefone, string Mensagem, out int contatoID)
        {
            string sql = $@"INSERT INTO Contato_Teste (Nome, Empresa, Telefone, Email, Mensagem) 
                                  VALUES (@Nome, @Empresa, @Telefone, @Email, @Mensagem)";
            sql = Utils.Get_InsertSQL_DBCCCHECKIDENT("Contato_Teste", "ContatoID", sql);

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Nome", NomeCompleto));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Empresa", NomeEmpresa));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Telefone", Telefone));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Email", Email));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Mensagem", Mensagem));

            contatoID = 0;
            ErrorComando Err = _cn.ExecutaComando(false, out contatoID);
            // A result with Success false, no message and LinhasAfetadas of -1 is turned into a
            // success with one affected row.
            if (!Err.Success && string.IsNullOrWhiteSpace(Err.Mensagem) && Err.LinhasAfetadas == -1)
            {
                Err.Success = true;
                Err.LinhasAfetadas = 1;
            }
            return Err;
        }

        /// <summary>
        /// Runs the stored procedure up_insDadosParaTestes for the company and applies the same -1
        /// rule as InsertContato. If that succeeds, it runs NormalizaDadosParaTestesModelo62. A
        /// failed normalization is returned in place of the procedure's result; otherwise the
        /// procedure's result is returned.
        /// </summary>
        public ErrorComando InsertDadosParaTestes(int EmpresaID)
        {
            // Clears parameters left by earlier calls on the shared command before switching it to
            // stored-procedure mode.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.StoredProcedure;
            _cn.ComandoSQL.CommandText = "up_insDadosParaTestes";
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", EmpresaID));

            ErrorComando Err = _cn.ExecutaComando(false);
            if (!Err.Success && string.IsNullOrWhiteSpace(Err.Mensagem) && Err.LinhasAfetadas == -1)
            {
                Err.Success = true;
                Err.LinhasAfetadas = 1;
            }
            // Restores text mode so that the normalization batch and any later query on the shared
            // command run as SQL text, not as a procedure name.
            _cn.ComandoSQL.CommandType = CommandType.Text;

            if (Err.Success)
            {
                ErrorComando normalizacao = NormalizaDadosParaTestesModelo62(EmpresaID);
                if (!normalizacao.Success)
                    return normalizacao;
            }

            return Err;
        }

        /// <summary>
        /// Runs three updates in one batch for a single company. First, NATOP62 rows with codes 530
        /// or 001 get NaturezaID 10. Next, test items whose Codigo starts with TST62 and whose CFOP
        /// is '5.300', '5300' or '5.307' become '5307'. Finally, dots are removed from any
        /// remaining CFOP. The second update runs before the third so that '5.300' on a test item
        /// becomes '5307' rather than '5300'. A non-test item with '5.102' ends as '5102'.
        /// </summary>
        private ErrorComando NormalizaDadosParaTestesModelo62(int empresaID)
        {
            var sql = @"
                UPDATE NATOP62
                   SET NaturezaID = 10
                 WHERE EmpresaID = @EmpresaID
                   AND Codigo IN ('530', '001')
                   AND NaturezaID <> 10;

                UPDATE item
                   SET item.CFOP = '5307'
                  FROM NFModelo62_Itens item
                  INNER JOIN NFModelo62 nf ON nf.NotaFiscalID = item.NotaFiscalID
                 WHERE nf.EmpresaID = @EmpresaID
                   AND item.Codigo LIKE 'TST62%'
                   AND item.CFOP IN ('5.300', '5300', '5.307');

                UPDATE item
                   SET item.CFOP = REPLACE(item.CFOP, '.', '')
                  FROM NFModelo62_Itens item
                  INNER JOIN NFModelo62 nf ON nf.NotaFiscalID = item.NotaFiscalID
                 WHERE nf.EmpresaID = @EmpresaID
                   AND item.CFOP LIKE '%.%';";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaID));

            ErrorComando Err = _cn.ExecutaComando(false);
            // A result with Success false, no message and any non-negative LinhasAfetadas counts
            // as success. This includes 0 when there was nothing to change.
            if (!Err.Success && string.IsNullOrWhiteSpace(Err.Mensagem) && Err.LinhasAfetadas >= 0)
            {
                Err.Success = true;
            }

            return Err;
        }

        /// <summary>
        /// Returns the first user of the company with only UserID, EmpresaID, Login, Senha, Ativo
        /// and GUID filled. The values are parsed from strings, so EmpresaID and GUID must be
        /// non-null. Returns null when no row comes back.
        /// </summary>
        public Classes.AcessoDados.Cadastros.Users SelectByEmpresaID(int EmpresaID)
        {
            string sql = $@"SELECT top 1 UserID, EmpresaID, Login, Senha, Ativo, [GUID] FROM Users WITH (NOLOCK) WHERE EmpresaID = @EmpresaID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", EmpresaID));

            ErrorComando Err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref Err);
            if (dt != null && dt.Rows.Count > 0)
            {
                return new Classes.AcessoDados.Cadastros.Users()
                {
                    UserID = int.Parse(dt.Rows[0]["UserID"].ToString()),
                    EmpresaID = int.Parse(dt.Rows[0]["EmpresaID"].ToString()),
                    Login = dt.Rows[0]["Login"].ToString(),
                    Senha = dt.Rows[0]["Senha"].ToString(),
                    Ativo = Boolean.Parse(dt.Rows[0]["Ativo"].ToString()),
                    GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString())
                };
            }
            return null;
        }

        /// <summary>
        /// Returns the company's preferred non-blank login: principal users first, then active
        /// ones, then the lowest UserID. For example, if user 7 is principal but inactive and user
        /// 3 is active but not principal, the result is user 7's login. Returns an empty string on
        /// error or when no login is found, and trims the result.
        /// </summary>
        public string SelectLoginPrincipalByEmpresaID(int empresaID)
        {
            // Clears leftover parameters and forces text mode, because earlier calls may have left
            // the shared command in another state.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP (1) Login
                  FROM Users WITH (NOLOCK)
                 WHERE EmpresaID = @EmpresaID
                   AND NULLIF(LTRIM(RTRIM(ISNULL(Login, ''))), '') IS NOT NULL
                 ORDER BY UserPrincipal DESC, Ativo DESC, UserID;";
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaID));

            ErrorComando Err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref Err);
            if (!Err.Success || dt == null || dt.Rows.Count <= 0)
                return string.Empty;

            return dt.Rows[0]["Login"].ToString().Trim();
        }
    }
}
