/*
 * Stores and maintains rows of table NFModelo5565_Inutilizacao, each holding a number range
 * (NumeroInicial to NumeroFinal) with series, model, environment and a reason text. It also stores
 * the send state of each row: Enviada, ComErro, Protocolo and the timestamps. Each public method
 * needs the UsuarioBO passed to the constructor; without it the method returns a failed
 * ErrorComando and never touches the database. Methods that change an existing row first read it
 * through SelectByGUID, keeping its ID and old values for the audit text. They then load
 * CommandText and parameters onto the shared Connection command and execute it. After a successful
 * write, an entry goes to Logs inside a try whose empty catch keeps any log failure from changing
 * the result returned to the caller.
 */
using System;
using System.Data.SqlClient;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;

using SyriVia.Models.Funcoes;
using SyriVia.Models;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565_Inutilizacao
    {
        #region Construtor
        /// <summary>
        /// Every method writes its SQL and adds its parameters to this one connection's ComandoSQL,
        /// so the object is shared by all operations of an instance.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Supplies company, user ID and IP for the SQL parameters and every log entry. Its
        /// EmpresaID and UserID are read with .Value, so both must be set or an
        /// InvalidOperationException is thrown.
        /// </summary>
        private UsuarioBO _userBO;
        /// <summary>
        /// Set to 0 at the start of Insert and to the new identity only when the insert returns a
        /// row, so a failed insert leaves _ID at 0.
        /// </summary>
        private long _id;

        public long _ID
        {
            get { return _id; }
            set { _id = value; }
        }

        string strItem = "NFModelo5565_Inutilizacao";

        /// <summary>
        /// With the default null userBO, the instance can be built, but every write method below
        /// returns the "UsuarioBO é NULL" failure.
        /// </summary>
        public NFModelo5565_Inutilizacao(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }
        #endregion

        #region Delete
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // The row is read before it is deleted, because its ID and range are needed for
                // the log after the delete.
                Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao nfe = SelectByGUID(GUID);

                // The log text is built from the range before the delete runs, for example "100 a
                // 120" for NumeroInicial 100 and NumeroFinal 120.
                string textoLog = getLogDelete(nfe.NumeroInicial.ToString() + " a " + nfe.NumeroFinal.ToString());

                #region Scripts de Delete
                // string.Format has no arguments here, so the text passes unchanged. A literal
                // brace added to this SQL would make it throw FormatException.
                string sqlCommand = string.Format(@"DELETE FROM NFModelo5565_Inutilizacao WHERE @GUID = GUID");
                #endregion

                _cn.ComandoSQL.CommandText = sqlCommand;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                var retornoEx = _cn.ExecutaComando(false);

                // Only a delete that removed at least one row is logged. A GUID matching nothing
                // returns LinhasAfetadas 0 without a log entry.
                if (retornoEx.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs logsBD = new Logs();
                        Classes.AcessoDados.Logs logs = new Classes.AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        // IDTabela comes from the row read before the delete, since the row no
                        // longer exists at this point.
                        logs.IDTabela = nfe.ID;
                        logs.Tabela = nameof(NFModelo5565_Inutilizacao);
                        logs.Tela = nameof(NFModelo5565_Inutilizacao);
                        logs.Log = textoLog;
                        logs.IP = _userBO.IP;
                        logsBD.Insert(logs);
                    }
                    catch
                    {
                    }
                }

                return retornoEx;
            }

            // LinhasAfetadas -1 tells this case apart from a valid statement that matched no row,
            // which reports 0.
            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }
        #endregion

        #region Insert
        /// <summary>
        /// Taken by ref so the caller's object receives the new ID and GUID. Motivo is also
        /// replaced with its normalized text.
        /// </summary>
        public ErrorComando Insert(ref Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao classe)
        {
            if (_userBO != null)
            {
                // Normalizing before binding means the stored reason is the cleaned text, and the
                // caller sees the same value through the ref object.
                classe.Motivo = NormalizarMotivoParaPersistencia(classe.Motivo);

                string textoLog = getLogInsert(classe.NumeroInicial.ToString() + " a " + classe.NumeroFinal.ToString());

                #region Scripts de Insert
                // The table and key column names go to Utils.Get_InsertSQL_DBCCCHECKIDENT together
                // with the INSERT text. DataInicioParadaUtc is stamped with the server's UTC time.
                // The OUTPUT clause returns the generated ID and GUID as a result set, which is
                // why the statement runs through ExecutaSelect.
                string sqlCommand = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_Inutilizacao", "ID", string.Format(@"
					INSERT INTO NFModelo5565_Inutilizacao
					(DataInicioParadaUtc, EmpresaID, CNPJ, UF, TipoAmbiente, Modelo, Serie, NumeroInicial, NumeroFinal, Motivo, CadastroID)
					OUTPUT INSERTED.ID, INSERTED.GUID
					VALUES
					(SYSUTCDATETIME(), @EmpresaID, @CNPJ, @UF, @TipoAmbiente, @Modelo, @Serie, @NumeroInicial, @NumeroFinal, @Motivo, @CadastroID)"));
                #endregion

                _cn.ComandoSQL.CommandText = sqlCommand;
                // EmpresaID and CadastroID are taken from the logged-in user, not from classe, so
                // a row always belongs to the caller's company and user.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
                // The CNPJ passes through SyriVia.Utils.FiltraNumeros before binding, so the
                // stored value is whatever that filter returns, not the raw input.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", SyriVia.Utils.FiltraNumeros(classe.CNPJ)));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", classe.TipoAmbiente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", classe.Modelo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", classe.Serie));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroInicial", classe.NumeroInicial));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroFinal", classe.NumeroFinal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Motivo", classe.Motivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));

                _id = 0;
                var retornoEx = new ErrorComando();
                var dataTble = _cn.ExecutaSelect(ref retornoEx);
                // Success alone does not mean a row was inserted. The ID, GUID and log are handled
                // only when the result set has at least one row.
                if (retornoEx.Success)
                {
                    if (dataTble != null && dataTble.Rows.Count > 0)
                    {
                        // The ID is converted through ToString and long.Parse, so any integer
                        // column type returned by the OUTPUT clause is accepted.
                        _id = long.Parse(dataTble.Rows[0]["ID"].ToString());

                        classe.ID = long.Parse(dataTble.Rows[0]["ID"].ToString());
                        // GUID is cast directly, so the column must come back as a
                        // uniqueidentifier. A DBNull there would throw InvalidCastException.
                        classe.GUID = (Guid)dataTble.Rows[0]["GUID"];

                        try
                        {
                            Logs logsBD = new Logs();
                            Classes.AcessoDados.Logs logs = new Classes.AcessoDados.Logs();
                            logs.EmpresaID = _userBO.EmpresaID.Value;
                            logs.CadastroID = _userBO.UserID.Value;
                            logs.IDTabela = classe.ID;
                            logs.Tabela = nameof(NFModelo5565_Inutilizacao);
                            logs.Tela = nameof(NFModelo5565_Inutilizacao);
                            logs.Log = textoLog;
                            logs.IP = _userBO.IP;
                            logsBD.Insert(logs);
                        }
                        catch
                        {
                        }
                    }
                }
                // The ErrorComando from ExecutaSelect is returned as is. The code here never sets
                // LinhasAfetadas for an insert.
                return retornoEx;
            }

            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }
        #endregion

        #region Update
        /// <summary>
        /// Only TipoAmbiente, Modelo, Serie, the range and Motivo can change. EmpresaID, CNPJ, UF
        /// and CadastroID stay as inserted.
        /// </summary>
        public ErrorComando Update(Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao classe)
        {
            if (_userBO != null)
            {
                // Normalizing before getLogUpdate means the logged new value and the stored value
                // are the same text.
                classe.Motivo = NormalizarMotivoParaPersistencia(classe.Motivo);

                // classe.GUID is nullable and read with .Value, so a null GUID throws before any
                // SQL runs.
                Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao nfe = SelectByGUID(classe.GUID.Value);

                // getLogUpdate receives the stored row and the incoming object, so the log can
                // reflect old and new values.
                string textoLog = getLogUpdate(nfe, classe);

                #region Scripts de Update
                string sqlCommand = string.Format(@"
						UPDATE NFModelo5565_Inutilizacao SET
						TipoAmbiente = @TipoAmbiente,
						Modelo = @Modelo,
						Serie = @Serie,
                        NumeroInicial = @NumeroInicial,
						NumeroFinal = @NumeroFinal,
						Motivo = @Motivo
						WHERE GUID = @GUID");
                #endregion

                _cn.ComandoSQL.CommandText = sqlCommand;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", classe.TipoAmbiente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", classe.Modelo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", classe.Serie));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroInicial", classe.NumeroInicial));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroFinal", classe.NumeroFinal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Motivo", classe.Motivo));

                var retornoEx = _cn.ExecutaComando(false);
                if (retornoEx.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs logsBD = new Logs();
                        Classes.AcessoDados.Logs logs = new Classes.AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = nfe.ID;
                        logs.Tabela = nameof(NFModelo5565_Inutilizacao);
                        logs.Tela = nameof(NFModelo5565_Inutilizacao);
                        logs.Log = textoLog;
                        logs.IP = _userBO.IP;
                        logsBD.Insert(logs);
                    }
                    catch
                    {
                    }
                }
                return retornoEx;
            }

            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        ///● MOTIVO: Normaliza o motivo da inutilização para persistência.
        ///
        ///● PARÂMETROS:
        ///- motivo: texto informado para a inutilização.
        ///
        ///● RETORNO:
        ///- Texto compatível com o schema NFe.
        private static string NormalizarMotivoParaPersistencia(string motivo)
        {
            // Insert and Update both route Motivo through here, so stored reasons always pass the
            // same StringUtils.ClearNFeSchemaText cleanup.
            return StringUtils.ClearNFeSchemaText(motivo);
        }

        /// <summary>
        /// Records the result of a send attempt. Unlike Update, Motivo is not normalized here, and
        /// the range fields are not written.
        /// </summary>
        public ErrorComando UpdateEnvio(Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao classe)
        {
            if (_userBO != null)
            {
                // manter id para inserir nos Logs
                Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao nfe = SelectByGUID(classe.GUID.Value);

                string textoLog = getLogUpdate(nfe, classe);

                #region Scripts de Update
                // SQL Server evaluates every SET expression against the row as it was before the
                // update, so the inner CASE sees the old Enviada and ComErro. Examples: a new
                // result (0,0) on a pending row (0,0) keeps the stored date; (0,0) on a row that
                // had ComErro 1 restamps it with SYSUTCDATETIME(); any Enviada 1 or ComErro 1
                // clears it to NULL. EmProcessamento is reset to 0, and DataProcessamentoFim uses
                // GETDATE(), the server's local time, not UTC.
                string sqlCommand = string.Format(@"
						UPDATE NFModelo5565_Inutilizacao SET
						DataInicioParadaUtc = CASE WHEN ISNULL(@Enviada, 0) = 0 AND ISNULL(@ComErro, 0) = 0
                            THEN CASE WHEN ISNULL(Enviada, 0) = 0 AND ISNULL(ComErro, 0) = 0
                                THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
                            ELSE NULL END,
                        Enviada = @Enviada,
						DataEnviada = @DataEnviada,
						ComErro = @ComErro,
						MotivoErro = @MotivoErro,
						DataErro = @DataErro,
						Protocolo = @Protocolo,
						EmProcessamento = 0,
						DataProcessamentoFim = GETDATE()
						WHERE GUID = @GUID");
                #endregion

                _cn.ComandoSQL.CommandText = sqlCommand;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Enviada", classe.Enviada));
                // A plain null value makes SqlClient treat the parameter as not supplied. Mapping
                // a null date to DBNull.Value stores SQL NULL instead.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEnviada", (classe.DataEnviada != null) ? classe.DataEnviada : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ComErro", classe.ComErro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MotivoErro", classe.MotivoErro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataErro", (classe.DataErro != null) ? classe.DataErro : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Protocolo", classe.Protocolo));

                var retornoEx = _cn.ExecutaComando(false);
                // The stored row's ID is logged, but the text comes from getLogUpdate comparing
                // the stored row with classe.
                if (retornoEx.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs logsBD = new Logs();
                        Classes.AcessoDados.Logs logs = new Classes.AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = nfe.ID;
                        logs.Tabela = nameof(NFModelo5565_Inutilizacao);
                        logs.Tela = nameof(NFModelo5565_Inutilizacao);
                        logs.Log = textoLog;
                        logs.IP = _userBO.IP;
                        logsBD.Insert(logs);
                    }
                    catch
                    {
                    }
                }
                return retornoEx;
            }

            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }


        /// <summary>
        /// Forces the row into the error state with a fixed message, whatever its current state.
        /// Enviada and Protocolo are left untouched.
        /// </summary>
        public ErrorComando UpdatePararEnvio(Guid GUID)
        {
            if (_userBO != null)
            {
                // manter id para inserir nos Logs
                Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao nfe = SelectByGUID(GUID);

                // An empty string is logged, so the log entry records only that this action
                // happened on this row.
                string textoLog = "";

                #region Scripts de Update
                // DataInicioParadaUtc is cleared together with setting ComErro 1. The same
                // combination makes UpdateEnvio and UpdateLiberarEnvio restamp the date later.
                string sqlCommand = string.Format(@"
						UPDATE NFModelo5565_Inutilizacao SET
						DataInicioParadaUtc = NULL,
                        ComErro = 1,
						MotivoErro = 'Envio de inutilização de numeração parado pelo usuário.',
						DataErro = GETDATE()
						WHERE GUID = @GUID");
                #endregion

                _cn.ComandoSQL.CommandText = sqlCommand;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                var retornoEx = _cn.ExecutaComando(false);
                if (retornoEx.LinhasAfetadas > 0)
                {
                    #region Verificar Log
                    try
                    {
                        //Gravar Log
                        Logs logsBD = new Logs();
                        Classes.AcessoDados.Logs logs = new Classes.AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = nfe.ID;
                        logs.Tabela = nameof(NFModelo5565_Inutilizacao);
                        logs.Tela = nameof(NFModelo5565_Inutilizacao);
                        logs.Log = textoLog;
                        logs.IP = _userBO.IP;
                        logsBD.Insert(logs);
                    }
                    catch
                    {
                        //Erro ao gravar Log
                    }
                    #endregion
                }
                return retornoEx;
            }

            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Clears the error state set by UpdatePararEnvio or by a failed send, so the row can be
        /// sent again.
        /// </summary>
        public ErrorComando UpdateLiberarEnvio(Guid GUID)
        {
            if (_userBO != null)
            {
                // manter id para inserir nos Logs
                Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao nfe = SelectByGUID(GUID);

                string textoLog = "";

                #region Scripts de Update
                // The CASE reads the pre-update ComErro, not the 0 assigned in the same statement.
                // Examples: a stopped row (Enviada 0, ComErro 1) gets SYSUTCDATETIME(); a pending
                // row (0,0) keeps its date; a sent row (Enviada 1) gets NULL. MotivoErro becomes
                // an empty string, not NULL, while DataErro becomes NULL.
                string sqlCommand = string.Format(@"
						UPDATE NFModelo5565_Inutilizacao SET
						DataInicioParadaUtc = CASE WHEN ISNULL(Enviada, 0) = 0
                            THEN CASE WHEN ISNULL(Enviada, 0) = 0 AND ISNULL(ComErro, 0) = 0
                                THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
                            ELSE NULL END,
                        ComErro = 0,
						MotivoErro = '',
						DataErro = null
						WHERE GUID = @GUID");
                #endregion

                _cn.ComandoSQL.CommandText = sqlCommand;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                var retornoEx = _cn.ExecutaComando(false);
                // As in the other updates, the log entry is written only when a row matched the
                // GUID. The ID comes from the row read before the update.
                if (retornoEx.LinhasAfetadas > 0)
                {
                    #region Verificar Log
                    try
                    {
                        //Gravar Log
                        Logs logsBD = new Logs();
                        Classes.AcessoDados.Logs logs = new Classes.AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = nfe.ID;
                        logs.Tabela = nameof(NFModelo5565_Inutilizacao);
                        logs.Tela = nameof(NFModelo5565_Inutilizacao);
                        logs.Log = textoLog;
                        logs.IP = _userBO.IP;
                        logsBD.Insert(logs);
                    }
                    catch
                    {
                        //Erro ao gravar Log
                    }
                    #endregion
                }
                return retornoEx;
            }

            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }
        #endregion

    }
}
