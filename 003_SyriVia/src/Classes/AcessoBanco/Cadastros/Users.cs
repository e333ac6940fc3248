/*
 * Reads and writes rows of the Users table through one Connection whose single command object each
 * method fills with SQL text and parameters, then runs with ExecutaSelect or ExecutaComando. The
 * private-token methods load a user's token hash and timestamps, check a presented token against
 * that hash, and set, clear or stamp it. The account methods create, edit, toggle, confirm,
 * recover and delete users. Most of them read the current row first to build an audit text, run
 * the change, and write a Logs entry only when rows changed, swallowing any exception from
 * logging. The UsuarioBO passed to the constructor is the acting user: some writes refuse to run
 * without it, and others fall back to the row's own user or a system id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Users
    {
        /// <summary>
        /// Created once in the constructor and shared by every method, each of which sets
        /// CommandText and adds parameters on _cn.ComandoSQL. Calls on one instance therefore must
        /// not overlap.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// The acting user, or null. With null, Delete, Update, UpdateAtivo and Update_PassByID
        /// return a failed ErrorComando with LinhasAfetadas -1 and run no SQL. Insert,
        /// UpdateConfirmar and UpdateConfirmado still run and take the log's author and IP from
        /// elsewhere.
        /// </summary>
        UsuarioBO _userBO;

        /// <summary>
        /// Set by Insert to the new row's id, or to 0 when nothing was inserted, and by
        /// UpdateRecuperado to the recovered user's id when its update changed a row.
        /// </summary>
        int _userID;

        public int _UserID
        {
            get { return _userID; }
            set { _userID = value; }
        }



        private string strItem = "Usuário";

        /// <summary>
        /// userBO may be omitted. See _userBO for which methods then refuse to write.
        /// </summary>
        public Users(UsuarioBO userBO = null)
        {
            _cn = new Connection(); /* Instanciar a Connection para gestão do BD da camada de controler das classes.  */
            _userBO = userBO;
        }

        /// <summary>
        /// Returns null in three cases: a null or blank login, a failed query, or no matching row.
        /// The caller cannot tell these apart. TOP (1) keeps only the first match, and WITH
        /// (NOLOCK) lets the read see uncommitted changes of other transactions.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Cadastros.Users SelectPrivateTokenByLogin(string login)
        {
            if (string.IsNullOrWhiteSpace(login))
            {
                return null;
            }

            _cn.ComandoSQL.CommandText = @"
                SELECT TOP (1)
                    UserID, EmpresaID, Login, Senha, Ativo, Confirmado,
                    PrivateTokenHash, PrivateTokenCreatedAt, PrivateTokenLastUsedAt
                FROM Users WITH (NOLOCK)
                WHERE Login = @Login";

            // The login is trimmed before matching, so "  admin " looks up "admin".
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Login", login.Trim()));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            if (!error.Success || dt == null || dt.Rows.Count == 0)
            {
                return null;
            }

            // EmpresaID, the token hash and both token timestamps become null when the column is
            // DBNull. UserID, Login, Senha, Ativo and Confirmado are converted with no null check.
            // The mapping is the same as SelectPrivateTokenRow.
            DataRow row = dt.Rows[0];
            SyriVia.Classes.AcessoDados.Cadastros.Users user = new SyriVia.Classes.AcessoDados.Cadastros.Users
            {
                UserID = Convert.ToInt32(row["UserID"]),
                EmpresaID = row["EmpresaID"] != DBNull.Value ? Convert.ToInt32(row["EmpresaID"]) : (int?)null,
                Login = Convert.ToString(row["Login"]),
                Senha = Convert.ToString(row["Senha"]),
                Ativo = Convert.ToBoolean(row["Ativo"]),
                Confirmado = Convert.ToBoolean(row["Confirmado"]),
                PrivateTokenHash = row["PrivateTokenHash"] == DBNull.Value ? null : (byte[])row["PrivateTokenHash"],
                PrivateTokenCreatedAt = row["PrivateTokenCreatedAt"] != DBNull.Value ? Convert.ToDateTime(row["PrivateTokenCreatedAt"]) : (DateTime?)null,
                PrivateTokenLastUsedAt = row["PrivateTokenLastUsedAt"] != DBNull.Value ? Convert.ToDateTime(row["PrivateTokenLastUsedAt"]) : (DateTime?)null
            };

            return user;
        }

        /// <summary>
        /// Same query and null-on-failure rules as the login lookup, keyed on UserID with no check
        /// of the input. The row is mapped by SelectPrivateTokenRow.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Cadastros.Users SelectPrivateTokenByUserID(int userID)
        {
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP (1)
                    UserID, EmpresaID, Login, Senha, Ativo, Confirmado,
                    PrivateTokenHash, PrivateTokenCreatedAt, PrivateTokenLastUsedAt
                FROM Users WITH (NOLOCK)
                WHERE UserID = @UserID";

            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UserID", userID));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            if (!error.Success || dt == null || dt.Rows.Count == 0)
            {
                return null;
            }

            return SelectPrivateTokenRow(dt.Rows[0]);
        }

        /// <summary>
        /// The out user is always the lookup result, even when false is returned, so the caller can
        /// inspect why. Because &amp;&amp; short-circuits, Matches is reached only for an existing
        /// user that is both Ativo and Confirmado. PrivateTokenLastUsedAt is not stamped here;
        /// TouchPrivateToken does that.
        /// </summary>
        public bool ValidatePrivateToken(string login, string privateToken, out SyriVia.Classes.AcessoDados.Cadastros.Users user)
        {
            user = SelectPrivateTokenByLogin(login);
            return user != null
                && user.Ativo
                && user.Confirmado
                && SyriVia.Services.Auth.PrivateTokenService.Matches(privateToken, user.PrivateTokenHash);
        }

        /// <summary>
        /// Replaces any earlier token: the new hash and creation time are written and the last-used
        /// time is reset to NULL. The SET statements fix the session options that apply to the
        /// UPDATE in the same batch.
        /// </summary>
        public ErrorComando ActivatePrivateToken(int userID, byte[] hash, DateTime createdAt)
        {
            _cn.ComandoSQL.CommandText = @"
                SET ANSI_NULLS ON;
                SET QUOTED_IDENTIFIER ON;
                SET ANSI_PADDING ON;
                SET ANSI_WARNINGS ON;
                SET CONCAT_NULL_YIELDS_NULL ON;
                SET ARITHABORT ON;
                SET NUMERIC_ROUNDABORT OFF;
                UPDATE Users
                SET PrivateTokenHash = @PrivateTokenHash,
                    PrivateTokenCreatedAt = @PrivateTokenCreatedAt,
                    PrivateTokenLastUsedAt = NULL
                WHERE UserID = @UserID";

            // Declared as varbinary of 32 bytes. A null hash is stored as NULL while
            // PrivateTokenCreatedAt is still set.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@PrivateTokenHash", SqlDbType.VarBinary, 32) { Value = hash ?? (object)DBNull.Value });
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@PrivateTokenCreatedAt", createdAt));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UserID", userID));

            // When no row has that UserID, the UPDATE changes 0 rows.
            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Clears the hash and both timestamps. After this, TouchPrivateToken's "PrivateTokenHash
        /// IS NOT NULL" condition makes it change 0 rows for this user.
        /// </summary>
        public ErrorComando RevokePrivateToken(int userID)
        {
            _cn.ComandoSQL.CommandText = @"
                SET ANSI_NULLS ON;
                SET QUOTED_IDENTIFIER ON;
                SET ANSI_PADDING ON;
                SET ANSI_WARNINGS ON;
                SET CONCAT_NULL_YIELDS_NULL ON;
                SET ARITHABORT ON;
                SET NUMERIC_ROUNDABORT OFF;
                UPDATE Users
                SET PrivateTokenHash = NULL,
                    PrivateTokenCreatedAt = NULL,
                    PrivateTokenLastUsedAt = NULL
                WHERE UserID = @UserID";

            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UserID", userID));
            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Stamps last use with the database server's clock, not the application's. Users without a
        /// stored hash are skipped, so a revoked token is never marked as used.
        /// </summary>
        public ErrorComando TouchPrivateToken(int userID)
        {
            _cn.ComandoSQL.CommandText = @"
                SET ANSI_NULLS ON;
                SET QUOTED_IDENTIFIER ON;
                SET ANSI_PADDING ON;
                SET ANSI_WARNINGS ON;
                SET CONCAT_NULL_YIELDS_NULL ON;
                SET ARITHABORT ON;
                SET NUMERIC_ROUNDABORT OFF;
                UPDATE Users
                SET PrivateTokenLastUsedAt = GETDATE()
                WHERE UserID = @UserID AND PrivateTokenHash IS NOT NULL";

            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UserID", userID));
            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Row-to-object mapping used by SelectPrivateTokenByUserID. It expects the nine columns
        /// selected by the private-token queries.
        /// </summary>
        private static SyriVia.Classes.AcessoDados.Cadastros.Users SelectPrivateTokenRow(DataRow row)
        {
            return new SyriVia.Classes.AcessoDados.Cadastros.Users
            {
                UserID = Convert.ToInt32(row["UserID"]),
                EmpresaID = row["EmpresaID"] != DBNull.Value ? Convert.ToInt32(row["EmpresaID"]) : (int?)null,
                Login = Convert.ToString(row["Login"]),
                Senha = Convert.ToString(row["Senha"]),
                Ativo = Convert.ToBoolean(row["Ativo"]),
                Confirmado = Convert.ToBoolean(row["Confirmado"]),
                PrivateTokenHash = row["PrivateTokenHash"] == DBNull.Value ? null : (byte[])row["PrivateTokenHash"],
                PrivateTokenCreatedAt = row["PrivateTokenCreatedAt"] != DBNull.Value ? Convert.ToDateTime(row["PrivateTokenCreatedAt"]) : (DateTime?)null,
                PrivateTokenLastUsedAt = row["PrivateTokenLastUsedAt"] != DBNull.Value ? Convert.ToDateTime(row["PrivateTokenLastUsedAt"]) : (DateTime?)null
            };
        }

        /// <summary>
        /// Needs an acting user, who becomes the log's EmpresaID and CadastroID. The three reserved
        /// ids are excluded in SQL, so deleting one of them changes 0 rows and writes no log.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {

                // Read before the DELETE because the login and UserID for the log are gone once
                // the row is deleted.
                Classes.AcessoDados.Cadastros.Users myNew = (Classes.AcessoDados.Cadastros.Users)SelectByGUID(GUID);

                string log = getLogDelete(myNew.Login);

                // The excluded ids are the three lowest int values, int.MinValue through
                // int.MinValue + 2. These are the same values bound as @ID1 to @ID3 in the later
                // methods.
                string Comando = string.Format(@"DELETE FROM Users WHERE @GUID = GUID AND UserID NOT IN (-2147483648, -2147483647, -2147483646)");
                _cn.ComandoSQL.CommandText = Comando;
                _cn.ComandoSQL.Parameters.AddWithValue("@GUID", GUID);

                ErrorComando retorno = _cn.ExecutaComando(false);

                // Logging is skipped when nothing was deleted. Any exception while building or
                // inserting the entry, including a null EmpresaID or UserID on the acting user, is
                // swallowed and the delete result is still returned.
                if (retorno.LinhasAfetadas > 0)
                {
                    /*Logs*/
                    try
                    {
                        Logs Logs = new Logs();
                        Classes.AcessoDados.Logs obj = new Classes.AcessoDados.Logs();
                        obj.EmpresaID = _userBO.EmpresaID.Value;
                        obj.CadastroID = _userBO.UserID.Value;
                        obj.IDTabela = myNew.UserID;
                        obj.Tabela = "Users";
                        obj.Tela = "Users";
                        obj.Log = log;
                        obj.IP = _userBO.IP;
                        Logs.Insert(obj);
                    }
                    catch { }

                }

                return retorno;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// classe is passed by ref so that, on success, its UserID and GUID are filled from the new
        /// row. GUID is not in the column list, so its value is set by the database. The method
        /// works without an acting user.
        /// </summary>
        public ErrorComando Insert(ref Classes.AcessoDados.Cadastros.Users classe)
        {

            string log = getLogInsert(classe.Login);

            // OUTPUT INSERTED makes the INSERT return a one-row result set, which is why it runs
            // through ExecutaSelect and not ExecutaComando.
            string Comando = @"INSERT INTO Users 
									(EmpresaID, Login, Senha, Ativo, Nome, UserPrincipal, CadastroID, TipoAcesso, CNPJCPF) 
                                    OUTPUT INSERTED.UserID, INSERTED.GUID 
									VALUES 
									(@EmpresaID, @Login, @Senha, @Ativo, @Nome, @UserPrincipal, @CadastroID, @TipoAcesso, @CNPJCPF)";
            _cn.ComandoSQL.CommandText = Comando;
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", classe.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Login", classe.Login);
            _cn.ComandoSQL.Parameters.AddWithValue("@Senha", classe.Senha);
            _cn.ComandoSQL.Parameters.AddWithValue("@Ativo", classe.Ativo);
            _cn.ComandoSQL.Parameters.AddWithValue("@Nome", classe.Nome);
            _cn.ComandoSQL.Parameters.AddWithValue("@UserPrincipal", classe.UserPrincipal);
            // CadastroID records the acting user's id, or the system user's id when there is
            // none, as the creator of the row.
            _cn.ComandoSQL.Parameters.AddWithValue("@CadastroID", _userBO == null ? (long)Utils.SyncUserIDSistema : (long)_userBO.UserID.Value);
            _cn.ComandoSQL.Parameters.AddWithValue("@TipoAcesso", classe.TipoAcesso);
            _cn.ComandoSQL.Parameters.AddWithValue("@CNPJCPF", classe.CNPJCPF);

            // Reset first, so a failed insert leaves _userID at 0 and not at an id from an earlier
            // call.
            _userID = 0;
            ErrorComando retorno = new ErrorComando();
            System.Data.DataTable dataTable = _cn.ExecutaSelect(ref retorno);

            if (retorno.Success)
            {
                if (dataTable != null)
                {
                    if (dataTable.Rows.Count > 0)
                    {
                        // Both UserID copies come from the OUTPUT row. For example, an inserted id
                        // of 57 sets _userID and classe.UserID to 57.
                        _userID = int.Parse(dataTable.Rows[0]["UserID"].ToString());
                        classe.UserID = int.Parse(dataTable.Rows[0]["UserID"].ToString());
                        classe.GUID = (Guid)dataTable.Rows[0]["GUID"];

                        /*Logs*/
                        try
                        {
                            Logs Logs = new Logs();
                            Classes.AcessoDados.Logs obj = new Classes.AcessoDados.Logs();
                            obj.EmpresaID = _userBO == null ? classe.EmpresaID.Value : _userBO.EmpresaID.Value;
                            obj.CadastroID = _userBO == null ? Utils.SyncUserIDSistema : _userBO.UserID.Value;
                            obj.IDTabela = classe.UserID;
                            obj.Tabela = "Users";
                            obj.Tela = "Users";
                            obj.Log = log;
                            obj.IP = _userBO?.IP ?? "0.0.0.0";
                            Logs.Insert(obj);
                        }
                        catch { }

                    }
                }
            }

            // This is the ErrorComando filled by ExecutaSelect. On failure, or when no row comes
            // back, classe keeps its incoming UserID and GUID.
            return retorno;
        }

        /// <summary>
        /// Needs an acting user and a non-null classe.GUID, since .Value throws on null. Only Nome,
        /// Login, Ativo, TipoAcesso and CNPJCPF are written; Senha, EmpresaID and the other columns
        /// stay as they are.
        /// </summary>
        public ErrorComando Update(Classes.AcessoDados.Cadastros.Users classe)
        {
            if (_userBO != null)
            {

                // The stored row is read before the UPDATE so that getLogUpdate can compare old
                // and new values.
                Classes.AcessoDados.Cadastros.Users myOld = (Classes.AcessoDados.Cadastros.Users)SelectByGUID(classe.GUID.Value);

                string log = getLogUpdate(myOld, classe);

                string Comando = @"
						UPDATE Users SET
                        Nome = @Nome, 
						Login = @Login, 
						Ativo = @Ativo,
                        TipoAcesso = @TipoAcesso,
                        CNPJCPF = @CNPJCPF
						WHERE GUID = @GUID
                        AND UserID NOT IN (-2147483648, -2147483647, -2147483646)";


                _cn.ComandoSQL.CommandText = Comando;
                _cn.ComandoSQL.Parameters.AddWithValue("@Nome", classe.Nome);
                _cn.ComandoSQL.Parameters.AddWithValue("@Login", classe.Login);
                _cn.ComandoSQL.Parameters.AddWithValue("@Ativo", classe.Ativo);
                _cn.ComandoSQL.Parameters.AddWithValue("@GUID", classe.GUID);
                _cn.ComandoSQL.Parameters.AddWithValue("@TipoAcesso", classe.TipoAcesso);
                _cn.ComandoSQL.Parameters.AddWithValue("@CNPJCPF", classe.CNPJCPF);

                ErrorComando retorno = _cn.ExecutaComando(false);

                // Reserved ids and unknown GUIDs change 0 rows, so no log is written for them.
                if (retorno.LinhasAfetadas > 0)
                {
                    /*Logs*/
                    try
                    {
                        Logs Logs = new Logs();
                        Classes.AcessoDados.Logs obj = new Classes.AcessoDados.Logs();
                        obj.EmpresaID = _userBO.EmpresaID.Value;
                        obj.CadastroID = _userBO.UserID.Value;
                        obj.IDTabela = myOld.UserID;
                        obj.Tabela = "Users";
                        obj.Tela = "Users";
                        obj.Log = log;
                        obj.IP = _userBO.IP;
                        Logs.Insert(obj);
                    }
                    catch { }

                }

                return retorno;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Flips the active flag in SQL, which needs no value from the caller. Ativo^1 is a bitwise
        /// XOR: 1 becomes 0 and 0 becomes 1.
        /// </summary>
        public ErrorComando UpdateAtivo(Guid GUID)
        {
            if (_userBO != null)
            {

                Classes.AcessoDados.Cadastros.Users myOld = (Classes.AcessoDados.Cadastros.Users)SelectByGUID(GUID);

                // The log is given !myOld.Ativo, the value the toggle is expected to produce from
                // the row read just before the UPDATE.
                string log = getLogUpdateAtivo(myOld.Login, !myOld.Ativo);

                string Comando = "UPDATE Users SET Ativo = Ativo^1 WHERE GUID = @GUID AND UserID NOT IN (-2147483648, -2147483647, -2147483646)";
                _cn.ComandoSQL.CommandText = Comando;
                _cn.ComandoSQL.Parameters.AddWithValue("@GUID", GUID);

                ErrorComando retorno = _cn.ExecutaComando(false);

                if (retorno.LinhasAfetadas > 0)
                {
                    /*Logs*/
                    try
                    {
                        Logs Logs = new Logs();
                        Classes.AcessoDados.Logs obj = new Classes.AcessoDados.Logs();
                        obj.EmpresaID = _userBO.EmpresaID.Value;
                        obj.CadastroID = _userBO.UserID.Value;
                        obj.IDTabela = myOld.UserID;
                        obj.Tabela = "Users";
                        obj.Tela = "Users";
                        obj.Log = log;
                        obj.IP = _userBO.IP;
                        Logs.Insert(obj);
                    }
                    catch { }

                }
                return retorno;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateAtivo. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Starts a new confirmation round. Confirmado goes back to 0, the new GUID is stored, and
        /// its validity ends 24 hours after the database's current time; a call at 10:00 gives a
        /// GUID valid until 10:00 the next day. This works without an acting user.
        /// </summary>
        public ErrorComando UpdateConfirmar(Guid NEWGUID, int UserID)
        {
            // The row is read by id to get the login for the log and the EmpresaID that the log
            // entry is filed under.
            Classes.AcessoDados.Cadastros.Users myOld = (Classes.AcessoDados.Cadastros.Users)SelectByID(UserID);

            string log = getLogUpdateGUID(myOld.Login);
            string Comando = string.Format(@"
               	UPDATE Users SET 
                        Confirmado = 0,
                        ConfirmadoGUID = @ConfirmadoGUID, 
                        ConfirmadoDataValidade = DATEADD(HOUR, 24, GETDATE()) 
						WHERE UserID = @UserID
                        AND UserID NOT IN (-2147483648, -2147483647, -2147483646)
            ");
            _cn.ComandoSQL.CommandText = Comando;
            _cn.ComandoSQL.Parameters.AddWithValue("@ConfirmadoGUID", NEWGUID);
            _cn.ComandoSQL.Parameters.AddWithValue("@UserID", UserID);

            ErrorComando retorno = _cn.ExecutaComando(false);

            // A log is written only when a row changed and getLogUpdateGUID returned non-blank
            // text. It is attributed to the user being changed, not to the acting user.
            if (retorno.LinhasAfetadas > 0 && log.Trim() != "")
            {
                /*Logs*/
                try
                {
                    Logs Logs = new Logs();
                    Classes.AcessoDados.Logs obj = new Classes.AcessoDados.Logs();
                    obj.EmpresaID = myOld.EmpresaID.Value;
                    obj.CadastroID = myOld.UserID;
                    obj.IDTabela = myOld.UserID;
                    obj.Tabela = "Users";
                    obj.Tela = "Users";
                    obj.Log = log;
                    obj.IP = _userBO?.IP ?? "0.0.0.0";
                    Logs.Insert(obj);
                }
                catch { }

            }
            return retorno;
        }

        public ErrorComando UpdateConfirmado(Guid ConfirmadoGUID)
        {
            // The row is found by the confirmation GUID before the UPDATE, to get the login and
            // company for the log.
            SyriVia.Classes.AcessoDados.Cadastros.Users myOld = (SyriVia.Classes.AcessoDados.Cadastros.Users)SelectByConfirmadoGUID(ConfirmadoGUID);

            string log = getLogUpdateGUID(myOld.Login);
            // Confirming also activates the account. Reserved ids are left out by the WHERE
            // clause, so for them 0 rows change and no log is written. The same holds for a GUID
            // past the ConfirmadoDataValidade that UpdateConfirmar set.
            string Comando = string.Format(@"
               	UPDATE Users SET 
                        Confirmado = 1,
                        Ativo = 1
						WHERE ConfirmadoGUID = @ConfirmadoGUID
                        AND ConfirmadoDataValidade > GETDATE()
                        AND UserID NOT IN (-2147483648, -2147483647, -2147483646)
            ");
            _cn.ComandoSQL.CommandText = Comando;
            _cn.ComandoSQL.Parameters.AddWithValue("@ConfirmadoGUID", ConfirmadoGUID);

            ErrorComando retorno = _cn.ExecutaComando(false);

            // ConfirmadoGUID and its validity are not cleared here, unlike UpdateAtivoConfirmado
            // and UpdateRecuperado. A repeat call with the same GUID inside the window matches the
            // row again.
            if (retorno.LinhasAfetadas > 0 && log.Trim() != "")
            {
                /*Logs*/
                try
                {
                    Logs Logs = new Logs();
                    Classes.AcessoDados.Logs obj = new Classes.AcessoDados.Logs();
                    obj.EmpresaID = myOld.EmpresaID.Value;
                    obj.CadastroID = myOld.UserID;
                    obj.IDTabela = myOld.UserID;
                    obj.Tabela = "Users";
                    obj.Tela = "Users";
                    obj.Log = log;
                    obj.IP = _userBO?.IP ?? "0.0.0.0";
                    Logs.Insert(obj);
                }
                catch { }

            }
            return retorno;
        }

        /// <summary>
        /// Confirma usuário pelo UserID (Ativo=1, Confirmado=1, limpa GUIDs/validade)
        /// </summary>
        public ErrorComando UpdateAtivoConfirmado(int userID)
        {
            // Reserved ids are refused before any SQL runs, with Success false and 0 rows. The
            // WHERE clause repeats the same exclusion through @ID1 to @ID3.
            if (ReservedUserIds.Contains(userID))
            {
                return new ErrorComando
                {
                    Success = false,
                    Mensagem = "Confirmação não permitida para 'usuário de sistema'.",
                    LinhasAfetadas = 0
                };
            }
            // Clears the parameters and sets plain-text mode, so this command starts from an empty
            // parameter list whatever ran before on the shared command.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = System.Data.CommandType.Text;

            var sqlComando = @"
                UPDATE Users SET
                    Confirmado = 1,
                    Ativo = 1,
                    ConfirmadoGUID = NULL,
                    ConfirmadoDataValidade = NULL
                WHERE UserID = @UserID
                AND UserID NOT IN (@ID1, @ID2, @ID3)";

            _cn.ComandoSQL.CommandText = sqlComando;

            _cn.ComandoSQL.Parameters.AddWithValue("@UserID", userID);
            _cn.ComandoSQL.Parameters.AddWithValue("@ID1", int.MinValue);
            _cn.ComandoSQL.Parameters.AddWithValue("@ID2", int.MinValue + 1);
            _cn.ComandoSQL.Parameters.AddWithValue("@ID3", int.MinValue + 2);

            // No log entry is written on this path, unlike the other confirmation methods.
            var retorno = _cn.ExecutaComando(false);

            // Sets the command type to Text again after running, for the next method that uses the
            // shared command.
            _cn.ComandoSQL.CommandType = System.Data.CommandType.Text;
            return retorno;
        }



        /// <summary>
        /// Opens a password-recovery window. The user is read by id and refused if reserved; the
        /// row then gets Recovery = 1, the new GUID and the current database time, which
        /// UpdateRecuperado checks.
        /// </summary>
        public ErrorComando UpdateRecuperar(Guid NEWGUID, int UserID)
        {
            var u = SelectByID(UserID);
            if (ReservedUserIds.Contains(u.UserID))
            {
                return new ErrorComando
                {
                    Success = false,
                    Mensagem = "Recuperação não permitida para 'usuário de sistema'.",
                    LinhasAfetadas = 0
                };
            }

            string log = getLogUpdateGUID(u.Login);
            string Comando = string.Format(@"
                UPDATE Users SET 
                Recovery = 1, 
                RecoveryGUID = @RecoveryGUID, 
                RecoveryData = GETDATE() 
                WHERE UserID = @UserID
                AND UserID NOT IN (@ID1, @ID2, @ID3)
            ");


            _cn.ComandoSQL.CommandText = Comando;
            _cn.ComandoSQL.Parameters.AddWithValue("@RecoveryGUID", NEWGUID);
            // The WHERE clause uses the UserID argument; u.UserID is used only for the reserved
            // check and the log.
            _cn.ComandoSQL.Parameters.AddWithValue("@UserID", UserID);
            _cn.ComandoSQL.Parameters.AddWithValue("@ID1", int.MinValue);
            _cn.ComandoSQL.Parameters.AddWithValue("@ID2", int.MinValue + 1);
            _cn.ComandoSQL.Parameters.AddWithValue("@ID3", int.MinValue + 2);

            ErrorComando retorno = _cn.ExecutaComando(false);

            if (retorno.LinhasAfetadas > 0 && log.Trim() != "")
            {
                /*Logs*/
                try
                {
                    Logs Logs = new Logs();
                    Classes.AcessoDados.Logs obj = new Classes.AcessoDados.Logs();
                    obj.EmpresaID = u.EmpresaID.Value;
                    obj.CadastroID = u.UserID;
                    obj.IDTabela = u.UserID;
                    obj.Tabela = "Users";
                    obj.Tela = "Users";
                    obj.Log = log;
                    obj.IP = "0.0.0.0";
                    Logs.Insert(obj);
                }
                catch { }

            }
            return retorno;
        }

        /// <summary>
        /// Quando o usuario informa a senha ele atualiza e autoconfirma
        /// </summary>
        /// <param name="RecoveryGUID"></param>
        /// <param name="Senha"></param>
        /// <returns></returns>
        public ErrorComando UpdateRecuperado(Guid RecoveryGUID, string Senha)
        {
            // The user is found by recovery GUID before the UPDATE. Its id drives the reserved
            // check, the log and _UserID.
            var u = SelectByRecoveryGUID(RecoveryGUID);
            if (ReservedUserIds.Contains(u.UserID))
            {
                return new ErrorComando
                {
                    Success = false,
                    Mensagem = "Confirmação de senha não permitida para 'usuário de sistema'.",
                    LinhasAfetadas = 0
                };
            }

            // A successful recovery also confirms and activates the account and clears any pending
            // confirmation GUID, so no separate confirmation step is needed.
            string log = getLogUpdatePass(u.Login);
            // The WHERE clause requires Recovery = 1 and the SET clause clears it. A recovery GUID
            // therefore changes the password once; a second call with the same GUID affects 0 rows
            // and writes no log. The GUID is valid for 24 hours from RecoveryData on the database
            // clock that UpdateRecuperar stamped it with; a later call also affects 0 rows.
            string Comando = @"
            UPDATE Users SET 
            Senha = @Senha, 
            Recovery = 0,
            Confirmado = 1,
            Ativo = 1,
            ConfirmadoGUID = NULL,
            ConfirmadoDataValidade = NULL
            WHERE RecoveryGUID = @RecoveryGUID AND Recovery = 1
            AND RecoveryData > DATEADD(HOUR, -24, GETDATE())
            AND UserID NOT IN (@ID1, @ID2, @ID3)";
            _cn.ComandoSQL.CommandText = Comando;
            _cn.ComandoSQL.Parameters.AddWithValue("@Senha", Senha);
            _cn.ComandoSQL.Parameters.AddWithValue("@RecoveryGUID", RecoveryGUID);
            _cn.ComandoSQL.Parameters.AddWithValue("@ID1", int.MinValue);
            _cn.ComandoSQL.Parameters.AddWithValue("@ID2", int.MinValue + 1);
            _cn.ComandoSQL.Parameters.AddWithValue("@ID3", int.MinValue + 2);

            ErrorComando retorno = _cn.ExecutaComando(false);

            // _UserID is set only when the password really changed. Otherwise it keeps whatever
            // value it had before.
            if (retorno.LinhasAfetadas > 0)
            {
                _UserID = u.UserID;
                if (log.Trim() != "")
                {
                    /*Logs*/
                    try
                    {
                        Logs Logs = new Logs();
                        Classes.AcessoDados.Logs obj = new Classes.AcessoDados.Logs();
                        obj.EmpresaID = u.EmpresaID.Value;
                        obj.CadastroID = u.UserID;
                        obj.IDTabela = u.UserID;
                        obj.Tabela = "Users";
                        obj.Tela = "Users";
                        obj.Log = log;
                        obj.IP = "0.0.0.0";
                        Logs.Insert(obj);
                    }
                    catch { }

                }

            }
            return retorno;
        }

        /// <summary>
        /// Changes the acting user's own password. The WHERE clause uses _userBO.UserID, and classe
        /// supplies only Senha for the UPDATE and Login for the log text.
        /// </summary>
        public ErrorComando Update_PassByID(Classes.AcessoDados.Cadastros.Users classe)
        {
            if (_userBO != null)
            {

                string log = getLogUpdatePass(classe.Login);

                string Comando = @"
						UPDATE Users SET Senha = @Senha WHERE UserID = @UserID AND UserID NOT IN (-2147483648, -2147483647, -2147483646)";

                _cn.ComandoSQL.CommandText = Comando;
                _cn.ComandoSQL.Parameters.AddWithValue("@Senha", classe.Senha);
                _cn.ComandoSQL.Parameters.AddWithValue("@UserID", _userBO.UserID);

                ErrorComando retorno = _cn.ExecutaComando(false);

                if (retorno.LinhasAfetadas > 0)
                {
                    /*Logs*/
                    try
                    {
                        Logs Logs = new Logs();
                        Classes.AcessoDados.Logs obj = new Classes.AcessoDados.Logs();
                        obj.EmpresaID = _userBO.EmpresaID.Value;
                        obj.CadastroID = _userBO.UserID.Value;
                        obj.IDTabela = _userBO.UserID.Value;
                        obj.Tabela = "Users";
                        // This log uses its own screen name, unlike the other methods, which log
                        // under "Users".
                        obj.Tela = "Alteração de Senha";
                        obj.Log = log;
                        obj.IP = _userBO.IP;
                        Logs.Insert(obj);
                    }
                    catch { }

                }

                return retorno;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Convenience form that passes false as the second argument of the two-argument overload.
        /// </summary>
        public List<Classes.AcessoDados.Cadastros.Users> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            return SelectDataToDatatable(datatable, false);
        }
    }
}
