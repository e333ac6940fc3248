/*
 * Reads and writes rows of the Treinamentos table through one Connection per instance, mapping
 * result rows onto AcessoDados.Cadastros.Treinamentos objects. Insert, Update and Delete build an
 * audit text, run the statement, and after a successful change write a Logs entry carrying the
 * user's company, ID and IP. Update and Delete build that text from the row they read by GUID
 * first, and any error while writing the log is ignored. Several methods return null or a failed
 * ErrorComando when no UsuarioBO was given, while the counts, the per-company list, the
 * schedule-date update and the automatic status update run without one. The two grid queries
 * assemble SQL from request filters: only integer status lists, formatted dates and sort names
 * that pass a pattern check are spliced into the text, and free-text filters go in as parameters.
 * Every query here runs by setting the command text and adding parameters on the same shared
 * command.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using System.Data;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    /// <summary>
    /// Data-access class for the Treinamentos table, holding one connection wrapper and an optional
    /// caller identity that its methods share.
    /// </summary>
    public class Treinamentos
    {
        /// <summary>
        /// The one connection whose ComandoSQL every method reuses: each method assigns
        /// CommandText, adds its parameters to this same command, then runs ExecutaComando or
        /// ExecutaSelect on it.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Caller identity given to the constructor. When null, the guarded methods return null or
        /// a failed ErrorComando without touching the database. When set, its EmpresaID, UserID and
        /// IP go into audit logs, and Insert stores UserID.Value as CadastroID, so UserID must hold
        /// a value there.
        /// </summary>
        UsuarioBO _userBO;
        long _treinamentoID;
        /// <summary>
        /// Identity of the last row created by Insert on this instance; Insert sets it to 0 before
        /// running, so it stays 0 when the insert fails or returns no row.
        /// </summary>
        public long _TreinamentoID { get => _treinamentoID; set => _treinamentoID = value; }

        /// <summary>
        /// Label placed at the start of every audit text; getLogUpdate uses its lower-case form
        /// inside each change line.
        /// </summary>
        string strItem = "Treinamentos";

        /// <summary>
        /// Creates the connection wrapper for this instance; passing no user leaves _userBO null,
        /// which makes the guarded methods return early.
        /// </summary>
        public Treinamentos(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            this._userBO = userBO;
        }

        /// <summary>
        /// Deletes the row with the given GUID and, if a row was removed, records an audit entry.
        /// The row is read first because its numeric ID is needed for the log text and for the
        /// log's IDTabela, and it cannot be read after the delete. Without a user it returns
        /// LinhasAfetadas -1 and Success false.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                var obj = SelectByGUID(GUID);
                // When no row matches, obj is null, the ID string is null and the text becomes
                // "Treinamentos '' excluído."
                string log = this.getLogDelete(obj?.TreinamentoID.ToString());

                // The parameter is written on the left; equality is symmetric, so this matches the
                // same rows as GUID = @GUID.
                string sql = string.Format($@"DELETE FROM Treinamentos WHERE @GUID = GUID");
                _cn.ComandoSQL.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));


                var cmdRetorno = _cn.ExecutaComando(false);
                // The audit entry is written only when at least one row was deleted, so deleting
                // an unknown GUID leaves no log.
                if (cmdRetorno.LinhasAfetadas > 0)
                {
                    // Any exception from building or inserting the log is swallowed, so a logging
                    // failure never changes the ErrorComando returned for the delete itself.
                    try
                    {
                        var acessoBanco = new Logs();

                        var objLog = new AcessoDados.Logs();
                        objLog.EmpresaID = _userBO.EmpresaID.Value;
                        objLog.CadastroID = _userBO.UserID.Value;
                        // obj comes from the read done before the delete; IDTabela links the log
                        // to that row's TreinamentoID.
                        objLog.IDTabela = obj.TreinamentoID;
                        objLog.Tabela = "Treinamentos";
                        objLog.Tela = "Treinamentos";
                        objLog.Log = log;
                        objLog.IP = _userBO.IP;

                        acessoBanco.Insert(objLog);
                    }
                    catch { }
                }

                return cmdRetorno;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Inserts a new row and, through the ref argument, writes the generated TreinamentoID and
        /// GUID back into the caller's object. On success it also sets _TreinamentoID and records
        /// an audit entry. Without a user it returns LinhasAfetadas -1 and Success false.
        /// </summary>
        public ErrorComando Insert(ref AcessoDados.Cadastros.Treinamentos classe)
        {
            if (_userBO != null)
            {
                // The log text is built before the insert, so it carries classe.TreinamentoID as
                // the caller passed it, not the identity generated below.
                string log = this.getLogInsert(classe.TreinamentoID.ToString());

                // The INSERT text is handed to Utils.Get_InsertSQL_DBCCCHECKIDENT together with
                // the table and identity column names, and the text it returns is what runs. GUID
                // and DataCadastro are not in the column list. The OUTPUT clause returns the
                // TreinamentoID and GUID the new row received.
                string sql = Utils.Get_InsertSQL_DBCCCHECKIDENT("Treinamentos", "TreinamentoID", $@"
					INSERT INTO Treinamentos 
					(EmpresaID, STATUS, DataHoraAgendamento, DataHoraAgendamentoInicio, DataHoraAgendamentoFim, ResponsavelTreinamento, ResponsavelFinanceiro, TelefoneExtras, TextoConclusaoStatus, ObservacaoInterna, Historico, Tipo, CadastroID) 
					OUTPUT INSERTED.TreinamentoID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @STATUS, @DataHoraAgendamento, @DataHoraAgendamentoInicio, @DataHoraAgendamentoFim, @ResponsavelTreinamento, @ResponsavelFinanceiro, @TelefoneExtras, @TextoConclusaoStatus, @ObservacaoInterna, @Historico, @Tipo, @CadastroID)
					");
                _cn.ComandoSQL.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", classe.EmpresaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@STATUS", classe.STATUS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataHoraAgendamento", classe.DataHoraAgendamento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataHoraAgendamentoInicio", classe.DataHoraAgendamentoInicio));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataHoraAgendamentoFim", classe.DataHoraAgendamentoFim));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ResponsavelTreinamento", classe.ResponsavelTreinamento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ResponsavelFinanceiro", classe.ResponsavelFinanceiro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TelefoneExtras", classe.TelefoneExtras));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TextoConclusaoStatus", classe.TextoConclusaoStatus));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ObservacaoInterna", classe.ObservacaoInterna));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Historico", classe.Historico));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
                // CadastroID comes from the current user, not from classe, so any value the caller
                // put in classe.CadastroID is not used.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                // Reset before running so a failed or empty result leaves 0 instead of the ID from
                // an earlier insert on this instance.
                _treinamentoID = 0;

                ErrorComando err = new ErrorComando();
                // ExecutaSelect is used rather than ExecutaComando because the OUTPUT clause
                // returns a one-row result set holding the new keys.
                var table = _cn.ExecutaSelect(ref err);
                if (err.Success)
                {
                    if (table != null)
                    {
                        if (table.Rows.Count > 0)
                        {
                            // The identity is read through its string form and parsed, so it
                            // converts whether the column comes back as int or bigint.
                            _treinamentoID = long.Parse(table.Rows[0]["TreinamentoID"].ToString());
                            classe.TreinamentoID = long.Parse(table.Rows[0]["TreinamentoID"].ToString());
                            // GUID is cast directly, so the returned column must be a
                            // uniqueidentifier.
                            classe.GUID = (Guid)table.Rows[0]["GUID"];

                            // Logging failures are swallowed as in Delete; the insert's result is
                            // returned whatever happens here.
                            try
                            {
                                var acessoBanco = new Logs();

                                var objLog = new AcessoDados.Logs();
                                objLog.EmpresaID = _userBO.EmpresaID.Value;
                                objLog.CadastroID = _userBO.UserID.Value;
                                objLog.IDTabela = classe.TreinamentoID;
                                objLog.Tabela = "Treinamentos";
                                objLog.Tela = "Treinamentos";
                                objLog.Log = log;
                                objLog.IP = _userBO.IP;

                                acessoBanco.Insert(objLog);
                            }
                            catch { }

                        }
                    }
                }
                // err reports the outcome of the select; when the OUTPUT result has no row, it is
                // returned as is and no log is written.
                return err;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Updates the editable columns of the row matching classe.GUID and logs the differences
        /// against the stored row. EmpresaID, Tipo and CadastroID are not in the SET list, so
        /// values in classe for those columns are not saved. Without a user it returns
        /// LinhasAfetadas -1 and Success false.
        /// </summary>
        public ErrorComando Update(AcessoDados.Cadastros.Treinamentos classe)
        {
            if (_userBO != null)
            {
                // The stored row is read before the update so getLogUpdate can compare old and new
                // values. classe.GUID must be set, since the cast to Guid fails on a null value.
                var END = SelectByGUID((Guid)classe.GUID);

                // When no row matches the GUID, the log text is empty.
                string log = END == null ? "" : this.getLogUpdate(END, classe);

                // Historico is not replaced: the text in @Historico is appended to the stored
                // value with a space between, so callers pass only the new piece. Example: stored
                // "a" and @Historico "b" give "a b".
                string sql = string.Format($@"
						UPDATE Treinamentos SET 
						STATUS = @STATUS, 
						DataHoraAgendamento = @DataHoraAgendamento, 
						DataHoraAgendamentoInicio = @DataHoraAgendamentoInicio, 
						DataHoraAgendamentoFim = @DataHoraAgendamentoFim, 
						ResponsavelTreinamento = @ResponsavelTreinamento, 
						ResponsavelFinanceiro = @ResponsavelFinanceiro, 
						TelefoneExtras = @TelefoneExtras, 
						TextoConclusaoStatus = @TextoConclusaoStatus, 
						ObservacaoInterna = @ObservacaoInterna, 
						Historico = Historico + ' ' + @Historico
						WHERE GUID = @GUID");
                _cn.ComandoSQL.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@STATUS", classe.STATUS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataHoraAgendamento", classe.DataHoraAgendamento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataHoraAgendamentoInicio", classe.DataHoraAgendamentoInicio));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataHoraAgendamentoFim", classe.DataHoraAgendamentoFim));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ResponsavelTreinamento", classe.ResponsavelTreinamento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ResponsavelFinanceiro", classe.ResponsavelFinanceiro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TelefoneExtras", classe.TelefoneExtras));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TextoConclusaoStatus", classe.TextoConclusaoStatus));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ObservacaoInterna", classe.ObservacaoInterna));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Historico", classe.Historico));

                var cmdRetorno = _cn.ExecutaComando(false);

                // Logging runs only when a row was updated; its IDTabela comes from the row read
                // before the update.
                if (cmdRetorno.LinhasAfetadas > 0)
                {
                    // Logging failures are swallowed here too, so the update's ErrorComando is
                    // returned unchanged.
                    try
                    {
                        var acessoBanco = new Logs();

                        var objLog = new AcessoDados.Logs();
                        objLog.EmpresaID = _userBO.EmpresaID.Value;
                        objLog.CadastroID = _userBO.UserID.Value;
                        objLog.IDTabela = END.TreinamentoID;
                        objLog.Tabela = "Treinamentos";
                        objLog.Tela = "Treinamentos";
                        objLog.Log = log;
                        objLog.IP = _userBO.IP;

                        acessoBanco.Insert(objLog);
                    }
                    catch { }
                }

                return cmdRetorno;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Serves one page of the server-side grid. It reads filters from the request's columns and
        /// builds a shared FROM/WHERE block. It then counts all matches if needed, selects the page
        /// with OFFSET/FETCH, and writes the totals back into the request object. Returns null
        /// without a user, and an empty list when the query fails or finds nothing.
        /// </summary>
        public List<AcessoDados.Cadastros.Treinamentos> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null) return null;

            List<AcessoDados.Cadastros.Treinamentos> lista = new List<AcessoDados.Cadastros.Treinamentos>();
            var sql = new StringBuilder();

            string statusFilter = "";
            // The STATUSDesc column's search value carries a comma-separated list of status codes.
            // The single string passed to string.Join comes back unchanged, and FiltrarInteiros
            // then keeps only integer items. Example: "1, 2,x,3" becomes "1,2,3" and the clause "
            // AND t.STATUS in (1,2,3)".
            if (datatable.columns.Find(x => x.data == "STATUSDesc") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "STATUSDesc").search.value))
                    statusFilter = string.Join(",", datatable.columns.Find(x => x.data == "STATUSDesc").search.value.GetValue(""));
            }
            statusFilter = FiltrarInteiros(statusFilter);
            // Only the cleaned integer list is spliced into the SQL; an empty list adds no status
            // condition at all.
            statusFilter = string.IsNullOrEmpty(statusFilter) ? "" : " AND t.STATUS in (" + statusFilter + ")";

            // The start of the DataCadastro range comes from that column's search.value.
            DateTime? dataIni = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null &&
                datatable.columns.Find(x => x.data == "DataCadastro").search != null &&
                !string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                dataIni = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue<DateTime?>(null);

            // The end of the DataCadastro range is carried in the same column's search.regex
            // field; an empty value or the text "false" means no end date.
            DateTime? dataFim = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null &&
                datatable.columns.Find(x => x.data == "DataCadastro").search != null &&
                !string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex) &&
                datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                dataFim = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue<DateTime?>(null);

            // This block is used twice, for the total count and for the page, so both see the same
            // filters. Dates are inlined as yyyy-MM-dd and compared with DataCadastro cast to
            // DATE, so both ends cover whole days and are inclusive. Joining RazaoSocial and
            // NomeFantasia lets one search term match text that spans the end of one and the start
            // of the other. Both sides of each CNPJ comparison go through
            // dbo.fn_NormalizaDocumentoAlfanumerico.
            string sqlFrom = $@"       FROM Treinamentos t WITH (NOLOCK) 
								INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = t.EmpresaID
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = t.CadastroID
                                WHERE 1=1
								{(dataIni.HasValue ? $"AND CAST(t.DataCadastro AS DATE) >= '{dataIni.Value:yyyy-MM-dd}'" : "")}
                                {(dataFim.HasValue ? $"AND CAST(t.DataCadastro AS DATE) <= '{dataFim.Value:yyyy-MM-dd}'" : "")}
                                {statusFilter}
                                AND (@RazaoSocial IS NULL OR @RazaoSocial = '' OR e.RazaoSocial LIKE '%' + @RazaoSocial + '%' OR e.NomeFantasia LIKE '%' + @RazaoSocial + '%')
                                AND (@CNPJ IS NULL OR @CNPJ = '' OR dbo.fn_NormalizaDocumentoAlfanumerico(e.CNPJ) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJ) + '%')
                                AND (@EmailContato IS NULL OR @EmailContato = '' OR e.EmailContato LIKE '%' + @EmailContato + '%')
								AND (@Search = '' 
                                    OR e.RazaoSocial LIKE '%' + @Search + '%' 
                                    OR e.NomeFantasia LIKE '%' + @Search + '%' 
                                    OR e.RazaoSocial + '' + e.NomeFantasia LIKE '%' + @Search + '%' 
                                    OR dbo.fn_NormalizaDocumentoAlfanumerico(e.CNPJ) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Search) + '%'
                                    OR e.EmailContato LIKE '%' + @Search + '%'
								)
                                ";

            // A recordsTotal of 0 means the total is not yet known, so it is counted into
            // @QuantidadeTotal. Any other value is taken from the request and inlined as a number
            // below, which skips the count on later pages.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(sqlFrom + "); ");
            }

            // Resultados uses COUNT_BIG(1) OVER(), which is computed before OFFSET/FETCH, so it
            // holds the number of filtered rows, not the page size. Telefone joins the non-empty
            // values of Telefone, Celular and Fax with " - ", treating NULL and '' alike as
            // absent. Example: Telefone "A", Celular empty and Fax "C" give "A - C".
            sql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
				t.TreinamentoID,
				t.GUID,
				t.STATUS,
				t.DataHoraAgendamento,
				t.Tipo,
				CAST(e.RazaoSocial AS NVARCHAR(MAX)) AS RazaoSocial,
				CAST(e.RazaoSocial AS NVARCHAR(MAX)) + N' - ' + e.CNPJ AS Empresa,
				e.CNPJ,
				COALESCE(NULLIF(e.Telefone, ''), '') +
				CASE 
					WHEN e.Telefone IS NOT NULL AND e.Telefone <> '' AND e.Celular IS NOT NULL AND e.Celular <> '' 
						THEN ' - ' ELSE '' END +
				COALESCE(NULLIF(e.Celular, ''), '') +
				CASE 
					WHEN ((e.Telefone IS NOT NULL AND e.Telefone <> '') OR (e.Celular IS NOT NULL AND e.Celular <> ''))
						 AND e.Fax IS NOT NULL AND e.Fax <> '' 
						THEN ' - ' ELSE '' END +
				COALESCE(NULLIF(e.Fax, ''), '') AS Telefone,
				e.EmailContato,
				t.DataCadastro,
				uc.Nome AS Cadastro 
            ");

            sql.AppendLine(sqlFrom);

            // Only the first sort entry is used, and its column index selects the grid column.
            // GUID sorts by TreinamentoID, and a name failing NomeColunaValido is replaced by "1",
            // the first select-list position. Any direction other than ASC, in any letter case,
            // becomes DESC.
            if (datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                var col = datatable.columns[order.column];

                string colName = col.data;

                if (col.data == "GUID") colName = "TreinamentoID";
                if (!NomeColunaValido(colName)) colName = "1";
                string direcao = order.dir?.ToUpper() == "ASC" ? "ASC" : "DESC";

                // The column name is spliced into the text, which is why it must pass
                // NomeColunaValido first; OFFSET/FETCH needs an ORDER BY, so both branches emit
                // one.
                sql.AppendLine($@"ORDER BY {colName} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // With no sort entry, rows are ordered by the first select-list position,
                // descending.
                sql.AppendLine($@"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = sql.ToString();
            // start is the zero-based row offset and length the page size, both taken from the
            // request.
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // The global search is trimmed and sent as '' when absent, matching the @Search = ''
            // test in the WHERE block.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search is not null && !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() ?? "" : "");
            // These filters get '' and never NULL. An empty value skips that filter, so rows with
            // a NULL column still match. Each column must be present in the request, because Find
            // returns null for a missing one.
            _cn.ComandoSQL.Parameters.AddWithValue("@RazaoSocial", datatable.columns.Find(x => x.data == "RazaoSocial").search.value is null ? "" : datatable.columns.Find(x => x.data == "RazaoSocial").search.value.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@CNPJ", datatable.columns.Find(x => x.data == "CNPJ").search.value is null ? "" : datatable.columns.Find(x => x.data == "CNPJ").search.value.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@EmailContato", datatable.columns.Find(x => x.data == "EmailContato").search.value is null ? "" : datatable.columns.Find(x => x.data == "EmailContato").search.value.Trim() ?? "");

            ErrorComando err = new ErrorComando();
            var table = _cn.ExecutaSelect(ref err);
            // Rows are mapped only on success; a failed query or empty result returns the empty
            // list and leaves recordsTotal and recordsFiltered as they were.
            if (err.Success)
            {
                if (table != null)
                {
                    if (table.Rows.Count > 0)
                    {
                        foreach (DataRow row in table.Rows)
                        {
                            // A NULL DataHoraAgendamento reads as DBNull, whose ToString is "", so
                            // it maps to null. STATUS, Tipo and DataCadastro are cast directly and
                            // must not be NULL.
                            lista.Add(new AcessoDados.Cadastros.Treinamentos
                            {
                                TreinamentoID = long.Parse(row["TreinamentoID"].ToString()),
                                GUID = (Guid)row["GUID"],
                                STATUS = (int)row["STATUS"],
                                DataHoraAgendamento = row["DataHoraAgendamento"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamento"],
                                Tipo = (int)row["Tipo"],
                                RazaoSocial = row["RazaoSocial"].ToString(),
                                Empresa = row["Empresa"].ToString(),
                                CNPJ = row["CNPJ"].ToString(),
                                EmailContato = row["EmailContato"].ToString(),
                                Telefone = row["Telefone"].ToString(),
                                DataCadastro = (DateTime)row["DataCadastro"],
                                Cadastro = row["Cadastro"].ToString(),
                            });
                        }

                        // Both totals are read from the first row only, since every row carries
                        // the same two values; GetValue falls back to 0.
                        datatable.recordsTotal = table.Rows[0]["QuantidadeTotal"].GetValue(0L);
                        datatable.recordsFiltered = table.Rows[0]["Resultados"].GetValue(0L);
                    }
                }
            }
            return lista;
        }

        /// <summary>
        /// Builds the full, unpaged result for printing from a dynamic filter object with Status,
        /// DataIni, DataFim, Search, RazaoSocial, CNPJCPF, Email, Order and OrderColumn members.
        /// The filters match the grid query, but the total is counted on every call, more columns
        /// are returned, and the default direction is ASC. Returns null without a user.
        /// </summary>
        public List<AcessoDados.Cadastros.Treinamentos> SelectDataToDatatablePrint(dynamic datatable)
        {
            if (_userBO == null) return null;

            List<AcessoDados.Cadastros.Treinamentos> lista = new List<AcessoDados.Cadastros.Treinamentos>();
            var sql = new StringBuilder();

            string StatusFilter = "";
            if (datatable.Status != null)
            {
                // As in the grid, the status value passes through string.Join unchanged, and
                // FiltrarInteiros keeps only integer items before they reach the SQL.
                StatusFilter = string.Join(",", SNExtensions.GetValue<string>(datatable.Status, ""));
            }
            StatusFilter = FiltrarInteiros(StatusFilter);
            StatusFilter = string.IsNullOrEmpty(StatusFilter) ? "" : " AND t.STATUS in (" + StatusFilter + ")";

            DateTime? dataIni = null;
            // Dates arrive as strings; a null or empty string leaves that end of the range open.
            if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni))
                dataIni = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);

            DateTime? dataFim = null;
            if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim))
                dataFim = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);

            string sqlFrom = $@"       FROM Treinamentos t WITH (NOLOCK) 
								INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = t.EmpresaID
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = t.CadastroID
                                WHERE 1=1
                                {StatusFilter}
                                {(dataIni.HasValue ? $"AND CAST(t.DataCadastro AS DATE) >= '{dataIni.Value:yyyy-MM-dd}'" : "")}
                                {(dataFim.HasValue ? $"AND CAST(t.DataCadastro AS DATE) <= '{dataFim.Value:yyyy-MM-dd}'" : "")}
                                AND (@RazaoSocial IS NULL OR @RazaoSocial = '' OR e.RazaoSocial LIKE '%' + @RazaoSocial + '%' OR e.NomeFantasia LIKE '%' + @RazaoSocial + '%')
                                AND (@CNPJ IS NULL OR @CNPJ = '' OR dbo.fn_NormalizaDocumentoAlfanumerico(e.CNPJ) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJ) + '%')
                                AND (@Email IS NULL OR @Email = '' OR e.EmailContato LIKE '%' + @Email + '%') 
								AND (@Search = '' 
                                    OR e.RazaoSocial LIKE '%' + @Search + '%' 
                                    OR e.NomeFantasia LIKE '%' + @Search + '%' 
                                    OR e.RazaoSocial + '' + e.NomeFantasia LIKE '%' + @Search + '%' 
                                    OR dbo.fn_NormalizaDocumentoAlfanumerico(e.CNPJ) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Search) + '%'
                                    OR e.EmailContato LIKE '%' + @Search + '%'
								)
                                ";

            // No page is requested here, so unlike the grid the total is counted on every call.
            sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            sql.AppendLine(sqlFrom + "); ");

            sql.AppendLine($@"
				SELECT @QuantidadeTotal AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados,
                t.TreinamentoID, t.GUID, t.EmpresaID, t.STATUS, t.DataHoraAgendamento, t.DataHoraAgendamentoInicio, t.DataHoraAgendamentoFim, t.ResponsavelTreinamento,
				t.ResponsavelFinanceiro, t.TelefoneExtras, t.TextoConclusaoStatus, t.ObservacaoInterna, t.Historico, t.Tipo, t.CadastroID, t.DataCadastro,
				CAST(e.RazaoSocial AS NVARCHAR(MAX)) + N' - ' + e.CNPJ as Empresa,
				COALESCE(NULLIF(e.Telefone, ''), '') +
				CASE 
					WHEN e.Telefone IS NOT NULL AND e.Telefone <> '' AND e.Celular IS NOT NULL AND e.Celular <> '' 
					THEN ' - ' ELSE '' END +
				COALESCE(NULLIF(e.Celular, ''), '') +
				CASE 
					WHEN ((e.Telefone IS NOT NULL AND e.Telefone <> '') OR (e.Celular IS NOT NULL AND e.Celular <> ''))
						 AND e.Fax IS NOT NULL AND e.Fax <> '' 
					THEN ' - ' ELSE '' END +
				COALESCE(NULLIF(e.Fax, ''), '') AS Telefone, e.EmailContato, uc.Nome as Cadastro
                ");
            sql.AppendLine(sqlFrom);
            // Ordering is applied only when Order is set. OrderColumn GUID becomes the qualified
            // t.TreinamentoID, which the dot in the NomeColunaValido pattern allows. Only DESC, in
            // any letter case, gives descending order; anything else sorts ascending.
            if (datatable.Order != null)
            {
                string colName = datatable.OrderColumn;
                if (colName == "GUID") colName = "t.TreinamentoID";
                if (!NomeColunaValido(colName)) colName = "1";
                string ordem = datatable.Order.ToUpper();
                string direcao = ordem == "DESC" ? "DESC" : "ASC";
                sql.AppendLine($"ORDER BY {colName} {direcao} ");
            }
            else
            {
                // Without Order, the list is sorted by the first select-list position, ascending.
                sql.AppendLine("ORDER BY 1 ASC ");
            }

            _cn.ComandoSQL.CommandText = sql.ToString();
            // A null filter becomes '', which skips that filter, just as in the grid.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.Search is not null ? ((string)datatable.Search ?? "").Trim() : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@RazaoSocial", datatable.RazaoSocial is not null ? ((string)datatable.RazaoSocial ?? "").Trim() : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@CNPJ", datatable.CNPJCPF is not null ? ((string)datatable.CNPJCPF ?? "").Trim() : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Email", datatable.Email is not null ? ((string)datatable.Email ?? "").Trim() : "");

            ErrorComando err = new ErrorComando();
            var table = _cn.ExecutaSelect(ref err);
            if (err.Success)
            {
                if (table != null)
                {
                    if (table.Rows.Count > 0)
                    {
                        foreach (DataRow row in table.Rows)
                        {
                            // Each row maps every Treinamentos column plus the joined Cadastro,
                            // Empresa, Telefone and EmailContato values; NULL dates become null
                            // through the same ToString test used in the grid.
                            AcessoDados.Cadastros.Treinamentos tr = new AcessoDados.Cadastros.Treinamentos();
                            tr.TreinamentoID = long.Parse(row["TreinamentoID"].ToString());
                            tr.GUID = (Guid)row["GUID"];
                            tr.EmpresaID = (int)row["EmpresaID"];
                            tr.STATUS = (int)row["STATUS"];
                            tr.DataHoraAgendamento = row["DataHoraAgendamento"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamento"];
                            tr.DataHoraAgendamentoInicio = row["DataHoraAgendamentoInicio"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamentoInicio"];
                            tr.DataHoraAgendamentoFim = row["DataHoraAgendamentoFim"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamentoFim"];
                            tr.ResponsavelTreinamento = row["ResponsavelTreinamento"].ToString();
                            tr.ResponsavelFinanceiro = row["ResponsavelFinanceiro"].ToString();
                            tr.TelefoneExtras = row["TelefoneExtras"].ToString();
                            tr.TextoConclusaoStatus = row["TextoConclusaoStatus"].ToString();
                            tr.ObservacaoInterna = row["ObservacaoInterna"].ToString();
                            tr.Historico = row["Historico"].ToString();
                            tr.Tipo = (int)row["Tipo"];
                            tr.CadastroID = (int)row["CadastroID"];
                            tr.DataCadastro = (DateTime)row["DataCadastro"];
                            tr.Cadastro = row["Cadastro"].ToString();
                            tr.Empresa = row["Empresa"].ToString();
                            tr.Telefone = row["Telefone"].ToString();
                            tr.EmailContato = row["EmailContato"].ToString();

                            lista.Add(tr);
                        }
                    }
                }
            }
            return lista;
        }

        /// <summary>
        /// Reads one row by its numeric key. Returns null without a user, on a failed query, or
        /// when no row has that ID.
        /// </summary>
        public AcessoDados.Cadastros.Treinamentos SelectByID(long TreinamentoID)
        {
            if (_userBO == null) return null;

            string sql = string.Format($@"
				SELECT TreinamentoID, GUID, EmpresaID, STATUS, DataHoraAgendamento, DataHoraAgendamentoInicio, DataHoraAgendamentoFim, ResponsavelTreinamento, 
				ResponsavelFinanceiro, TelefoneExtras, TextoConclusaoStatus, ObservacaoInterna, Historico, Tipo, CadastroID, DataCadastro
			    FROM Treinamentos WITH (NOLOCK)  
				WHERE TreinamentoID = @TreinamentoID");
            _cn.ComandoSQL.CommandText = sql;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TreinamentoID", TreinamentoID));


            ErrorComando err = new ErrorComando();
            var table = _cn.ExecutaSelect(ref err);

            if (err.Success)
            {
                if (table != null)
                {
                    if (table.Rows.Count > 0)
                    {
                        AcessoDados.Cadastros.Treinamentos obj = new AcessoDados.Cadastros.Treinamentos()
                        {
                            TreinamentoID = long.Parse(table.Rows[0]["TreinamentoID"].ToString()),
                            GUID = (Guid)table.Rows[0]["GUID"],
                            EmpresaID = (int)table.Rows[0]["EmpresaID"],
                            STATUS = (int)table.Rows[0]["STATUS"],
                            DataHoraAgendamento = table.Rows[0]["DataHoraAgendamento"].ToString() == "" ? null : (DateTime)table.Rows[0]["DataHoraAgendamento"],
                            DataHoraAgendamentoInicio = table.Rows[0]["DataHoraAgendamentoInicio"].ToString() == "" ? null : (DateTime)table.Rows[0]["DataHoraAgendamentoInicio"],
                            DataHoraAgendamentoFim = table.Rows[0]["DataHoraAgendamentoFim"].ToString() == "" ? null : (DateTime)table.Rows[0]["DataHoraAgendamentoFim"],
                            ResponsavelTreinamento = table.Rows[0]["ResponsavelTreinamento"].ToString(),
                            ResponsavelFinanceiro = table.Rows[0]["ResponsavelFinanceiro"].ToString(),
                            TelefoneExtras = table.Rows[0]["TelefoneExtras"].ToString(),
                            TextoConclusaoStatus = table.Rows[0]["TextoConclusaoStatus"].ToString(),
                            ObservacaoInterna = table.Rows[0]["ObservacaoInterna"].ToString(),
                            Historico = table.Rows[0]["Historico"].ToString(),
                            Tipo = (int)table.Rows[0]["Tipo"],
                            CadastroID = (int)table.Rows[0]["CadastroID"],
                            DataCadastro = (DateTime)table.Rows[0]["DataCadastro"],
                        };
                        return obj;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads one row by GUID, with the same columns and the same null results as SelectByID;
        /// Delete and Update call it before changing a row.
        /// </summary>
        public AcessoDados.Cadastros.Treinamentos SelectByGUID(Guid GUID)
        {
            if (_userBO == null) return null;

            string sql = string.Format($@"
				SELECT TreinamentoID, GUID, EmpresaID, STATUS, DataHoraAgendamento, DataHoraAgendamentoInicio, DataHoraAgendamentoFim, ResponsavelTreinamento,
				ResponsavelFinanceiro, TelefoneExtras, TextoConclusaoStatus, ObservacaoInterna, Historico, Tipo, CadastroID, DataCadastro
				FROM Treinamentos WITH (NOLOCK) 
				WHERE GUID = @GUID");
            _cn.ComandoSQL.CommandText = sql;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));


            ErrorComando err = new ErrorComando();
            var table = _cn.ExecutaSelect(ref err);

            if (err.Success)
            {
                if (table != null)
                {
                    if (table.Rows.Count > 0)
                    {
                        AcessoDados.Cadastros.Treinamentos obj = new AcessoDados.Cadastros.Treinamentos()
                        {
                            TreinamentoID = long.Parse(table.Rows[0]["TreinamentoID"].ToString()),
                            GUID = (Guid)table.Rows[0]["GUID"],
                            EmpresaID = (int)table.Rows[0]["EmpresaID"],
                            STATUS = (int)table.Rows[0]["STATUS"],
                            DataHoraAgendamento = table.Rows[0]["DataHoraAgendamento"].ToString() == "" ? null : (DateTime)table.Rows[0]["DataHoraAgendamento"],
                            DataHoraAgendamentoInicio = table.Rows[0]["DataHoraAgendamentoInicio"].ToString() == "" ? null : (DateTime)table.Rows[0]["DataHoraAgendamentoInicio"],
                            DataHoraAgendamentoFim = table.Rows[0]["DataHoraAgendamentoFim"].ToString() == "" ? null : (DateTime)table.Rows[0]["DataHoraAgendamentoFim"],
                            ResponsavelTreinamento = table.Rows[0]["ResponsavelTreinamento"].ToString(),
                            ResponsavelFinanceiro = table.Rows[0]["ResponsavelFinanceiro"].ToString(),
                            TelefoneExtras = table.Rows[0]["TelefoneExtras"].ToString(),
                            TextoConclusaoStatus = table.Rows[0]["TextoConclusaoStatus"].ToString(),
                            ObservacaoInterna = table.Rows[0]["ObservacaoInterna"].ToString(),
                            Historico = table.Rows[0]["Historico"].ToString(),
                            Tipo = (int)table.Rows[0]["Tipo"],
                            CadastroID = (int)table.Rows[0]["CadastroID"],
                            DataCadastro = (DateTime)table.Rows[0]["DataCadastro"],
                        };
                        return obj;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads every row for one company. This method runs without a user, and it returns an
        /// empty list rather than null when the query fails or finds nothing.
        /// </summary>
        public List<AcessoDados.Cadastros.Treinamentos> SelectListByEmpresaID(int EmpresaID)
        {
            string sql = string.Format($@"
				SELECT TreinamentoID, GUID, EmpresaID, STATUS, DataHoraAgendamento, DataHoraAgendamentoInicio, DataHoraAgendamentoFim,
				ResponsavelTreinamento, ResponsavelFinanceiro, TelefoneExtras, TextoConclusaoStatus, ObservacaoInterna, Historico, Tipo, CadastroID, DataCadastro
				FROM Treinamentos WITH (NOLOCK)
				WHERE EmpresaID = @EmpresaID");
            _cn.ComandoSQL.CommandText = sql;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));


            ErrorComando err = new ErrorComando();
            var table = _cn.ExecutaSelect(ref err);

            if (err.Success)
            {
                if (table != null)
                {
                    if (table.Rows.Count > 0)
                    {
                        List<AcessoDados.Cadastros.Treinamentos> lista = new List<AcessoDados.Cadastros.Treinamentos>();
                        foreach (DataRow row in table.Rows)
                        {
                            AcessoDados.Cadastros.Treinamentos obj = new AcessoDados.Cadastros.Treinamentos();
                            obj.TreinamentoID = long.Parse(row["TreinamentoID"].ToString());
                            obj.GUID = (Guid)row["GUID"];
                            obj.EmpresaID = (int)row["EmpresaID"];
                            obj.STATUS = (int)row["STATUS"];
                            obj.DataHoraAgendamento = row["DataHoraAgendamento"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamento"];
                            obj.DataHoraAgendamentoInicio = row["DataHoraAgendamentoInicio"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamentoInicio"];
                            obj.DataHoraAgendamentoFim = row["DataHoraAgendamentoFim"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamentoFim"];
                            obj.ResponsavelTreinamento = row["ResponsavelTreinamento"].ToString();
                            obj.ResponsavelFinanceiro = row["ResponsavelFinanceiro"].ToString();
                            obj.TelefoneExtras = row["TelefoneExtras"].ToString();
                            obj.TextoConclusaoStatus = row["TextoConclusaoStatus"].ToString();
                            obj.ObservacaoInterna = row["ObservacaoInterna"].ToString();
                            obj.Historico = row["Historico"].ToString();
                            obj.Tipo = (int)row["Tipo"];
                            obj.CadastroID = (int)row["CadastroID"];
                            obj.DataCadastro = (DateTime)row["DataCadastro"];
                            lista.Add(obj);
                        }
                        return lista;
                    }
                }
            }
            return new List<AcessoDados.Cadastros.Treinamentos>();
        }

        /// <summary>
        /// Returns the first row from SelectListByEmpresaID, or null when there is none. That query
        /// has no ORDER BY, so with several rows for the company, the one returned depends on the
        /// order the database yields.
        /// </summary>
        public AcessoDados.Cadastros.Treinamentos SelectByEmpresaID(int EmpresaID)
        {
            List<AcessoDados.Cadastros.Treinamentos> lista = SelectListByEmpresaID(EmpresaID);
            if (lista != null && lista.Count > 0)
                return lista[0];

            return null;
        }

        /// <summary>
        /// Reads all rows whose XYZ column equals the argument. Unlike SelectListByEmpresaID, it
        /// needs a user, and it returns null rather than an empty list when the query fails or
        /// finds nothing.
        /// </summary>
        public List<AcessoDados.Cadastros.Treinamentos> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null) return null;

            string sql = string.Format($@"
				SELECT TreinamentoID, GUID, EmpresaID, STATUS, DataHoraAgendamento, DataHoraAgendamentoInicio, DataHoraAgendamentoFim, ResponsavelTreinamento, 
				ResponsavelFinanceiro, TelefoneExtras, TextoConclusaoStatus, ObservacaoInterna, Historico, Tipo, CadastroID, DataCadastro
			    FROM Treinamentos WITH (NOLOCK) 
				WHERE XYZ = @XYZ");
            _cn.ComandoSQL.CommandText = sql;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));


            ErrorComando err = new ErrorComando();
            var table = _cn.ExecutaSelect(ref err);

            if (err.Success)
            {
                if (table != null)
                {
                    if (table.Rows.Count > 0)
                    {
                        List<AcessoDados.Cadastros.Treinamentos> lista = new List<AcessoDados.Cadastros.Treinamentos>();
                        foreach (DataRow row in table.Rows)
                        {
                            AcessoDados.Cadastros.Treinamentos obj = new AcessoDados.Cadastros.Treinamentos();
                            obj.TreinamentoID = long.Parse(row["TreinamentoID"].ToString());
                            obj.GUID = (Guid)row["GUID"];
                            obj.EmpresaID = (int)row["EmpresaID"];
                            obj.STATUS = (int)row["STATUS"];
                            obj.DataHoraAgendamento = row["DataHoraAgendamento"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamento"];
                            obj.DataHoraAgendamentoInicio = row["DataHoraAgendamentoInicio"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamentoInicio"];
                            obj.DataHoraAgendamentoFim = row["DataHoraAgendamentoFim"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamentoFim"];
                            obj.ResponsavelTreinamento = row["ResponsavelTreinamento"].ToString();
                            obj.ResponsavelFinanceiro = row["ResponsavelFinanceiro"].ToString();
                            obj.TelefoneExtras = row["TelefoneExtras"].ToString();
                            obj.TextoConclusaoStatus = row["TextoConclusaoStatus"].ToString();
                            obj.ObservacaoInterna = row["ObservacaoInterna"].ToString();
                            obj.Historico = row["Historico"].ToString();
                            obj.Tipo = (int)row["Tipo"];
                            obj.CadastroID = (int)row["CadastroID"];
                            obj.DataCadastro = (DateTime)row["DataCadastro"];
                            lista.Add(obj);
                        }
                        return lista;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Reads rows scheduled on the calendar day of Data, since DataHoraAgendamento is cast to
        /// date before the comparison. GUID is not selected, so the returned objects keep the
        /// default Guid value. Returns null when nothing matches.
        /// </summary>
        public List<AcessoDados.Cadastros.Treinamentos> SelectByData(DateTime? Data)
        {
            if (_userBO == null) return null;

            string sql = string.Format($@"
            SELECT TreinamentoID, EmpresaID, STATUS, DataHoraAgendamento, DataHoraAgendamentoInicio, DataHoraAgendamentoFim, 
            ResponsavelTreinamento, ResponsavelFinanceiro, TelefoneExtras, TextoConclusaoStatus, ObservacaoInterna, Historico, 
            CadastroID, DataCadastro, Tipo
            FROM Treinamentos 
            WHERE CAST(DataHoraAgendamento as date) = @Data
            ");
            _cn.ComandoSQL.CommandText = sql;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Data", Data));


            ErrorComando err = new ErrorComando();
            var table = _cn.ExecutaSelect(ref err);

            if (err.Success)
            {
                if (table != null)
                {
                    if (table.Rows.Count > 0)
                    {
                        List<AcessoDados.Cadastros.Treinamentos> lista = new List<AcessoDados.Cadastros.Treinamentos>();
                        foreach (DataRow row in table.Rows)
                        {
                            AcessoDados.Cadastros.Treinamentos obj = new AcessoDados.Cadastros.Treinamentos();
                            // TreinamentoID is parsed as int here, so a value beyond int range
                            // makes int.Parse throw.
                            obj.TreinamentoID = int.Parse(row["TreinamentoID"].ToString());
                            obj.EmpresaID = (int)row["EmpresaID"];
                            obj.STATUS = (int)row["STATUS"];
                            obj.DataHoraAgendamento = row["DataHoraAgendamento"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamento"];
                            obj.DataHoraAgendamentoInicio = row["DataHoraAgendamentoInicio"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamentoInicio"];
                            obj.DataHoraAgendamentoFim = row["DataHoraAgendamentoFim"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamentoFim"];
                            obj.ResponsavelTreinamento = row["ResponsavelTreinamento"].ToString();
                            obj.ResponsavelFinanceiro = row["ResponsavelFinanceiro"].ToString();
                            obj.TelefoneExtras = row["TelefoneExtras"].ToString();
                            obj.TextoConclusaoStatus = row["TextoConclusaoStatus"].ToString();
                            obj.ObservacaoInterna = row["ObservacaoInterna"].ToString();
                            obj.Historico = row["Historico"].ToString();
                            obj.CadastroID = (int)row["CadastroID"];
                            obj.DataCadastro = (DateTime)row["DataCadastro"];
                            obj.Tipo = (int)row["Tipo"];
                            lista.Add(obj);
                        }
                        return lista;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads rows with a scheduled date from start through end, both inclusive, joined to their
        /// company. Only the date parts are sent and DataHoraAgendamento is cast to date, so times
        /// on either argument are ignored. Example: start at 15:00 and end at 09:00 on the same day
        /// return all of that day's rows. Results are ordered by schedule time, and no match or a
        /// failure gives an empty list.
        /// </summary>
        public List<AcessoDados.Cadastros.Treinamentos> SelectByAgendamentoDateRange(DateTime start, DateTime end)
        {
            if (_userBO == null) return null;

            string sql = @"
	                SELECT t.TreinamentoID, t.GUID, t.EmpresaID, t.STATUS, t.DataHoraAgendamento, t.DataHoraAgendamentoInicio, t.DataHoraAgendamentoFim, t.Tipo,
	                       CAST(e.RazaoSocial AS NVARCHAR(MAX)) AS RazaoSocial, e.CNPJ,
	                       CAST(e.RazaoSocial AS NVARCHAR(MAX)) + N' - ' + e.CNPJ AS Empresa
	                FROM Treinamentos t WITH (NOLOCK)
                INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = t.EmpresaID
                WHERE t.DataHoraAgendamento IS NOT NULL
                  AND CAST(t.DataHoraAgendamento AS DATE) >= @Start
                  AND CAST(t.DataHoraAgendamento AS DATE) <= @End
                ORDER BY t.DataHoraAgendamento ASC";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end.Date));

            ErrorComando err = new ErrorComando();
            var table = _cn.ExecutaSelect(ref err);

            if (err.Success)
            {
                if (table != null)
                {
                    if (table.Rows.Count > 0)
                    {
                        List<AcessoDados.Cadastros.Treinamentos> lista = new List<AcessoDados.Cadastros.Treinamentos>();
                        foreach (DataRow row in table.Rows)
                        {
                            AcessoDados.Cadastros.Treinamentos obj = new AcessoDados.Cadastros.Treinamentos();
                            obj.TreinamentoID = long.Parse(row["TreinamentoID"].ToString());
                            obj.GUID = (Guid)row["GUID"];
                            obj.EmpresaID = (int)row["EmpresaID"];
                            obj.STATUS = (int)row["STATUS"];
                            obj.DataHoraAgendamento = row["DataHoraAgendamento"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamento"];
                            obj.DataHoraAgendamentoInicio = row["DataHoraAgendamentoInicio"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamentoInicio"];
                            obj.DataHoraAgendamentoFim = row["DataHoraAgendamentoFim"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamentoFim"];
                            obj.Tipo = (int)row["Tipo"];
                            obj.RazaoSocial = row["RazaoSocial"].ToString();
                            obj.Empresa = row["Empresa"].ToString();
                            obj.CNPJ = row["CNPJ"].ToString();
                            lista.Add(obj);
                        }
                        return lista;
                    }
                }
            }
            return new List<AcessoDados.Cadastros.Treinamentos>();
        }

        /// <summary>
        /// Moves a row to a new DataHoraAgendamento by ID. It needs no user, writes no audit log,
        /// and leaves DataHoraAgendamentoInicio and DataHoraAgendamentoFim unchanged.
        /// </summary>
        public ErrorComando UpdateAgendamentoDate(long TreinamentoID, DateTime newDate)
        {
            string sql = "UPDATE Treinamentos SET DataHoraAgendamento = @NewDate WHERE TreinamentoID = @TreinamentoID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NewDate", newDate));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TreinamentoID", TreinamentoID));
            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Reports whether a row already holds exactly this DataHoraAgendamento, ignoring rows
        /// whose STATUS is 1, 4, 5, 6 or 7. The count is aliased TreinamentoID and read under that
        /// name. COUNT yields one row, so the final return true is reached only when the query
        /// fails or returns no table, and a failure therefore reads as the slot being taken.
        /// </summary>
        public bool SelectByExists(DateTime DataHoraAgendamento)
        {
            string sql = string.Format($@"SELECT Count(TreinamentoID) as TreinamentoID FROM Treinamentos
                                               WHERE DataHoraAgendamento = @DataHoraAgendamento AND STATUS not in (1, 4, 5, 6, 7)");
            _cn.ComandoSQL.CommandText = sql;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataHoraAgendamento", DataHoraAgendamento));


            ErrorComando err = new ErrorComando();
            var table = _cn.ExecutaSelect(ref err);
            if (err.Success)
            {
                if (table != null)
                {
                    if (table.Rows.Count > 0)
                    {
                        var QtdRegistros = int.Parse(table.Rows[0]["TreinamentoID"].ToString());
                        if (QtdRegistros > 0) return true; else return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Same check as SelectByExists, but it excludes the row with the given TreinamentoID, so a
        /// row being edited does not collide with itself.
        /// </summary>
        public bool SelectByExistsUpdate(DateTime DataHoraAgendamento, int TreinamentoID)
        {
            string sql = string.Format($@"SELECT Count(TreinamentoID) as TreinamentoID FROM Treinamentos
                                               WHERE DataHoraAgendamento = @DataHoraAgendamento
                                               and TreinamentoID <> @TreinamentoID AND STATUS not in (1, 4, 5, 6, 7)");
            _cn.ComandoSQL.CommandText = sql;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataHoraAgendamento", DataHoraAgendamento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TreinamentoID", TreinamentoID));


            ErrorComando err = new ErrorComando();
            var table = _cn.ExecutaSelect(ref err);
            if (err.Success)
            {
                if (table != null)
                {
                    if (table.Rows.Count > 0)
                    {
                        var QtdRegistros = int.Parse(table.Rows[0]["TreinamentoID"].ToString());
                        if (QtdRegistros > 0) return true; else return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Counts training rows whose company matches the CNPJ, either exactly or after both sides
        /// pass through dbo.fn_NormalizaDocumentoAlfanumerico, excluding STATUS 4, 5, 6 and 7.
        /// Unlike the slot checks, rows with STATUS 1 are counted here. Returns 0 when the query
        /// fails.
        /// </summary>
        public int SelectOpenTrainingCount(string CNPJ)
        {
            string sql = string.Format($@"SELECT Count(e.EmpresaID) as EmpresaID FROM Empresas e
                                               INNER JOIN Treinamentos t on e.EmpresaID = t.EmpresaID
                                               WHERE (e.CNPJ = @CNPJ
                                                   OR dbo.fn_NormalizaDocumentoAlfanumerico(e.CNPJ) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJ))
                                                 AND t.STATUS not in (4, 5, 6, 7)");
            ErrorComando err = new ErrorComando();
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", CNPJ));
            var table = _cn.ExecutaSelect(ref err);
            if (err.Success)
            {
                if (table != null)
                {
                    if (table.Rows.Count > 0)
                    {
                        // The count is aliased EmpresaID and read under that name.
                        return int.Parse(table.Rows[0]["EmpresaID"].ToString());
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Counts rows with STATUS 0 or 10, returning 0 when the query fails or yields no row.
        /// </summary>
        public int SelectPendingSchedulingCount()
        {
            string sql = @"
                SELECT COUNT(1) AS Quantidade
                FROM Treinamentos WITH (NOLOCK)
                WHERE STATUS IN (0, 10)";

            ErrorComando err = new ErrorComando();
            _cn.ComandoSQL.CommandText = sql;
            var table = _cn.ExecutaSelect(ref err);

            if (err.Success && table != null && table.Rows.Count > 0)
            {
                return table.Rows[0]["Quantidade"].GetValue(0);
            }

            return 0;
        }

        /// <summary>
        /// Selects rows still at STATUS 0 whose DataCadastro is more than 60 days before the
        /// database's current time. Example: a row created 61 days ago is included, while one
        /// created 59 days ago is not. Returns an empty list when nothing matches.
        /// </summary>
        public List<AcessoDados.Cadastros.Treinamentos> SelectListByAguardandoAgendamento()
        {
            string sql = string.Format($@"
                SELECT TreinamentoID, GUID, EmpresaID, STATUS, DataHoraAgendamento, DataHoraAgendamentoInicio, DataHoraAgendamentoFim,
                ResponsavelTreinamento, ResponsavelFinanceiro, TelefoneExtras, TextoConclusaoStatus, ObservacaoInterna, Historico, Tipo, CadastroID, DataCadastro
                FROM Treinamentos WITH (NOLOCK)
                WHERE STATUS in (0) and DATEADD(DAY, 60, DataCadastro) < Getdate()");
            _cn.ComandoSQL.CommandText = sql;


            ErrorComando err = new ErrorComando();
            var table = _cn.ExecutaSelect(ref err);

            if (err.Success)
            {
                if (table != null)
                {
                    if (table.Rows.Count > 0)
                    {
                        List<AcessoDados.Cadastros.Treinamentos> lista = new List<AcessoDados.Cadastros.Treinamentos>();
                        foreach (DataRow row in table.Rows)
                        {
                            AcessoDados.Cadastros.Treinamentos obj = new AcessoDados.Cadastros.Treinamentos();
                            obj.TreinamentoID = long.Parse(row["TreinamentoID"].ToString());
                            obj.GUID = (Guid)row["GUID"];
                            obj.EmpresaID = (int)row["EmpresaID"];
                            obj.STATUS = (int)row["STATUS"];
                            obj.DataHoraAgendamento = row["DataHoraAgendamento"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamento"];
                            obj.DataHoraAgendamentoInicio = row["DataHoraAgendamentoInicio"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamentoInicio"];
                            obj.DataHoraAgendamentoFim = row["DataHoraAgendamentoFim"].ToString() == "" ? null : (DateTime)row["DataHoraAgendamentoFim"];
                            obj.ResponsavelTreinamento = row["ResponsavelTreinamento"].ToString();
                            obj.ResponsavelFinanceiro = row["ResponsavelFinanceiro"].ToString();
                            obj.TelefoneExtras = row["TelefoneExtras"].ToString();
                            obj.TextoConclusaoStatus = row["TextoConclusaoStatus"].ToString();
                            obj.ObservacaoInterna = row["ObservacaoInterna"].ToString();
                            obj.Historico = row["Historico"].ToString();
                            obj.Tipo = (int)row["Tipo"];
                            obj.CadastroID = (int)row["CadastroID"];
                            obj.DataCadastro = (DateTime)row["DataCadastro"];
                            lista.Add(obj);
                        }
                        return lista;
                    }
                }
            }
            return new List<AcessoDados.Cadastros.Treinamentos>();
        }

        /// <summary>
        /// Sets STATUS, replaces ObservacaoInterna and appends Historico for one row, but only
        /// while its STATUS is still 0. If the status has already changed, no row is updated and
        /// the returned LinhasAfetadas reflects that. Null texts are sent as empty strings, no user
        /// is needed, and no audit log is written.
        /// </summary>
        public ErrorComando UpdateDispensadoSyncAuto(long TreinamentoID, int STATUS, string ObservacaoInterna, string Historico)
        {
            string sql = string.Format($@"
                    UPDATE Treinamentos SET
					STATUS = @STATUS,
                    ObservacaoInterna = @ObservacaoInterna,
                    Historico = Historico + ' ' + @Historico
					WHERE TreinamentoID = @TreinamentoID AND STATUS = 0");

            _cn.ComandoSQL.CommandText = sql;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@STATUS", STATUS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ObservacaoInterna", ObservacaoInterna ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Historico", Historico ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TreinamentoID", TreinamentoID));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// True when SelectOpenTrainingCount finds at least one counted row.
        /// </summary>
        public bool SelectOpenTrainings(string CNPJ)
        {
            return this.SelectOpenTrainingCount(CNPJ) > 0;
        }

        /// <summary>
        /// True when the count reaches 2 or more; a count of 1 gives false.
        /// </summary>
        public bool SelectOpenTrainingsAtLegacyMultiLimit(string CNPJ)
        {
            return this.SelectOpenTrainingCount(CNPJ) >= 2;
        }

        /// <summary>
        /// Splits a comma list, trims each item and keeps only items that int.TryParse accepts, so
        /// only integer text reaches an IN list. Example: " 3 , a,4" gives "3,4", and null or ""
        /// gives "". Signed items such as "-1" are kept as well.
        /// </summary>
        private static string FiltrarInteiros(string valores)
        {
            return string.Join(",", (valores ?? "").Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
        }

        /// <summary>
        /// Accepts a letter or underscore followed by any mix of letters, digits, underscores and
        /// dots. Example: "t.STATUS" passes, while "STATUS DESC" and "1" fail; callers replace a
        /// failing name with "1".
        /// </summary>
        private static bool NomeColunaValido(string coluna)
        {
            return !string.IsNullOrEmpty(coluna) && Regex.IsMatch(coluna, @"^[A-Za-z_][A-Za-z0-9_\.]*$");
        }

        /// <summary>
        /// Builds the delete audit text. Example: Nome "42" gives "Treinamentos '42' excluído."
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder log = new StringBuilder();
            log.Append(strItem + " '" + Nome + "' excluído.");
            return log.ToString();
        }

        /// <summary>
        /// Builds the insert audit text in the same form, ending in "inserido.".
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder log = new StringBuilder();
            log.Append(strItem + " '" + Nome + "' inserido.");
            return log.ToString();
        }

        /// <summary>
        /// Compares old and new values field by field and writes one line ending in "\n" for each
        /// difference, then inserts a header line only when something changed. Example: STATUS
        /// going from 0 to 2 on row 7 gives "Treinamentos '7' alterado:\n" followed by "STATUS do
        /// treinamentos alterado de '0' para '2'.\n".
        /// </summary>
        private string getLogUpdate(AcessoDados.Cadastros.Treinamentos OLD, AcessoDados.Cadastros.Treinamentos NEW)
        {
            StringBuilder log = new StringBuilder();
            if (OLD.STATUS != NEW.STATUS)
            {
                log.Append("STATUS do " + strItem.ToLower() + " alterado de '" + OLD.STATUS + "' para '" + NEW.STATUS + "'.\n");
            }
            // The nullable DateTime comparisons treat two nulls as equal, and a null against a
            // value as a change.
            if (OLD.DataHoraAgendamento != NEW.DataHoraAgendamento)
            {
                log.Append("DataHoraAgendamento do " + strItem.ToLower() + " alterado de '" + OLD.DataHoraAgendamento + "' para '" + NEW.DataHoraAgendamento + "'.\n");
            }
            if (OLD.DataHoraAgendamentoInicio != NEW.DataHoraAgendamentoInicio)
            {
                log.Append("DataHoraAgendamentoInicio do " + strItem.ToLower() + " alterado de '" + OLD.DataHoraAgendamentoInicio + "' para '" + NEW.DataHoraAgendamentoInicio + "'.\n");
            }
            if (OLD.DataHoraAgendamentoFim != NEW.DataHoraAgendamentoFim)
            {
                log.Append("DataHoraAgendamentoFim do " + strItem.ToLower() + " alterado de '" + OLD.DataHoraAgendamentoFim + "' para '" + NEW.DataHoraAgendamentoFim + "'.\n");
            }
            if (OLD.ResponsavelTreinamento != NEW.ResponsavelTreinamento)
            {
                log.Append("ResponsavelTreinamento do " + strItem.ToLower() + " alterado de '" + OLD.ResponsavelTreinamento + "' para '" + NEW.ResponsavelTreinamento + "'.\n");
            }
            if (OLD.ResponsavelFinanceiro != NEW.ResponsavelFinanceiro)
            {
                log.Append("ResponsavelFinanceiro do " + strItem.ToLower() + " alterado de '" + OLD.ResponsavelFinanceiro + "' para '" + NEW.ResponsavelFinanceiro + "'.\n");
            }
            if (OLD.TelefoneExtras != NEW.TelefoneExtras)
            {
                log.Append("TelefoneExtras do " + strItem.ToLower() + " alterado de '" + OLD.TelefoneExtras + "' para '" + NEW.TelefoneExtras + "'.\n");
            }
            if (OLD.TextoConclusaoStatus != NEW.TextoConclusaoStatus)
            {
                log.Append("TextoConclusaoStatus do " + strItem.ToLower() + " alterado de '" + OLD.TextoConclusaoStatus + "' para '" + NEW.TextoConclusaoStatus + "'.\n");
            }
            if (OLD.ObservacaoInterna != NEW.ObservacaoInterna)
            {
                log.Append("ObservacaoInterna do " + strItem.ToLower() + " alterado de '" + OLD.ObservacaoInterna + "' para '" + NEW.ObservacaoInterna + "'.\n");
            }
            // NEW.Historico holds only the piece that Update appends, while OLD.Historico is the
            // whole stored text. This line is therefore written whenever the appended piece
            // differs from the full stored history.
            if (OLD.Historico != NEW.Historico)
            {
                log.Append("Historico do " + strItem.ToLower() + " alterado de '" + OLD.Historico + "' para '" + NEW.Historico + "'.\n");
            }
            if (OLD.Tipo != NEW.Tipo)
            {
                log.Append("Tipo do " + strItem.ToLower() + " alterado de '" + OLD.Tipo + "' para '" + NEW.Tipo + "'.\n");
            }

            // With no differences the result is "", and Update still writes a log entry with that
            // empty text when a row was changed.
            if (log.ToString() != "")
            {
                log.Insert(0, strItem + " '" + OLD.TreinamentoID.ToString() + "' alterado:\n");
            }

            return log.ToString();
        }
    }
}
