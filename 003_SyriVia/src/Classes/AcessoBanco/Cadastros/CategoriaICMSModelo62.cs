/*
 * Reads and writes categories in the CategoriaICMSModelo62 table and their per-state rows in
 * CategoriaICMSModelo62_UFs, most of them limited to the current user's company. Nearly every
 * public method first checks for a UsuarioBO: without one, write methods return a failed
 * ErrorComando and read methods return null. The two existence checks instead still run, without
 * the company filter. Insert, Update, UpdateAtivo and Delete build an audit text (reading the
 * stored row by GUID first where they need its old values), run their SQL, and then write one Logs
 * entry only when the database reports success. An exception while logging is swallowed. A single
 * Connection command object is shared by all methods, and helper queries overwrite its
 * CommandText, so helpers always run before a method sets its own SQL. The optional
 * CriadaPorImportacao column is probed once per instance and cached, so the same code runs against
 * tables with or without it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    /// <summary>
    /// One instance wraps one Connection and one optional user. Methods run in sequence on the
    /// shared command, so an instance serves one call at a time.
    /// </summary>
    public class CategoriaICMSModelo62
    {
        /// <summary>
        /// Every method writes CommandText on this same command. The column probe and SelectByGUID
        /// therefore must run before the caller sets its own statement, or they would replace it.
        /// </summary>
        private Connection _cn;
        private UsuarioBO _userBO;
        /// <summary>
        /// Holds the key of the last row written by Insert or Update. Insert resets it to 0 first,
        /// so it stays 0 when the insert returns no row.
        /// </summary>
        private long _categoriaICMSModelo62ID;
        public long _CategoriaICMSModelo62ID { get { return _categoriaICMSModelo62ID; } set { _categoriaICMSModelo62ID = value; } }
        /// <summary>
        /// Used as the subject at the start of every audit text. getLogUpdate also uses a
        /// lower-cased copy of it in its per-field lines.
        /// </summary>
        private string strItem = "Categoria de ICMS Modelo62";
        /// <summary>
        /// Null until HasCriadaPorImportacaoColumn first runs. After that it holds true or false
        /// for the life of the instance. A failed probe is stored as false and is never retried.
        /// </summary>
        private bool? _hasCriadaPorImportacaoColumn;

        /// <summary>
        /// The user is optional, but without it every CRUD and listing method refuses to run. Only
        /// SelectByDescricaoExists and SelectByCodigoExists still run, and then without the company
        /// filter.
        /// </summary>
        public CategoriaICMSModelo62(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Turns the print screen's status filter into a bit value or "no filter". After trimming
        /// and lower-casing, "1" or "true" gives true and "0" or "false" gives false. Empty input,
        /// any unrecognised text, or a comma list with more than one item gives null. For example,
        /// " TRUE " gives true, while "0,1" gives null because both states are wanted.
        /// </summary>
        private static bool? NormalizeStatusFilter(object statusValue)
        {
            var rawList = Convert.ToString(statusValue)?.Trim();
            if (string.IsNullOrWhiteSpace(rawList))
            {
                return null;
            }

            // A selection such as "0,1" means both active and inactive rows. It returns null so
            // the SQL test "@Status IS NULL" keeps every row.
            var values = rawList.Split(',');
            if (values.Length != 1)
            {
                return null;
            }

            var normalized = values[0].Trim().ToLowerInvariant();
            if (normalized == "1" || normalized == "true")
            {
                return true;
            }

            if (normalized == "0" || normalized == "false")
            {
                return false;
            }

            return null;
        }

        /// <summary>
        /// Reads a GUID column without throwing. Null or DBNull gives Guid.Empty, a boxed Guid is
        /// returned as is, and anything else is parsed from its text. Text that does not parse also
        /// gives Guid.Empty.
        /// </summary>
        private static Guid GetGuidValue(object value)
        {
            if (value == null || value == DBNull.Value)
                return Guid.Empty;
            if (value is Guid)
                return (Guid)value;
            if (!Guid.TryParse(value.ToString(), out var parsed))
                return Guid.Empty;
            return parsed;
        }

        /// <summary>
        /// Asks SQL Server whether CriadaPorImportacao exists on the table. COL_LENGTH returns NULL
        /// for a missing column, which the CASE turns into 0. Only the first call hits the
        /// database; later calls read the cached flag.
        /// </summary>
        private bool HasCriadaPorImportacaoColumn()
        {
            if (_hasCriadaPorImportacaoColumn.HasValue)
            {
                return _hasCriadaPorImportacaoColumn.Value;
            }

            // This replaces the command text. Callers invoke it before they build their own
            // statement, never after.
            _cn.ComandoSQL.CommandText = @"
                SELECT CASE WHEN COL_LENGTH('CategoriaICMSModelo62', 'CriadaPorImportacao') IS NOT NULL
                    THEN 1 ELSE 0 END AS HasColumn";

            var err = new ErrorComando();
            var dtb = _cn.ExecutaSelect(ref err);
            // Any error, empty table or zero result stores false. The optional column then stays
            // out of every insert, update and select made by this instance.
            _hasCriadaPorImportacaoColumn = err.Success && dtb != null && dtb.Rows.Count > 0
                && Convert.ToInt32(dtb.Rows[0]["HasColumn"]) == 1;
            return _hasCriadaPorImportacaoColumn.Value;
        }

        /// <summary>
        /// Looks up the row by GUID to get its numeric key and its Descricao for the log. It then
        /// deletes the per-state child rows before the category itself, in one batch. An unknown
        /// GUID makes SelectByGUID return null, and reading Descricao then throws before any SQL
        /// runs.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                var classe = SelectByGUID(GUID);
                var Log = getLogDelete(classe.Descricao);

                // The child rows are removed first, so the parent row is the last thing deleted in
                // the batch.
                _cn.ComandoSQL.CommandText = String.Format(@"DELETE FROM CategoriaICMSModelo62_UFs WHERE CategoriaICMSModelo62ID = @CategoriaICMSModelo62ID
                                                   DELETE FROM CategoriaICMSModelo62 WHERE CategoriaICMSModelo62ID = @CategoriaICMSModelo62ID");
                // Both DELETE statements match on the numeric key taken from the loaded row, not
                // on the GUID received.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaICMSModelo62ID", classe.CategoriaICMSModelo62ID));

                ErrorComando err = _cn.ExecutaComando(false);

                // The log is written only when the command reports affected rows. A failure inside
                // the try leaves the returned result as it was.
                if (err.LinhasAfetadas > 0)
                {
                    try
                    {
                        var _logs = new Classes.AcessoBanco.Logs();
                        var _log = new Classes.AcessoDados.Logs();

                        _log.EmpresaID = _userBO.EmpresaID.Value;
                        _log.CadastroID = _userBO.UserID.Value;
                        _log.IDTabela = classe.CategoriaICMSModelo62ID;
                        _log.Tabela = "CategoriaICMSModelo62";
                        _log.Tela = "Cadastros/Categoria de ICMS Modelo 62";
                        _log.Log = Log;
                        _log.IP = _userBO.IP;
                        _logs.Insert(_log);
                    }
                    catch
                    {

                    }
                }

                return err;
            }
            else
            {
                // Callers can tell this case apart by LinhasAfetadas being -1 together with
                // Success false.
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Inserts a category for the current user's company and creator. On success the new key
        /// and GUID are copied into the object passed by reference and into
        /// _categoriaICMSModelo62ID.
        /// </summary>
        public ErrorComando Insert(ref Classes.AcessoDados.Cadastros.CategoriaICMSModelo62 classe)
        {
            if (_userBO != null)
            {
                var Log = getLogInsert(classe.Descricao);
                // The probe runs before CommandText is set below, because it uses the same
                // command.
                var hasCriadaPorImportacaoColumn = HasCriadaPorImportacaoColumn();
                // With the column present, {0} becomes ", CriadaPorImportacao" and {1} becomes ",
                // @CriadaPorImportacao". Without it, both are empty and the statement lists only
                // the five base columns.
                var criadaPorImportacaoColumn = hasCriadaPorImportacaoColumn ? ", CriadaPorImportacao" : string.Empty;
                var criadaPorImportacaoValue = hasCriadaPorImportacaoColumn ? ", @CriadaPorImportacao" : string.Empty;

                // The OUTPUT clause returns the new key and GUID as a result set. That is why the
                // statement runs through ExecutaSelect rather than ExecutaComando. The SQL is
                // passed through Utils.Get_InsertSQL_DBCCCHECKIDENT with the table and identity
                // column names.
                _cn.ComandoSQL.CommandText = Utils.Get_InsertSQL_DBCCCHECKIDENT("CategoriaICMSModelo62", "CategoriaICMSModelo62ID", String.Format(@"
					INSERT INTO CategoriaICMSModelo62 
					(EmpresaID, Codigo, Descricao, Ativo, CadastroID{0}) 
					OUTPUT INSERTED.CategoriaICMSModelo62ID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @Codigo, @Descricao, @Ativo, @CadastroID{1})
					", criadaPorImportacaoColumn, criadaPorImportacaoValue));

                // Company and creator come from the logged user, not from the object. Both are
                // read with .Value, so a user without EmpresaID or UserID throws here.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));
                if (hasCriadaPorImportacaoColumn)
                {
                    // This parameter is added only when the matching column and placeholder were
                    // put into the SQL above.
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CriadaPorImportacao", classe.CriadaPorImportacao));
                }

                // Cleared before the call, so a failed insert cannot leave an older key here.
                _categoriaICMSModelo62ID = 0;
                var err = new ErrorComando();
                var dtb = _cn.ExecutaSelect(ref err);
                // On any failure or empty result, the object is left unchanged, no log is written,
                // and err is returned as it came back.
                if (err.Success && dtb != null && dtb.Rows.Count > 0)
                {
                    _categoriaICMSModelo62ID = long.Parse(dtb.Rows[0]["CategoriaICMSModelo62ID"].ToString());
                    classe.CategoriaICMSModelo62ID = long.Parse(dtb.Rows[0]["CategoriaICMSModelo62ID"].ToString());
                    // The GUID stored in the object is the one the database row holds, read back
                    // through the OUTPUT clause.
                    classe.GUID = GetGuidValue(dtb.Rows[0]["GUID"]);

                    try
                    {
                        var _logs = new Classes.AcessoBanco.Logs();
                        var _log = new Classes.AcessoDados.Logs();

                        _log.EmpresaID = _userBO.EmpresaID.Value;
                        _log.CadastroID = _userBO.UserID.Value;
                        _log.IDTabela = classe.CategoriaICMSModelo62ID;
                        _log.Tabela = "CategoriaICMSModelo62";
                        _log.Tela = "Cadastros/Categoria de ICMS Modelo 62";
                        _log.Log = Log;
                        _log.IP = _userBO.IP;
                        _logs.Insert(_log);
                    }
                    catch
                    {

                    }
                }
                return err;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Updates Codigo, Descricao, Ativo and, when the column exists, CriadaPorImportacao,
        /// matching the row by GUID. EmpresaID and CadastroID are never changed. The stored row is
        /// read first to build a change log and to supply the key.
        /// </summary>
        public ErrorComando Update(ref Classes.AcessoDados.Cadastros.CategoriaICMSModelo62 classe)
        {
            if (_userBO != null)
            {
                // An unknown GUID makes OLD null, and getLogUpdate then throws on OLD.Codigo
                // before any update runs.
                var OLD = SelectByGUID(classe.GUID);
                // When no logged field changed, this text is empty. The log entry is still written
                // with it after a successful update.
                var Log = getLogUpdate(OLD, classe);
                var hasCriadaPorImportacaoColumn = HasCriadaPorImportacaoColumn();
                // The assignment is appended to the SET list only when the column exists, keeping
                // the SQL and its parameters in step.
                var criadaPorImportacaoUpdate = hasCriadaPorImportacaoColumn ? ", CriadaPorImportacao = @CriadaPorImportacao" : string.Empty;

                _cn.ComandoSQL.CommandText = String.Format(@"
						UPDATE CategoriaICMSModelo62 SET 
						Codigo = @Codigo, 
						Descricao = @Descricao, 
						Ativo = @Ativo{0}
						WHERE GUID = @GUID", criadaPorImportacaoUpdate);

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
                if (hasCriadaPorImportacaoColumn)
                {
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CriadaPorImportacao", classe.CriadaPorImportacao));
                }

                var err = _cn.ExecutaComando(false);

                // On success the key and GUID are taken from the stored row. The caller's object
                // and _categoriaICMSModelo62ID then point at the row that was actually updated.
                if (err.LinhasAfetadas > 0)
                {
                    _categoriaICMSModelo62ID = OLD.CategoriaICMSModelo62ID;
                    classe.CategoriaICMSModelo62ID = OLD.CategoriaICMSModelo62ID;
                    classe.GUID = OLD.GUID;

                    try
                    {
                        var _logs = new Classes.AcessoBanco.Logs();
                        var _log = new Classes.AcessoDados.Logs();

                        _log.EmpresaID = _userBO.EmpresaID.Value;
                        _log.CadastroID = _userBO.UserID.Value;
                        _log.IDTabela = OLD.CategoriaICMSModelo62ID;
                        _log.Tabela = "CategoriaICMSModelo62";
                        _log.Tela = "Cadastros/Categoria de ICMS Modelo 62";
                        _log.Log = Log;
                        _log.IP = _userBO.IP;
                        _logs.Insert(_log);
                    }
                    catch
                    {

                    }
                }
                return err;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Flips the stored Ativo bit of the row with this GUID. The row is read first for its key
        /// and description, and an unknown GUID throws there.
        /// </summary>
        public ErrorComando UpdateAtivo(Guid GUID)
        {
            if (_userBO != null)
            {
                var classe = SelectByGUID(GUID);
                // The log receives the opposite of the value just read, so it names the new state.
                // For example, a row read as Ativo = true is logged as 'INATIVO', and the database
                // computes 1^1 = 0.
                var Log = getLogUpdateAtivo(classe.Descricao, !classe.Ativo);

                // The XOR flips the bit in the database itself. The new state comes from the
                // stored value at run time, not from the value read above.
                _cn.ComandoSQL.CommandText = @"UPDATE CategoriaICMSModelo62 SET Ativo = Ativo^1 WHERE GUID = @GUID";
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                var err = _cn.ExecutaComando(false);

                if (err.LinhasAfetadas > 0)
                {
                    try
                    {
                        var _logs = new Classes.AcessoBanco.Logs();
                        var _log = new Classes.AcessoDados.Logs();

                        _log.EmpresaID = _userBO.EmpresaID.Value;
                        _log.CadastroID = _userBO.UserID.Value;
                        _log.IDTabela = classe.CategoriaICMSModelo62ID;
                        _log.Tabela = "CategoriaICMSModelo62";
                        _log.Tela = "Cadastros/Categoria de ICMS Modelo 62";
                        _log.Log = Log;
                        _log.IP = _userBO.IP;
                        _logs.Insert(_log);
                    }
                    catch
                    {

                    }
                }
                return err;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateAtivo. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Serves a server-side DataTables grid. It reads filters from the posted columns, counts
        /// the matching rows only when recordsTotal is still 0, and returns one page using
        /// OFFSET/FETCH. It writes recordsTotal and recordsFiltered back into the same request
        /// object.
        /// </summary>
        public List<Classes.AcessoDados.Cadastros.CategoriaICMSModelo62> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO != null)
            {
                List<Classes.AcessoDados.Cadastros.CategoriaICMSModelo62> lista = new List<Classes.AcessoDados.Cadastros.CategoriaICMSModelo62>();
                var sql = new StringBuilder();
                var ativo = "";

                //Pelo Status
                if (datatable.columns.Find(x => x.data == "Ativo") != null)
                {
                    if (!String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    {
                        // Keeps only the items "0" and "1" from the comma list. For example, "1,
                        // 0,x" becomes "1,0" and then " AND c.Ativo in (1,0)". Only those digits
                        // are written into the SQL text.
                        ativo = String.Join(",", (datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("") ?? "").Split(',').Select(v => v.Trim()).Where(v => v == "0" || v == "1"));
                    }
                }
                ativo = (String.IsNullOrEmpty(ativo) ? "" : " AND c.Ativo in (" + ativo + ")");

                //Pela DataInicio
                DateTime? dtInicio = null;
                // The DataCadastro column holds a date range: the start date in search.value and
                // the end date in search.regex.
                if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                {
                    if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    {
                        if (!String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                        {
                            dtInicio = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue((DateTime?)null);
                        }
                    }
                }

                //Pela DataFim
                DateTime? dtFim = null;
                if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                {
                    if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    {
                        // The end date is carried in the regex slot. The text "false", in any
                        // case, means no end date was sent.
                        if (!String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex))
                        {
                            if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                            {
                                dtFim = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue((DateTime?)null);
                            }
                        }
                    }
                }

                // Shared by the count query and the page query, so both apply the same filters.
                // Dates are inlined as yyyy-MM-dd and compared with the date part of DataCadastro,
                // so both ends of the range are inclusive. @Descricao and @Codigo arrive as ""
                // when empty, which gives LIKE '%%' and matches any non-null value. Style 103 lets
                // the free search match a creation date typed as dd/mm/yyyy.
                var whereSql = $@"       FROM CategoriaICMSModelo62 c WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
                                WHERE c.EmpresaID = @EmpresaID 
                                {(dtInicio.HasValue ? "AND CAST(c.DataCadastro AS DATE) >= '" + dtInicio.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {(dtFim.HasValue ? "AND CAST(c.DataCadastro AS DATE) <= '" + dtFim.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {ativo}
                                AND (@Descricao IS NULL OR c.Descricao LIKE '%' + @Descricao + '%' )
                                AND (@Codigo IS NULL OR c.Codigo LIKE '%' + @Codigo + '%')
                                AND (@Search = '' 
                                    OR c.Descricao LIKE '%' + @Search + '%' 
                                    OR c.Codigo LIKE '%' + @Search + '%' 
                                    OR uc.Nome LIKE '%'+@Search+'%'
                                    OR CONVERT(VARCHAR, c.DataCadastro,103) LIKE '%'+@Search+'%')
                                ";

                // On the first request the total is counted into @QuantidadeTotal. Later pages
                // send the known total back, and it is inlined as a number, which skips the extra
                // count.
                if (datatable.recordsTotal == 0)
                {
                    sql.AppendLine($@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                    sql.AppendLine(whereSql + "); ");
                }
                // COUNT_BIG(1) OVER() is computed before OFFSET/FETCH trims the rows. Every row on
                // the page therefore carries the full filtered count, and that value becomes
                // recordsFiltered.
                sql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                c.CategoriaICMSModelo62ID, c.GUID, c.Codigo, c.Descricao, c.Ativo, c.DataCadastro, uc.Nome as Cadastro 
                " + whereSql);

                // Only the first sort entry is used. A GUID column sorts by the numeric key, and
                // any column name with characters outside letters, digits, underscore and dot
                // falls back to "1", the first select column. Any direction other than ASC becomes
                // DESC.
                if (datatable.order.Count > 0)
                {
                    var order = datatable.order[0];
                    var column = datatable.columns[order.column];

                    var field = column.data;
                    if (column.data == "GUID")
                        field = "CategoriaICMSModelo62ID";
                    if (!Regex.IsMatch(field ?? "", @"^[A-Za-z0-9_\.]+$"))
                        field = "1";
                    var dir = order.dir?.ToUpper() == "ASC" ? "ASC" : "DESC";

                    // For example, sorting by Descricao ascending with start 20 and length 10
                    // gives "ORDER BY Descricao ASC OFFSET @Start ROWS FETCH NEXT @Length ROWS
                    // ONLY", which returns rows 21 to 30 of the filtered set.
                    sql.AppendLine($"ORDER BY {field} {dir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                else
                {
                    sql.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }

                _cn.ComandoSQL.CommandText = sql.ToString();
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
                _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.search == null ? "" : (!String.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() ?? "" : "")));
                // The request must contain columns named Descricao and Codigo with search objects.
                // Find returns null otherwise, and reading search then throws.
                _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", (datatable.columns.Find(x => x.data == "Descricao").search.value == null ? "" : datatable.columns.Find(x => x.data == "Descricao").search.value.Trim() ?? ""));
                _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", (datatable.columns.Find(x => x.data == "Codigo").search.value == null ? "" : datatable.columns.Find(x => x.data == "Codigo").search.value.Trim() ?? ""));

                var err = new ErrorComando();
                var dtb = _cn.ExecutaSelect(ref err);

                // With an error or no rows, the list is empty and recordsTotal and recordsFiltered
                // keep whatever the request already held.
                if (err.Success && dtb != null && dtb.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtb.Rows)
                    {
                        var mLista = new Classes.AcessoDados.Cadastros.CategoriaICMSModelo62();
                        mLista.CategoriaICMSModelo62ID = long.Parse(dr["CategoriaICMSModelo62ID"].ToString());
                        mLista.GUID = GetGuidValue(dr["GUID"]);
                        mLista.Codigo = dr["Codigo"].ToString();
                        mLista.Descricao = dr["Descricao"].ToString();
                        mLista.Ativo = (Boolean)dr["Ativo"];
                        mLista.DataCadastro = (DateTime)dr["DataCadastro"];
                        mLista.Cadastro = dr["Cadastro"].ToString();
                        lista.Add(mLista);
                    }

                    // Every row carries the same two totals, so the first row is enough.
                    datatable.recordsTotal = dtb.Rows[0]["QuantidadeTotal"].GetValue((long)0);
                    datatable.recordsFiltered = dtb.Rows[0]["Resultados"].GetValue((long)0);
                }

                return lista;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Builds the full, unpaged list for printing from a dynamic filter object. The object
        /// supplies Status, DataIni, DataFim, Search, Descricao, Codigo, Order and OrderColumn.
        /// Unlike the grid version, it always runs the count, returns EmpresaID and CadastroID too,
        /// and never writes totals back.
        /// </summary>
        public List<Classes.AcessoDados.Cadastros.CategoriaICMSModelo62> SelectDataToDatatablePrint(dynamic datatable)
        {
            if (_userBO != null)
            {
                List<Classes.AcessoDados.Cadastros.CategoriaICMSModelo62> lista = new List<Classes.AcessoDados.Cadastros.CategoriaICMSModelo62>();
                StringBuilder sql = new StringBuilder();
                // A null result from NormalizeStatusFilter leaves @Status as DBNull, so both
                // active and inactive rows are returned.
                bool? ativo = NormalizeStatusFilter(datatable.Status);

                //Pela DataInicio
                DateTime? dtInicio = null;
                string dataIni = datatable.DataIni == null ? null : datatable.DataIni;
                if (!String.IsNullOrEmpty(dataIni))
                {
                    // Text that GetValue cannot turn into a date leaves the bound null, and the
                    // date condition is then left out of the SQL.
                    dtInicio = dataIni.GetValue((DateTime?)null);
                }

                //Pela DataFim
                DateTime? dtFim = null;
                string dataFim = datatable.DataFim == null ? null : datatable.DataFim;
                if (!String.IsNullOrEmpty(dataFim))
                {
                    dtFim = dataFim.GetValue((DateTime?)null);
                }

                // Same filters as the grid query, except that status is a single bit parameter
                // instead of an IN list.
                var whereSql = $@"       FROM CategoriaICMSModelo62 c WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
                                WHERE c.EmpresaID = @EmpresaID 
                                {(dtInicio.HasValue ? "AND CAST(c.DataCadastro AS DATE) >= '" + dtInicio.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {(dtFim.HasValue ? "AND CAST(c.DataCadastro AS DATE) <= '" + dtFim.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                AND (@Status IS NULL OR c.Ativo = @Status)
                                AND (@Descricao IS NULL OR c.Descricao LIKE '%' + @Descricao + '%' )
                                AND (@Codigo IS NULL OR c.Codigo LIKE '%' + @Codigo + '%' )
                                AND (@Search = '' 
                                    OR c.Descricao LIKE '%' + @Search + '%' 
                                    OR c.Codigo LIKE '%' + @Search + '%' 
                                    OR uc.Nome LIKE '%' + @Search + '%'
                                    OR CONVERT(VARCHAR, c.DataCadastro, 103) LIKE '%' + @Search + '%'
                                )
                                ";

                sql.AppendLine($@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(whereSql + "); ");
                sql.AppendLine("\r\n\t\t\t\tSELECT @QuantidadeTotal AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, \r\n                c.CategoriaICMSModelo62ID, c.GUID, c.EmpresaID, c.Descricao, c.Ativo, c.Codigo, c.CadastroID, c.DataCadastro, uc.Nome as Cadastro\r\n                ");
                sql.AppendLine(whereSql);

                // Sorting applies only when Order is set. OrderColumn "GUID" maps to the numeric
                // key, and a name failing the character check becomes "1". Any direction but DESC
                // is ascending, and without Order the default is "ORDER BY 1 ASC".
                if (datatable.Order != null)
                {
                    string orderColumn = datatable.OrderColumn;
                    var field = orderColumn == "GUID" ? "c.CategoriaICMSModelo62ID" : orderColumn;
                    if (!Regex.IsMatch(field ?? "", @"^[A-Za-z0-9_\.]+$"))
                        field = "1";
                    string orderDir = datatable.Order;
                    orderDir = orderDir.ToUpper() == "DESC" ? "DESC" : "ASC";
                    sql.AppendLine($"ORDER BY {field} {orderDir} ");
                }
                else
                {
                    sql.AppendLine("ORDER BY 1 ASC ");
                }

                _cn.ComandoSQL.CommandText = sql.ToString();
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                // Typed explicitly as Bit, so a null filter is sent as DBNull and the "@Status IS
                // NULL" branch applies.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", SqlDbType.Bit) { Value = ativo ?? (object)DBNull.Value });
                _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.Search == null ? "" : (!String.IsNullOrEmpty(datatable.Search) ? datatable.Search.Trim() ?? "" : "")));
                _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", (datatable.Descricao == null ? "" : (!String.IsNullOrEmpty(datatable.Descricao) ? datatable.Descricao.Trim() ?? "" : "")));
                _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", (datatable.Codigo == null ? "" : (!String.IsNullOrEmpty(datatable.Codigo) ? datatable.Codigo.Trim() ?? "" : "")));

                var err = new ErrorComando();
                var dtb = _cn.ExecutaSelect(ref err);

                if (err.Success && dtb != null && dtb.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtb.Rows)
                    {
                        var mLista = new Classes.AcessoDados.Cadastros.CategoriaICMSModelo62();
                        mLista.CategoriaICMSModelo62ID = long.Parse(dr["CategoriaICMSModelo62ID"].ToString());
                        mLista.GUID = GetGuidValue(dr["GUID"]);
                        mLista.EmpresaID = (int)dr["EmpresaID"];
                        mLista.Descricao = dr["Descricao"].ToString();
                        mLista.Ativo = (Boolean)dr["Ativo"];
                        mLista.Codigo = dr["Codigo"].ToString();
                        mLista.Cadastro = dr["Cadastro"].ToString();
                        mLista.CadastroID = (int)dr["CadastroID"];
                        mLista.DataCadastro = (DateTime)dr["DataCadastro"];
                        lista.Add(mLista);
                    }
                }

                return lista;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the per-state rows of the category whose GUID is given, matched only through that
        /// parent GUID. There is no OFFSET/FETCH, so every child row comes back whatever start and
        /// length were sent. The totals are still written back to the request.
        /// </summary>
        public List<Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs> SelectDataUFsToDatatable(DataTableAjaxPostModelBO datatable, Guid CategoriaICMSGUID)
        {
            if (_userBO != null)
            {
                List<Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs> lista = new List<Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs>();
                var sql = new StringBuilder();

                var whereSql = $@"       
							FROM CategoriaICMSModelo62_UFs c WITH (NOLOCK) 
							INNER JOIN CategoriaICMSModelo62 ci ON ci.CategoriaICMSModelo62ID = c.CategoriaICMSModelo62ID
                            INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
                            WHERE ci.GUID = @CategoriaICMSGUID 
                                
                                ";

                // The count always runs, but its value is used only when the request's
                // recordsTotal is 0. Otherwise the inlined request value is selected instead.
                sql.AppendLine($@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(whereSql + "); ");


                sql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                COUNT_BIG(1) OVER() AS Resultados, 
                c.ID, c.GUID, c.CategoriaICMSModelo62ID, c.UF, c.Aliquota, c.Reducao, 
				c.AliquotaFCP, c.IE_UF_Destino, c.DefinirDiferimento, c.PercentualDiferimento, c.FormacaoBaseDiferimento, c.IncluirFCPDiferimento, c.CadastroID, c.DataCadastro,
				uc.Nome as Cadastro
                " + whereSql);

                if (datatable.order != null && datatable.order.Count > 0)
                {
                    var order = datatable.order[0];
                    var column = datatable.columns[order.column];

                    var field = column.data;

                    // Grid-only columns (Inserting, Updated, GUID) and any name failing the
                    // character check sort by c.ID. The direction is ascending unless DESC is
                    // sent.
                    if (column.data == "Inserting" || column.data == "Updated" || column.data == "GUID")
                        field = "c.ID";
                    if (!Regex.IsMatch(field ?? "", @"^[A-Za-z0-9_\.]+$"))
                        field = "c.ID";
                    var dir = order.dir?.ToUpper() == "DESC" ? "DESC" : "ASC";

                    sql.AppendLine($"ORDER BY {field} {dir} ");
                }
                else
                {
                    sql.AppendLine("ORDER BY c.ID ASC ");
                }

                _cn.ComandoSQL.CommandText = sql.ToString();
                _cn.ComandoSQL.Parameters.AddWithValue("@CategoriaICMSGUID", CategoriaICMSGUID);

                var err = new ErrorComando();
                var dtb = _cn.ExecutaSelect(ref err);

                if (err.Success && dtb != null && dtb.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtb.Rows)
                    {
                        var mLista = new Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs();
                        mLista.ID = long.Parse(dr["ID"].ToString());
                        mLista.GUID = GetGuidValue(dr["GUID"]);
                        // A direct cast is used here, so the value must arrive as a 64-bit integer
                        // or the cast throws.
                        mLista.CategoriaICMSModelo62ID = (long)dr["CategoriaICMSModelo62ID"];
                        mLista.UF = dr["UF"].ToString();
                        mLista.Aliquota = (decimal)dr["Aliquota"];
                        mLista.Reducao = (decimal)dr["Reducao"];
                        mLista.AliquotaFCP = (decimal)dr["AliquotaFCP"];
                        // A database NULL stays null instead of becoming an empty string.
                        mLista.IE_UF_Destino = dr["IE_UF_Destino"] == DBNull.Value ? null : dr["IE_UF_Destino"].ToString();
                        // The deferral fields of the row are copied into the item by
                        // CategoriaICMSModelo62_UFs.LerDiferimento.
                        CategoriaICMSModelo62_UFs.LerDiferimento(dr, mLista);
                        mLista.Cadastro = dr["Cadastro"].ToString();
                        mLista.CadastroID = (int)dr["CadastroID"];
                        mLista.DataCadastro = (DateTime)dr["DataCadastro"];
                        lista.Add(mLista);
                    }

                    datatable.recordsTotal = dtb.Rows[0]["QuantidadeTotal"].GetValue((long)0);
                    datatable.recordsFiltered = dtb.Rows[0]["Resultados"].GetValue((long)0);
                }

                return lista;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds dropdown options from the company's active categories, optionally filtered by
        /// typed text. It also adds the row with the currently selected key even when that row is
        /// inactive, so a saved value can still be shown. The text of each option is "Codigo -
        /// Descricao".
        /// </summary>
        public List<SelectizeAjaxPostModelBOOutput> SelectDataToSelectize(SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO != null)
            {
                List<SelectizeAjaxPostModelBOOutput> list = new List<SelectizeAjaxPostModelBOOutput>();
                var sql = new StringBuilder();
                sql = sql.AppendLine(String.Format(@"
				                    SELECT c.CategoriaICMSModelo62ID, c.Descricao, c.Codigo
									FROM CategoriaICMSModelo62 c WITH (NOLOCK) 
				                    WHERE c.EmpresaID = @EmpresaID AND c.Ativo = 1
            "));

                // The filter is added only when text was typed. It matches the text inside
                // Descricao, inside Codigo, or inside the combined "Codigo - Descricao". For
                // example, "1 - Nor" matches code "01" with description "Normal".
                if (!string.IsNullOrEmpty(selectize.inputText))
                {
                    sql.AppendLine(@"AND (
                                            (COALESCE(@Text, '') = '' OR c.Descricao LIKE '%' + @Text + '%')
                                            OR (COALESCE(@Text, '') = '' OR c.Codigo LIKE '%' + @Text + '%')
                                            OR (COALESCE(@Text, '') = '' OR c.Codigo + ' - ' + c.Descricao LIKE '%' + @Text + '%')
                                         )");

                    _cn.ComandoSQL.Parameters.AddWithValue("@Text", (selectize.inputText ?? ""));
                }

                if (!string.IsNullOrEmpty(selectize.inputValue))
                {
                    // UNION drops the duplicate when the selected row also matches the first
                    // query. The ORDER BY added below then sorts the combined result.
                    sql.AppendLine(@"
                UNION
				SELECT c.CategoriaICMSModelo62ID, c.Descricao, c.Codigo
				FROM CategoriaICMSModelo62 c WITH (NOLOCK) 
				WHERE c.EmpresaID = @EmpresaID AND c.CategoriaICMSModelo62ID = @Value");

                    // The selected key is sent as text and compared with the numeric key column in
                    // SQL.
                    _cn.ComandoSQL.Parameters.AddWithValue("@Value", (selectize.inputValue ?? ""));
                }

                sql.AppendLine("ORDER BY c.Codigo, c.Descricao");

                _cn.ComandoSQL.CommandText = sql.ToString();
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                ErrorComando err = new ErrorComando();
                var dtb = _cn.ExecutaSelect(ref err);

                if (err.Success && dtb != null && dtb.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtb.Rows)
                    {
                        SelectizeAjaxPostModelBOOutput _list = new SelectizeAjaxPostModelBOOutput();
                        _list.Text = dr["Codigo"].ToString() + " - " + dr["Descricao"].ToString();
                        _list.ID = dr["CategoriaICMSModelo62ID"].ToString();
                        list.Add(_list);
                    }

                    return list;
                }
                else
                {
                    // With an error or no rows, the caller gets a single placeholder option with
                    // an empty ID, so the dropdown shows a message instead of nothing.
                    if (list == null || list.Count == 0)
                    {
                        SelectizeAjaxPostModelBOOutput _list = new SelectizeAjaxPostModelBOOutput();
                        _list.Text = "Nenhuma Categoria de ICMS cadastrada!";
                        _list.ID = "";
                        list.Add(_list);
                    }
                    return list;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Fetches one category by numeric key without a company filter. It returns null when the
        /// row is missing or the query fails.
        /// </summary>
        public Classes.AcessoDados.Cadastros.CategoriaICMSModelo62 SelectByID(long CategoriaICMSModelo62ID)
        {
            if (_userBO != null)
            {
                var hasCriadaPorImportacaoColumn = HasCriadaPorImportacaoColumn();
                // Without the real column, a constant bit 0 is selected under the same name. The
                // reader code below then works the same either way.
                var criadaPorImportacaoSelect = hasCriadaPorImportacaoColumn ? "CriadaPorImportacao," : "CAST(0 AS BIT) AS CriadaPorImportacao,";

                _cn.ComandoSQL.CommandText = String.Format(@"
				SELECT CategoriaICMSModelo62ID, GUID, EmpresaID, Codigo, Descricao, Ativo, " + criadaPorImportacaoSelect + @" CadastroID, DataCadastro
			    FROM CategoriaICMSModelo62 WITH (NOLOCK)  
				WHERE CategoriaICMSModelo62ID = @CategoriaICMSModelo62ID");

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaICMSModelo62ID", CategoriaICMSModelo62ID));

                var err = new ErrorComando();
                var dtb = _cn.ExecutaSelect(ref err);

                if (err.Success && dtb != null && dtb.Rows.Count > 0)
                {
                    // CriadaPorImportacao is false when the column is absent or NULL. Otherwise it
                    // is the stored value.
                    return new Classes.AcessoDados.Cadastros.CategoriaICMSModelo62()
                    {
                        CategoriaICMSModelo62ID = long.Parse(dtb.Rows[0]["CategoriaICMSModelo62ID"].ToString()),
                        GUID = GetGuidValue(dtb.Rows[0]["GUID"]),
                        EmpresaID = (int)dtb.Rows[0]["EmpresaID"],
                        Codigo = dtb.Rows[0]["Codigo"].ToString(),
                        Descricao = dtb.Rows[0]["Descricao"].ToString(),
                        Ativo = (Boolean)dtb.Rows[0]["Ativo"],
                        CriadaPorImportacao = dtb.Rows[0].Table.Columns.Contains("CriadaPorImportacao")
                            && dtb.Rows[0]["CriadaPorImportacao"] != DBNull.Value
                            && Convert.ToBoolean(dtb.Rows[0]["CriadaPorImportacao"]),
                        CadastroID = (int)dtb.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)dtb.Rows[0]["DataCadastro"]
                    };
                }

                return null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Fetches one category by GUID together with the creator's name, without a company filter.
        /// Delete, Update and UpdateAtivo depend on it. Because of the inner join with Users, a row
        /// whose CadastroID has no user returns null, as does a missing row.
        /// </summary>
        public Classes.AcessoDados.Cadastros.CategoriaICMSModelo62 SelectByGUID(Guid GUID)
        {
            if (_userBO != null)
            {
                var hasCriadaPorImportacaoColumn = HasCriadaPorImportacaoColumn();
                var criadaPorImportacaoSelect = hasCriadaPorImportacaoColumn ? "C.CriadaPorImportacao," : "CAST(0 AS BIT) AS CriadaPorImportacao,";

                _cn.ComandoSQL.CommandText = String.Format(@"
				SELECT C.CategoriaICMSModelo62ID, C.GUID, C.EmpresaID, C.Codigo, C.Descricao, C.Ativo, " + criadaPorImportacaoSelect + @" C.CadastroID, C.DataCadastro, U.NOME AS 'Cadastro'
				FROM CategoriaICMSModelo62 C WITH (NOLOCK)
                INNER JOIN Users U WITH (NOLOCK) ON  C.CadastroID = U.UserID
				WHERE C.GUID = @GUID");

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                var err = new ErrorComando();
                var dtb = _cn.ExecutaSelect(ref err);

                if (err.Success && dtb != null && dtb.Rows.Count > 0)
                {
                    return new Classes.AcessoDados.Cadastros.CategoriaICMSModelo62()
                    {
                        CategoriaICMSModelo62ID = long.Parse(dtb.Rows[0]["CategoriaICMSModelo62ID"].ToString()),
                        GUID = GetGuidValue(dtb.Rows[0]["GUID"]),
                        EmpresaID = (int)dtb.Rows[0]["EmpresaID"],
                        Codigo = dtb.Rows[0]["Codigo"].ToString(),
                        Descricao = dtb.Rows[0]["Descricao"].ToString(),
                        Ativo = (Boolean)dtb.Rows[0]["Ativo"],
                        CriadaPorImportacao = dtb.Rows[0].Table.Columns.Contains("CriadaPorImportacao")
                            && dtb.Rows[0]["CriadaPorImportacao"] != DBNull.Value
                            && Convert.ToBoolean(dtb.Rows[0]["CriadaPorImportacao"]),
                        CadastroID = (int)dtb.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)dtb.Rows[0]["DataCadastro"],
                        Cadastro = dtb.Rows[0]["Cadastro"].ToString()
                    };
                }

                return null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Lists every category of the company passed in, not necessarily the logged user's
        /// company. It returns an empty list, not null, when nothing is found or the query fails.
        /// </summary>
        public List<Classes.AcessoDados.Cadastros.CategoriaICMSModelo62> SelectListByEmpresaID(int EmpresaID)
        {
            if (_userBO != null)
            {
                var hasCriadaPorImportacaoColumn = HasCriadaPorImportacaoColumn();
                var criadaPorImportacaoSelect = hasCriadaPorImportacaoColumn ? "CriadaPorImportacao," : "CAST(0 AS BIT) AS CriadaPorImportacao,";
                _cn.ComandoSQL.CommandText = @"SELECT CategoriaICMSModelo62ID, GUID, EmpresaID, Codigo, Descricao, Ativo, " + criadaPorImportacaoSelect + @" CadastroID, DataCadastro
			    FROM CategoriaICMSModelo62 WITH (NOLOCK) 
				WHERE EmpresaID = @EmpresaID";

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));

                var err = new ErrorComando();
                var dtb = _cn.ExecutaSelect(ref err);

                var mLista = new List<Classes.AcessoDados.Cadastros.CategoriaICMSModelo62>();

                if (err.Success && dtb != null && dtb.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtb.Rows)
                    {
                        var cLista = new Classes.AcessoDados.Cadastros.CategoriaICMSModelo62();
                        cLista.CategoriaICMSModelo62ID = long.Parse(dr["CategoriaICMSModelo62ID"].ToString());
                        cLista.GUID = GetGuidValue(dr["GUID"]);
                        cLista.EmpresaID = (int)dr["EmpresaID"];
                        cLista.Codigo = dr["Codigo"].ToString();
                        cLista.Descricao = dr["Descricao"].ToString();
                        cLista.Ativo = (Boolean)dr["Ativo"];
                        cLista.CriadaPorImportacao = dr.Table.Columns.Contains("CriadaPorImportacao")
                            && dr["CriadaPorImportacao"] != DBNull.Value
                            && Convert.ToBoolean(dr["CriadaPorImportacao"]);
                        cLista.CadastroID = (int)dr["CadastroID"];
                        cLista.DataCadastro = (DateTime)dr["DataCadastro"];
                        mLista.Add(cLista);
                    }
                }

                return mLista;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Returns null, not an empty list, when nothing matches or the query fails.
        /// </summary>
        public List<Classes.AcessoDados.Cadastros.CategoriaICMSModelo62> SelectListByXYZ(object XYZ)
        {
            if (_userBO != null)
            {
                var hasCriadaPorImportacaoColumn = HasCriadaPorImportacaoColumn();
                var criadaPorImportacaoSelect = hasCriadaPorImportacaoColumn ? "CriadaPorImportacao," : "CAST(0 AS BIT) AS CriadaPorImportacao,";
                _cn.ComandoSQL.CommandText = String.Format(@"
				SELECT CategoriaICMSModelo62ID, GUID, EmpresaID, Codigo, Descricao, Ativo, " + criadaPorImportacaoSelect + @" CadastroID, DataCadastro
			    FROM CategoriaICMSModelo62 WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

                var err = new ErrorComando();
                var dtb = _cn.ExecutaSelect(ref err);

                if (err.Success && dtb != null && dtb.Rows.Count > 0)
                {
                    var mLista = new List<Classes.AcessoDados.Cadastros.CategoriaICMSModelo62>();

                    foreach (DataRow dr in dtb.Rows)
                    {
                        var cLista = new Classes.AcessoDados.Cadastros.CategoriaICMSModelo62();
                        cLista.CategoriaICMSModelo62ID = long.Parse(dr["CategoriaICMSModelo62ID"].ToString());
                        cLista.GUID = GetGuidValue(dr["GUID"]);
                        cLista.EmpresaID = (int)dr["EmpresaID"];
                        cLista.Codigo = dr["Codigo"].ToString();
                        cLista.Descricao = dr["Descricao"].ToString();
                        cLista.Ativo = (Boolean)dr["Ativo"];
                        cLista.CriadaPorImportacao = dr.Table.Columns.Contains("CriadaPorImportacao")
                            && dr["CriadaPorImportacao"] != DBNull.Value
                            && Convert.ToBoolean(dr["CriadaPorImportacao"]);
                        cLista.CadastroID = (int)dr["CadastroID"];
                        cLista.DataCadastro = (DateTime)dr["DataCadastro"];
                        mLista.Add(cLista);
                    }
                    return mLista;
                }

                return null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true when another category already uses this exact description. Passing the GUID
        /// of the record being edited excludes that record itself. Without a user, the check covers
        /// every company.
        /// </summary>
        public bool SelectByDescricaoExists(string Descricao, Guid? GUID = null)
        {
            var empresaId = _userBO != null ? "AND EmpresaID = @EmpresaID" : string.Empty;
            _cn.ComandoSQL.CommandText = $@"
                                    SELECT Descricao 
                                    FROM CategoriaICMSModelo62 WITH (NOLOCK) 
                                    WHERE Descricao = @Descricao
                                    {empresaId}
                                    {(GUID == null ? "" : " AND GUID <> '" + GUID + "'")}
                                ";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", Descricao));

            if (_userBO != null)
            {
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
            }

            var err = new ErrorComando();
            var dtb = _cn.ExecutaSelect(ref err);

            if (err.Success && dtb != null && dtb.Rows.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same duplicate check as SelectByDescricaoExists, applied to Codigo.
        /// </summary>
        public bool SelectByCodigoExists(string Codigo, Guid? GUID = null)
        {
            var empresaId = _userBO != null ? "AND EmpresaID = @EmpresaID" : string.Empty;
            _cn.ComandoSQL.CommandText = $@"
                                    SELECT Codigo 
                                    FROM CategoriaICMSModelo62 WITH (NOLOCK) 
                                    WHERE Codigo = @Codigo
                                    {empresaId}
                                    {(GUID == null ? "" : " AND GUID <> '" + GUID + "'")}
                                ";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", Codigo));

            if (_userBO != null)
            {
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
            }

            var err = new ErrorComando();
            var dtb = _cn.ExecutaSelect(ref err);

            if (err.Success && dtb != null && dtb.Rows.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// For example, a row named "X" gives "Categoria de ICMS Modelo62 'X' excluído."
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder _strLog = new StringBuilder();
            _strLog.Append(strItem + " '" + Nome + "' excluído.");
            return _strLog.ToString();
        }

        private string getLogInsert(string Nome)
        {
            StringBuilder _strLog = new StringBuilder();
            _strLog.Append(strItem + " '" + Nome + "' inserido.");
            return _strLog.ToString();
        }

        /// <summary>
        /// Adds one line for each changed Codigo, Descricao or Ativo, and puts a header naming the
        /// new description in front only when at least one line was added. Other fields, such as
        /// CriadaPorImportacao, are not compared. For example, changing Codigo from "01" to "02" on
        /// "Normal" gives "Categoria de ICMS Modelo62 'Normal' alterado:\nCódigo da categoria de
        /// icms modelo62 alterado de '01' para '02'.\n".
        /// </summary>
        private string getLogUpdate(Classes.AcessoDados.Cadastros.CategoriaICMSModelo62 OLD, Classes.AcessoDados.Cadastros.CategoriaICMSModelo62 NEW)
        {
            StringBuilder _strLog = new StringBuilder();
            if (OLD.Codigo != NEW.Codigo)
            {
                _strLog.Append("Código da " + strItem.ToLower() + " alterado de '" + OLD.Codigo + "' para '" + NEW.Codigo + "'.\n");
            }
            if (OLD.Descricao != NEW.Descricao)
            {
                _strLog.Append("Descrição da " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");
            }
            if (OLD.Ativo != NEW.Ativo)
            {
                // The status line uses OLD.Descricao and the original case of strItem, unlike the
                // two lines above.
                _strLog.Append("Status da " + strItem + " '" + OLD.Descricao + "' alterado para '" + (NEW.Ativo ? "ATIVO" : "INATIVO") + "'.");
            }

            // An empty builder means no logged field changed, and the empty string is returned
            // without a header.
            if (_strLog.ToString() != "")
            {
                _strLog.Insert(0, strItem + " '" + NEW.Descricao + "' alterado:\n");
            }
            return _strLog.ToString();
        }

        /// <summary>
        /// Ativo is the new state to report. UpdateAtivo passes the inverse of the value it read.
        /// </summary>
        private string getLogUpdateAtivo(string Nome, bool Ativo)
        {
            StringBuilder _strLog = new StringBuilder();
            _strLog.Append("Status da " + strItem + " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");
            return _strLog.ToString();
        }
    }
}
