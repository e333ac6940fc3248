/*
 * Stores, changes and cancels SPED file records in the NFModelo62_SPED table, writing an audit
 * entry to Logs after each change that affects rows. Every write method needs the UsuarioBO given
 * to the constructor, because the company, user and IP for inserts and logs come from it. Most
 * methods first load the stored row by GUID, build the log text from it, then run parameterized
 * SQL through the single ComandoSQL of the instance's Connection. Insert reads back the generated
 * SPEDID and GUID and writes them into the caller's object and into _spedID.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    public partial class NFModelo62_SPED
    {
        /// <summary>
        /// One Connection per instance; every method sets CommandText on its ComandoSQL and adds
        /// parameters to that same command object, so all calls made on an instance share it.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Source of EmpresaID, UserID and IP for inserts and audit entries; when null, every write
        /// method returns LinhasAfetadas -1 and Success false before touching the database.
        /// </summary>
        private BusinessObject.UsuarioBO _userBO;
        /// <summary>
        /// Holds the key of the last Insert on this instance: Insert sets it to 0 before executing
        /// and to the new id only when the insert reports success with a positive id.
        /// </summary>
        private int _spedID;

        public int _SPEDID { get => _spedID; set => _spedID = value; }

        private String strItem = "SPED";

        /// <summary>
        /// The user object is optional so the class can be built without one, but then every write
        /// method refuses to run.
        /// </summary>
        public NFModelo62_SPED(BusinessObject.UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Looks the row up first, so an unknown GUID returns LinhasAfetadas 0 with a not-found
        /// message, which callers can tell apart from the -1 returned when no user was given.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                string sql;
                DbCommand cmd;
                var itemBO = SelectByGUID(GUID);
                if (itemBO == null)
                    return new ErrorComando { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação Delete. Registro não encontrado." };
                // The log text is taken from the stored description before the DELETE, since the
                // row is gone afterwards.
                var log = getLogDelete(itemBO.Descricao);

                // The parameter stands on the left of the comparison; SQL equality is symmetric,
                // so this matches the row whose GUID equals the argument.
                sql = String.Format(@"DELETE FROM NFModelo62_SPED WHERE @GUID = GUID");
                cmd = _cn.ComandoSQL;
                cmd.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                var result = _cn.ExecutaComando();

                // The audit entry is written only when at least one row was removed; otherwise the
                // command result is returned as is.
                if (result.LinhasAfetadas > 0)
                {
                    // Any exception while writing the audit entry, including from a null EmpresaID
                    // or UserID on the user, is discarded so the caller still gets the database
                    // result.
                    try
                    {
                        Logs logAcessoBanco = new Logs();
                        AcessoDados.Logs logDados = new AcessoDados.Logs();
                        logDados.EmpresaID = _userBO.EmpresaID.Value;
                        logDados.CadastroID = _userBO.UserID.Value;
                        // The log points at the numeric SPEDID of the looked-up row, not at its
                        // GUID.
                        logDados.IDTabela = itemBO.SPEDID;
                        logDados.Tabela = "NFModelo62_SPED";
                        logDados.Tela = "Notas Fiscais / Arquivo SPED";
                        logDados.Log = log;
                        logDados.IP = _userBO.IP;
                        logAcessoBanco.Insert(logDados);
                    }
                    catch
                    {
                    }
                }

                return result;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// On success the generated SPEDID and GUID are written back into the object passed by ref;
        /// the log text is built from its Descricao before anything runs.
        /// </summary>
        public ErrorComando Insert(ref AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SPED classe)
        {
            if (_userBO != null)
            {
                string sql;
                DbCommand cmd;
                var log = getLogInsert(classe.Descricao);

                // The INSERT is passed through Utils.Get_InsertSQL_DBCCCHECKIDENT with the table
                // and identity column names, and the returned SQL is what executes. GUID is not in
                // the column list, so its value comes from the database and has to be read back.
                sql = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo62_SPED", "SPEDID", $@"
					INSERT INTO NFModelo62_SPED 
					(EmpresaID, Descricao, Ano, Mes, Status, Perfil, Tipo, NomeArquivo, CaminhoArquivo, Arquivo, ContadorID, CadastroID)
					VALUES 
					(@EmpresaID, @Descricao, @Ano, @Mes, @Status, @Perfil, @Tipo, @NomeArquivo, @CaminhoArquivo, @Arquivo, @ContadorID, @CadastroID)");

                cmd = _cn.ComandoSQL;
                cmd.CommandText = sql;

                // Company and registering user come from the user object, not from the record,
                // cast to long; .Value throws here if either is null.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
                // The Descricao column receives Descricao_Completa, while the log text uses
                // Descricao and Update writes Descricao.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao_Completa));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", classe.Ano));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", classe.Mes));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", classe.Status));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Perfil", classe.Perfil));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeArquivo", classe.NomeArquivo));
                // A SqlParameter whose value is null is not sent as SQL NULL, so a null path is
                // replaced by DBNull to store NULL.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CaminhoArquivo", classe.CaminhoArquivo ?? (object)System.DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Arquivo", classe.Arquivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContadorID", classe.ContadorID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                _spedID = 0;
                int outSpedID;
                // The out value is taken as the new key: for example, an out value of 42 with
                // Success sets _spedID and classe.SPEDID to 42, while 0 leaves both untouched and
                // skips the read-back and the log.
                var result = _cn.ExecutaComando(false, out outSpedID);
                if (result.Success && outSpedID > 0)
                {
                    _spedID = outSpedID;
                    classe.SPEDID = outSpedID;

                    // Reloads the new row by id to get its GUID; if that fails, Success is turned
                    // false and the method returns before logging, although the row exists and
                    // classe.SPEDID is already set.
                    var insertedSped = SelectByID(outSpedID);
                    if (insertedSped?.GUID.HasValue == true)
                    {
                        classe.GUID = insertedSped.GUID;
                    }
                    else
                    {
                        result.Success = false;
                        result.Mensagem = "SPED inserido, mas nao foi possivel recuperar o GUID gerado.";
                        return result;
                    }

                    try
                    {
                        Logs logAcessoBanco = new Logs();
                        AcessoDados.Logs logDados = new AcessoDados.Logs();
                        logDados.EmpresaID = _userBO.EmpresaID.Value;
                        logDados.CadastroID = _userBO.UserID.Value;
                        logDados.IDTabela = classe.SPEDID;
                        logDados.Tabela = "NFModelo62_SPED";
                        logDados.Tela = "Notas Fiscais / Arquivo SPED";
                        logDados.Log = log;
                        logDados.IP = _userBO.IP;
                        logAcessoBanco.Insert(logDados);
                    }
                    catch
                    {
                    }
                }

                return result;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// classe.GUID.Value throws if the GUID is null, before any database work happens.
        /// </summary>
        public ErrorComando Update(AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SPED classe)
        {
            if (_userBO != null)
            {
                string sql;
                DbCommand cmd;

                var itemBO = SelectByGUID(classe.GUID.Value);
                if (itemBO == null)
                    return new ErrorComando { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação Update. Registro não encontrado." };
                // Receives both the stored row and the new values, so the log is built before the
                // UPDATE overwrites them.
                var log = getLogUpdate(itemBO, classe);

                // Only the listed columns change; EmpresaID, CadastroID and the cancel and
                // approval fields keep their stored values.
                sql = String.Format(@"
						UPDATE NFModelo62_SPED SET 
						Descricao = @Descricao, 
						Ano = @Ano, 
						Mes = @Mes, 
						Status = @Status, 
						Perfil = @Perfil, 
						Tipo = @Tipo, 
						NomeArquivo = @NomeArquivo, 
						CaminhoArquivo = @CaminhoArquivo,
						Arquivo = @Arquivo, 
						ContadorID = @ContadorID
						WHERE GUID = @GUID");
                cmd = _cn.ComandoSQL;
                cmd.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", classe.Ano));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", classe.Mes));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", classe.Status));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Perfil", classe.Perfil));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeArquivo", classe.NomeArquivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CaminhoArquivo", classe.CaminhoArquivo ?? (object)System.DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Arquivo", classe.Arquivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContadorID", classe.ContadorID));

                var result = _cn.ExecutaComando();

                // Same audit pattern as Delete: logged only when a row changed, with log errors
                // swallowed.
                if (result.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs logAcessoBanco = new Logs();
                        AcessoDados.Logs logDados = new AcessoDados.Logs();
                        logDados.EmpresaID = _userBO.EmpresaID.Value;
                        logDados.CadastroID = _userBO.UserID.Value;
                        logDados.IDTabela = itemBO.SPEDID;
                        logDados.Tabela = "NFModelo62_SPED";
                        logDados.Tela = "Notas Fiscais / Arquivo SPED";
                        logDados.Log = log;
                        logDados.IP = _userBO.IP;
                        logAcessoBanco.Insert(logDados);
                    }
                    catch
                    {
                    }
                }

                return result;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Marks the row as cancelled, storing CanceladoID and the server time from GETDATE(); a
        /// row already cancelled is updated again and its DataCancelado refreshed.
        /// </summary>
        public ErrorComando UpdateCancelar(Guid GUID, int CanceladoID)
        {
            if (_userBO != null)
            {
                string sql;
                DbCommand cmd;
                var itemBO = SelectByGUID(GUID);
                if (itemBO == null)
                    return new ErrorComando { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação UpdateCancelar. Registro não encontrado." };
                // The second argument is the negation of the stored Cancelado flag.
                var log = getLogUpdateCancelar(itemBO.Descricao, !itemBO.Cancelado);

                sql = String.Format(@"
				UPDATE NFModelo62_SPED SET 
				CanceladoID = @CanceladoID, Cancelado = 1 , DataCancelado = GETDATE()
				WHERE GUID = @GUID
				");
                cmd = _cn.ComandoSQL;
                cmd.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", CanceladoID));
                var result = _cn.ExecutaComando();

                if (result.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs logAcessoBanco = new Logs();
                        AcessoDados.Logs logDados = new AcessoDados.Logs();
                        logDados.EmpresaID = _userBO.EmpresaID.Value;
                        logDados.CadastroID = _userBO.UserID.Value;
                        logDados.IDTabela = itemBO.SPEDID;
                        logDados.Tabela = "NFModelo62_SPED";
                        logDados.Tela = "Notas Fiscais / Arquivo SPED";
                        logDados.Log = log;
                        logDados.IP = _userBO.IP;
                        logAcessoBanco.Insert(logDados);
                    }
                    catch
                    {
                    }
                }

                return result;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateAtivo. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Marks the row as approved, storing AprovadaID and the server time in DataAprovada; it
        /// runs again on an already approved row.
        /// </summary>
        public ErrorComando UpdateAprovar(Guid GUID, int AprovadaID)
        {
            if (_userBO != null)
            {
                string sql;
                DbCommand cmd;
                var itemBO = SelectByGUID(GUID);
                if (itemBO == null)
                    return new ErrorComando { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação UpdateAprovar. Registro não encontrado." };
                // The log receives the description and the negated stored Cancelado flag.
                var log = getLogUpdateAprovar(itemBO.Descricao, !itemBO.Cancelado);

                sql = String.Format(@"
				UPDATE NFModelo62_SPED SET 
				AprovadaID = @AprovadaID, Aprovada = 1 , DataAprovada = GETDATE()
				WHERE GUID = @GUID
				");
                cmd = _cn.ComandoSQL;
                cmd.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AprovadaID", AprovadaID));
                var result = _cn.ExecutaComando();

                if (result.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs logAcessoBanco = new Logs();
                        AcessoDados.Logs logDados = new AcessoDados.Logs();
                        logDados.EmpresaID = _userBO.EmpresaID.Value;
                        logDados.CadastroID = _userBO.UserID.Value;
                        logDados.IDTabela = itemBO.SPEDID;
                        logDados.Tabela = "NFModelo62_SPED";
                        logDados.Tela = "Notas Fiscais / Arquivo SPED";
                        logDados.Log = log;
                        logDados.IP = _userBO.IP;
                        logAcessoBanco.Insert(logDados);
                    }
                    catch
                    {
                    }
                }

                return result;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateAprovar. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Changes only the file path: there is no lookup by GUID and no audit entry, so an unknown
        /// GUID simply comes back with whatever LinhasAfetadas ExecutaComando reports.
        /// </summary>
        public ErrorComando UpdateCaminhoArquivo(Guid GUID, string caminhoArquivo)
        {
            if (_userBO == null)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateCaminhoArquivo. UsuarioBO é NULL." };
            }

            string sql = @"
                UPDATE NFModelo62_SPED
                   SET CaminhoArquivo = @CaminhoArquivo
                 WHERE GUID = @GUID";

            DbCommand cmd = _cn.ComandoSQL;
            cmd.CommandText = sql;
            // Clearing first keeps any parameters already on the shared command from being sent
            // with this statement.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            // A null path is sent as DBNull, which stores NULL in CaminhoArquivo.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CaminhoArquivo", caminhoArquivo ?? (object)System.DBNull.Value));

            return _cn.ExecutaComando();
        }
    }
}
