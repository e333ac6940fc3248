/*
 * Reads and writes the per-company rows of the ConfiguracoesNF2122 table through one shared
 * Connection object, mapping each row to and from the
 * Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122 entity. Every public operation first
 * checks that a UsuarioBO was supplied, because the company, the user and the IP written to rows
 * and to the audit log all come from it. Insert, Update and Delete each build their log text with
 * one of the private getLog methods, run the SQL, and only after rows are affected write a Logs
 * entry whose failures are swallowed. Update and Delete call SelectByGUID first, so they use the
 * same command object for a read before their own statement. SelectByEmpresaID creates a default
 * row for the company when none exists, so callers get a configuration back on first access.
 */
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using System.Transactions;
using System.Data;
using Newtonsoft.Json;

namespace SyriVia.Classes.AcessoBanco.Configuracoes
{
    /// <summary>
    /// Each instance keeps one Connection for its whole life, so calls on the same instance share
    /// one command and its parameter collection; ExistsByEmpresaID is the one method here that
    /// clears that collection before adding its own parameter.
    /// </summary>
    public class ConfiguracoesNF2122
    {
        /// <summary>
        /// Shared connection wrapper; every method sets ComandoSQL.CommandText and adds parameters
        /// on it, then runs ExecutaComando or ExecutaSelect.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Caller identity; when it is null every method returns its failure value (an ErrorComando
        /// with LinhasAfetadas -1, null, or false) without touching the database.
        /// </summary>
        private BusinessObject.UsuarioBO _userBO;
        /// <summary>
        /// Holds the key produced by the most recent Insert on this instance; Insert resets it to 0
        /// before running, so after a failed insert it reads 0.
        /// </summary>
        private long _configuracaoNF2122ID;
        /// <summary>
        /// Public accessor for the key of the last inserted row, also settable by callers.
        /// </summary>
        public long _ConfiguracaoNF2122ID
        {
            get { return _configuracaoNF2122ID; }
            set { _configuracaoNF2122ID = value; }
        }
        /// <summary>
        /// Label put in front of every audit message; getLogUpdate lowercases it when it is
        /// embedded mid-sentence.
        /// </summary>
        private string strItem = "Configurações de notas fiscais modelo 21 / 22";

        #region CRUD

        /// <summary>
        /// The user is optional so read-only code can construct the class, but without it every
        /// operation returns its failure value.
        /// </summary>
        public ConfiguracoesNF2122(BusinessObject.UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes the row with the given GUID and, when a row was removed, records an audit entry;
        /// returns the connection's ErrorComando, or a LinhasAfetadas -1 result when no user is
        /// set.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // The row is read before the DELETE because its numeric key is needed for the log
                // entry and cannot be read once the row is gone.
                Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122 classe = SelectByGUID(GUID);
                // Built up front; the delete message is a fixed text that does not depend on the
                // row's values.
                string LogDelete = getLogDelete();
                string sql = $@"DELETE FROM ConfiguracoesNF2122 WHERE @GUID = GUID";
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                // ExecutaComando is used because the DELETE returns no result set; its
                // LinhasAfetadas tells whether the GUID matched a row.
                ErrorComando retorno = _cn.ExecutaComando(false);
                // An unknown GUID affects 0 rows, so no log is written and the zero-row result
                // goes back to the caller unchanged.
                if (retorno.LinhasAfetadas > 0)
                {
                    // Logging is best effort: any exception while building or inserting the log is
                    // caught and discarded, so a logging failure never turns a successful delete
                    // into an error.
                    try
                    {
                        // Logs is built with a null user, so the log row's company, user and IP
                        // come from the fields set below rather than from the Logs instance.
                        AcessoBanco.Logs logsBO = new AcessoBanco.Logs(null);
                        Classes.AcessoDados.Logs entidade = new Classes.AcessoDados.Logs();
                        entidade.EmpresaID = _userBO.EmpresaID.Value;
                        entidade.CadastroID = _userBO.UserID.Value;
                        // Uses the key captured by SelectByGUID before the delete, tying the log
                        // entry to the removed row.
                        entidade.IDTabela = classe.ConfiguracaoNF2122ID;
                        entidade.Tabela = "ConfiguracoesNF2122";
                        entidade.Tela = "Configurações de Modelo 2122";
                        entidade.Log = LogDelete;
                        entidade.IP = _userBO.IP;
                        logsBO.Insert(entidade);
                    }
                    catch { }
                }
                // Returned even when the delete matched nothing, so callers must check
                // LinhasAfetadas, not only Success.
                return retorno;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Inserts a new configuration row and, through the ref parameter, writes the generated
        /// ConfiguracaoNF2122ID and GUID back into the caller's object; the same key also lands in
        /// _configuracaoNF2122ID.
        /// </summary>
        public ErrorComando Insert(ref Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122 classe)
        {
            if (_userBO != null)
            {
                // The insert message is fixed text, so it is built before the SQL runs.
                string LogInsert = getLogInsert();

                // The OUTPUT clause makes the INSERT return the generated key and GUID as a
                // one-row result set, which is why this method reads it with ExecutaSelect instead
                // of ExecutaComando; the SQL is passed through Utils.Get_InsertSQL_DBCCCHECKIDENT
                // together with the table and key column names before being set on the command.
                string sql = Utils.Get_InsertSQL_DBCCCHECKIDENT("ConfiguracoesNF2122", "ConfiguracaoNF2122ID", $@"
					INSERT INTO ConfiguracoesNF2122 
					(EmpresaID, ZerarNumeroMes, TratarNumeroImportada, CodificacaoArquivoImportada, Serie, ObservacaoPadrao, 
					TelefonesIMP, ModeloImpressao, ZeraBCImportada, DiscriminacaoServicosPadrao, DiscriminacaoServicosPadraoTexto, 
					NumeroIncial, ImpressaoSemLinhasItens, ExtensaoSPED, ZeraBCServIsento_OutroComTotalImportada, BCTotalImportada, 
					ImportarPIS, ImportarPISValor, ImportarCOFINS, ImportarCOFINSValor, ImportarCST, ImportarCSTValor, ServCodUnico, 
					ServCodUnicoSPED, BasePISCOFINSSemICMS, ZerarNumeroSerie, DataPrestacaoInicialFinal, CadastroID) 
					OUTPUT INSERTED.ConfiguracaoNF2122ID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @ZerarNumeroMes, @TratarNumeroImportada, @CodificacaoArquivoImportada, @Serie, @ObservacaoPadrao, 
					@TelefonesIMP, @ModeloImpressao, @ZeraBCImportada, @DiscriminacaoServicosPadrao, @DiscriminacaoServicosPadraoTexto, 
					@NumeroIncial, @ImpressaoSemLinhasItens, @ExtensaoSPED, @ZeraBCServIsento_OutroComTotalImportada, @BCTotalImportada, 
					@ImportarPIS, @ImportarPISValor, @ImportarCOFINS, @ImportarCOFINSValor, @ImportarCST, @ImportarCSTValor, @ServCodUnico, 
					@ServCodUnicoSPED, @BasePISCOFINSSemICMS, @ZerarNumeroSerie, @DataPrestacaoInicialFinal, @CadastroID)");
                _cn.ComandoSQL.CommandText = sql;

                // EmpresaID and CadastroID come from the logged-in user, not from the entity, so
                // whatever the caller placed in classe.EmpresaID or classe.CadastroID is ignored
                // on insert.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
                // The entity's settings are bound one to one with the column list above; adding a
                // column means adding it to the INSERT column list, the VALUES list and one
                // parameter here, in all three places.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ZerarNumeroMes", classe.ZerarNumeroMes));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TratarNumeroImportada", classe.TratarNumeroImportada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodificacaoArquivoImportada", classe.CodificacaoArquivoImportada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", classe.Serie));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ObservacaoPadrao", classe.ObservacaoPadrao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TelefonesIMP", classe.TelefonesIMP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModeloImpressao", classe.ModeloImpressao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ZeraBCImportada", classe.ZeraBCImportada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiscriminacaoServicosPadrao", classe.DiscriminacaoServicosPadrao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiscriminacaoServicosPadraoTexto", classe.DiscriminacaoServicosPadraoTexto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroIncial", classe.NumeroIncial));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImpressaoSemLinhasItens", classe.ImpressaoSemLinhasItens));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ExtensaoSPED", classe.ExtensaoSPED));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ZeraBCServIsento_OutroComTotalImportada", classe.ZeraBCServIsento_OutroComTotalImportada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BCTotalImportada", classe.BCTotalImportada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarPIS", classe.ImportarPIS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarPISValor", classe.ImportarPISValor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarCOFINS", classe.ImportarCOFINS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarCOFINSValor", classe.ImportarCOFINSValor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarCST", classe.ImportarCST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarCSTValor", classe.ImportarCSTValor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ServCodUnico", classe.ServCodUnico));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ServCodUnicoSPED", classe.ServCodUnicoSPED));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BasePISCOFINSSemICMS", classe.BasePISCOFINSSemICMS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ZerarNumeroSerie", classe.ZerarNumeroSerie));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataPrestacaoInicialFinal", classe.DataPrestacaoInicialFinal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                // Reset before running so a failed insert cannot leave the key of an earlier
                // insert in the field.
                _configuracaoNF2122ID = 0;
                ErrorComando retorno = new ErrorComando();
                // ExecutaSelect reports success or failure through the ref ErrorComando and
                // returns the OUTPUT rows in the DataTable.
                DataTable dtRetorno = _cn.ExecutaSelect(ref retorno);
                // All three checks are needed: a failed command, a null table or an empty table
                // each mean no key was produced, and then neither the entity nor the log is
                // updated.
                if (retorno.Success && dtRetorno != null && dtRetorno.Rows.Count > 0)
                {
                    //Recupera primary key para colocar na variável
                    _configuracaoNF2122ID = long.Parse(dtRetorno.Rows[0]["ConfiguracaoNF2122ID"].ToString());
                    // Written into the ref entity so the caller holds the saved row's key without
                    // a second query.
                    classe.ConfiguracaoNF2122ID = long.Parse(dtRetorno.Rows[0]["ConfiguracaoNF2122ID"].ToString());
                    // The GUID is generated by the database, which is why it is read back from the
                    // OUTPUT row; Update and Delete later locate the row by this value.
                    classe.GUID = (Guid)dtRetorno.Rows[0]["GUID"];
                    //Grava LOG
                    try
                    {
                        AcessoBanco.Logs logsBO = new AcessoBanco.Logs(null);
                        Classes.AcessoDados.Logs entidade = new Classes.AcessoDados.Logs();
                        entidade.EmpresaID = _userBO.EmpresaID.Value;
                        entidade.CadastroID = _userBO.UserID.Value;
                        entidade.IDTabela = classe.ConfiguracaoNF2122ID;
                        entidade.Tabela = "ConfiguracoesNF2122";
                        entidade.Tela = "Configurações de Modelo 2122";
                        entidade.Log = LogInsert;
                        entidade.IP = _userBO.IP;
                        logsBO.Insert(entidade);
                    }
                    catch { }
                }
                // On success this is the ErrorComando filled by ExecutaSelect; there is no
                // separate row count check as in Update and Delete.
                return retorno;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Overwrites every editable setting of the row identified by classe.GUID and logs a
        /// field-by-field difference between the stored and the new values.
        /// </summary>
        public ErrorComando Update(Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122 classe)
        {
            if (_userBO != null)
            {
                // classe.GUID is read with .Value, so the entity must carry the GUID obtained from
                // Insert or a Select; the stored row is loaded first as the baseline for the
                // change log.
                Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122 OLD = SelectByGUID(classe.GUID.Value);
                // The diff is computed before the UPDATE runs, while OLD still reflects the
                // database; if nothing differs the text is an empty string.
                string LogUpdate = getLogUpdate(OLD, classe);
                // EmpresaID, CadastroID and DataCadastro are not in the SET list, so the owning
                // company, the creating user and the creation date stay as they were at insert.
                string sql = $@"
						UPDATE ConfiguracoesNF2122 SET 
						ZerarNumeroMes = @ZerarNumeroMes, 
						TratarNumeroImportada = @TratarNumeroImportada, 
						CodificacaoArquivoImportada = @CodificacaoArquivoImportada, 
						Serie = @Serie, 
						ObservacaoPadrao = @ObservacaoPadrao, 
						TelefonesIMP = @TelefonesIMP, 
						ModeloImpressao = @ModeloImpressao, 
						ZeraBCImportada = @ZeraBCImportada, 
						DiscriminacaoServicosPadrao = @DiscriminacaoServicosPadrao, 
						DiscriminacaoServicosPadraoTexto = @DiscriminacaoServicosPadraoTexto, 
						NumeroIncial = @NumeroIncial, 
						ImpressaoSemLinhasItens = @ImpressaoSemLinhasItens, 
						ExtensaoSPED = @ExtensaoSPED, 
						ZeraBCServIsento_OutroComTotalImportada = @ZeraBCServIsento_OutroComTotalImportada, 
						BCTotalImportada = @BCTotalImportada, 
						ImportarPIS = @ImportarPIS, 
						ImportarPISValor = @ImportarPISValor, 
						ImportarCOFINS = @ImportarCOFINS, 
						ImportarCOFINSValor = @ImportarCOFINSValor, 
						ImportarCST = @ImportarCST, 
						ImportarCSTValor = @ImportarCSTValor, 
						ServCodUnico = @ServCodUnico, 
						ServCodUnicoSPED = @ServCodUnicoSPED, 
						BasePISCOFINSSemICMS = @BasePISCOFINSSemICMS, 
						ZerarNumeroSerie = @ZerarNumeroSerie, 
						DataPrestacaoInicialFinal = @DataPrestacaoInicialFinal
						WHERE GUID = @GUID";
                _cn.ComandoSQL.CommandText = sql;
                // The GUID parameter selects the row; the remaining parameters follow the SET list
                // one to one and must be kept in step with it.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ZerarNumeroMes", classe.ZerarNumeroMes));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TratarNumeroImportada", classe.TratarNumeroImportada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodificacaoArquivoImportada", classe.CodificacaoArquivoImportada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", classe.Serie));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ObservacaoPadrao", classe.ObservacaoPadrao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TelefonesIMP", classe.TelefonesIMP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModeloImpressao", classe.ModeloImpressao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ZeraBCImportada", classe.ZeraBCImportada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiscriminacaoServicosPadrao", classe.DiscriminacaoServicosPadrao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiscriminacaoServicosPadraoTexto", classe.DiscriminacaoServicosPadraoTexto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroIncial", classe.NumeroIncial));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImpressaoSemLinhasItens", classe.ImpressaoSemLinhasItens));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ExtensaoSPED", classe.ExtensaoSPED));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ZeraBCServIsento_OutroComTotalImportada", classe.ZeraBCServIsento_OutroComTotalImportada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BCTotalImportada", classe.BCTotalImportada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarPIS", classe.ImportarPIS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarPISValor", classe.ImportarPISValor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarCOFINS", classe.ImportarCOFINS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarCOFINSValor", classe.ImportarCOFINSValor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarCST", classe.ImportarCST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarCSTValor", classe.ImportarCSTValor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ServCodUnico", classe.ServCodUnico));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ServCodUnicoSPED", classe.ServCodUnicoSPED));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BasePISCOFINSSemICMS", classe.BasePISCOFINSSemICMS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ZerarNumeroSerie", classe.ZerarNumeroSerie));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataPrestacaoInicialFinal", classe.DataPrestacaoInicialFinal));
                // ExecutaComando returns the affected row count, which is 0 when no row carries
                // the GUID.
                ErrorComando retorno = _cn.ExecutaComando(false);
                // Logs only when the statement touched a row; a write that changed no values still
                // affects the row, so it is logged with the empty diff text.
                if (retorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        AcessoBanco.Logs logsBO = new AcessoBanco.Logs(null);
                        Classes.AcessoDados.Logs entidade = new Classes.AcessoDados.Logs();
                        entidade.EmpresaID = _userBO.EmpresaID.Value;
                        entidade.CadastroID = _userBO.UserID.Value;
                        // The log points at the key of the row as read before the update, taken
                        // from OLD rather than from the incoming entity.
                        entidade.IDTabela = OLD.ConfiguracaoNF2122ID;
                        entidade.Tabela = "ConfiguracoesNF2122";
                        entidade.Tela = "Configurações de Modelo 2122";
                        entidade.Log = LogUpdate;
                        entidade.IP = _userBO.IP;
                        logsBO.Insert(entidade);
                    }
                    catch { }
                }
                return retorno;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Serves a paged, sorted grid request: filters by the user's company and an optional Ativo
        /// list, fills recordsTotal and recordsFiltered on the request object, and returns the rows
        /// of the requested page.
        /// </summary>
        public List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            // Returns null rather than an empty list when no user is set, so callers must handle
            // both.
            if (_userBO == null) return null;
            List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122> listForReturn = new List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122>();
            StringBuilder sql = new StringBuilder();


            // Ativo ends up either empty or as an extra WHERE condition of the form AND Ativo in
            // (...), built from the search value of the grid column whose data is Ativo.
            string Ativo = "";
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                // A missing Ativo column or an empty search value leaves the filter off, so all
                // rows of the company are counted and listed.
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                {
                    // Joining a one-element array yields that single value, so Ativo holds the
                    // column's search text unchanged.
                    Ativo = string.Join(",", new string[] { datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue<string>("") });
                }
            }
            // The text is spliced into the SQL, so it is kept only when it is a comma-separated
            // list of integers with optional spaces: "1, 0" passes, while "1,x" or "true" fails
            // and the filter is dropped.
            if (!string.IsNullOrEmpty(Ativo) && !Regex.IsMatch(Ativo, @"^\s*\d+(\s*,\s*\d+)*\s*$"))
                Ativo = "";
            // For "1, 0" this yields " AND Ativo in (1, 0)"; an empty value yields no condition.
            Ativo = string.IsNullOrEmpty(Ativo) ? "" : (" AND Ativo in (" + Ativo + ")");

            // Shared FROM/WHERE tail, used both for the total count and for the page query, so
            // both always apply the same company and Ativo filter.
            string sqlFim = $@"       FROM ConfiguracoesNF2122 WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                {Ativo}
                                ";
            // A recordsTotal of 0 means the total is not known yet, so a COUNT_BIG over the
            // filtered rows is run first into the SQL variable @QuantidadeTotal; on later requests
            // the caller's known total is inlined as a literal and the extra count is skipped.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(sqlFim + "); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every returned row carries
            // the count of all rows matching the filter, not just the page size: with 57 matches,
            // start 20 and length 10, rows 21 to 30 come back and each has Resultados 57.
            sql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ConfiguracaoNF2122ID, GUID, EmpresaID, ZerarNumeroMes, TratarNumeroImportada, CodificacaoArquivoImportada, Serie, ObservacaoPadrao, TelefonesIMP, ModeloImpressao, ZeraBCImportada, DiscriminacaoServicosPadrao, DiscriminacaoServicosPadraoTexto, NumeroIncial, ImpressaoSemLinhasItens, ExtensaoSPED, ZeraBCServIsento_OutroComTotalImportada, BCTotalImportada, ImportarPIS, ImportarPISValor, ImportarCOFINS, ImportarCOFINSValor, ImportarCST, ImportarCSTValor, ServCodUnico, ServCodUnicoSPED, BasePISCOFINSSemICMS, ZerarNumeroSerie, DataPrestacaoInicialFinal, CadastroID, DataCadastro 
                ");

            // Appends the same FROM/WHERE tail so the page query and the count cannot drift apart.
            sql.AppendLine(sqlFim);


            // Only the first sort column of the request is honoured; any further order entries are
            // ignored.
            if (datatable.order.Count > 0)
            {
                var column = datatable.order[0];
                // The sort column name is taken from the grid column definition at the requested
                // index, so the column names the client sends must match table column names.
                string orderBy = datatable.columns[column.column].data;
                // GUID values carry no useful order, so a request to sort by GUID sorts by the
                // numeric key instead.
                if (datatable.columns[column.column].data == "GUID")
                    orderBy = "ConfiguracaoNF2122ID";
                // A null name, or one that is not a plain identifier of letters, digits and
                // underscores not starting with a digit, falls back to the key; this matters
                // because the name is placed into the SQL text.
                if (orderBy == null || !Regex.IsMatch(orderBy, @"^[A-Za-z_][A-Za-z0-9_]*$"))
                    orderBy = "ConfiguracaoNF2122ID";
                // Anything other than "asc" in any letter case becomes DESC, so only two fixed
                // words ever reach the SQL.
                string direcao = column.dir.ToUpper() == "ASC" ? "ASC" : "DESC";
                // OFFSET/FETCH needs an ORDER BY, which is why both branches end with one; start
                // and length are bound as parameters.
                sql.AppendLine($"ORDER BY {orderBy} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
                sql.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");

            _cn.ComandoSQL.CommandText = sql.ToString();
            // The company filter always comes from the logged-in user, never from the grid
            // request.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // @Start is the zero-based number of rows to skip and @Length the page size, both
            // taken from the request.
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.search != null && !string.IsNullOrEmpty(datatable.search.value)) ? (datatable.search.value.Trim()).ToString() : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", (datatable.columns.Find(x => x.data == "Descricao")?.search?.value) == null ? "" : (datatable.columns.Find(x => x.data == "Descricao").search.value.Trim()).ToString());

            ErrorComando ret = new ErrorComando();
            // The page rows, the count and the total all come back in this single result set.
            DataTable dtRetorno = _cn.ExecutaSelect(ref ret);
            // When the query fails or the page is empty, the list stays empty and recordsTotal and
            // recordsFiltered keep the values they had on entry.
            if (ret.Success && dtRetorno != null && dtRetorno.Rows.Count > 0)
            {
                foreach (DataRow dr in dtRetorno.Rows)
                {
                    Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122 classe = new Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122();
                    // Each row maps to a new entity field by field with the same casts as the
                    // single-row selects; unboxing casts such as (int) and (bool) need the
                    // column's exact SQL type and fail on DBNull.
                    classe.ConfiguracaoNF2122ID = long.Parse(dr["ConfiguracaoNF2122ID"].ToString());
                    classe.GUID = (Guid)dr["GUID"];
                    classe.EmpresaID = (int)dr["EmpresaID"];
                    classe.ZerarNumeroMes = (bool)dr["ZerarNumeroMes"];
                    classe.TratarNumeroImportada = (bool)dr["TratarNumeroImportada"];
                    // String columns use ToString, so a NULL in the database becomes an empty
                    // string instead of an exception.
                    classe.CodificacaoArquivoImportada = dr["CodificacaoArquivoImportada"].ToString();
                    classe.Serie = dr["Serie"].ToString();
                    classe.ObservacaoPadrao = dr["ObservacaoPadrao"].ToString();
                    classe.TelefonesIMP = (int)dr["TelefonesIMP"];
                    classe.ModeloImpressao = (int)dr["ModeloImpressao"];
                    classe.ZeraBCImportada = (bool)dr["ZeraBCImportada"];
                    classe.DiscriminacaoServicosPadrao = (bool)dr["DiscriminacaoServicosPadrao"];
                    classe.DiscriminacaoServicosPadraoTexto = dr["DiscriminacaoServicosPadraoTexto"].ToString();
                    classe.NumeroIncial = (int)dr["NumeroIncial"];
                    classe.ImpressaoSemLinhasItens = (bool)dr["ImpressaoSemLinhasItens"];
                    classe.ExtensaoSPED = dr["ExtensaoSPED"].ToString();
                    classe.ZeraBCServIsento_OutroComTotalImportada = (bool)dr["ZeraBCServIsento_OutroComTotalImportada"];
                    classe.BCTotalImportada = (bool)dr["BCTotalImportada"];
                    classe.ImportarPIS = (bool)dr["ImportarPIS"];
                    // The decimal casts need the columns to be SQL decimal or numeric; a float
                    // column would fail here.
                    classe.ImportarPISValor = (decimal)dr["ImportarPISValor"];
                    classe.ImportarCOFINS = (bool)dr["ImportarCOFINS"];
                    classe.ImportarCOFINSValor = (decimal)dr["ImportarCOFINSValor"];
                    classe.ImportarCST = (bool)dr["ImportarCST"];
                    classe.ImportarCSTValor = dr["ImportarCSTValor"].ToString();
                    classe.ServCodUnico = (bool)dr["ServCodUnico"];
                    classe.ServCodUnicoSPED = (bool)dr["ServCodUnicoSPED"];
                    classe.BasePISCOFINSSemICMS = (bool)dr["BasePISCOFINSSemICMS"];
                    classe.ZerarNumeroSerie = (bool)dr["ZerarNumeroSerie"];
                    classe.DataPrestacaoInicialFinal = (bool)dr["DataPrestacaoInicialFinal"];
                    classe.CadastroID = (int)dr["CadastroID"];
                    classe.DataCadastro = (DateTime)dr["DataCadastro"];
                    listForReturn.Add(classe);
                }
                // Both totals are read from the first row because every row carries the same
                // values; writing them onto the request object is how the caller gets them back
                // alongside the list.
                datatable.recordsTotal = dtRetorno.Rows[0]["QuantidadeTotal"].GetValue<long>(0);
                datatable.recordsFiltered = dtRetorno.Rows[0]["Resultados"].GetValue<long>(0);
            }
            return listForReturn;
        }

        /// <summary>
        /// Loads one row by its numeric key; returns null when no user is set, the query fails, or
        /// no row has that key.
        /// </summary>
        public Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122 SelectByID(Int64 ConfiguracaoNF2122ID)
        {
            // Checked before any SQL is built, so a missing user never touches the command.
            if (_userBO == null) return null;
            string sql = $@"
				SELECT ConfiguracaoNF2122ID, GUID, EmpresaID, ZerarNumeroMes, TratarNumeroImportada, CodificacaoArquivoImportada, 
				Serie, ObservacaoPadrao, TelefonesIMP, ModeloImpressao, ZeraBCImportada, DiscriminacaoServicosPadrao, 
				DiscriminacaoServicosPadraoTexto, NumeroIncial, ImpressaoSemLinhasItens, ExtensaoSPED, 
				ZeraBCServIsento_OutroComTotalImportada, BCTotalImportada, ImportarPIS, ImportarPISValor, 
				ImportarCOFINS, ImportarCOFINSValor, ImportarCST, ImportarCSTValor, ServCodUnico, ServCodUnicoSPED, 
				BasePISCOFINSSemICMS, ZerarNumeroSerie, DataPrestacaoInicialFinal, CadastroID, DataCadastro
				FROM ConfiguracoesNF2122 WITH (NOLOCK)  
				WHERE ConfiguracaoNF2122ID = @ConfiguracaoNF2122ID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConfiguracaoNF2122ID", ConfiguracaoNF2122ID));
            ErrorComando retorno = new ErrorComando();
            DataTable dtRetorno = _cn.ExecutaSelect(ref retorno);
            // A failed command and a missing row both end in null, so callers cannot tell them
            // apart from the return value.
            if (retorno.Success && dtRetorno != null && dtRetorno.Rows.Count > 0)
            {
                // Only the first row is mapped; the key is the primary key, so at most one row
                // matches.
                return new Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122
                {
                    ConfiguracaoNF2122ID = long.Parse(dtRetorno.Rows[0]["ConfiguracaoNF2122ID"].ToString()),
                    GUID = (Guid)dtRetorno.Rows[0]["GUID"],
                    EmpresaID = (int)dtRetorno.Rows[0]["EmpresaID"],
                    ZerarNumeroMes = (bool)dtRetorno.Rows[0]["ZerarNumeroMes"],
                    TratarNumeroImportada = (bool)dtRetorno.Rows[0]["TratarNumeroImportada"],
                    CodificacaoArquivoImportada = dtRetorno.Rows[0]["CodificacaoArquivoImportada"].ToString(),
                    Serie = dtRetorno.Rows[0]["Serie"].ToString(),
                    ObservacaoPadrao = dtRetorno.Rows[0]["ObservacaoPadrao"].ToString(),
                    TelefonesIMP = (int)dtRetorno.Rows[0]["TelefonesIMP"],
                    ModeloImpressao = (int)dtRetorno.Rows[0]["ModeloImpressao"],
                    ZeraBCImportada = (bool)dtRetorno.Rows[0]["ZeraBCImportada"],
                    DiscriminacaoServicosPadrao = (bool)dtRetorno.Rows[0]["DiscriminacaoServicosPadrao"],
                    DiscriminacaoServicosPadraoTexto = dtRetorno.Rows[0]["DiscriminacaoServicosPadraoTexto"].ToString(),
                    NumeroIncial = (int)dtRetorno.Rows[0]["NumeroIncial"],
                    ImpressaoSemLinhasItens = (bool)dtRetorno.Rows[0]["ImpressaoSemLinhasItens"],
                    ExtensaoSPED = dtRetorno.Rows[0]["ExtensaoSPED"].ToString(),
                    ZeraBCServIsento_OutroComTotalImportada = (bool)dtRetorno.Rows[0]["ZeraBCServIsento_OutroComTotalImportada"],
                    BCTotalImportada = (bool)dtRetorno.Rows[0]["BCTotalImportada"],
                    ImportarPIS = (bool)dtRetorno.Rows[0]["ImportarPIS"],
                    ImportarPISValor = (decimal)dtRetorno.Rows[0]["ImportarPISValor"],
                    ImportarCOFINS = (bool)dtRetorno.Rows[0]["ImportarCOFINS"],
                    ImportarCOFINSValor = (decimal)dtRetorno.Rows[0]["ImportarCOFINSValor"],
                    ImportarCST = (bool)dtRetorno.Rows[0]["ImportarCST"],
                    ImportarCSTValor = dtRetorno.Rows[0]["ImportarCSTValor"].ToString(),
                    ServCodUnico = (bool)dtRetorno.Rows[0]["ServCodUnico"],
                    ServCodUnicoSPED = (bool)dtRetorno.Rows[0]["ServCodUnicoSPED"],
                    BasePISCOFINSSemICMS = (bool)dtRetorno.Rows[0]["BasePISCOFINSSemICMS"],
                    ZerarNumeroSerie = (bool)dtRetorno.Rows[0]["ZerarNumeroSerie"],
                    DataPrestacaoInicialFinal = (bool)dtRetorno.Rows[0]["DataPrestacaoInicialFinal"],
                    CadastroID = (int)dtRetorno.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dtRetorno.Rows[0]["DataCadastro"],
                };
            }
            // Reached when the query failed or returned no row.
            return null;
        }

        /// <summary>
        /// Returns the company's configuration, creating a default row on first use, so a non-null
        /// result is expected whenever the user is set and the SQL succeeds.
        /// </summary>
        public Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122 SelectByEmpresaID(Int64 EmpresaID)
        {
            if (_userBO == null) return null;

			// The batch first inserts a row holding only EmpresaID and CadastroID when the company
			// has none, leaving every other column to the table's defaults, and then selects the
			// company's row in the same round trip.
			string sql = $@"
				IF NOT EXISTS (SELECT 1 FROM ConfiguracoesNF2122 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID)
				BEGIN
					INSERT INTO ConfiguracoesNF2122 (EmpresaID, CadastroID)
					VALUES (@EmpresaID, @CadastroID)
				END

				SELECT ConfiguracaoNF2122ID, GUID, EmpresaID, ZerarNumeroMes, TratarNumeroImportada, CodificacaoArquivoImportada, 
				Serie, ObservacaoPadrao, TelefonesIMP, ModeloImpressao, ZeraBCImportada, DiscriminacaoServicosPadrao, 
				DiscriminacaoServicosPadraoTexto, NumeroIncial, ImpressaoSemLinhasItens, ExtensaoSPED, 
				ZeraBCServIsento_OutroComTotalImportada, BCTotalImportada, ImportarPIS, ImportarPISValor, 
				ImportarCOFINS, ImportarCOFINSValor, ImportarCST, ImportarCSTValor, ServCodUnico, ServCodUnicoSPED, 
				BasePISCOFINSSemICMS, ZerarNumeroSerie, DataPrestacaoInicialFinal, CadastroID, DataCadastro
				FROM ConfiguracoesNF2122 WITH (NOLOCK)  
				WHERE EmpresaID = @EmpresaID";
			_cn.ComandoSQL.CommandText = sql;
			// The company comes from the argument here, not from the user as in Insert, so any
			// company's row can be read or created through this method.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
			// Recorded as the creator only when the batch has to insert the default row.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));
			ErrorComando retorno = new ErrorComando();
            DataTable dtRetorno = _cn.ExecutaSelect(ref retorno);
            // The SELECT is the last statement of the batch, and its rows are what reach the
            // DataTable.
            if (retorno.Success && dtRetorno != null && dtRetorno.Rows.Count > 0)
            {
                // If the company somehow has more than one row, only the first one returned is
                // mapped.
                return new Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122
                {
					                    ConfiguracaoNF2122ID = long.Parse(dtRetorno.Rows[0]["ConfiguracaoNF2122ID"].ToString()),
					                    GUID = (Guid)dtRetorno.Rows[0]["GUID"],
					                    EmpresaID = (int)dtRetorno.Rows[0]["EmpresaID"],
					                    ZerarNumeroMes = (bool)dtRetorno.Rows[0]["ZerarNumeroMes"],
					                    TratarNumeroImportada = (bool)dtRetorno.Rows[0]["TratarNumeroImportada"],
					                    CodificacaoArquivoImportada = dtRetorno.Rows[0]["CodificacaoArquivoImportada"].ToString(),
					                    Serie = dtRetorno.Rows[0]["Serie"].ToString(),
					                    ObservacaoPadrao = dtRetorno.Rows[0]["ObservacaoPadrao"].ToString(),
					                    TelefonesIMP = (int)dtRetorno.Rows[0]["TelefonesIMP"],
					                    ModeloImpressao = (int)dtRetorno.Rows[0]["ModeloImpressao"],
					                    ZeraBCImportada = (bool)dtRetorno.Rows[0]["ZeraBCImportada"],
					                    DiscriminacaoServicosPadrao = (bool)dtRetorno.Rows[0]["DiscriminacaoServicosPadrao"],
					                    DiscriminacaoServicosPadraoTexto = dtRetorno.Rows[0]["DiscriminacaoServicosPadraoTexto"].ToString(),
					                    NumeroIncial = (int)dtRetorno.Rows[0]["NumeroIncial"],
					                    ImpressaoSemLinhasItens = (bool)dtRetorno.Rows[0]["ImpressaoSemLinhasItens"],
					                    ExtensaoSPED = dtRetorno.Rows[0]["ExtensaoSPED"].ToString(),
					                    ZeraBCServIsento_OutroComTotalImportada = (bool)dtRetorno.Rows[0]["ZeraBCServIsento_OutroComTotalImportada"],
					                    BCTotalImportada = (bool)dtRetorno.Rows[0]["BCTotalImportada"],
					                    ImportarPIS = (bool)dtRetorno.Rows[0]["ImportarPIS"],
					                    ImportarPISValor = (decimal)dtRetorno.Rows[0]["ImportarPISValor"],
					                    ImportarCOFINS = (bool)dtRetorno.Rows[0]["ImportarCOFINS"],
					                    ImportarCOFINSValor = (decimal)dtRetorno.Rows[0]["ImportarCOFINSValor"],
					                    ImportarCST = (bool)dtRetorno.Rows[0]["ImportarCST"],
					                    ImportarCSTValor = dtRetorno.Rows[0]["ImportarCSTValor"].ToString(),
					                    ServCodUnico = (bool)dtRetorno.Rows[0]["ServCodUnico"],
					                    ServCodUnicoSPED = (bool)dtRetorno.Rows[0]["ServCodUnicoSPED"],
					                    BasePISCOFINSSemICMS = (bool)dtRetorno.Rows[0]["BasePISCOFINSSemICMS"],
					                    ZerarNumeroSerie = (bool)dtRetorno.Rows[0]["ZerarNumeroSerie"],
					                    DataPrestacaoInicialFinal = (bool)dtRetorno.Rows[0]["DataPrestacaoInicialFinal"],
					                    CadastroID = (int)dtRetorno.Rows[0]["CadastroID"],
					                    DataCadastro = (DateTime)dtRetorno.Rows[0]["DataCadastro"],
                };
            }
            // Reached only when the batch failed, since the batch inserts a row whenever none
            // exists.
            return null;
        }

        /// <summary>
        /// Verifica se existe configuracao NF2122 para a empresa
        /// </summary>
        /// <param name="empresaId">ID da empresa</param>
        /// <returns>True se existe configuracao, False se nao existe</returns>
        public bool ExistsByEmpresaID(Int64 empresaId)
        {
            // A missing user yields false, the same answer as a company without a row.
            if (_userBO == null) return false;

            string sql = @"
				SELECT 1
				FROM ConfiguracoesNF2122 WITH (NOLOCK)
				WHERE EmpresaID = @EmpresaID";

            _cn.ComandoSQL.CommandText = sql;
            // Clearing first guarantees the command carries only this method's @EmpresaID,
            // whatever an earlier call on this instance left behind.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));

            ErrorComando retorno = new ErrorComando();
            DataTable dtRetorno = _cn.ExecutaSelect(ref retorno);

            // A failed query also yields false, so false means "not found or not checked", never
            // only "not found".
            return retorno.Success && dtRetorno != null && dtRetorno.Rows.Count > 0;
        }

        /// <summary>
        /// Loads one row by its GUID; used by Update for the before-image and by Delete for the key
        /// to log, and returns null when no user is set, the query fails, or no row matches.
        /// </summary>
        public Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122 SelectByGUID(Guid GUID)
        {
            // Returning null here makes Update and Delete work without a before-image.
            if (_userBO == null) return null;
            string sql = $@"
				SELECT ConfiguracaoNF2122ID, GUID, EmpresaID, ZerarNumeroMes, TratarNumeroImportada, CodificacaoArquivoImportada, 
				Serie, ObservacaoPadrao, TelefonesIMP, ModeloImpressao, ZeraBCImportada, DiscriminacaoServicosPadrao, 
				DiscriminacaoServicosPadraoTexto, NumeroIncial, ImpressaoSemLinhasItens, ExtensaoSPED, 
				ZeraBCServIsento_OutroComTotalImportada, BCTotalImportada, ImportarPIS, ImportarPISValor, 
				ImportarCOFINS, ImportarCOFINSValor, ImportarCST, ImportarCSTValor, ServCodUnico, ServCodUnicoSPED, 
				BasePISCOFINSSemICMS, ZerarNumeroSerie, DataPrestacaoInicialFinal, CadastroID, DataCadastro
				FROM ConfiguracoesNF2122 WITH (NOLOCK)  
				WHERE GUID = @GUID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            ErrorComando retorno = new ErrorComando();
            DataTable dtRetorno = _cn.ExecutaSelect(ref retorno);
            if (retorno.Success && dtRetorno != null && dtRetorno.Rows.Count > 0)
            {
                return new Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122
                {
                    ConfiguracaoNF2122ID = long.Parse(dtRetorno.Rows[0]["ConfiguracaoNF2122ID"].ToString()),
                    GUID = (Guid)dtRetorno.Rows[0]["GUID"],
                    EmpresaID = (int)dtRetorno.Rows[0]["EmpresaID"],
                    ZerarNumeroMes = (bool)dtRetorno.Rows[0]["ZerarNumeroMes"],
                    TratarNumeroImportada = (bool)dtRetorno.Rows[0]["TratarNumeroImportada"],
                    CodificacaoArquivoImportada = dtRetorno.Rows[0]["CodificacaoArquivoImportada"].ToString(),
                    Serie = dtRetorno.Rows[0]["Serie"].ToString(),
                    ObservacaoPadrao = dtRetorno.Rows[0]["ObservacaoPadrao"].ToString(),
                    TelefonesIMP = (int)dtRetorno.Rows[0]["TelefonesIMP"],
                    ModeloImpressao = (int)dtRetorno.Rows[0]["ModeloImpressao"],
                    ZeraBCImportada = (bool)dtRetorno.Rows[0]["ZeraBCImportada"],
                    DiscriminacaoServicosPadrao = (bool)dtRetorno.Rows[0]["DiscriminacaoServicosPadrao"],
                    DiscriminacaoServicosPadraoTexto = dtRetorno.Rows[0]["DiscriminacaoServicosPadraoTexto"].ToString(),
                    NumeroIncial = (int)dtRetorno.Rows[0]["NumeroIncial"],
                    ImpressaoSemLinhasItens = (bool)dtRetorno.Rows[0]["ImpressaoSemLinhasItens"],
                    ExtensaoSPED = dtRetorno.Rows[0]["ExtensaoSPED"].ToString(),
                    ZeraBCServIsento_OutroComTotalImportada = (bool)dtRetorno.Rows[0]["ZeraBCServIsento_OutroComTotalImportada"],
                    BCTotalImportada = (bool)dtRetorno.Rows[0]["BCTotalImportada"],
                    ImportarPIS = (bool)dtRetorno.Rows[0]["ImportarPIS"],
                    ImportarPISValor = (decimal)dtRetorno.Rows[0]["ImportarPISValor"],
                    ImportarCOFINS = (bool)dtRetorno.Rows[0]["ImportarCOFINS"],
                    ImportarCOFINSValor = (decimal)dtRetorno.Rows[0]["ImportarCOFINSValor"],
                    ImportarCST = (bool)dtRetorno.Rows[0]["ImportarCST"],
                    ImportarCSTValor = dtRetorno.Rows[0]["ImportarCSTValor"].ToString(),
                    ServCodUnico = (bool)dtRetorno.Rows[0]["ServCodUnico"],
                    ServCodUnicoSPED = (bool)dtRetorno.Rows[0]["ServCodUnicoSPED"],
                    BasePISCOFINSSemICMS = (bool)dtRetorno.Rows[0]["BasePISCOFINSSemICMS"],
                    ZerarNumeroSerie = (bool)dtRetorno.Rows[0]["ZerarNumeroSerie"],
                    DataPrestacaoInicialFinal = (bool)dtRetorno.Rows[0]["DataPrestacaoInicialFinal"],
                    CadastroID = (int)dtRetorno.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dtRetorno.Rows[0]["DataCadastro"],
                };
            }
            return null;
        }

        public List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null) return null;
            string sql = $@"
				SELECT ConfiguracaoNF2122ID, GUID, EmpresaID, ZerarNumeroMes, TratarNumeroImportada, CodificacaoArquivoImportada, 
				Serie, ObservacaoPadrao, TelefonesIMP, ModeloImpressao, ZeraBCImportada, DiscriminacaoServicosPadrao, 
				DiscriminacaoServicosPadraoTexto, NumeroIncial, ImpressaoSemLinhasItens, ExtensaoSPED, 
				ZeraBCServIsento_OutroComTotalImportada, BCTotalImportada, ImportarPIS, ImportarPISValor, 
				ImportarCOFINS, ImportarCOFINSValor, ImportarCST, ImportarCSTValor, ServCodUnico, ServCodUnicoSPED, 
				BasePISCOFINSSemICMS, ZerarNumeroSerie, DataPrestacaoInicialFinal, CadastroID, DataCadastro
				FROM ConfiguracoesNF2122 WITH (NOLOCK)  
				WHERE XYZ = @XYZ";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
            ErrorComando retorno = new ErrorComando();
            DataTable dtRetorno = _cn.ExecutaSelect(ref retorno);
            if (retorno.Success && dtRetorno != null && dtRetorno.Rows.Count > 0)
            {
                List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122> toReturn = new List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122>();
                foreach (DataRow dr in dtRetorno.Rows)
                {
                    Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122 classe = new Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122();
                    classe.ConfiguracaoNF2122ID = long.Parse(dr["ConfiguracaoNF2122ID"].ToString());
                    classe.GUID = (Guid)dr["GUID"];
                    classe.EmpresaID = (int)dr["EmpresaID"];
                    classe.ZerarNumeroMes = (bool)dr["ZerarNumeroMes"];
                    classe.TratarNumeroImportada = (bool)dr["TratarNumeroImportada"];
                    classe.CodificacaoArquivoImportada = dr["CodificacaoArquivoImportada"].ToString();
                    classe.Serie = dr["Serie"].ToString();
                    classe.ObservacaoPadrao = dr["ObservacaoPadrao"].ToString();
                    classe.TelefonesIMP = (int)dr["TelefonesIMP"];
                    classe.ModeloImpressao = (int)dr["ModeloImpressao"];
                    classe.ZeraBCImportada = (bool)dr["ZeraBCImportada"];
                    classe.DiscriminacaoServicosPadrao = (bool)dr["DiscriminacaoServicosPadrao"];
                    classe.DiscriminacaoServicosPadraoTexto = dr["DiscriminacaoServicosPadraoTexto"].ToString();
                    classe.NumeroIncial = (int)dr["NumeroIncial"];
                    classe.ImpressaoSemLinhasItens = (bool)dr["ImpressaoSemLinhasItens"];
                    classe.ExtensaoSPED = dr["ExtensaoSPED"].ToString();
                    classe.ZeraBCServIsento_OutroComTotalImportada = (bool)dr["ZeraBCServIsento_OutroComTotalImportada"];
                    classe.BCTotalImportada = (bool)dr["BCTotalImportada"];
                    classe.ImportarPIS = (bool)dr["ImportarPIS"];
                    classe.ImportarPISValor = (decimal)dr["ImportarPISValor"];
                    classe.ImportarCOFINS = (bool)dr["ImportarCOFINS"];
                    classe.ImportarCOFINSValor = (decimal)dr["ImportarCOFINSValor"];
                    classe.ImportarCST = (bool)dr["ImportarCST"];
                    classe.ImportarCSTValor = dr["ImportarCSTValor"].ToString();
                    classe.ServCodUnico = (bool)dr["ServCodUnico"];
                    classe.ServCodUnicoSPED = (bool)dr["ServCodUnicoSPED"];
                    classe.BasePISCOFINSSemICMS = (bool)dr["BasePISCOFINSSemICMS"];
                    classe.ZerarNumeroSerie = (bool)dr["ZerarNumeroSerie"];
                    classe.DataPrestacaoInicialFinal = (bool)dr["DataPrestacaoInicialFinal"];
                    classe.CadastroID = (int)dr["CadastroID"];
                    classe.DataCadastro = (DateTime)dr["DataCadastro"];
                    toReturn.Add(classe);
                }
                return toReturn;
            }
            return null;
        }

        #endregion Métodos de acesso ao banco

        #region Logs

        /// <summary>
        /// Fixed deletion message: the label followed by " excluída.".
        /// </summary>
        private string getLogDelete()
        {
            StringBuilder log = new StringBuilder();
            log.Append(strItem + " excluída.");
            return log.ToString();
        }

        /// <summary>
        /// Fixed insertion message: the label followed by " inserida.".
        /// </summary>
        private string getLogInsert()
        {
            StringBuilder log = new StringBuilder();
            log.Append(strItem + " inserida.");
            return log.ToString();
        }

        /// <summary>
        /// Builds a line per changed setting from OLD to NEW, each ending in a newline, and
        /// prefixes a header only when at least one line was written; unchanged settings add
        /// nothing.
        /// </summary>
        private string getLogUpdate(Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122 OLD, Classes.AcessoDados.Configuracoes.ConfiguracoesNF2122 NEW)
        {
            StringBuilder log = new StringBuilder();
            // Booleans print as True or False, so toggling this flag gives "ZerarNumeroMes do
            // configurações de notas fiscais modelo 21 / 22 alterado de 'False' para 'True'."
            // followed by a newline.
            if (OLD.ZerarNumeroMes != NEW.ZerarNumeroMes) { log.Append("ZerarNumeroMes do " + strItem.ToLower() + " alterado de '" + OLD.ZerarNumeroMes.ToString() + "' para '" + NEW.ZerarNumeroMes.ToString() + "'.\n"); }
            if (OLD.TratarNumeroImportada != NEW.TratarNumeroImportada) { log.Append("TratarNumeroImportada do " + strItem.ToLower() + " alterado de '" + OLD.TratarNumeroImportada.ToString() + "' para '" + NEW.TratarNumeroImportada.ToString() + "'.\n"); }
            // Strings are compared with the string equality operator, which is case-sensitive, so
            // "utf-8" to "UTF-8" counts as a change; a null and an empty string count as
            // different.
            if (OLD.CodificacaoArquivoImportada != NEW.CodificacaoArquivoImportada) { log.Append("CodificacaoArquivoImportada do " + strItem.ToLower() + " alterado de '" + OLD.CodificacaoArquivoImportada + "' para '" + NEW.CodificacaoArquivoImportada + "'.\n"); }
            if (OLD.Serie != NEW.Serie) { log.Append("Serie do " + strItem.ToLower() + " alterado de '" + OLD.Serie + "' para '" + NEW.Serie + "'.\n"); }
            if (OLD.ObservacaoPadrao != NEW.ObservacaoPadrao) { log.Append("ObservacaoPadrao do " + strItem.ToLower() + " alterado de '" + OLD.ObservacaoPadrao + "' para '" + NEW.ObservacaoPadrao + "'.\n"); }
            if (OLD.TelefonesIMP != NEW.TelefonesIMP) { log.Append("TelefonesIMP do " + strItem.ToLower() + " alterado de '" + OLD.TelefonesIMP.ToString() + "' para '" + NEW.TelefonesIMP.ToString() + "'.\n"); }
            if (OLD.ModeloImpressao != NEW.ModeloImpressao) { log.Append("ModeloImpressao do " + strItem.ToLower() + " alterado de '" + OLD.ModeloImpressao.ToString() + "' para '" + NEW.ModeloImpressao.ToString() + "'.\n"); }
            if (OLD.ZeraBCImportada != NEW.ZeraBCImportada) { log.Append("ZeraBCImportada do " + strItem.ToLower() + " alterado de '" + OLD.ZeraBCImportada.ToString() + "' para '" + NEW.ZeraBCImportada.ToString() + "'.\n"); }
            if (OLD.DiscriminacaoServicosPadrao != NEW.DiscriminacaoServicosPadrao) { log.Append("DiscriminacaoServicosPadrao do " + strItem.ToLower() + " alterado de '" + OLD.DiscriminacaoServicosPadrao.ToString() + "' para '" + NEW.DiscriminacaoServicosPadrao.ToString() + "'.\n"); }
            if (OLD.DiscriminacaoServicosPadraoTexto != NEW.DiscriminacaoServicosPadraoTexto) { log.Append("DiscriminacaoServicosPadraoTexto do " + strItem.ToLower() + " alterado de '" + OLD.DiscriminacaoServicosPadraoTexto + "' para '" + NEW.DiscriminacaoServicosPadraoTexto + "'.\n"); }
            // Integers and decimals are printed with ToString, so the logged text follows the
            // current culture's number format.
            if (OLD.NumeroIncial != NEW.NumeroIncial) { log.Append("NumeroIncial do " + strItem.ToLower() + " alterado de '" + OLD.NumeroIncial.ToString() + "' para '" + NEW.NumeroIncial.ToString() + "'.\n"); }
            if (OLD.ImpressaoSemLinhasItens != NEW.ImpressaoSemLinhasItens) { log.Append("ImpressaoSemLinhasItens do " + strItem.ToLower() + " alterado de '" + OLD.ImpressaoSemLinhasItens.ToString() + "' para '" + NEW.ImpressaoSemLinhasItens.ToString() + "'.\n"); }
            if (OLD.ExtensaoSPED != NEW.ExtensaoSPED) { log.Append("ExtensaoSPED do " + strItem.ToLower() + " alterado de '" + OLD.ExtensaoSPED + "' para '" + NEW.ExtensaoSPED + "'.\n"); }
            if (OLD.ZeraBCServIsento_OutroComTotalImportada != NEW.ZeraBCServIsento_OutroComTotalImportada) { log.Append("ZeraBCServIsento_OutroComTotalImportada do " + strItem.ToLower() + " alterado de '" + OLD.ZeraBCServIsento_OutroComTotalImportada.ToString() + "' para '" + NEW.ZeraBCServIsento_OutroComTotalImportada.ToString() + "'.\n"); }
            if (OLD.BCTotalImportada != NEW.BCTotalImportada) { log.Append("BCTotalImportada do " + strItem.ToLower() + " alterado de '" + OLD.BCTotalImportada.ToString() + "' para '" + NEW.BCTotalImportada.ToString() + "'.\n"); }
            if (OLD.ImportarPIS != NEW.ImportarPIS) { log.Append("ImportarPIS do " + strItem.ToLower() + " alterado de '" + OLD.ImportarPIS.ToString() + "' para '" + NEW.ImportarPIS.ToString() + "'.\n"); }
            if (OLD.ImportarPISValor != NEW.ImportarPISValor) { log.Append("ImportarPISValor do " + strItem.ToLower() + " alterado de '" + OLD.ImportarPISValor.ToString() + "' para '" + NEW.ImportarPISValor.ToString() + "'.\n"); }
            if (OLD.ImportarCOFINS != NEW.ImportarCOFINS) { log.Append("ImportarCOFINS do " + strItem.ToLower() + " alterado de '" + OLD.ImportarCOFINS.ToString() + "' para '" + NEW.ImportarCOFINS.ToString() + "'.\n"); }
            if (OLD.ImportarCOFINSValor != NEW.ImportarCOFINSValor) { log.Append("ImportarCOFINSValor do " + strItem.ToLower() + " alterado de '" + OLD.ImportarCOFINSValor.ToString() + "' para '" + NEW.ImportarCOFINSValor.ToString() + "'.\n"); }
            if (OLD.ImportarCST != NEW.ImportarCST) { log.Append("ImportarCST do " + strItem.ToLower() + " alterado de '" + OLD.ImportarCST.ToString() + "' para '" + NEW.ImportarCST.ToString() + "'.\n"); }
            if (OLD.ImportarCSTValor != NEW.ImportarCSTValor) { log.Append("ImportarCSTValor do " + strItem.ToLower() + " alterado de '" + OLD.ImportarCSTValor + "' para '" + NEW.ImportarCSTValor + "'.\n"); }
            if (OLD.ServCodUnico != NEW.ServCodUnico) { log.Append("ServCodUnico do " + strItem.ToLower() + " alterado de '" + OLD.ServCodUnico.ToString() + "' para '" + NEW.ServCodUnico.ToString() + "'.\n"); }
            if (OLD.ServCodUnicoSPED != NEW.ServCodUnicoSPED) { log.Append("ServCodUnicoSPED do " + strItem.ToLower() + " alterado de '" + OLD.ServCodUnicoSPED.ToString() + "' para '" + NEW.ServCodUnicoSPED.ToString() + "'.\n"); }
            if (OLD.BasePISCOFINSSemICMS != NEW.BasePISCOFINSSemICMS) { log.Append("BasePISCOFINSSemICMS do " + strItem.ToLower() + " alterado de '" + OLD.BasePISCOFINSSemICMS.ToString() + "' para '" + NEW.BasePISCOFINSSemICMS.ToString() + "'.\n"); }
            if (OLD.ZerarNumeroSerie != NEW.ZerarNumeroSerie) { log.Append("ZerarNumeroSerie do " + strItem.ToLower() + " alterado de '" + OLD.ZerarNumeroSerie.ToString() + "' para '" + NEW.ZerarNumeroSerie.ToString() + "'.\n"); }
            // The compared settings match the SET list of Update; EmpresaID, CadastroID and
            // DataCadastro are not compared because Update never changes them.
            if (OLD.DataPrestacaoInicialFinal != NEW.DataPrestacaoInicialFinal) { log.Append("DataPrestacaoInicialFinal do " + strItem.ToLower() + " alterado de '" + OLD.DataPrestacaoInicialFinal.ToString() + "' para '" + NEW.DataPrestacaoInicialFinal.ToString() + "'.\n"); }

            // The header goes in at position 0 only when there is at least one change, so for two
            // changes the text is the header line followed by two change lines, and with none the
            // method returns "".
            if (log.ToString() != "") { log.Insert(0, strItem + " alterada:\n"); }
            // The text is returned without trimming, so a non-empty result ends with a newline.
            return log.ToString();
        }

        #endregion Logs
    }
}
