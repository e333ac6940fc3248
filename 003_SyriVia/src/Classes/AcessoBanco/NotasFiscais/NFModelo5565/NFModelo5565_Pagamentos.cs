/*
 * Stores, changes, deletes and reads payment rows of the NFModelo5565_Pagamentos table over one
 * shared Connection, and writes an audit record after each successful insert, update or delete.
 * Every public method first checks the user object given to the constructor: without one, writers
 * return a failed ErrorComando and readers return null. Each call sets the CommandText of the
 * shared _cn.ComandoSQL and adds its parameters before running it. Update and Delete first run
 * SelectByGUID on that same connection, so the row is read before it changes. The private getLog
 * helpers build the audit text that goes into the log record.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    /// <summary>
    /// Data-access class for payment rows; the entity it moves in and out is the like-named class
    /// under Classes.AcessoDados.NotasFiscais.NFModelo5565.
    /// </summary>
    public class NFModelo5565_Pagamentos
    {
        /// <summary>
        /// Connection shared by every method of the instance; each call rewrites its CommandText
        /// and adds its own parameters before running it.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Current user; its EmpresaID, UserID and IP go into audit records, and a null value makes
        /// every public method stop early.
        /// </summary>
        SyriVia.BusinessObject.UsuarioBO _userBO;

        /// <summary>
        /// Set by Insert: reset to 0 before the command runs and set to the generated ID only when
        /// the OUTPUT row comes back, so 0 after Insert means nothing was read.
        /// </summary>
        long _id;
        public long _ID { get { return _id; } set { _id = value; } }

        /// <summary>
        /// Class name used as the subject of every audit message built in the Dados Fixos region.
        /// </summary>
        string strItem = typeof(NFModelo5565_Pagamentos).Name;
        /// <summary>
        /// The user object is optional here, but every public method returns a failure value when
        /// it was left null.
        /// </summary>
        public NFModelo5565_Pagamentos(SyriVia.BusinessObject.UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes the row with the given GUID and logs the deletion when at least one row was
        /// removed.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            // Without a user, no SQL runs and the caller gets LinhasAfetadas -1 and Success false.
            if (_userBO != null)
            {
                //voltando dados para o log e trazendo os dados do cadastro completos
                var oClasse = SelectByGUID(GUID);

                //montando o log
                var strLog = getLogDelete(oClasse?.Descricao);

                // The row is read before this statement runs, so its Descricao and ID can still go
                // into the log after it is gone; if no row is found, the log message has an empty
                // name between the quotes.
                var strSQL = string.Format(@"DELETE FROM NFModelo5565_Pagamentos WHERE @GUID = GUID");
                _cn.ComandoSQL.CommandText = strSQL;
                // The GUID is sent as a parameter, not joined into the SQL text.
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));

                // ExecutaComando returns the affected row count in LinhasAfetadas, which decides
                // whether an audit record is written.
                ErrorComando retorno = _cn.ExecutaComando(false);

                // Zero affected rows (unknown GUID) returns the result unchanged and writes no
                // log.
                if (retorno.LinhasAfetadas > 0)
                {
                    // Any exception while building or writing the audit record is discarded, so
                    // the returned result reflects only the DELETE.
                    try
                    {
                        Logs lg = new Logs();
                        Classes.AcessoDados.Logs Log = new Classes.AcessoDados.Logs();
                        Log.EmpresaID = _userBO.EmpresaID.Value;
                        Log.CadastroID = _userBO.UserID.Value;
                        Log.IDTabela = oClasse.ID;
                        Log.Tabela = typeof(NFModelo5565_Pagamentos).Name;
                        Log.Tela = typeof(NFModelo5565_Pagamentos).Name;
                        Log.Log = strLog;
                        Log.IP = _userBO.IP;
                        lg.Insert(Log);
                    }
                    catch { }
                }
                // The ErrorComando from the DELETE is returned as is; logging has no effect on it.
                return retorno;
            }
            else
            {
                // Same failure shape as Insert and Update, so callers can test Success or
                // LinhasAfetadas the same way for all three.
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Inserts a payment, writes the database-generated ID and GUID back into the passed
        /// object, stores the ID in _ID, and logs the insert.
        /// </summary>
        public ErrorComando Insert(Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos classe)
        {
            if (_userBO != null)
            {
                //montando o log
                var strLog = getLogInsert(classe.Descricao);

                // The OUTPUT clause makes the INSERT return the new ID and GUID as a result set,
                // which is why it runs through ExecutaSelect below and not ExecutaComando.
                var strSQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_Pagamentos", "ID", string.Format(@"
					INSERT INTO NFModelo5565_Pagamentos
						(NotaFiscalID, FormaPagamento, MeioPagamento, ValorPagamento, Descricao, TipoIntegracaoTEF_POS, CnpjOperadora, BandeiraOperadora, NumeroOperacao, CnpjBeneficiario, IdentificacaoTerminalPagamento, CadastroID)
					OUTPUT INSERTED.ID, INSERTED.GUID
					VALUES
						(@NotaFiscalID, @FormaPagamento, @MeioPagamento, @ValorPagamento, @Descricao, @TipoIntegracaoTEF_POS, @CnpjOperadora, @BandeiraOperadora, @NumeroOperacao, @CnpjBeneficiario, @IdentificacaoTerminalPagamento, @CadastroID)"));
                _cn.ComandoSQL.CommandText = strSQL;

                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                // Null, empty or whitespace-only text is stored as SQL NULL; for example "  " goes
                // in as NULL and is read back as an empty string by the Select methods.
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@FormaPagamento", (!string.IsNullOrWhiteSpace(classe.FormaPagamento) ? classe.FormaPagamento : DBNull.Value)));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@MeioPagamento", (!string.IsNullOrWhiteSpace(classe.MeioPagamento) ? classe.MeioPagamento : DBNull.Value)));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ValorPagamento", classe.ValorPagamento));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Descricao", (!string.IsNullOrWhiteSpace(classe.Descricao) ? classe.Descricao : DBNull.Value)));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TipoIntegracaoTEF_POS", (!string.IsNullOrWhiteSpace(classe.TipoIntegracaoTEF_POS) ? classe.TipoIntegracaoTEF_POS : DBNull.Value)));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CnpjOperadora", (!string.IsNullOrWhiteSpace(classe.CnpjOperadora) ? classe.CnpjOperadora : DBNull.Value)));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@BandeiraOperadora", (!string.IsNullOrWhiteSpace(classe.BandeiraOperadora) ? classe.BandeiraOperadora : DBNull.Value)));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NumeroOperacao", (!string.IsNullOrWhiteSpace(classe.NumeroOperacao) ? classe.NumeroOperacao : DBNull.Value)));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CnpjBeneficiario", (!string.IsNullOrWhiteSpace(classe.CnpjBeneficiario) ? classe.CnpjBeneficiario : DBNull.Value)));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@IdentificacaoTerminalPagamento", (!string.IsNullOrWhiteSpace(classe.IdentificacaoTerminalPagamento) ? classe.IdentificacaoTerminalPagamento : DBNull.Value)));
                // The author is always the current user; UserID must hold a value here, because
                // .Value on an empty nullable throws before any SQL runs.
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                // Reset first, so a failed insert leaves _ID at 0 and not the ID of an earlier
                // insert.
                _id = 0;

                ErrorComando Retorno = new ErrorComando();
                // Retorno is filled by reference with the success flag, and the returned table
                // holds the OUTPUT row.
                DataTable Tabela = _cn.ExecutaSelect(ref Retorno);

                // Only a successful call that returned at least one row updates the object and
                // writes a log; otherwise Retorno goes back as is and classe keeps its old ID and
                // GUID.
                if (Retorno.Success && Tabela != null && Tabela.Rows.Count > 0)
                {
                    // Parsing through ToString accepts the ID column whether it comes back as int
                    // or bigint.
                    _id = long.Parse(Tabela.Rows[0]["ID"].ToString());
                    classe.ID = _id;
                    // A direct unbox, so the GUID column must come back as a uniqueidentifier.
                    classe.GUID = (Guid)Tabela.Rows[0]["GUID"];
                    // Failures while writing the audit record are discarded; the insert already
                    // happened and its result is still returned.
                    try
                    {
                        Logs lg = new Logs();
                        Classes.AcessoDados.Logs Log = new Classes.AcessoDados.Logs();
                        Log.EmpresaID = _userBO.EmpresaID.Value;
                        Log.CadastroID = _userBO.UserID.Value;
                        Log.IDTabela = classe.ID;
                        Log.Tabela = typeof(NFModelo5565_Pagamentos).Name;
                        Log.Tela = typeof(NFModelo5565_Pagamentos).Name;
                        Log.Log = strLog;
                        Log.IP = _userBO.IP;
                        lg.Insert(Log);
                    }
                    catch { }
                }
                return Retorno;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Overwrites the editable columns of the row found by classe.GUID and logs the field
        /// differences when a row was changed.
        /// </summary>
        public ErrorComando Update(Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos classe)
        {
            if (_userBO != null)
            {
                //voltando dados para o log e trazendo os dados do cadastro completos
                var oldClasse = SelectByGUID(classe.GUID);

                //montando o log
                var strLog = oldClasse == null ? "" : getLogUpdate(oldClasse, classe);

                // NotaFiscalID, CadastroID and DataCadastro are left out of the SET list, so this
                // method never moves a payment to another note or changes its author or creation
                // date.
                var strSQL = string.Format(@"
					UPDATE NFModelo5565_Pagamentos SET
						FormaPagamento = @FormaPagamento,
						MeioPagamento  = @MeioPagamento,
						ValorPagamento = @ValorPagamento,
						Descricao      = @Descricao,
						TipoIntegracaoTEF_POS = @TipoIntegracaoTEF_POS,
						CnpjOperadora = @CnpjOperadora,
						BandeiraOperadora = @BandeiraOperadora,
						NumeroOperacao = @NumeroOperacao,
						CnpjBeneficiario = @CnpjBeneficiario,
						IdentificacaoTerminalPagamento = @IdentificacaoTerminalPagamento
					WHERE GUID = @GUID");
                _cn.ComandoSQL.CommandText = strSQL;

                // The GUID picks the row to update; it is not changed itself.
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@FormaPagamento", (!string.IsNullOrWhiteSpace(classe.FormaPagamento) ? classe.FormaPagamento : DBNull.Value)));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@MeioPagamento", (!string.IsNullOrWhiteSpace(classe.MeioPagamento) ? classe.MeioPagamento : DBNull.Value)));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ValorPagamento", classe.ValorPagamento));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Descricao", (!string.IsNullOrWhiteSpace(classe.Descricao) ? classe.Descricao : DBNull.Value)));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TipoIntegracaoTEF_POS", (!string.IsNullOrWhiteSpace(classe.TipoIntegracaoTEF_POS) ? classe.TipoIntegracaoTEF_POS : DBNull.Value)));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CnpjOperadora", (!string.IsNullOrWhiteSpace(classe.CnpjOperadora) ? classe.CnpjOperadora : DBNull.Value)));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@BandeiraOperadora", (!string.IsNullOrWhiteSpace(classe.BandeiraOperadora) ? classe.BandeiraOperadora : DBNull.Value)));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NumeroOperacao", (!string.IsNullOrWhiteSpace(classe.NumeroOperacao) ? classe.NumeroOperacao : DBNull.Value)));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CnpjBeneficiario", (!string.IsNullOrWhiteSpace(classe.CnpjBeneficiario) ? classe.CnpjBeneficiario : DBNull.Value)));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@IdentificacaoTerminalPagamento", (!string.IsNullOrWhiteSpace(classe.IdentificacaoTerminalPagamento) ? classe.IdentificacaoTerminalPagamento : DBNull.Value)));

                // LinhasAfetadas is 0 when no row has this GUID, and then no log is written.
                ErrorComando retorno = _cn.ExecutaComando(false);

                // The log text was built from the row read before the UPDATE, so it compares the
                // stored values with the new ones.
                if (retorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs lg = new Logs();
                        Classes.AcessoDados.Logs Log = new Classes.AcessoDados.Logs();
                        Log.EmpresaID = _userBO.EmpresaID.Value;
                        Log.CadastroID = _userBO.UserID.Value;
                        Log.IDTabela = oldClasse.ID;
                        Log.Tabela = typeof(NFModelo5565_Pagamentos).Name;
                        Log.Tela = typeof(NFModelo5565_Pagamentos).Name;
                        Log.Log = strLog;
                        Log.IP = _userBO.IP;
                        lg.Insert(Log);
                    }
                    catch { }
                }
                // The UPDATE result is returned unchanged, whatever happened while logging.
                return retorno;
            }
            else
            {
                // Without a user, nothing is read or written and a failed result comes back.
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Returns one page of payments for a grid request, limited to notes of the user's
        /// EmpresaID, and writes the total and filtered counts back into the request object.
        /// </summary>
        public List<Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos> SelectDataToDatatable(BusinessObject.DataTableAjaxPostModelBO datatable)
        {
            if (_userBO != null)
            {
                List<Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos> retorno = new List<Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos>();
                var strSQL = new StringBuilder();
                //-1 = Todos
                // 0 = Inativo
                // 1 = Ativo
                string _Ativos = "";
                // The Ativo filter applies only when the request has a column whose data is
                // "Ativo" and its search value is not empty.
                if (datatable.columns.Find(x => x.data == "Ativo") != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    {
                        // Splits the search value on commas, trims each piece and keeps only
                        // pieces that parse as int; for example "1, x ,0" becomes "1,0".
                        _Ativos = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("").Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
                    }
                }
                // Only integer text gets past the filter above, so the list can be joined into the
                // SQL; an empty list adds no condition at all.
                _Ativos = string.IsNullOrEmpty(_Ativos) ? "" : " AND Ativo in (" + _Ativos + ")";

                // FROM and WHERE clause shared by the total count and the page query, so both
                // filter alike; an empty or NULL @Descricao turns off the text search, and any
                // other value matches Descricao anywhere in the text.
                string sqlCountAll = @"       FROM NFModelo5565_Pagamentos WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                " + _Ativos + @"
                                AND (@Descricao IS NULL OR @Descricao = '' OR Descricao LIKE '%' + @Descricao + '%' )
                                ";

                // A recordsTotal of 0 means the total is still unknown, so a COUNT_BIG over the
                // same filter is stored in @QuantidadeTotal in the same batch.
                if (datatable.recordsTotal == 0)
                {
                    strSQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                    strSQL.AppendLine(sqlCountAll + "); ");
                }

                // On later requests the known total is written into the SQL as a number and the
                // count is skipped; COUNT_BIG(1) OVER() counts every row that passes the filter
                // before OFFSET and FETCH cut the page, so Resultados is the filtered total, not
                // the page size.
                strSQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NotaFiscalID, FormaPagamento, MeioPagamento, ValorPagamento, Descricao, TipoIntegracaoTEF_POS, CnpjOperadora, BandeiraOperadora, NumeroOperacao, CnpjBeneficiario, IdentificacaoTerminalPagamento, CadastroID, DataCadastro
                ");
                // The shared FROM and WHERE clause follows the column list to finish the SELECT.
                strSQL.AppendLine(sqlCountAll);
                if (datatable.order.Count > 0)
                {
                    var order = datatable.order[0];
                    var column = datatable.columns[order.column];
                    var campo = column.data;
                    // Sorting by GUID is turned into sorting by ID.
                    if (column.data == "GUID")
                    {
                        campo = "ID";
                    }
                    // The column name is placed directly into the SQL text, so any name with
                    // characters other than letters, digits or underscore falls back to ID; null
                    // also falls back to ID.
                    if (!Regex.IsMatch(campo ?? "", @"^\w+$"))
                    {
                        campo = "ID";
                    }
                    // Only "asc" in any letter case gives ASC; any other value, including null,
                    // gives DESC.
                    var direcao = string.Equals(order.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
                    strSQL.AppendLine($"ORDER BY {campo} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                else
                {
                    // SQL Server needs an ORDER BY for OFFSET and FETCH, so an order clause is
                    // always written even when the request sends none; the 1 refers to the first
                    // column of the select list.
                    strSQL.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }

                _cn.ComandoSQL.CommandText = strSQL.ToString();

                // @EmpresaID limits results to payments whose note belongs to the user's company.
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                // With start 20 and length 10, OFFSET skips 20 rows and FETCH returns rows 21 to
                // 30 of the sorted result.
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
                _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "");
                // The request must contain a column whose data is "Descricao"; its search value is
                // trimmed, and null becomes an empty string, which turns the text filter off.
                _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.columns.Find(x => x.data == "Descricao").search.value == null ? "" : datatable.columns.Find(x => x.data == "Descricao").search.value.Trim());

                ErrorComando Retorno = new ErrorComando();
                DataTable Tabela = _cn.ExecutaSelect(ref Retorno);

                // An empty page or a failed query returns an empty list and leaves the request's
                // counts as they were.
                if (Retorno.Success && Tabela != null && Tabela.Rows.Count > 0)
                {
                    foreach (DataRow dr in Tabela.Rows)
                    {
                        Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos classe = new Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos();
                        // The mapping repeats the one in SelectByID and SelectByGUID, so a column
                        // added to the table must be added in each copy.
                        classe.ID = long.Parse(dr["ID"].ToString());
                        classe.GUID = (Guid)dr["GUID"];
                        // Direct unboxing needs exact column types: NotaFiscalID as bigint,
                        // ValorPagamento as decimal, CadastroID as int, DataCadastro as datetime;
                        // any other type throws InvalidCastException.
                        classe.NotaFiscalID = (long)dr["NotaFiscalID"];
                        // DBNull.ToString() gives an empty string, so a NULL in these three
                        // columns reads as "" just like the explicit checks below.
                        classe.FormaPagamento = dr["FormaPagamento"].ToString();
                        classe.MeioPagamento = dr["MeioPagamento"].ToString();
                        classe.ValorPagamento = (decimal)dr["ValorPagamento"];
                        classe.Descricao = dr["Descricao"].ToString();
                        // The six newer optional columns map NULL to string.Empty explicitly.
                        classe.TipoIntegracaoTEF_POS = dr["TipoIntegracaoTEF_POS"] == DBNull.Value ? string.Empty : dr["TipoIntegracaoTEF_POS"].ToString();
                        classe.CnpjOperadora = dr["CnpjOperadora"] == DBNull.Value ? string.Empty : dr["CnpjOperadora"].ToString();
                        classe.BandeiraOperadora = dr["BandeiraOperadora"] == DBNull.Value ? string.Empty : dr["BandeiraOperadora"].ToString();
                        classe.NumeroOperacao = dr["NumeroOperacao"] == DBNull.Value ? string.Empty : dr["NumeroOperacao"].ToString();
                        classe.CnpjBeneficiario = dr["CnpjBeneficiario"] == DBNull.Value ? string.Empty : dr["CnpjBeneficiario"].ToString();
                        classe.IdentificacaoTerminalPagamento = dr["IdentificacaoTerminalPagamento"] == DBNull.Value ? string.Empty : dr["IdentificacaoTerminalPagamento"].ToString();
                        classe.CadastroID = (int)dr["CadastroID"];
                        classe.DataCadastro = (DateTime)dr["DataCadastro"];
                        retorno.Add(classe);
                    }
                    // Both counts repeat on every row, so the first row is enough; they are
                    // written back into the request object the caller passed in.
                    datatable.recordsTotal = Tabela.Rows[0]["QuantidadeTotal"].GetValue<long>(0L);
                    datatable.recordsFiltered = Tabela.Rows[0]["Resultados"].GetValue<long>(0L);
                }
                // Not null when a user is set, even if no rows matched.
                return retorno;
            }
            else
            {
                // Null, not an empty list, when there is no user, so callers must tell the two
                // apart.
                return null;
            }
        }

        /// <summary>
        /// Reads one payment by numeric ID; returns null when there is no user, the query fails or
        /// no row matches.
        /// </summary>
        public Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos SelectByID(long ID)
        {
            if (_userBO != null)
            {
                // There is no company filter here, so any ID in the table can be read.
                var strSQL = string.Format(@"
                                SELECT
                                ID, GUID, NotaFiscalID, FormaPagamento, MeioPagamento, ValorPagamento, Descricao, TipoIntegracaoTEF_POS, CnpjOperadora, BandeiraOperadora, NumeroOperacao, CnpjBeneficiario, IdentificacaoTerminalPagamento, CadastroID, DataCadastro
                                FROM NFModelo5565_Pagamentos WITH (NOLOCK)
                                WHERE ID = @ID");
                _cn.ComandoSQL.CommandText = strSQL;

                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ID", ID));

                ErrorComando Retorno = new ErrorComando();
                DataTable Tabela = _cn.ExecutaSelect(ref Retorno);

                // If more than one row matched, only the first would be used.
                if (Retorno.Success && Tabela != null && Tabela.Rows.Count > 0)
                {
                    return new Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos()
                    {
                        ID = long.Parse(Tabela.Rows[0]["ID"].ToString()),
                        GUID = (Guid)Tabela.Rows[0]["GUID"],
                        NotaFiscalID = (long)Tabela.Rows[0]["NotaFiscalID"],
                        FormaPagamento = Tabela.Rows[0]["FormaPagamento"].ToString(),
                        MeioPagamento = Tabela.Rows[0]["MeioPagamento"].ToString(),
                        ValorPagamento = (decimal)Tabela.Rows[0]["ValorPagamento"],
                        Descricao = Tabela.Rows[0]["Descricao"].ToString(),
                        TipoIntegracaoTEF_POS = Tabela.Rows[0]["TipoIntegracaoTEF_POS"] == DBNull.Value ? string.Empty : Tabela.Rows[0]["TipoIntegracaoTEF_POS"].ToString(),
                        CnpjOperadora = Tabela.Rows[0]["CnpjOperadora"] == DBNull.Value ? string.Empty : Tabela.Rows[0]["CnpjOperadora"].ToString(),
                        BandeiraOperadora = Tabela.Rows[0]["BandeiraOperadora"] == DBNull.Value ? string.Empty : Tabela.Rows[0]["BandeiraOperadora"].ToString(),
                        NumeroOperacao = Tabela.Rows[0]["NumeroOperacao"] == DBNull.Value ? string.Empty : Tabela.Rows[0]["NumeroOperacao"].ToString(),
                        CnpjBeneficiario = Tabela.Rows[0]["CnpjBeneficiario"] == DBNull.Value ? string.Empty : Tabela.Rows[0]["CnpjBeneficiario"].ToString(),
                        IdentificacaoTerminalPagamento = Tabela.Rows[0]["IdentificacaoTerminalPagamento"] == DBNull.Value ? string.Empty : Tabela.Rows[0]["IdentificacaoTerminalPagamento"].ToString(),
                        CadastroID = (int)Tabela.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)Tabela.Rows[0]["DataCadastro"]
                    };
                }
                // No match and a failed query both end here with null.
                return null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Reads one payment by GUID with the same column mapping as SelectByID; Update and Delete
        /// call it to get the stored values for their logs.
        /// </summary>
        public Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos SelectByGUID(Guid GUID)
        {
            if (_userBO != null)
            {
                var strSQL = string.Format(@"
                                SELECT
                                ID, GUID, NotaFiscalID, FormaPagamento, MeioPagamento, ValorPagamento, Descricao, TipoIntegracaoTEF_POS, CnpjOperadora, BandeiraOperadora, NumeroOperacao, CnpjBeneficiario, IdentificacaoTerminalPagamento, CadastroID, DataCadastro
                                FROM NFModelo5565_Pagamentos WITH (NOLOCK)
                                WHERE GUID = @GUID");
                _cn.ComandoSQL.CommandText = strSQL;

                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));

                ErrorComando Retorno = new ErrorComando();
                DataTable Tabela = _cn.ExecutaSelect(ref Retorno);

                if (Retorno.Success && Tabela != null && Tabela.Rows.Count > 0)
                {
                    return new Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos()
                    {
                        ID = long.Parse(Tabela.Rows[0]["ID"].ToString()),
                        GUID = (Guid)Tabela.Rows[0]["GUID"],
                        NotaFiscalID = (long)Tabela.Rows[0]["NotaFiscalID"],
                        FormaPagamento = Tabela.Rows[0]["FormaPagamento"].ToString(),
                        MeioPagamento = Tabela.Rows[0]["MeioPagamento"].ToString(),
                        ValorPagamento = (decimal)Tabela.Rows[0]["ValorPagamento"],
                        Descricao = Tabela.Rows[0]["Descricao"].ToString(),
                        TipoIntegracaoTEF_POS = Tabela.Rows[0]["TipoIntegracaoTEF_POS"] == DBNull.Value ? string.Empty : Tabela.Rows[0]["TipoIntegracaoTEF_POS"].ToString(),
                        CnpjOperadora = Tabela.Rows[0]["CnpjOperadora"] == DBNull.Value ? string.Empty : Tabela.Rows[0]["CnpjOperadora"].ToString(),
                        BandeiraOperadora = Tabela.Rows[0]["BandeiraOperadora"] == DBNull.Value ? string.Empty : Tabela.Rows[0]["BandeiraOperadora"].ToString(),
                        NumeroOperacao = Tabela.Rows[0]["NumeroOperacao"] == DBNull.Value ? string.Empty : Tabela.Rows[0]["NumeroOperacao"].ToString(),
                        CnpjBeneficiario = Tabela.Rows[0]["CnpjBeneficiario"] == DBNull.Value ? string.Empty : Tabela.Rows[0]["CnpjBeneficiario"].ToString(),
                        IdentificacaoTerminalPagamento = Tabela.Rows[0]["IdentificacaoTerminalPagamento"] == DBNull.Value ? string.Empty : Tabela.Rows[0]["IdentificacaoTerminalPagamento"].ToString(),
                        CadastroID = (int)Tabela.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)Tabela.Rows[0]["DataCadastro"]
                    };
                }
                // Null means no row has this GUID or the query failed; Delete and Update then log
                // an empty name or an empty text.
                return null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns every payment of one note; the order of rows is whatever the database returns,
        /// since the query has no ORDER BY.
        /// </summary>
        public List<Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos> SelectByNotaFiscalID(long NotaFiscalID)
        {
            if (_userBO != null)
            {
                var strSQL = @"
				SELECT ID, GUID, NotaFiscalID, FormaPagamento, MeioPagamento, ValorPagamento, Descricao, 
				       TipoIntegracaoTEF_POS, CnpjOperadora, BandeiraOperadora, NumeroOperacao, 
				       CnpjBeneficiario, IdentificacaoTerminalPagamento, CadastroID, DataCadastro
				FROM NFModelo5565_Pagamentos WITH (NOLOCK)
				WHERE NotaFiscalID = @NotaFiscalID";
                _cn.ComandoSQL.CommandText = strSQL;

                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));

                ErrorComando Retorno = new ErrorComando();
                DataTable Tabela = _cn.ExecutaSelect(ref Retorno);

                // The list is made before the check, so no rows or a failed query give an empty
                // list and not null.
                List<Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos> retorno = new List<Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos>();

                if (Retorno.Success && Tabela != null && Tabela.Rows.Count > 0)
                {
                    foreach (DataRow dr in Tabela.Rows)
                    {
                        Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos classe = new Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos();
                        classe.ID = long.Parse(dr["ID"].ToString());
                        classe.GUID = (Guid)dr["GUID"];
                        classe.NotaFiscalID = (long)dr["NotaFiscalID"];
                        classe.FormaPagamento = dr["FormaPagamento"].ToString();
                        classe.MeioPagamento = dr["MeioPagamento"].ToString();
                        classe.ValorPagamento = (decimal)dr["ValorPagamento"];
                        classe.Descricao = dr["Descricao"].ToString();
                        classe.TipoIntegracaoTEF_POS = dr["TipoIntegracaoTEF_POS"] == DBNull.Value ? string.Empty : dr["TipoIntegracaoTEF_POS"].ToString();
                        classe.CnpjOperadora = dr["CnpjOperadora"] == DBNull.Value ? string.Empty : dr["CnpjOperadora"].ToString();
                        classe.BandeiraOperadora = dr["BandeiraOperadora"] == DBNull.Value ? string.Empty : dr["BandeiraOperadora"].ToString();
                        classe.NumeroOperacao = dr["NumeroOperacao"] == DBNull.Value ? string.Empty : dr["NumeroOperacao"].ToString();
                        classe.CnpjBeneficiario = dr["CnpjBeneficiario"] == DBNull.Value ? string.Empty : dr["CnpjBeneficiario"].ToString();
                        classe.IdentificacaoTerminalPagamento = dr["IdentificacaoTerminalPagamento"] == DBNull.Value ? string.Empty : dr["IdentificacaoTerminalPagamento"].ToString();
                        classe.CadastroID = (int)dr["CadastroID"];
                        classe.DataCadastro = (DateTime)dr["DataCadastro"];
                        retorno.Add(classe);
                    }
                }
                // Empty list means no payments for the note or a failed query; null only means no
                // user.
                return retorno;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up payments by the XYZ column and value; the parameter type follows the runtime
        /// type of the object passed in.
        /// </summary>
        public List<Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos> SelectListByXYZ(object XYZ)
        {
            if (_userBO != null)
            {
                var strSQL = string.Format(@"
                                SELECT
                                ID, GUID, NotaFiscalID, FormaPagamento, MeioPagamento, ValorPagamento, Descricao, TipoIntegracaoTEF_POS, CnpjOperadora, BandeiraOperadora, NumeroOperacao, CnpjBeneficiario, IdentificacaoTerminalPagamento, CadastroID, DataCadastro
                                FROM NFModelo5565_Pagamentos WITH (NOLOCK)
                                WHERE XYZ = @XYZ");
                _cn.ComandoSQL.CommandText = strSQL;

                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@XYZ", XYZ));

                ErrorComando Retorno = new ErrorComando();
                DataTable Tabela = _cn.ExecutaSelect(ref Retorno);

                // Unlike SelectByNotaFiscalID, the list is made only when rows come back.
                if (Retorno.Success && Tabela != null && Tabela.Rows.Count > 0)
                {
                    var retorno = new List<Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos>();
                    foreach (DataRow dr in Tabela.Rows)
                    {
                        Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos classe = new Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos();
                        classe.ID = long.Parse(dr["ID"].ToString());
                        classe.GUID = (Guid)dr["GUID"];
                        classe.NotaFiscalID = (long)dr["NotaFiscalID"];
                        classe.FormaPagamento = dr["FormaPagamento"].ToString();
                        classe.MeioPagamento = dr["MeioPagamento"].ToString();
                        classe.ValorPagamento = (decimal)dr["ValorPagamento"];
                        classe.Descricao = dr["Descricao"].ToString();
                        classe.TipoIntegracaoTEF_POS = dr["TipoIntegracaoTEF_POS"] == DBNull.Value ? string.Empty : dr["TipoIntegracaoTEF_POS"].ToString();
                        classe.CnpjOperadora = dr["CnpjOperadora"] == DBNull.Value ? string.Empty : dr["CnpjOperadora"].ToString();
                        classe.BandeiraOperadora = dr["BandeiraOperadora"] == DBNull.Value ? string.Empty : dr["BandeiraOperadora"].ToString();
                        classe.NumeroOperacao = dr["NumeroOperacao"] == DBNull.Value ? string.Empty : dr["NumeroOperacao"].ToString();
                        classe.CnpjBeneficiario = dr["CnpjBeneficiario"] == DBNull.Value ? string.Empty : dr["CnpjBeneficiario"].ToString();
                        classe.IdentificacaoTerminalPagamento = dr["IdentificacaoTerminalPagamento"] == DBNull.Value ? string.Empty : dr["IdentificacaoTerminalPagamento"].ToString();
                        classe.CadastroID = (int)dr["CadastroID"];
                        classe.DataCadastro = (DateTime)dr["DataCadastro"];
                        retorno.Add(classe);
                    }
                    return retorno;
                }
                // No rows or a failed query return null here, not an empty list.
                return null;
            }
            else
            {
                return null;
            }
        }

        #region Dados Fixos

        /// <summary>
        /// Builds the one-line delete message from strItem and the name; a null name leaves the
        /// quotes empty.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder LSTR_log = new StringBuilder();

            LSTR_log.Append(this.strItem + " '" + Nome + "' excluído.");

            return LSTR_log.ToString();
        }

        /// <summary>
        /// Builds the one-line insert message from strItem and the name given by Insert.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder LSTR_log = new StringBuilder();

            LSTR_log.Append(this.strItem + " '" + Nome + "' inserido.");

            return LSTR_log.ToString();
        }

        /// <summary>
        /// Lists each field that differs between the stored row (OLD) and the new values (NEW), one
        /// line per field, and returns an empty string when nothing differs.
        /// </summary>
        private string getLogUpdate(Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos OLD, Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos NEW)
        {
            StringBuilder LSTR_log = new StringBuilder();

            // Each check adds a line in the form "Field do <class name in lower case> alterado de
            // 'old' para 'new'."; for example ValorPagamento 10.00 to 12.50 gives one line with
            // those two values.
            if (OLD.GUID != NEW.GUID)
            {
                LSTR_log.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
            }
            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
            {
                LSTR_log.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");
            }
            if (OLD.FormaPagamento != NEW.FormaPagamento)
            {
                LSTR_log.Append("FormaPagamento do " + strItem.ToLower() + " alterado de '" + OLD.FormaPagamento + "' para '" + NEW.FormaPagamento + "'.\n");
            }
            if (OLD.MeioPagamento != NEW.MeioPagamento)
            {
                LSTR_log.Append("MeioPagamento do " + strItem.ToLower() + " alterado de '" + OLD.MeioPagamento + "' para '" + NEW.MeioPagamento + "'.\n");
            }
            if (OLD.ValorPagamento != NEW.ValorPagamento)
            {
                LSTR_log.Append("ValorPagamento do " + strItem.ToLower() + " alterado de '" + OLD.ValorPagamento.ToString() + "' para '" + NEW.ValorPagamento.ToString() + "'.\n");
            }
            if (OLD.Descricao != NEW.Descricao)
            {
                LSTR_log.Append("Descricao do " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");
            }
            // For the six optional text fields, null and empty count as equal, so an old "" and a
            // new null produce no line; this matches the reads, which turn NULL into an empty
            // string.
            if ((OLD.TipoIntegracaoTEF_POS ?? string.Empty) != (NEW.TipoIntegracaoTEF_POS ?? string.Empty))
            {
                LSTR_log.Append("TipoIntegracaoTEF_POS do " + strItem.ToLower() + " alterado de '" + (OLD.TipoIntegracaoTEF_POS ?? string.Empty) + "' para '" + (NEW.TipoIntegracaoTEF_POS ?? string.Empty) + "'.\n");
            }
            if ((OLD.CnpjOperadora ?? string.Empty) != (NEW.CnpjOperadora ?? string.Empty))
            {
                LSTR_log.Append("CnpjOperadora do " + strItem.ToLower() + " alterado de '" + (OLD.CnpjOperadora ?? string.Empty) + "' para '" + (NEW.CnpjOperadora ?? string.Empty) + "'.\n");
            }
            if ((OLD.BandeiraOperadora ?? string.Empty) != (NEW.BandeiraOperadora ?? string.Empty))
            {
                LSTR_log.Append("BandeiraOperadora do " + strItem.ToLower() + " alterado de '" + (OLD.BandeiraOperadora ?? string.Empty) + "' para '" + (NEW.BandeiraOperadora ?? string.Empty) + "'.\n");
            }
            if ((OLD.NumeroOperacao ?? string.Empty) != (NEW.NumeroOperacao ?? string.Empty))
            {
                LSTR_log.Append("NumeroOperacao do " + strItem.ToLower() + " alterado de '" + (OLD.NumeroOperacao ?? string.Empty) + "' para '" + (NEW.NumeroOperacao ?? string.Empty) + "'.\n");
            }
            if ((OLD.CnpjBeneficiario ?? string.Empty) != (NEW.CnpjBeneficiario ?? string.Empty))
            {
                LSTR_log.Append("CnpjBeneficiario do " + strItem.ToLower() + " alterado de '" + (OLD.CnpjBeneficiario ?? string.Empty) + "' para '" + (NEW.CnpjBeneficiario ?? string.Empty) + "'.\n");
            }
            if ((OLD.IdentificacaoTerminalPagamento ?? string.Empty) != (NEW.IdentificacaoTerminalPagamento ?? string.Empty))
            {
                LSTR_log.Append("IdentificacaoTerminalPagamento do " + strItem.ToLower() + " alterado de '" + (OLD.IdentificacaoTerminalPagamento ?? string.Empty) + "' para '" + (NEW.IdentificacaoTerminalPagamento ?? string.Empty) + "'.\n");
            }
            // CadastroID and DataCadastro are compared though Update never writes them, so a
            // difference here only shows what the passed object holds.
            if (OLD.CadastroID != NEW.CadastroID)
            {
                LSTR_log.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n");
            }
            if (OLD.DataCadastro != NEW.DataCadastro)
            {
                LSTR_log.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");
            }

            // The heading with the new Descricao goes in at position 0 only when at least one
            // difference was found.
            if (LSTR_log.ToString() != "")
            {
                LSTR_log.Insert(0, this.strItem + " '" + NEW.Descricao + "' alterado:\n");
            }
            // Update stores this text as the audit message even when it is empty.
            return LSTR_log.ToString();
        }

        #endregion
    }
}
