/*
 * Reads and writes rows of the MetodosRecebimento table, always scoped to the company of the
 * UsuarioBO passed to the constructor except in SelectListByXYZ, VerifyDescriptionExist and
 * SelectDataToSelectize. After each successful insert, update, status toggle or delete it writes
 * an audit entry through AcessoBanco.Logs. It also serves a paged server-side grid query, an
 * unpaged print query, option lists for a MetodosPagamento dropdown and a duplicate-description
 * check. Every method builds its command on the single Connection created in the constructor.
 * Delete, Update and UpdateAtivo call SelectByGUID first, then set up their own command text and
 * parameters.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    /// <summary>
    /// Data-access class for payment-receiving methods. Every public method except
    /// VerifyDescriptionExist refuses to work without a UsuarioBO. Readers return null in that case
    /// and writers return a failed ErrorComando with LinhasAfetadas -1.
    /// </summary>
    public class MetodosRecebimento
    {
        #region[Global]

        /// <summary>
        /// One Connection per instance, shared by every method. Each method sets
        /// ComandoSQL.CommandText and adds its own parameters to it.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Source of EmpresaID, UserID and IP. EmpresaID scopes the queries and all three fill the
        /// audit log; null disables most methods.
        /// </summary>
        private UsuarioBO _userBO;
        /// <summary>
        /// Set only by Insert: reset to 0 before the insert runs, then set to the new identity on
        /// success.
        /// </summary>
        private Int64 _metodoRecebimentoID;
        #endregion
        /// <summary>
        /// Exposes the identity from the last Insert call on this instance, or 0 if that insert
        /// returned no row.
        /// </summary>
        public Int64 _MetodoRecebimentoID
        {
            get { return _metodoRecebimentoID; }
            set { _metodoRecebimentoID = value; }
        }
        /// <summary>
        /// Label used as the subject in every audit log message built by the getLog methods.
        /// </summary>
        private string strItem = "Metodos de Recebimento";

        #region[constructors]
        /// <summary>
        /// The user is optional, so the object can still run VerifyDescriptionExist; every other
        /// public method needs it.
        /// </summary>
        public MetodosRecebimento(UsuarioBO userBO = null)
        {
            this._cn = new Connection();
            this._userBO = userBO;
        }
        #endregion

        /// <summary>
        /// Deletes the row with this GUID in the user's company and, if at least one row was
        /// removed, writes an audit entry naming the deleted description.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // Read before the DELETE, because afterwards the row's description and identity
                // are no longer available for the log.
                SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento classe = this.SelectByGUID(GUID);


                // The null-conditional guards the message text when no row matched; the
                // description then appears empty between the quotes.
                string strLog = getLogDelete(classe?.Descricao);
                // The EmpresaID condition means a GUID from another company matches nothing, so
                // LinhasAfetadas is 0 and no log is written.
                string strSQL = @"DELETE FROM MetodosRecebimento WHERE @GUID = GUID AND EmpresaID = @EmpresaID";
                _cn.ComandoSQL.CommandText = strSQL;

                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));
                // Passes the nullable EmpresaID itself through AddWithValue, unlike Insert, which
                // takes .Value.
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

                // ExecutaComando returns the affected-row count in LinhasAfetadas, and only that
                // count decides whether logging runs.
                ErrorComando _retorno = _cn.ExecutaComando();

                // Logging happens only after the delete actually removed a row.
                if (_retorno.LinhasAfetadas > 0)
                {
                    // The empty catch swallows any exception from building or inserting the log,
                    // so logging never changes the ErrorComando returned to the caller.
                    try
                    {
                        AcessoBanco.Logs acessoLogBanco = new AcessoBanco.Logs();

                        SyriVia.Classes.AcessoDados.Logs classeLogs = new AcessoDados.Logs();

                        // Explicit int casts on the user's values; Insert and Update assign
                        // EmpresaID.Value and UserID.Value directly instead.
                        classeLogs.EmpresaID = (int)_userBO.EmpresaID;
                        classeLogs.CadastroID = (int)_userBO.UserID;

                        // Uses the identity captured by the SelectByGUID call above, not the GUID
                        // argument.
                        classeLogs.IDTabela = classe.MetodoRecebimentoID;
                        classeLogs.Tabela = "MetodosRecebimento";
                        classeLogs.Tela = "MetodosRecebimento";
                        classeLogs.Log = strLog;
                        classeLogs.IP = _userBO.IP;

                        acessoLogBanco.Insert(classeLogs);
                    }
                    catch { }

                }

                // Returned whether or not the log succeeded; callers inspect LinhasAfetadas or
                // Success for the delete outcome.
                return _retorno;
            }
            else
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
                };

        }

        /// <summary>
        /// Inserts a new row for the user's company and writes the generated MetodoRecebimentoID
        /// and GUID back into the caller's object through ref. Precondition: _userBO.EmpresaID and
        /// UserID must have values, because .Value on an empty Nullable throws
        /// InvalidOperationException.
        /// </summary>
        public ErrorComando Insert(ref SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento classe)
        {
            if (_userBO != null)
            {
                // The log text is built from the description before the insert and used only if
                // the insert returns a row.
                string strLog = getLogInsert(classe.Descricao);

                // The OUTPUT clause makes the INSERT return the new identity and the GUID
                // generated by the database as a result set. That is why it runs through
                // ExecutaSelect rather than ExecutaComando. Utils.Get_InsertSQL_DBCCCHECKIDENT
                // wraps the statement using the table and identity column names.
                string strSQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("MetodosRecebimento", "MetodoRecebimentoID", @"
					INSERT INTO MetodosRecebimento 
					(EmpresaID, TokenID, TokenValor, MetodoPagamentoID, Descricao, Ativo, Sandbox, 
					AceitarPagamentoAposVencimento, ConcederDescontoAteVencimento, PrazoAposVencimento, MultaPagamentoAtrasado, 
					JurosPagamentoAtrasado, PrazoDesconto, ValorDesconto, CadastroID) 
					OUTPUT INSERTED.MetodoRecebimentoID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @TokenID, @TokenValor, @MetodoPagamentoID, @Descricao, @Ativo, @Sandbox, 
					@AceitarPagamentoAposVencimento, @ConcederDescontoAteVencimento, @PrazoAposVencimento, @MultaPagamentoAtrasado, 
					@JurosPagamentoAtrasado, @PrazoDesconto, @ValorDesconto, @CadastroID)
					");

                _cn.ComandoSQL.CommandText = strSQL;

                // EmpresaID and the author's CadastroID always come from the logged user, never
                // from the incoming object.
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", (Int64)_userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TokenID", classe.TokenID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TokenValor", classe.TokenValor));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@MetodoPagamentoID", classe.MetodoPagamentoID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Ativo", classe.Ativo));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Sandbox", classe.Sandbox));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@AceitarPagamentoAposVencimento", classe.AceitarPagamentoAposVencimento));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ConcederDescontoAteVencimento", classe.ConcederDescontoAteVencimento));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@PrazoAposVencimento", classe.PrazoAposVencimento));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@MultaPagamentoAtrasado", classe.MultaPagamentoAtrasado));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@JurosPagamentoAtrasado", classe.JurosPagamentoAtrasado));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@PrazoDesconto", classe.PrazoDesconto));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ValorDesconto", classe.ValorDesconto));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CadastroID", (Int64)_userBO.UserID.Value));

                // Cleared first so that after a failed or empty insert, _MetodoRecebimentoID reads
                // 0 rather than an earlier insert's identity.
                _metodoRecebimentoID = 0;

                ErrorComando _retorno = new ErrorComando();
                // _retorno is passed by ref so ExecutaSelect can report Success and any error
                // message.
                DataTable dt = _cn.ExecutaSelect(ref _retorno);

                // All three checks must pass before row 0 is read, so a failed command or an empty
                // result skips write-back and logging.
                if (_retorno.Success && dt != null && dt.Rows.Count > 0)
                {
                    // Parsed through ToString so the value converts whatever integer type the
                    // column returns.
                    _metodoRecebimentoID = Int64.Parse(dt.Rows[0]["MetodoRecebimentoID"].ToString());

                    classe.MetodoRecebimentoID = Int64.Parse(dt.Rows[0]["MetodoRecebimentoID"].ToString());
                    // The GUID is produced by the database, so callers must read it from the ref
                    // object after the call.
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];

                    // The empty catch keeps a logging failure from affecting an insert that has
                    // already been committed.
                    try
                    {
                        AcessoBanco.Logs acessoLogBanco = new AcessoBanco.Logs();

                        SyriVia.Classes.AcessoDados.Logs classeLogs = new AcessoDados.Logs();

                        classeLogs.EmpresaID = _userBO.EmpresaID.Value;
                        classeLogs.CadastroID = _userBO.UserID.Value;

                        classeLogs.IDTabela = classe.MetodoRecebimentoID;
                        classeLogs.Tabela = "MetodosRecebimento";
                        classeLogs.Tela = "MetodosRecebimento";
                        classeLogs.Log = strLog;
                        classeLogs.IP = _userBO.IP;

                        acessoLogBanco.Insert(classeLogs);
                    }
                    catch { }

                }
                return _retorno;
            }
            else
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
                };
        }

        /// <summary>
        /// Overwrites every editable column of the row matched by classe.GUID within the user's
        /// company and logs a field-by-field diff. EmpresaID, CadastroID and DataCadastro are left
        /// untouched. classe.GUID must be non-null, since it is cast to Guid.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento classe)
        {
            if (_userBO != null)
            {
                // Loaded before the UPDATE so getLogUpdate compares the stored values with the
                // incoming ones.
                SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento _OLD = SelectByGUID((Guid)classe.GUID);

                // When the old row cannot be found the log text is empty, and the UPDATE then also
                // matches nothing.
                string strLog = _OLD != null ? getLogUpdate(_OLD, classe) : "";

                // string.Format has no format arguments here, so the text is used as written.
                string strSQL = string.Format(@"
						UPDATE MetodosRecebimento SET 
						TokenID = @TokenID, 
						TokenValor = @TokenValor, 
						MetodoPagamentoID = @MetodoPagamentoID, 
						Descricao = @Descricao, 
						Ativo = @Ativo, 
						Sandbox = @Sandbox, 
						AceitarPagamentoAposVencimento = @AceitarPagamentoAposVencimento, 
						ConcederDescontoAteVencimento = @ConcederDescontoAteVencimento, 
						PrazoAposVencimento = @PrazoAposVencimento, 
						MultaPagamentoAtrasado = @MultaPagamentoAtrasado, 
						JurosPagamentoAtrasado = @JurosPagamentoAtrasado, 
						PrazoDesconto = @PrazoDesconto, 
						ValorDesconto = @ValorDesconto
						WHERE GUID = @GUID AND EmpresaID = @EmpresaID");

                _cn.ComandoSQL.CommandText = strSQL;

                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", classe.GUID));
                // EmpresaID comes from the user rather than from classe, so an object carrying
                // another company's GUID updates nothing.
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TokenID", classe.TokenID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TokenValor", classe.TokenValor));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@MetodoPagamentoID", classe.MetodoPagamentoID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Ativo", classe.Ativo));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Sandbox", classe.Sandbox));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@AceitarPagamentoAposVencimento", classe.AceitarPagamentoAposVencimento));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ConcederDescontoAteVencimento", classe.ConcederDescontoAteVencimento));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@PrazoAposVencimento", classe.PrazoAposVencimento));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@MultaPagamentoAtrasado", classe.MultaPagamentoAtrasado));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@JurosPagamentoAtrasado", classe.JurosPagamentoAtrasado));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@PrazoDesconto", classe.PrazoDesconto));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ValorDesconto", classe.ValorDesconto));

                // The whole update is one statement, and its affected-row count decides whether
                // logging runs.
                ErrorComando _retorno = _cn.ExecutaComando();

                // Logging runs even when the diff is empty, because nothing changed; the log
                // entry's text is then an empty string.
                if (_retorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        AcessoBanco.Logs acessoLogBanco = new AcessoBanco.Logs();

                        SyriVia.Classes.AcessoDados.Logs classeLogs = new AcessoDados.Logs();

                        classeLogs.EmpresaID = _userBO.EmpresaID.Value;
                        classeLogs.CadastroID = _userBO.UserID.Value;

                        // _OLD cannot be null here in practice, since LinhasAfetadas > 0 means the
                        // same GUID and EmpresaID pair matched a row.
                        classeLogs.IDTabela = _OLD.MetodoRecebimentoID;
                        classeLogs.Tabela = "MetodosRecebimento";
                        classeLogs.Tela = "MetodosRecebimento";
                        classeLogs.Log = strLog;
                        classeLogs.IP = _userBO.IP;

                        acessoLogBanco.Insert(classeLogs);
                    }
                    catch { }

                }

                return _retorno;
            }
            else
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
                };
        }

        /// <summary>
        /// Flips the Ativo flag of one row in the database and logs the resulting status.
        /// </summary>
        public ErrorComando UpdateAtivo(Guid GUID)
        {
            if (_userBO != null)
            {
                SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento _OLD = SelectByGUID(GUID);

                // The new status is predicted as the opposite of the stored one. For example, with
                // Ativo true the log says INATIVO, matching what Ativo^1 will write.
                string strLog = _OLD != null ? getLogUpdateAtivo(_OLD.Descricao, !_OLD.Ativo) : "";

                // A bitwise XOR with 1 toggles the bit column in place (1 becomes 0, 0 becomes 1)
                // without first sending the current value.
                string strSQL = @"UPDATE MetodosRecebimento SET Ativo = Ativo^1 WHERE GUID = @GUID AND EmpresaID = @EmpresaID";
                _cn.ComandoSQL.CommandText = strSQL;

                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

                // If the GUID belongs to another company or does not exist, LinhasAfetadas is 0
                // and no log is written.
                ErrorComando _retorno = _cn.ExecutaComando();
                if (_retorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        AcessoBanco.Logs acessoLogBanco = new AcessoBanco.Logs();

                        SyriVia.Classes.AcessoDados.Logs classeLogs = new AcessoDados.Logs();

                        classeLogs.EmpresaID = _userBO.EmpresaID.Value;
                        classeLogs.CadastroID = _userBO.UserID.Value;

                        classeLogs.IDTabela = _OLD.MetodoRecebimentoID;
                        classeLogs.Tabela = "MetodosRecebimento";
                        classeLogs.Tela = "MetodosRecebimento";
                        classeLogs.Log = strLog;
                        classeLogs.IP = _userBO.IP;

                        acessoLogBanco.Insert(classeLogs);
                    }
                    catch { }

                }


                return _retorno;
            }
            else
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação UpdateAtivo. UsuarioBO é NULL."
                };
        }

        /// <summary>
        /// Serves one page of a server-side grid. It applies per-column filters, a global search,
        /// sorting and OFFSET/FETCH paging. It writes recordsTotal and recordsFiltered back into
        /// the request object and returns only the page's rows. Precondition: columns must include
        /// TokenID, TokenValor, MetodoPagamentoID and Descricao with non-null search objects, since
        /// their values are read without null checks.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento> SelectDataToDatatable(SyriVia.BusinessObject.DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
                return null;

            List<SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento> lista = new List<SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento>();

            var strSQL = new StringBuilder();
            string strWhereIn = "";
            // A missing Ativo column or an empty search value leaves the filter off.
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
                if (!(string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value)))
                    strWhereIn = string.Join(",", new string[] { datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("") });
            // Joining a one-element array yields that element unchanged, so the raw text is
            // reduced to integers here before it reaches the SQL.
            strWhereIn = SomenteInteiros(strWhereIn);
            // With value "1,0" this appends " AND mr.Ativo in (1,0)". With "" or only non-numeric
            // items, nothing is appended.
            strWhereIn = (string.IsNullOrEmpty(strWhereIn) ? "" : " AND mr.Ativo in (" + strWhereIn + ")");

            string strWhereIn1 = null;
            // Same pattern as the Ativo filter, but the variable starts as null; an interpolated
            // null adds nothing to strFROM.
            if (datatable.columns.Find(x => x.data == "Sandbox") != null)
                if (!(string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Sandbox").search.value)))
                    strWhereIn1 = string.Join(",", new string[] { datatable.columns.Find(x => x.data == "Sandbox").search.value.GetValue("") });
            strWhereIn1 = SomenteInteiros(strWhereIn1);
            // An empty or null result is kept as is, so no Sandbox condition is added.
            strWhereIn1 = (string.IsNullOrEmpty(strWhereIn1) ? strWhereIn1 : " AND mr.Sandbox in (" + strWhereIn1 + ")");

            // The lower date bound travels in the DataCadastro column's search.value.
            Nullable<DateTime> _minData = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    if (!(string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value)))
                        _minData = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue<Nullable<DateTime>>(null);

            // The upper bound travels in the same column's search.regex; the literal "false" in
            // any letter case is treated as no bound.
            Nullable<DateTime> _maxData = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    if (!(string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex)))
                        if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                            _maxData = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue<Nullable<DateTime>>(null);

            // Shared by the count query and the page query, so both apply identical filters. The
            // date bounds compare only the date part and include both ends. An empty-string text
            // parameter becomes LIKE '%%', which matches any non-null value. The global search
            // also looks at the description of the linked MetodosPagamento row.
            string strFROM = $@"       FROM MetodosRecebimento mr WITH (NOLOCK) 
								INNER JOIN Users uc WITH (NOLOCK) on uc.UserID = mr.CadastroID
                                WHERE mr.EmpresaID = @EmpresaID
								{(_minData != null ? " AND CAST(mr.DataCadastro AS DATE) >= '" + _minData.Value.ToString("yyyy-MM-dd") + "' " : "")}
								{(_maxData != null ? " AND CAST(mr.DataCadastro AS DATE) <= '" + _maxData.Value.ToString("yyyy-MM-dd") + "' " : "")}
                                {strWhereIn}
								{strWhereIn1}
								AND (@TokenID IS NULL OR mr.TokenID LIKE '%' + @TokenID + '%' )
								AND (@TokenValor IS NULL OR mr.TokenValor LIKE '%' + @TokenValor + '%' )
								AND (@Descricao IS NULL OR mr.Descricao LIKE '%' + @Descricao + '%' )
								AND (@MetodoPagamentoID IS NULL OR mr.MetodoPagamentoID LIKE '%' + @MetodoPagamentoID + '%' )
								AND (@Search = '' 
                                    OR mr.TokenID LIKE '%' + @Search + '%' 
                                    OR mr.TokenValor LIKE '%' + @Search + '%'
                                    OR mr.Descricao LIKE '%' + @Search + '%'
									OR ((SELECT Descricao FROM MetodosPagamento WHERE MetodoPagamentoID = mr.MetodoPagamentoID) LIKE '%' + @Search + '%')
									)
                                ";

            // The unfiltered-by-page total is counted only on the first request, when recordsTotal
            // is still 0. Later pages reuse the number the client sends back.
            if (datatable.recordsTotal == 0)
            {
                strSQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                strSQL.AppendLine(strFROM + "); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every row carries the full
            // filtered count. For example, start 20 and length 10 over 57 matches return 10 rows,
            // each with Resultados 57.
            strSQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
				mr.MetodoRecebimentoID,
				mr.GUID,
				mr.TokenID,
				mr.TokenValor,
				mr.MetodoPagamentoID,
				mr.Descricao,
				mr.Ativo,
				mr.Sandbox,
				mr.DataCadastro,
				uc.Nome AS Cadastro,
				(SELECT Descricao FROM MetodosPagamento WHERE MetodoPagamentoID = mr.MetodoPagamentoID) AS MetodoPgtoStr
                ");

            // strFROM is appended a second time so the page query uses the same joins and filters
            // as the count.
            strSQL.AppendLine(strFROM);

            // Only the first sort column is honoured, even if several are sent.
            if (datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                // order.column is an index into the columns list, so it must be within its range.
                var c = datatable.columns[order.column];

                string orderColumn = c.data;

                // GUID has no natural order, so sorting by it sorts by the identity column
                // instead.
                if (c.data == "GUID")
                    orderColumn = "mr.MetodoRecebimentoID";

                // ColunaOrdenacao lets only plain identifiers through and falls back to ordinal 1.
                // DirecaoOrdenacao turns anything other than ASC into DESC.
                strSQL.AppendLine($@"ORDER BY {ColunaOrdenacao(orderColumn)} {DirecaoOrdenacao(order.dir)} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // With no sort requested, the query orders by the identity column.
                strSQL.AppendLine($@"ORDER BY mr.MetodoRecebimentoID DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = strSQL.ToString();

            // This is the only company filter, and it is applied inside strFROM to both the count
            // and the page.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

            // start and length map directly to OFFSET and FETCH NEXT, so length must be positive
            // for the FETCH clause.
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);

            // Produces the trimmed global search text or "", and "" disables the global search
            // through the @Search = '' test.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.search != null) ? ((!string.IsNullOrEmpty(datatable.search.value)) ? (datatable.search.value.Trim() == null ? "" : datatable.search.value.Trim()) : "") : "");
            // A null column value becomes "". The result is the trimmed text or "", never DBNull,
            // so the IS NULL branch in the SQL is not taken.
            _cn.ComandoSQL.Parameters.AddWithValue("@TokenID", (datatable.columns.Find(x => x.data == "TokenID").search.value != null) ? (datatable.columns.Find(x => x.data == "TokenID").search.value.Trim() == null ? "" : datatable.columns.Find(x => x.data == "TokenID").search.value.Trim()) : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@TokenValor", (datatable.columns.Find(x => x.data == "TokenValor").search.value != null) ? (datatable.columns.Find(x => x.data == "TokenValor").search.value.Trim() == null ? "" : datatable.columns.Find(x => x.data == "TokenValor").search.value.Trim()) : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@MetodoPagamentoID", (datatable.columns.Find(x => x.data == "MetodoPagamentoID").search.value != null) ? (datatable.columns.Find(x => x.data == "MetodoPagamentoID").search.value.Trim() == null ? "" : datatable.columns.Find(x => x.data == "MetodoPagamentoID").search.value.Trim()) : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", (datatable.columns.Find(x => x.data == "Descricao").search.value != null) ? (datatable.columns.Find(x => x.data == "Descricao").search.value.Trim() == null ? "" : datatable.columns.Find(x => x.data == "Descricao").search.value.Trim()) : "");

            ErrorComando _retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref _retorno);

            // A failed query or an empty page leaves the list empty and the counters unchanged.
            if (_retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento classe = new SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento();
                    classe.MetodoRecebimentoID = Int64.Parse(dr["MetodoRecebimentoID"].ToString());
                    classe.GUID = (Guid)dr["GUID"];
                    classe.TokenID = dr["TokenID"].ToString();
                    classe.TokenValor = dr["TokenValor"].ToString();
                    classe.MetodoPagamentoID = (Int64)dr["MetodoPagamentoID"];
                    classe.Descricao = dr["Descricao"].ToString();
                    classe.Ativo = (bool)dr["Ativo"];
                    classe.Sandbox = (bool)dr["Sandbox"];
                    classe.DataCadastro = (DateTime)dr["DataCadastro"];
                    classe.Cadastro = dr["Cadastro"].ToString();
                    classe.MetodoPgtoStr = dr["MetodoPgtoStr"].ToString();
                    lista.Add(classe);
                }
                // Every row carries the same totals, so row 0 is enough. These values go back to
                // the caller through the request object.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<Int64>(0);
                // This is the filtered count across all pages, not the number of rows in this
                // page.
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<Int64>(0);
            }
            // Never null once a user is present; an empty list means no rows or a failed query.
            return lista;
        }

        /// <summary>
        /// Loads one row by identity within the user's company, without the author name or
        /// payment-method description. Returns null when no user is set, the query fails, or no row
        /// matches.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento SelectByID(Int64 MetodoRecebimentoID)
        {
            if (_userBO == null)
                return null;

            string strSQL = string.Format(@"
				SELECT MetodoRecebimentoID, GUID, EmpresaID, TokenID, TokenValor, MetodoPagamentoID, Descricao, Ativo, Sandbox, 
				AceitarPagamentoAposVencimento, ConcederDescontoAteVencimento, PrazoAposVencimento, MultaPagamentoAtrasado, 
				JurosPagamentoAtrasado, PrazoDesconto, ValorDesconto, CadastroID, DataCadastro
				FROM MetodosRecebimento WITH (NOLOCK)
				WHERE MetodoRecebimentoID = @MetodoRecebimentoID AND EmpresaID = @EmpresaID");

            _cn.ComandoSQL.CommandText = strSQL;

            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@MetodoRecebimentoID", MetodoRecebimentoID));
            // Scoping to the company means an identity belonging to another company yields null.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

            ErrorComando _retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref _retorno);

            // The unboxing casts require the column types to match exactly. For example, (int) on
            // a bigint column throws InvalidCastException, and a NULL in any cast column throws as
            // well.
            if (_retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                // Only row 0 is read; the identity makes at most one row possible.
                return new SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento()
                {
                    MetodoRecebimentoID = Int64.Parse(dt.Rows[0]["MetodoRecebimentoID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    TokenID = dt.Rows[0]["TokenID"].ToString(),
                    TokenValor = dt.Rows[0]["TokenValor"].ToString(),
                    MetodoPagamentoID = (Int64)dt.Rows[0]["MetodoPagamentoID"],
                    Descricao = dt.Rows[0]["Descricao"].ToString(),
                    Ativo = (bool)dt.Rows[0]["Ativo"],
                    Sandbox = (bool)dt.Rows[0]["Sandbox"],
                    AceitarPagamentoAposVencimento = (bool)dt.Rows[0]["AceitarPagamentoAposVencimento"],
                    ConcederDescontoAteVencimento = (bool)dt.Rows[0]["ConcederDescontoAteVencimento"],
                    PrazoAposVencimento = (int)dt.Rows[0]["PrazoAposVencimento"],
                    MultaPagamentoAtrasado = (decimal)dt.Rows[0]["MultaPagamentoAtrasado"],
                    JurosPagamentoAtrasado = (decimal)dt.Rows[0]["JurosPagamentoAtrasado"],
                    PrazoDesconto = (int)dt.Rows[0]["PrazoDesconto"],
                    ValorDesconto = (decimal)dt.Rows[0]["ValorDesconto"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
                };
            }
            // Shared fallback for a failed query and for no match.
            return null;
        }

        /// <summary>
        /// Loads one row by GUID within the user's company. It adds the author's name and the
        /// linked payment-method description. Delete, Update and UpdateAtivo use it to capture the
        /// row before changing it.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
                return null;

            // The INNER JOIN on Users drops a row whose CadastroID has no matching user, so such a
            // row is reported as not found.
            string strSQL = string.Format(@"
				SELECT mr.MetodoRecebimentoID, mr.GUID, mr.EmpresaID, mr.TokenID, mr.TokenValor, mr.MetodoPagamentoID, mr.Descricao, mr.Ativo, mr.Sandbox, 
				mr.AceitarPagamentoAposVencimento, mr.ConcederDescontoAteVencimento, mr.PrazoAposVencimento, mr.MultaPagamentoAtrasado, 
				mr.JurosPagamentoAtrasado, mr.PrazoDesconto, mr.ValorDesconto, mr.CadastroID, mr.DataCadastro, uc.Nome as Cadastro,
				(SELECT Descricao FROM MetodosPagamento WHERE MetodoPagamentoID = mr.MetodoPagamentoID) AS MetodoPgtoStr
				FROM MetodosRecebimento mr WITH (NOLOCK)
				INNER JOIN Users uc WITH (NOLOCK) on uc.UserID = mr.CadastroID
				WHERE mr.GUID = @GUID AND mr.EmpresaID = @EmpresaID");

            _cn.ComandoSQL.CommandText = strSQL;

            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

            ErrorComando _retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref _retorno);

            if (_retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                // MetodoPgtoStr comes from a scalar subquery; with no matching MetodosPagamento
                // row it is DBNull, and ToString turns that into "".
                return new SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento()
                {
                    MetodoRecebimentoID = Int64.Parse(dt.Rows[0]["MetodoRecebimentoID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    TokenID = dt.Rows[0]["TokenID"].ToString(),
                    TokenValor = dt.Rows[0]["TokenValor"].ToString(),
                    MetodoPagamentoID = (Int64)dt.Rows[0]["MetodoPagamentoID"],
                    Descricao = dt.Rows[0]["Descricao"].ToString(),
                    Ativo = (bool)dt.Rows[0]["Ativo"],
                    Sandbox = (bool)dt.Rows[0]["Sandbox"],
                    AceitarPagamentoAposVencimento = (bool)dt.Rows[0]["AceitarPagamentoAposVencimento"],
                    ConcederDescontoAteVencimento = (bool)dt.Rows[0]["ConcederDescontoAteVencimento"],
                    PrazoAposVencimento = (int)dt.Rows[0]["PrazoAposVencimento"],
                    MultaPagamentoAtrasado = (decimal)dt.Rows[0]["MultaPagamentoAtrasado"],
                    JurosPagamentoAtrasado = (decimal)dt.Rows[0]["JurosPagamentoAtrasado"],
                    PrazoDesconto = (int)dt.Rows[0]["PrazoDesconto"],
                    ValorDesconto = (decimal)dt.Rows[0]["ValorDesconto"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                    Cadastro = dt.Rows[0]["Cadastro"].ToString(),
                    MetodoPgtoStr = dt.Rows[0]["MetodoPgtoStr"].ToString()
                };
            }
            return null;
        }

        /// <summary>
        /// Returns every row whose XYZ column equals the given value; the value's CLR type
        /// determines the SqlParameter type. Returns null, not an empty list, when nothing matches.
        /// </summary>
        public List<Classes.AcessoDados.Cadastros.MetodosRecebimento> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
                return null;
            string strSQL = string.Format(@"
				SELECT MetodoRecebimentoID, GUID, EmpresaID, TokenID, TokenValor, MetodoPagamentoID, Descricao, Ativo, Sandbox, 
				AceitarPagamentoAposVencimento, ConcederDescontoAteVencimento, PrazoAposVencimento, MultaPagamentoAtrasado, 
				JurosPagamentoAtrasado, PrazoDesconto, ValorDesconto, CadastroID, DataCadastro
				FROM MetodosRecebimento WITH (NOLOCK)
				WHERE XYZ = @XYZ");

            _cn.ComandoSQL.CommandText = strSQL;

            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@XYZ", XYZ));

            ErrorComando _retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref _retorno);
            // A failed query and a query with zero rows look the same to the caller: both return
            // null.
            if (_retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                var lista = new List<SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento>();
                foreach (DataRow dr in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento classe = new SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento();
                    classe.MetodoRecebimentoID = Int64.Parse(dr["MetodoRecebimentoID"].ToString());
                    classe.GUID = (Guid)dr["GUID"];
                    classe.EmpresaID = (int)dr["EmpresaID"];
                    classe.TokenID = dr["TokenID"].ToString();
                    classe.TokenValor = dr["TokenValor"].ToString();
                    classe.MetodoPagamentoID = (Int64)dr["MetodoPagamentoID"];
                    classe.Descricao = dr["Descricao"].ToString();
                    classe.Ativo = (bool)dr["Ativo"];
                    classe.Sandbox = (bool)dr["Sandbox"];
                    classe.AceitarPagamentoAposVencimento = (bool)dr["AceitarPagamentoAposVencimento"];
                    classe.ConcederDescontoAteVencimento = (bool)dr["ConcederDescontoAteVencimento"];
                    classe.PrazoAposVencimento = (int)dr["PrazoAposVencimento"];
                    classe.MultaPagamentoAtrasado = (decimal)dr["MultaPagamentoAtrasado"];
                    classe.JurosPagamentoAtrasado = (decimal)dr["JurosPagamentoAtrasado"];
                    classe.PrazoDesconto = (int)dr["PrazoDesconto"];
                    classe.ValorDesconto = (decimal)dr["ValorDesconto"];
                    classe.CadastroID = (int)dr["CadastroID"];
                    classe.DataCadastro = (DateTime)dr["DataCadastro"];
                    lista.Add(classe);
                }
                return lista;
            }
            // Unlike SelectDataToDatatable, this method returns null rather than an empty list
            // when there are no rows.
            return null;
        }

        /// <summary>
        /// Builds the full filtered list for printing from a dynamic filter object: no paging, and
        /// the count is always computed. Its filters mirror the grid query, but they are read from
        /// named members such as Status, Sandbox, DataIni, DataFim, Search, Order and OrderColumn.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento> SelectDataToDatatablePrint(dynamic datatable)
        {
            if (_userBO == null)
                return null;

            List<SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento> lista = new List<SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento>();

            var strSQL = new StringBuilder();

            string strWhereIn = "";
            // Status feeds the Ativo filter; the value passes through SNExtensions.GetValue and
            // then SomenteInteiros before reaching SQL.
            if (datatable.Status != null)
                strWhereIn = string.Join(",", SNExtensions.GetValue<string>(datatable.Status, ""));
            strWhereIn = SomenteInteiros(strWhereIn);
            strWhereIn = (string.IsNullOrEmpty(strWhereIn) ? "" : "AND mr.Ativo in (" + strWhereIn + ")");

            string strWhereIn1 = null;
            // Both checks run on the dynamic value, so Sandbox is expected to be a string at
            // runtime.
            if (datatable.Sandbox != null && !string.IsNullOrEmpty(datatable.Sandbox))
                strWhereIn1 = string.Join(",", SNExtensions.GetValue<string>(datatable.Sandbox, ""));
            strWhereIn1 = SomenteInteiros(strWhereIn1);
            strWhereIn1 = (string.IsNullOrEmpty(strWhereIn1) ? strWhereIn1 : " AND mr.Sandbox in (" + strWhereIn1 + ")");

            Nullable<DateTime> _minData = null;
            // DataIni and DataFim are the inclusive lower and upper date bounds, compared on the
            // date part only.
            if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni))
                _minData = SNExtensions.GetValue<Nullable<DateTime>>(datatable.DataIni, null);

            Nullable<DateTime> _maxData = null;
            if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim))
                _maxData = SNExtensions.GetValue<Nullable<DateTime>>(datatable.DataFim, null);

            // Same filter text as the grid query, so both screens return the same set of rows for
            // the same criteria.
            string strFROM = $@"       FROM MetodosRecebimento mr WITH (NOLOCK)
								INNER JOIN Users uc WITH (NOLOCK) on uc.UserID = mr.CadastroID
                                WHERE mr.EmpresaID = @EmpresaID
								{(_minData != null ? " AND CAST(mr.DataCadastro AS DATE) >= '" + _minData.Value.ToString("yyyy-MM-dd") + "' " : "")}
								{(_maxData != null ? " AND CAST(mr.DataCadastro AS DATE) <= '" + _maxData.Value.ToString("yyyy-MM-dd") + "' " : "")}
                                {strWhereIn}
								{strWhereIn1}
								AND (@TokenID IS NULL OR mr.TokenID LIKE '%' + @TokenID + '%' )
								AND (@TokenValor IS NULL OR mr.TokenValor LIKE '%' + @TokenValor + '%' )
								AND (@Descricao IS NULL OR mr.Descricao LIKE '%' + @Descricao + '%' )
								AND (@MetodoPagamentoID IS NULL OR mr.MetodoPagamentoID LIKE '%' + @MetodoPagamentoID + '%' )
								AND (@Search = '' 
                                    OR mr.TokenID LIKE '%' + @Search + '%' 
                                    OR mr.TokenValor LIKE '%' + @Search + '%'
                                    OR mr.Descricao LIKE '%' + @Search + '%'
									OR ((SELECT Descricao FROM MetodosPagamento WHERE MetodoPagamentoID = mr.MetodoPagamentoID) LIKE '%' + @Search + '%')
									)
                                ";
            // Always computed here, since there is no client-held total to reuse.
            strSQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            strSQL.AppendLine(strFROM + "); ");

            // Selects all stored columns plus the author's name and the payment-method description
            // for the print layout.
            strSQL.AppendLine($@"
				SELECT @QuantidadeTotal AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                mr.MetodoRecebimentoID, mr.GUID, mr.EmpresaID, mr.TokenID, mr.TokenValor, mr.MetodoPagamentoID, mr.Descricao, 
				mr.Ativo, mr.Sandbox, mr.AceitarPagamentoAposVencimento, mr.ConcederDescontoAteVencimento,mr.PrazoAposVencimento, 
				mr.MultaPagamentoAtrasado, mr.JurosPagamentoAtrasado, mr.PrazoDesconto, mr.ValorDesconto, mr.CadastroID, mr.DataCadastro, uc.Nome as Cadastro,
				(SELECT Descricao FROM MetodosPagamento WHERE MetodoPagamentoID = mr.MetodoPagamentoID) AS MetodoPgtoStr
                ");

            strSQL.AppendLine(strFROM);

            // Sorting is applied only when a direction is given; OrderColumn alone is ignored.
            if (datatable.Order != null)
            {
                var order = (string)datatable.OrderColumn;

                // Maps GUID to the identity column, as the grid query does, but without the mr.
                // prefix.
                if ((string)datatable.OrderColumn == "GUID")
                    order = "MetodoRecebimentoID";

                // Without OFFSET/FETCH, every matching row is returned.
                strSQL.AppendLine($@"ORDER BY {ColunaOrdenacao(order)} {DirecaoOrdenacao((string)datatable.Order)} ");
            }
            else
            {
                // Ordinal 1 refers to the first select-list column, QuantidadeTotal.
                strSQL.AppendLine("ORDER BY 1 ASC ");
            }

            _cn.ComandoSQL.CommandText = strSQL.ToString();

            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

            // The same trimming and empty-string defaults as the grid; with dynamic members, a
            // null check is the only type check.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.Search != null) ? ((!string.IsNullOrEmpty(datatable.Search)) ? (datatable.Search.Trim() == null ? "" : datatable.Search.Trim()) : "") : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@TokenID", (datatable.TokenID != null) ? (datatable.TokenID.Trim() == null ? "" : datatable.TokenID.Trim()) : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@TokenValor", (datatable.TokenValor != null) ? (datatable.TokenValor.Trim() == null ? "" : datatable.TokenValor.Trim()) : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@MetodoPagamentoID", (datatable.MetodoPagamentoID != null) ? (datatable.MetodoPagamentoID.Trim() == null ? "" : datatable.MetodoPagamentoID.Trim()) : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", (datatable.Descricao != null) ? (datatable.Descricao.Trim() == null ? "" : datatable.Descricao.Trim()) : "");

            ErrorComando _retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref _retorno);

            // On failure or no rows the list stays empty, and an empty list is returned.
            if (_retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento classe = new SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento();
                    classe.MetodoRecebimentoID = Int64.Parse(dr["MetodoRecebimentoID"].ToString());
                    classe.GUID = (Guid)dr["GUID"];
                    classe.EmpresaID = (int)dr["EmpresaID"];
                    classe.TokenID = dr["TokenID"].ToString();
                    classe.TokenValor = dr["TokenValor"].ToString();
                    classe.MetodoPagamentoID = Int64.Parse(dr["MetodoPagamentoID"].ToString());
                    classe.Descricao = dr["Descricao"].ToString();
                    classe.Ativo = (bool)dr["Ativo"];
                    classe.Sandbox = (bool)dr["Sandbox"];
                    classe.AceitarPagamentoAposVencimento = (bool)dr["AceitarPagamentoAposVencimento"];
                    classe.ConcederDescontoAteVencimento = (bool)dr["ConcederDescontoAteVencimento"];
                    classe.PrazoAposVencimento = (int)dr["PrazoAposVencimento"];
                    classe.MultaPagamentoAtrasado = (decimal)dr["MultaPagamentoAtrasado"];
                    classe.JurosPagamentoAtrasado = (decimal)dr["JurosPagamentoAtrasado"];
                    classe.PrazoDesconto = (int)dr["PrazoDesconto"];
                    classe.ValorDesconto = (decimal)dr["ValorDesconto"];
                    classe.Cadastro = dr["Cadastro"].ToString();
                    classe.CadastroID = (int)dr["CadastroID"];
                    classe.DataCadastro = (DateTime)dr["DataCadastro"];
                    classe.MetodoPgtoStr = dr["MetodoPgtoStr"].ToString();
                    lista.Add(classe);
                }
            }
            // Never null once a user is present.
            return lista;
        }
        /// <summary>
        /// Supplies option pairs (ID, description) from MetodosPagamento for a searchable dropdown.
        /// The results are filtered by the typed text, and the currently selected value is always
        /// included. When nothing is found, it returns a single placeholder option with an empty
        /// ID.
        /// </summary>
        public List<SelectizeAjaxPostModelBOOutput> SelectDataToSelectize(SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO == null)
                return null;

            List<SelectizeAjaxPostModelBOOutput> list = new List<SelectizeAjaxPostModelBOOutput>();

            StringBuilder strSQL = new StringBuilder();
            strSQL = strSQL.AppendLine($@"
				                    SELECT mp.MetodoPagamentoID, mp.Descricao 
									FROM MetodosPagamento mp WITH (NOLOCK)
									WHERE 1 = 1 ");
            // The text filter and its parameter are added together, so @Text exists only when the
            // SQL refers to it.
            if (!string.IsNullOrEmpty(selectize.inputText))
            {
                strSQL.AppendLine(@"AND (
                                            (COALESCE(@Text, '') = '' OR mp.Descricao LIKE '%' + @Text + '%')
                                         )");
                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
            }
            // The UNION adds the row of the currently selected ID even when it does not match the
            // typed text. UNION also removes the duplicate when it does match.
            if (!string.IsNullOrEmpty(selectize.inputValue))
            {
                strSQL.AppendLine(@"
                UNION
				SELECT mp.MetodoPagamentoID, mp.Descricao 
				FROM MetodosPagamento mp WITH (NOLOCK)
				WHERE mp.MetodoPagamentoID = @Value");
                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
            }

            // In a UNION this ORDER BY applies to the combined result.
            strSQL.AppendLine("ORDER BY mp.MetodoPagamentoID");

            _cn.ComandoSQL.CommandText = strSQL.ToString();

            ErrorComando _retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref _retorno);

            // On success with rows, the list is returned directly and the placeholder is never
            // added.
            if (_retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    SelectizeAjaxPostModelBOOutput select = new SelectizeAjaxPostModelBOOutput();
                    select.Text = dr["Descricao"].ToString();
                    select.ID = dr["MetodoPagamentoID"].ToString();
                    list.Add(select);
                }

                return list;
            }
            // Reached only when the query failed or returned no rows, so the list here is always
            // empty.
            if (list == null || list.Count == 0)
            {
                SelectizeAjaxPostModelBOOutput select = new SelectizeAjaxPostModelBOOutput();
                select.Text = "Nenhum método de pagamento cadastrado!";
                select.ID = "";
                list.Add(select);
            }
            return list;


        }

        /// <summary>
        /// Reports whether another row already uses this exact description. Pass the row's own GUID
        /// when editing so that row is not counted, or null when inserting. It does not check for a
        /// user, and a failed query returns false.
        /// </summary>
        public bool VerifyDescriptionExist(string Descricao, Nullable<Guid> GUID)
        {
            // @GUID IS NULL matches every row; otherwise GUID <> @GUID excludes the row being
            // edited. Either way, any row with an equal description makes the result true.
            string strSQL = @"
                                    SELECT MetodoRecebimentoID
									FROM MetodosRecebimento
									WHERE Descricao = @Descricao
									  AND (
											@GUID IS NULL
											OR GUID <> @GUID
										  )
                                ";

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Descricao", Descricao));
            // A null Nullable<Guid> is sent as a SQL NULL, which makes the first branch of the OR
            // true.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));


            ErrorComando _retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref _retorno);

            // Only existence matters; the selected identities are not read.
            if (_retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                return true;
            }
            return false;
        }

        #region[SQL]
        /// <summary>
        /// Keeps only the comma-separated items that parse as int and rejoins them with commas.
        /// Example: " 1, x ,0" becomes "1,0". Null or "" is returned unchanged, and input with no
        /// valid items becomes "".
        /// </summary>
        private static string SomenteInteiros(string valores)
        {
            if (string.IsNullOrEmpty(valores))
                return valores;

            List<string> itens = new List<string>();
            // Each item is trimmed before parsing, and re-emitting the parsed number normalises
            // it, so "01" becomes "1".
            foreach (string item in valores.Split(','))
            {
                if (int.TryParse(item.Trim(), out int numero))
                    itens.Add(numero.ToString());
            }
            return string.Join(",", itens);
        }

        /// <summary>
        /// Lets a sort column into the SQL text only if it is a plain identifier, optionally dotted
        /// like mr.Descricao. Anything else is replaced by the ordinal 1.
        /// </summary>
        private static string ColunaOrdenacao(string coluna)
        {
            // Must start with a letter or underscore and contain only letters, digits, underscores
            // and dots. Spaces, commas, quotes and brackets all fail the match.
            if (!string.IsNullOrEmpty(coluna) && Regex.IsMatch(coluna, @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
                return coluna;
            return "1";
        }

        /// <summary>
        /// Returns "ASC" only for asc in any letter case after trimming. Null, "", "desc" and any
        /// other text give "DESC".
        /// </summary>
        private static string DirecaoOrdenacao(string direcao)
        {
            return string.Equals((direcao ?? "").Trim(), "ASC", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
        }
        #endregion

        #region[LOG]
        /// <summary>
        /// Builds the delete message, e.g. "Metodos de Recebimento 'Pix' excluído."
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder _str = new StringBuilder();

            _str.Append(strItem + " '" + Nome + "' excluído.");

            return _str.ToString();
        }

        /// <summary>
        /// Builds the insert message, in the same form as the delete message but ending in
        /// inserido.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder _str = new StringBuilder();

            _str.Append(strItem + " '" + Nome + "' inserido.");

            return _str.ToString();
        }

        /// <summary>
        /// Builds one line per changed field, each ending in a newline, with a header naming the
        /// new description. It returns "" when no compared field differs. Example: Descricao A to B
        /// gives "Metodos de Recebimento 'B' alterado:" followed by "Descricao do metodos de
        /// recebimento alterado de 'A' para 'B'."
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento OLD, SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento NEW)
        {
            StringBuilder _str = new StringBuilder();

            // String comparison with != is ordinal and case-sensitive, so a change in letter case
            // alone is logged.
            if (OLD.TokenID != NEW.TokenID)
            {
                _str.Append("TokenID do " + strItem.ToLower() + " alterado de '" + OLD.TokenID + "' para '" + NEW.TokenID + "'.\n");
            }
            if (OLD.TokenValor != NEW.TokenValor)
            {
                _str.Append("TokenValor do " + strItem.ToLower() + " alterado de '" + OLD.TokenValor + "' para '" + NEW.TokenValor + "'.\n");
            }
            if (OLD.MetodoPagamentoID != NEW.MetodoPagamentoID)
            {
                _str.Append("MetodoPagamentoID do " + strItem.ToLower() + " alterado de '" + OLD.MetodoPagamentoID.ToString() + "' para '" + NEW.MetodoPagamentoID.ToString() + "'.\n");
            }
            if (OLD.Descricao != NEW.Descricao)
            {
                _str.Append("Descricao do " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");
            }
            // The status line names the record by its old description and states the new status as
            // ATIVO or INATIVO rather than as old and new values.
            if (OLD.Ativo != NEW.Ativo)
            {
                _str.Append("Status do " + strItem + " '" + OLD.Descricao + "' alterado para '" + (NEW.Ativo ? "ATIVO" : "INATIVO") + "'.\n");
            }
            if (OLD.Sandbox != NEW.Sandbox)
            {
                _str.Append("Sandbox do " + strItem.ToLower() + " alterado de '" + OLD.Sandbox.ToString() + "' para '" + NEW.Sandbox.ToString() + "'.\n");
            }
            if (OLD.AceitarPagamentoAposVencimento != NEW.AceitarPagamentoAposVencimento)
            {
                _str.Append("AceitarPagamentoAposVencimento do " + strItem.ToLower() + " alterado de '" + OLD.AceitarPagamentoAposVencimento.ToString() + "' para '" + NEW.AceitarPagamentoAposVencimento.ToString() + "'.\n");
            }
            if (OLD.ConcederDescontoAteVencimento != NEW.ConcederDescontoAteVencimento)
            {
                _str.Append("ConcederDescontoAteVencimento do " + strItem.ToLower() + " alterado de '" + OLD.ConcederDescontoAteVencimento.ToString() + "' para '" + NEW.ConcederDescontoAteVencimento.ToString() + "'.\n");
            }
            if (OLD.PrazoAposVencimento != NEW.PrazoAposVencimento)
            {
                _str.Append("PrazoAposVencimento do " + strItem.ToLower() + " alterado de '" + OLD.PrazoAposVencimento.ToString() + "' para '" + NEW.PrazoAposVencimento.ToString() + "'.\n");
            }
            if (OLD.MultaPagamentoAtrasado != NEW.MultaPagamentoAtrasado)
            {
                _str.Append("MultaPagamentoAtrasado do " + strItem.ToLower() + " alterado de '" + OLD.MultaPagamentoAtrasado.ToString() + "' para '" + NEW.MultaPagamentoAtrasado.ToString() + "'.\n");
            }
            if (OLD.JurosPagamentoAtrasado != NEW.JurosPagamentoAtrasado)
            {
                _str.Append("JurosPagamentoAtrasado do " + strItem.ToLower() + " alterado de '" + OLD.JurosPagamentoAtrasado.ToString() + "' para '" + NEW.JurosPagamentoAtrasado.ToString() + "'.\n");
            }
            if (OLD.PrazoDesconto != NEW.PrazoDesconto)
            {
                _str.Append("PrazoDesconto do " + strItem.ToLower() + " alterado de '" + OLD.PrazoDesconto.ToString() + "' para '" + NEW.PrazoDesconto.ToString() + "'.\n");
            }
            if (OLD.ValorDesconto != NEW.ValorDesconto)
            {
                _str.Append("ValorDesconto do " + strItem.ToLower() + " alterado de '" + OLD.ValorDesconto.ToString() + "' para '" + NEW.ValorDesconto.ToString() + "'.\n");
            }
            // The header is inserted only after the diff is known, so an unchanged record yields
            // an empty string instead of a bare header.
            if (_str.ToString() != "")
            {
                _str.Insert(0, strItem + " '" + NEW.Descricao + "' alterado:\n");
            }

            return _str.ToString();
        }

        /// <summary>
        /// Formats the status-change message. UpdateAtivo passes the predicted new status, not the
        /// stored one.
        /// </summary>
        private string getLogUpdateAtivo(string Nome, bool Ativo)
        {
            StringBuilder _str = new StringBuilder();

            _str.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");

            return _str.ToString();
        }
        #endregion
    }
}
