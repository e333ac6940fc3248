/*
 * Data access for the "Categoria de ICMS Modelo 55" register and its per-UF rows, with every query
 * scoped to the company of the logged-in user held in a UsuarioBO. Insert, Update, UpdateAtivo and
 * Delete write to the CategoriaICMSModelo5565 table through one shared Connection, and on reported
 * success each writes an audit row built by the getLog helpers. Update, UpdateAtivo and Delete
 * first call SelectByGUID on that same connection, so the read and the write each set CommandText
 * and add parameters on the one command object, one after the other. The Select methods build SQL
 * text for paged grid views, printing, a selectize dropdown, single-record lookups and duplicate
 * checks, then map DataTable rows into the AcessoDados entity. Nearly every public method returns
 * null or an ErrorComando with Success false when no UsuarioBO was given. The exception is the two
 * Exists checks, which still run but drop the company filter.
 */
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    /// <summary>
    /// Repository for CategoriaICMSModelo5565 rows and their CategoriaICMSModelo5565_UFs child
    /// rows. An instance keeps one Connection for its whole life, so each call reuses that
    /// connection's command object.
    /// </summary>
    public class CategoriaICMSModelo5565
    {
        /// <summary>
        /// Shared by every method. Each operation sets _cn.ComandoSQL.CommandText and adds its own
        /// parameters before it runs ExecutaSelect or ExecutaComando.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Logged-in user. Its EmpresaID scopes the queries, and its UserID and IP fill the audit
        /// log. When it is null, nearly every operation returns early.
        /// </summary>
        private UsuarioBO _userBO;
        /// <summary>
        /// Set to the new key by a successful Insert, which resets it to 0 beforehand, and to the
        /// existing key by a successful Update. Other methods leave it unchanged.
        /// </summary>
        private long _categoriaICMSID;
        public long _CategoriaICMSID
        {
            get { return _categoriaICMSID; }
            set { _categoriaICMSID = value; }
        }

        /// <summary>
        /// Label reused in every audit message, in the form "&lt;strItem&gt; '&lt;Descricao&gt;'
        /// ...".
        /// </summary>
        private string strItem = "Categoria de ICMS Modelo 55";

        /// <summary>
        /// userBO may be omitted. The instance can still be built that way, but then only
        /// SelectByDescricaoExists and SelectByCodigoExists do any work, and they search across all
        /// companies.
        /// </summary>
        public CategoriaICMSModelo5565(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Turns the loose Status value sent to the print view into a bit filter: true, false, or
        /// null for "no filter". Worked cases: "1" or " True " give true, and "0" or "false" give
        /// false. "1,0" splits into two parts and gives null, so both statuses are listed. Empty
        /// input or any other word also gives null.
        /// </summary>
        private static bool? NormalizeStatusFilter(object statusValue)
        {
            var normalized = Convert.ToString(statusValue)?.Trim();
            if (string.IsNullOrWhiteSpace(normalized))
                return null;

            // More than one comma-separated value means no single status can be picked, so the
            // filter is dropped rather than guessed.
            var parts = normalized.Split(',');
            if (parts.Length != 1)
                return null;

            var stringValue = parts[0].Trim().ToLowerInvariant();
            if (stringValue == "1" || stringValue == "true")
                return true;
            if (stringValue == "0" || stringValue == "false")
                return false;

            return null;
        }

        /// <summary>
        /// Removes the category found by GUID within the user's company, together with its UF rows.
        /// It returns LinhasAfetadas -1 when there is no user, 0 with Success false when the GUID
        /// is not found in the company, and otherwise the result of the DELETE batch.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // The lookup both proves the record belongs to this company and supplies the
                // numeric key and the description for the log before the row is gone.
                var Classe = SelectByGUID(GUID);
                if (Classe == null)
                    return new ErrorComando() { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação Delete. Registro não encontrado." };
                // The log text is built before the delete because Descricao is only available from
                // the record read just above.
                var log = getLogDelete(Classe.Descricao);
                // Child UF rows are deleted before the parent in the same batch, so no
                // CategoriaICMSModelo5565_UFs row is left pointing at a category key that no
                // longer exists.
                var CommandText = $@"
					DELETE FROM CategoriaICMSModelo5565_UFs WHERE @CategoriaICMSID = CategoriaICMSID
					DELETE FROM CategoriaICMSModelo5565 WHERE @CategoriaICMSID = CategoriaICMSID
				";
                _cn.ComandoSQL.CommandText = CommandText;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaICMSID", Classe.CategoriaICMSID));

                var ret = _cn.ExecutaComando(false);

                // The audit row is written only when the command reports affected rows. A zero
                // count leaves no log.
                if (ret.LinhasAfetadas > 0)
                {
                    // A failure while writing the log is caught and ignored, so the caller still
                    // gets the delete result already obtained.
                    try
                    {
                        var logsBanco = new AcessoBanco.Logs();
                        var logs = new AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = Classe.CategoriaICMSID;
                        logs.Tabela = "CategoriaICMSModelo5565";
                        logs.Tela = "Cadastros/Categoria de ICMS Modelo 55";
                        logs.Log = log;
                        logs.IP = _userBO.IP;
                        logsBanco.Insert(logs);
                    }
                    catch (Exception) { }
                }

                return ret;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Creates a category for the user's company, taking EmpresaID and CadastroID from the
        /// UsuarioBO and not from classe. Through the ref parameter, classe gets back the
        /// database-generated CategoriaICMSID and GUID. With no user it returns LinhasAfetadas -1.
        /// </summary>
        public ErrorComando Insert(ref AcessoDados.Cadastros.CategoriaICMSModelo5565 classe)
        {
            if (_userBO != null)
            {
                var log = getLogInsert(classe.Descricao);
                // The INSERT uses OUTPUT INSERTED, so the new key and GUID come back as a result
                // set. It is passed through Utils.Get_InsertSQL_DBCCCHECKIDENT along with the
                // table and identity column names, and the resulting text is what gets executed.
                var CommandText = $@"
                    {Utils.Get_InsertSQL_DBCCCHECKIDENT("CategoriaICMSModelo5565", "CategoriaICMSID",
					@"INSERT INTO CategoriaICMSModelo5565 
									(EmpresaID, Descricao, Ativo, CadastroID, Codigo) 
									OUTPUT INSERTED.CategoriaICMSID, INSERTED.GUID 
									VALUES 
									(@EmpresaID, @Descricao, @Ativo, @CadastroID, @Codigo)"
                    )}
                ";
                _cn.ComandoSQL.CommandText = CommandText;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));

                // Reset first so that a failed insert leaves the exposed _CategoriaICMSID at 0 and
                // not at a key from an earlier call.
                _categoriaICMSID = 0;

                var ret = new ErrorComando();
                // ExecutaSelect is used instead of ExecutaComando because the OUTPUT clause
                // returns a row. Success is judged by that row being present.
                var dt = _cn.ExecutaSelect(ref ret);
                if (ret.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The key is parsed through its string form. The same value goes to both this
                    // instance and the caller's object.
                    _categoriaICMSID = long.Parse(dt.Rows[0]["CategoriaICMSID"].ToString());
                    classe.CategoriaICMSID = long.Parse(dt.Rows[0]["CategoriaICMSID"].ToString());
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];

                    try
                    {
                        var logsBanco = new AcessoBanco.Logs();
                        var logs = new AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = classe.CategoriaICMSID;
                        logs.Tabela = "CategoriaICMSModelo5565";
                        logs.Tela = "Cadastros/Categoria de ICMS Modelo 55";
                        logs.Log = log;
                        logs.IP = _userBO.IP;
                        logsBanco.Insert(logs);
                    }
                    catch (Exception) { }
                }

                return ret;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Saves Descricao, Ativo and Codigo for the record identified by classe.GUID within the
        /// user's company. classe.GUID must have a value, because .Value on a null Guid? throws. It
        /// returns 0 with Success false when the record is not found.
        /// </summary>
        public ErrorComando Update(ref AcessoDados.Cadastros.CategoriaICMSModelo5565 classe)
        {
            if (_userBO != null)
            {
                // The stored version is read before the update so getLogUpdate can compare old and
                // new field values.
                var Classe = SelectByGUID(classe.GUID.Value);
                if (Classe == null)
                    return new ErrorComando() { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação Update. Registro não encontrado." };
                var log = getLogUpdate(Classe, classe);
                // Both GUID and EmpresaID are in the WHERE clause, so a GUID from another company
                // changes no rows.
                var CommandText = $@"
						UPDATE CategoriaICMSModelo5565 SET 
						Descricao = @Descricao, 
						Ativo = @Ativo,
                        Codigo = @Codigo
						WHERE GUID = @GUID AND EmpresaID = @EmpresaID";
                _cn.ComandoSQL.CommandText = CommandText;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));

                var ret = _cn.ExecutaComando(false);

                // Only on reported affected rows are the key and GUID copied back into classe and
                // the change logged.
                if (ret.LinhasAfetadas > 0)
                {
                    // The key comes from the stored record because a caller's classe may carry
                    // only the GUID.
                    _categoriaICMSID = Classe.CategoriaICMSID;
                    classe.CategoriaICMSID = Classe.CategoriaICMSID;
                    classe.GUID = Classe.GUID;

                    try
                    {
                        var logsBanco = new AcessoBanco.Logs();
                        var logs = new AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = Classe.CategoriaICMSID;
                        logs.Tabela = "CategoriaICMSModelo5565";
                        logs.Tela = "Cadastros/Categoria de ICMS Modelo 55";
                        logs.Log = log;
                        logs.IP = _userBO.IP;
                        logsBanco.Insert(logs);
                    }
                    catch (Exception) { }
                }

                return ret;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Flips the Ativo flag of one category in the user's company without the caller sending
        /// the new value. It returns 0 with Success false when the GUID is not found.
        /// </summary>
        public ErrorComando UpdateAtivo(Guid GUID)
        {
            if (_userBO != null)
            {
                var Classe = SelectByGUID(GUID);
                if (Classe == null)
                    return new ErrorComando() { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação UpdateAtivo. Registro não encontrado." };
                // The status written to the log is the opposite of the value read just before. For
                // example, a record read as Ativo true is logged as changed to INATIVO.
                var log = getLogUpdateAtivo(Classe.Descricao, !Classe.Ativo);
                // The toggle happens in SQL: XOR with 1 turns 1 into 0 and 0 into 1. The result
                // does not depend on a value sent by the client.
                var CommandText = "UPDATE CategoriaICMSModelo5565 SET Ativo = Ativo^1 WHERE GUID = @GUID AND EmpresaID = @EmpresaID";

                _cn.ComandoSQL.CommandText = CommandText;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));

                var ret = _cn.ExecutaComando(false);

                if (ret.LinhasAfetadas > 0)
                {
                    try
                    {
                        var logsBanco = new AcessoBanco.Logs();
                        var logs = new AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = Classe.CategoriaICMSID;
                        logs.Tabela = "CategoriaICMSModelo5565";
                        logs.Tela = "Cadastros/Categoria de ICMS Modelo 55";
                        logs.Log = log;
                        logs.IP = _userBO.IP;
                        logsBanco.Insert(logs);
                    }
                    catch (Exception) { }
                }

                return ret;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateAtivo. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Serves one page of a server-side DataTables grid. Filters come from the column search
        /// boxes (Ativo, DataCadastro, Descricao, Codigo) and from the global search. recordsTotal
        /// and recordsFiltered are written back into the same datatable object. It returns null
        /// without a user and an empty list when nothing matches.
        /// </summary>
        public List<AcessoDados.Cadastros.CategoriaICMSModelo5565> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null) return null;

            var listReturn = new List<AcessoDados.Cadastros.CategoriaICMSModelo5565>();

            var str = new StringBuilder();
            string Filtros = "";
            // Only parts of the Ativo search value that parse as whole numbers are kept. For
            // example, "1, x,0" becomes "1,0" and then " AND c.Ativo in (1,0)", while a value with
            // no numeric parts adds no filter.
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    Filtros = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("").Split(',').Select(v => v.Trim()).Where(v => long.TryParse(v, out _)));
            Filtros = string.IsNullOrEmpty(Filtros) ? "" : " AND c.Ativo in (" + Filtros + ")";

            // The start date of the DataCadastro range is taken from that column's search.value.
            DateTime? DataIni = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                        DataIni = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue<DateTime?>();

            // The end date is carried in the column's search.regex field. A literal "false" there
            // means no end date was sent.
            DateTime? DataFim = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex))
                        if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                            DataFim = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue<DateTime?>();

            // The FROM/WHERE part is shared by the count query and the page query, so both apply
            // exactly the same filters. Dates are compared on the day only, after CAST to DATE.
            var query =
                $@"       FROM CategoriaICMSModelo5565 c WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
                                WHERE c.EmpresaID = @EmpresaID 
                                {(DataIni == null ? "" : "AND CAST(c.DataCadastro AS DATE) >= '" + DataIni.Value.ToString("yyyy-MM-dd") + "'")}
                                {(DataFim == null ? "" : "AND CAST(c.DataCadastro AS DATE) <= '" + DataFim.Value.ToString("yyyy-MM-dd") + "'")}
                                {Filtros}
                                AND (@Descricao IS NULL OR c.Descricao LIKE '%' + @Descricao + '%' )
                                AND (@Codigo IS NULL OR c.Codigo LIKE '%' + @Codigo + '%' )
                                AND (@Search = '' 
                                    OR c.Descricao LIKE '%' + @Search + '%' 
                                    OR c.Codigo LIKE '%' + @Search + '%'
                                )
                                ";
            // The full count runs only when the client sends recordsTotal 0, normally on the first
            // request. Later pages reuse the number the client echoes back instead of counting
            // again.
            if (datatable.recordsTotal == 0)
            {
                str.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                str.AppendLine(query + "); ");
            }
            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every row on the page
            // carries the number of rows matching the filters. That value becomes recordsFiltered.
            str.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                COUNT_BIG(1) OVER() AS Resultados, 
                c.CategoriaICMSID, c.GUID, c.Descricao, c.Ativo, c.Codigo, c.DataCadastro, uc.Nome as Cadastro 
                ");
            str.AppendLine(query);

            // Only the first sort entry is used. Its column index selects a grid column, whose
            // data name becomes the ORDER BY expression.
            if (datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                var Column = datatable.columns[order.column];
                string orderColumn = Column.data;
                // The GUID column is sorted by the numeric key instead.
                if (Column.data == "GUID")
                    orderColumn = "c.CategoriaICMSID";
                // Any column name that is not a plain identifier or dotted name is replaced by the
                // ordinal 1, the first selected column.
                if (!Regex.IsMatch(orderColumn ?? "", @"^[A-Za-z_][A-Za-z0-9_.]*$"))
                    orderColumn = "1";
                // Only "ASC", in any case, sorts ascending. Anything else, including a missing
                // direction, sorts descending.
                string orderDir = order.dir?.ToUpper() == "ASC" ? "ASC" : "DESC";
                str.AppendLine($@"ORDER BY {orderColumn} {orderDir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
                str.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");

            _cn.ComandoSQL.CommandText = str.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // A missing or empty global search becomes '', which the "@Search = ''" test treats as
            // no search. Otherwise the trimmed text is matched against Descricao or Codigo.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : (string.IsNullOrEmpty(datatable.search.value) ? "" : datatable.search.value.Trim()) ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.columns.Find(x => x.data == "Descricao").search.value == null ? "" : datatable.columns.Find(x => x.data == "Descricao").search.value.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", datatable.columns.Find(x => x.data == "Codigo").search.value == null ? "" : datatable.columns.Find(x => x.data == "Codigo").search.value.Trim() ?? "");

            var ret = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref ret);
            // When the query fails or returns no rows, the empty list is returned and recordsTotal
            // and recordsFiltered are left as they were.
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    AcessoDados.Cadastros.CategoriaICMSModelo5565 Classe = new AcessoDados.Cadastros.CategoriaICMSModelo5565();
                    Classe.CategoriaICMSID = long.Parse(row["CategoriaICMSID"].ToString());
                    Classe.GUID = (Guid)row["GUID"];
                    Classe.Descricao = row["Descricao"].ToString();
                    Classe.Ativo = (bool)row["Ativo"];
                    Classe.Codigo = row["Codigo"].ToString();
                    Classe.Cadastro = row["Cadastro"].ToString();
                    Classe.DataCadastro = (DateTime)row["DataCadastro"];
                    listReturn.Add(Classe);
                }

                // Both totals are read from the first row, because every row carries the same
                // values.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>(0);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>(0);
            }

            return listReturn;
        }

        /// <summary>
        /// Returns all matching rows, unpaged, for printing. It takes a dynamic object with Status,
        /// DataIni, DataFim, Descricao, Codigo, Search, Order and OrderColumn members. Unlike the
        /// grid version it filters on a single status, has no OFFSET/FETCH, and also reads
        /// EmpresaID and CadastroID.
        /// </summary>
        public List<AcessoDados.Cadastros.CategoriaICMSModelo5565> SelectDataToDatatablePrint(dynamic datatable)
        {
            if (_userBO == null) return null;

            var listReturn = new List<AcessoDados.Cadastros.CategoriaICMSModelo5565>();

            var str = new StringBuilder();
            // Status accepts only one value. Lists or unknown text disable the status filter.
            bool? Ativo = NormalizeStatusFilter(datatable.Status);

            // The dates arrive as strings and are converted with SNExtensions.GetValue. Empty
            // strings leave the date bound open.
            DateTime? DataIni = null;
            if (datatable.DataIni != null)
                if (!string.IsNullOrEmpty(datatable.DataIni))
                    DataIni = SNExtensions.GetValue<DateTime?>(datatable.DataIni);

            DateTime? DataFim = null;
            if (datatable.DataFim != null)
                if (!string.IsNullOrEmpty(datatable.DataFim))
                    DataFim = SNExtensions.GetValue<DateTime?>(datatable.DataFim);

            var query =
                $@"           FROM CategoriaICMSModelo5565 c WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
                                WHERE c.EmpresaID = @EmpresaID 
                                {(DataIni == null ? "" : "AND CAST(c.DataCadastro AS DATE) >= '" + DataIni.Value.ToString("yyyy-MM-dd") + "'")}
                                {(DataFim == null ? "" : "AND CAST(c.DataCadastro AS DATE) <= '" + DataFim.Value.ToString("yyyy-MM-dd") + "'")}
                                AND (@Status IS NULL OR c.Ativo = @Status)
                                AND (@Descricao IS NULL OR c.Descricao LIKE '%' + @Descricao + '%' )
                                AND (@Codigo IS NULL OR c.Codigo LIKE '%' + @Codigo + '%' )
                                AND (@Search = '' 
                                    OR c.Descricao LIKE '%' + @Search + '%' 
                                    OR c.Codigo LIKE '%' + @Search + '%' 
                                )
                                ";
            // There is no recordsTotal from the caller here, so the total is always counted,
            // although the returned list does not expose it.
            str.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            str.AppendLine(query + "); ");
            str.AppendLine(@"
				SELECT @QuantidadeTotal AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                c.CategoriaICMSID, c.GUID, c.EmpresaID, c.Descricao, c.Ativo, c.Codigo, c.CadastroID, c.DataCadastro, uc.Nome as Cadastro
                ");
            str.AppendLine(query);

            // Sorting is applied only when Order is present. The direction is DESC only for "DESC"
            // and ascending otherwise, which is the reverse of the grid method's default.
            if (datatable.Order != null)
            {
                string orderColumn = datatable.OrderColumn;
                if (datatable.OrderColumn == "GUID")
                    orderColumn = "c.CategoriaICMSID";
                if (!Regex.IsMatch(orderColumn ?? "", @"^[A-Za-z_][A-Za-z0-9_.]*$"))
                    orderColumn = "1";
                string orderDir = (string)datatable.Order.ToUpper() == "DESC" ? "DESC" : "ASC";
                str.AppendLine($@"ORDER BY {orderColumn} " + orderDir + " ");
            }
            else
                str.AppendLine("ORDER BY 1 ASC ");

            _cn.ComandoSQL.CommandText = str.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // The status parameter is typed as bit. A null filter is sent as DBNull, so "@Status
            // IS NULL" is true and every status is listed.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", System.Data.SqlDbType.Bit) { Value = Ativo.HasValue ? Ativo.Value : DBNull.Value });
            // Each text filter is trimmed. A null or blank value becomes '', which matches all
            // rows in the LIKE conditions above.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.Search != null) ? (string.IsNullOrEmpty(datatable.Search.Trim()) ? "" : datatable.Search.Trim()) ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", (datatable.Descricao != null) ? (string.IsNullOrEmpty(datatable.Descricao.Trim()) ? "" : datatable.Descricao.Trim()) ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", (datatable.Codigo != null) ? (string.IsNullOrEmpty(datatable.Codigo.Trim()) ? "" : datatable.Codigo.Trim()) ?? "" : "");

            var ret = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    AcessoDados.Cadastros.CategoriaICMSModelo5565 Classe = new AcessoDados.Cadastros.CategoriaICMSModelo5565();
                    Classe.CategoriaICMSID = long.Parse(row["CategoriaICMSID"].ToString());
                    Classe.GUID = (Guid)row["GUID"];
                    Classe.EmpresaID = (int)row["EmpresaID"];
                    Classe.Descricao = row["Descricao"].ToString();
                    Classe.Ativo = (bool)row["Ativo"];
                    Classe.Codigo = row["Codigo"].ToString();
                    Classe.Cadastro = row["Cadastro"].ToString();
                    Classe.CadastroID = (int)row["CadastroID"];
                    Classe.DataCadastro = (DateTime)row["DataCadastro"];
                    listReturn.Add(Classe);
                }
            }

            return listReturn;
        }

        /// <summary>
        /// Lists every UF row of one category, found by the category's GUID within the user's
        /// company, for a DataTables grid. There is no paging and no text filter. Totals are
        /// written back into datatable as in SelectDataToDatatable.
        /// </summary>
        public List<AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs> SelectDataUFsToDatatable(DataTableAjaxPostModelBO datatable, Guid CategoriaICMSGUID)
        {
            if (_userBO == null) return null;

            var listReturn = new List<AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs>();

            var str = new StringBuilder();

            // The company check is on the parent category (ci.EmpresaID), so UF rows are reachable
            // only through a category owned by the user's company.
            var query =
                @$"       
							FROM CategoriaICMSModelo5565_UFs c WITH (NOLOCK) 
							INNER JOIN CategoriaICMSModelo5565 ci ON ci.CategoriaICMSID = c.CategoriaICMSID
                            INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
                            WHERE ci.GUID = @CategoriaICMSGUID 
                            AND ci.EmpresaID = @EmpresaID 
                                ";
            // As in the main grid, the total is counted only when the client sends recordsTotal 0.
            if (datatable.recordsTotal == 0)
            {
                str.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                str.AppendLine(query + "); ");
            }
            str.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                COUNT_BIG(1) OVER() AS Resultados, 
                c.ID, c.GUID, c.CategoriaICMSID, c.UF, c.Aliquota, c.AliquotaCreditoSimplesNacional, c.IVA, c.Reducao, c.ReducaoST, 
				c.ReduzConsumidorFinal, c.AliquotaFCP, c.ZerarBC, c.ZerarBCST, c.Aliquota_adRem_ICMS, c.Aliquota_adRem_ICMS_Reten, 
                c.Percentual_Reducao_Aliquota_AdRem, c.Motivo_Reducao_AdRem, c.Aliquota_adRem_ICMS_Retido, c.CadastroID, c.DataCadastro,
				uc.Nome as Cadastro
                ");
            str.AppendLine(query);

            // This method also accepts a null order list, falling back to ascending by c.ID.
            if (datatable.order != null && datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                var Column = datatable.columns[order.column];
                string orderColumn = Column.data;
                // Inserting, Updated and GUID are grid columns with no sortable value of their
                // own, so they sort by the row key.
                switch (Column.data)
                {
                    case "Inserting":
                    case "Updated":
                    case "GUID":
                        orderColumn = "c.ID";
                        break;
                }
                // Here an invalid column name falls back to c.ID, and any direction other than
                // "DESC" sorts ascending.
                if (!Regex.IsMatch(orderColumn ?? "", @"^[A-Za-z_][A-Za-z0-9_.]*$"))
                    orderColumn = "c.ID";
                string orderDir = order.dir?.ToUpper() == "DESC" ? "DESC" : "ASC";
                str.AppendLine($@"ORDER BY {orderColumn} {orderDir} ");
            }
            else
                str.AppendLine("ORDER BY c.ID ASC ");

            _cn.ComandoSQL.CommandText = str.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@CategoriaICMSGUID", CategoriaICMSGUID);
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

            var ret = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    // Each numeric column is cast directly from its DataRow value, so these casts
                    // expect non-null values of the matching types.
                    AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs Classe = new AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs();
                    Classe.ID = long.Parse(row["ID"].ToString());
                    Classe.GUID = (Guid)row["GUID"];
                    Classe.CategoriaICMSID = (long)row["CategoriaICMSID"];
                    Classe.UF = row["UF"].ToString();
                    Classe.Aliquota = (decimal)row["Aliquota"];
                    Classe.AliquotaCreditoSimplesNacional = (decimal)row["AliquotaCreditoSimplesNacional"];
                    Classe.IVA = (decimal)row["IVA"];
                    Classe.Reducao = (decimal)row["Reducao"];
                    Classe.ReducaoST = (decimal)row["ReducaoST"];
                    Classe.ReduzConsumidorFinal = (bool)row["ReduzConsumidorFinal"];
                    Classe.AliquotaFCP = (decimal)row["AliquotaFCP"];
                    Classe.ZerarBC = (bool)row["ZerarBC"];
                    Classe.ZerarBCST = (bool)row["ZerarBCST"];
                    Classe.Aliquota_adRem_ICMS = (decimal)row["Aliquota_adRem_ICMS"];
                    Classe.Aliquota_adRem_ICMS_Reten = (decimal)row["Aliquota_adRem_ICMS_Reten"];
                    Classe.Percentual_Reducao_Aliquota_AdRem = (decimal)row["Percentual_Reducao_Aliquota_AdRem"];
                    Classe.Motivo_Reducao_AdRem = row["Motivo_Reducao_AdRem"].ToString();
                    Classe.Aliquota_adRem_ICMS_Retido = (decimal)row["Aliquota_adRem_ICMS_Retido"];
                    Classe.Cadastro = row["Cadastro"].ToString();
                    Classe.CadastroID = (int)row["CadastroID"];
                    Classe.DataCadastro = (DateTime)row["DataCadastro"];

                    listReturn.Add(Classe);
                }

                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>(0);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>(0);
            }

            return listReturn;
        }

        /// <summary>
        /// Supplies options for a selectize dropdown. Options are active categories of the company,
        /// matched against the typed text, plus the currently selected record identified by
        /// inputValue even if it is inactive. The text of each option is "Codigo - Descricao" and
        /// its value is the numeric key.
        /// </summary>
        public List<SelectizeAjaxPostModelBOOutput> SelectDataToSelectize(SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO == null) return null;

            var listReturn = new List<SelectizeAjaxPostModelBOOutput>();

            var str = new StringBuilder();
            str = str.AppendLine($@"
				                    SELECT c.CategoriaICMSID, c.Descricao, c.Codigo
									FROM CategoriaICMSModelo5565 c WITH (NOLOCK) 
				                    WHERE c.EmpresaID = @EmpresaID AND c.Ativo = 1
            ");

            // With no typed text, every active category is listed. With text, a row matches when
            // Descricao, Codigo or the combined "Codigo - Descricao" contains it. The COALESCE
            // tests are false here because the text is non-empty.
            if (!string.IsNullOrEmpty(selectize.inputText))
            {
                str.AppendLine(@"AND (
                                            (COALESCE(@Text, '') = '' OR c.Descricao LIKE '%' + @Text + '%')
                                            OR (COALESCE(@Text, '') = '' OR c.Codigo LIKE '%' + @Text + '%')
                                            OR (COALESCE(@Text, '') = '' OR c.Codigo + ' - ' + c.Descricao LIKE '%' + @Text + '%')
                                         )");
                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
            }

            // The UNION brings back the saved selection so the dropdown can display it. UNION also
            // removes the duplicate when that record already matched the first part.
            if (!string.IsNullOrEmpty(selectize.inputValue))
            {
                str.AppendLine(@"
                UNION
				SELECT c.CategoriaICMSID, c.Descricao, c.Codigo
				FROM CategoriaICMSModelo5565 c WITH (NOLOCK) 
				WHERE c.EmpresaID = @EmpresaID AND c.CategoriaICMSID = @Value");
                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
            }

            // This ORDER BY sorts the whole union result, not just its last SELECT.
            str.AppendLine("ORDER BY c.Codigo, c.Descricao");

            _cn.ComandoSQL.CommandText = str.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

            var ret = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    SelectizeAjaxPostModelBOOutput Classe = new SelectizeAjaxPostModelBOOutput();
                    // The same format is searchable through the combined LIKE above. For example,
                    // Codigo "10" and Descricao "Geral" give "10 - Geral".
                    Classe.Text = row["Codigo"].ToString() + " - " + row["Descricao"].ToString();
                    Classe.ID = row["CategoriaICMSID"].ToString();
                    listReturn.Add(Classe);
                }

                return listReturn;
            }
            else
            {
                // When no rows come back or the query fails, a single placeholder option with an
                // empty ID is returned instead of an empty list.
                if (listReturn == null || listReturn.Count == 0)
                {
                    SelectizeAjaxPostModelBOOutput Classe = new SelectizeAjaxPostModelBOOutput();
                    Classe.Text = "Nenhuma categoria cadastrada!";
                    Classe.ID = "";
                    listReturn.Add(Classe);
                }
            }

            return listReturn;
        }

        /// <summary>
        /// Returns the category with this numeric key only if it belongs to the user's company.
        /// Otherwise, or when the query fails, it returns null.
        /// </summary>
        public AcessoDados.Cadastros.CategoriaICMSModelo5565 SelectByID(long CategoriaICMSID)
        {
            if (_userBO == null) return null;

            var CommandText = $@"
				SELECT CategoriaICMSID, GUID, EmpresaID, Descricao, Ativo, Codigo, CadastroID, DataCadastro
				FROM CategoriaICMSModelo5565 WITH (NOLOCK) 
                WHERE CategoriaICMSID = @CategoriaICMSID AND EmpresaID = @EmpresaID";
            _cn.ComandoSQL.CommandText = CommandText;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaICMSID", CategoriaICMSID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));

            var ret = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                return new AcessoDados.Cadastros.CategoriaICMSModelo5565()
                {
                    CategoriaICMSID = long.Parse(dt.Rows[0]["CategoriaICMSID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    Descricao = dt.Rows[0]["Descricao"].ToString(),
                    Ativo = (bool)dt.Rows[0]["Ativo"],
                    Codigo = dt.Rows[0]["Codigo"].ToString(),
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                };
            }

            return null;
        }

        /// <summary>
        /// Looks up a category by GUID within the user's company and also returns the name of the
        /// user who registered it. Because of the INNER JOIN with Users, a record whose CadastroID
        /// has no Users row is not found, and null is returned.
        /// </summary>
        public AcessoDados.Cadastros.CategoriaICMSModelo5565 SelectByGUID(Guid GUID)
        {
            if (_userBO == null) return null;

            var CommandText = $@"
				SELECT c.CategoriaICMSID, c.GUID, c.EmpresaID, c.Descricao, c.Ativo, c.Codigo, c.CadastroID, c.DataCadastro, uc.Nome as Cadastro
				FROM CategoriaICMSModelo5565 c WITH (NOLOCK) 
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
				WHERE c.GUID = @GUID AND c.EmpresaID = @EmpresaID";
            _cn.ComandoSQL.CommandText = CommandText;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));

            var ret = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                return new AcessoDados.Cadastros.CategoriaICMSModelo5565()
                {
                    CategoriaICMSID = long.Parse(dt.Rows[0]["CategoriaICMSID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    Descricao = dt.Rows[0]["Descricao"].ToString(),
                    Ativo = (bool)dt.Rows[0]["Ativo"],
                    Codigo = dt.Rows[0]["Codigo"].ToString(),
                    Cadastro = dt.Rows[0]["Cadastro"].ToString(),
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                };
            }

            return null;
        }

        /// <summary>
        /// Lists the categories of the company passed in, not the user's company. The user only
        /// needs to be present. The result is an empty list, never null, when nothing is found or
        /// the query fails.
        /// </summary>
        public List<AcessoDados.Cadastros.CategoriaICMSModelo5565> SelectListByEmpresaID(int EmpresaID)
        {
            if (_userBO == null) return null;

            var CommandText = @"SELECT CategoriaICMSID, GUID, EmpresaID, Descricao, Ativo, Codigo, CadastroID, DataCadastro
                FROM CategoriaICMSModelo5565 WITH (NOLOCK)
                WHERE EmpresaID = @EmpresaID";
            _cn.ComandoSQL.CommandText = CommandText;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));

            var ret = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref ret);
            var list = new List<AcessoDados.Cadastros.CategoriaICMSModelo5565>();
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    var Classe = new AcessoDados.Cadastros.CategoriaICMSModelo5565()
                    {
                        CategoriaICMSID = long.Parse(row["CategoriaICMSID"].ToString()),
                        GUID = (Guid)row["GUID"],
                        EmpresaID = (int)row["EmpresaID"],
                        Descricao = row["Descricao"].ToString(),
                        Ativo = (bool)row["Ativo"],
                        Codigo = row["Codigo"].ToString(),
                        CadastroID = (int)row["CadastroID"],
                        DataCadastro = (DateTime)row["DataCadastro"],
                    };
                    list.Add(Classe);
                }
            }

            return list;
        }

        public List<AcessoDados.Cadastros.CategoriaICMSModelo5565> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null) return null;

            var CommandText = $@"
				SELECT CategoriaICMSID, GUID, EmpresaID, Descricao, Ativo, CadastroID, DataCadastro
				FROM CategoriaICMSModelo5565 WITH (NOLOCK) 
				WHERE XYZ = @XYZ";
            _cn.ComandoSQL.CommandText = CommandText;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            var ret = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                var list = new List<AcessoDados.Cadastros.CategoriaICMSModelo5565>();
                foreach (DataRow row in dt.Rows)
                {
                    var Classe = new AcessoDados.Cadastros.CategoriaICMSModelo5565()
                    {
                        CategoriaICMSID = long.Parse(row["CategoriaICMSID"].ToString()),
                        GUID = (Guid)row["GUID"],
                        EmpresaID = (int)row["EmpresaID"],
                        Descricao = row["Descricao"].ToString(),
                        Ativo = (bool)row["Ativo"],
                        CadastroID = (int)row["CadastroID"],
                        DataCadastro = (DateTime)row["DataCadastro"],
                    };
                    list.Add(Classe);
                }
                return list;
            }

            return null;
        }

        /// <summary>
        /// Reports whether another category already uses this exact Descricao, for duplicate
        /// checks. With a user it looks only within that company, and without one across all
        /// companies. When GUID is given, that record itself is excluded, so editing a record does
        /// not count it against itself. A failed query reports false.
        /// </summary>
        public bool SelectByDescricaoExists(string Descricao, Guid? GUID = null)
        {
            // The company clause and its parameter are added together, so the SQL never refers to
            // @EmpresaID without a value.
            string EmpresaID = _userBO != null ? "AND EmpresaID = @EmpresaID" : string.Empty;
            var CommandText = $@"
                                    SELECT Descricao 
                                    FROM CategoriaICMSModelo5565 WITH (NOLOCK) 
                                    WHERE Descricao = @Descricao
                                    {EmpresaID}
                                    {(GUID == null ? "" : " AND GUID <> '" + GUID + "'")}
                                ";
            _cn.ComandoSQL.CommandText = CommandText;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", Descricao));
            if (_userBO != null)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));

            var ret = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dt != null && dt.Rows.Count > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Same duplicate check as SelectByDescricaoExists, applied to Codigo. It uses the same
        /// company scoping and the same exclusion of the record being edited.
        /// </summary>
        public bool SelectByCodigoExists(string Codigo, Guid? GUID = null)
        {
            string EmpresaID = _userBO != null ? "AND EmpresaID = @EmpresaID" : string.Empty;
            var CommandText = $@"
                                    SELECT Codigo 
                                    FROM CategoriaICMSModelo5565 WITH (NOLOCK) 
                                    WHERE Codigo = @Codigo
                                    {EmpresaID}
                                    {(GUID == null ? "" : " AND GUID <> '" + GUID + "'")}
                                ";
            _cn.ComandoSQL.CommandText = CommandText;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", Codigo));
            if (_userBO != null)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));

            var ret = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dt != null && dt.Rows.Count > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Builds the deletion message, for example "Categoria de ICMS Modelo 55 'X' excluída.".
        /// </summary>
        private string getLogDelete(string Nome)
        {
            var strXML = new StringBuilder();
            strXML.Append(strItem + " '" + Nome + "' excluída.");
            return strXML.ToString();
        }

        /// <summary>
        /// Builds the insertion message in the same form, ending with "inserido.".
        /// </summary>
        private string getLogInsert(string Nome)
        {
            var strXML = new StringBuilder();
            strXML.Append(strItem + " '" + Nome + "' inserido.");
            return strXML.ToString();
        }

        /// <summary>
        /// Describes what changed between the stored record and the incoming one, one sentence per
        /// changed field, in the order Codigo, Descricao, Ativo. For example, only Codigo changing
        /// from "01" to "02" gives a header line naming the new Descricao, followed by "Código da
        /// ... alterado de '01' para '02'.". With no changes the result is empty, yet Update still
        /// logs it.
        /// </summary>
        private string getLogUpdate(AcessoDados.Cadastros.CategoriaICMSModelo5565 OLD, AcessoDados.Cadastros.CategoriaICMSModelo5565 NEW)
        {
            var strXML = new StringBuilder();
            if (OLD.Codigo != NEW.Codigo)
                strXML.Append("Código da " + strItem.ToLower() + " alterado de '" + OLD.Codigo + "' para '" + NEW.Codigo + "'.\n");
            if (OLD.Descricao != NEW.Descricao)
                strXML.Append("Descrição da " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");
            if (OLD.Ativo != NEW.Ativo)
                strXML.Append("Status da " + strItem + " '" + OLD.Descricao + "' alterado para '" + (NEW.Ativo ? "ATIVO" : "INATIVO") + "'.");

            // The header is prepended only when at least one field changed, so an unchanged save
            // yields an empty string instead of a bare header.
            if (strXML.ToString() != "")
                strXML.Insert(0, strItem + " '" + NEW.Descricao + "' alterado:\n");

            return strXML.ToString();
        }

        /// <summary>
        /// Formats a status change. Ativo must already be the new state, which is why UpdateAtivo
        /// passes the negated stored value.
        /// </summary>
        private string getLogUpdateAtivo(string Nome, bool Ativo)
        {
            var strXML = new StringBuilder();
            strXML.Append("Status da " + strItem + " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");
            return strXML.ToString();
        }
    }
}
