/*
 * Stores, reads and pages rows of the NFModelo62_itens_RetTrib table through one Connection whose
 * SQL command text and parameter list are set before each call to ExecutaComando or ExecutaSelect.
 * Every public method first requires the UsuarioBO given to the constructor; without it the method
 * returns null or a failed ErrorComando and sends nothing to the database. Insert, Update and
 * Delete write an entry through Logs after a successful change, and Update and Delete first read
 * the current row by GUID so that entry can name the record and its changed fields. The read
 * methods turn rows into NFModelo62_itens_RetTribDados objects through MapRow, except the paging
 * query, which maps its rows inline.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using NFModelo62_itens_RetTribDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_RetTrib;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    /// <summary>
    /// Insert, Update and Delete change rows by a database-generated ID and GUID; Delete and Update
    /// find their row by GUID, not by ID.
    /// </summary>
    public class NFModelo62_itens_RetTrib
    {
        /// <summary>
        /// Created once per instance and shared by every method, so the command text and parameters
        /// of one call sit on the same command object that the next call reuses.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Supplies EmpresaID, UserID and IP for filters, the CadastroID column and log entries;
        /// when null every public method refuses to run.
        /// </summary>
        private UsuarioBO? _userBO;
        /// <summary>
        /// Set to 0 at the start of each Insert and to the new ID only when that insert returns its
        /// single row.
        /// </summary>
        private Int64 _iD;

        public Int64 _ID
        {
            get { return _iD; }
            set { _iD = value; }
        }

        /// <summary>
        /// Prefix of every log text built in the Logs region.
        /// </summary>
        string strItem = "NFModelo62_itens_RetTrib";

        /// <summary>
        /// Whitelist for the paging query's ORDER BY: a column name can't be passed as a SQL
        /// parameter, so any requested name outside this list falls back to ID.
        /// </summary>
        private static readonly List<string> colunasOrdenaveis = new List<string>
        {
            "ID", "NFItenID", "NotaFiscalID", "Tipo", "PIS_Retencao", "COFINS_Retencao", "CSLL_Retencao", "Base_IRRF_Retencao", "IRRF_Retencao"
        };

        /// <summary>
        /// The user is optional here, but every method other than MapRow and the log builders needs
        /// it later.
        /// </summary>
        public NFModelo62_itens_RetTrib(UsuarioBO? userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Returns Guid.Empty for null or DBNull, the value itself when it is already a Guid, and
        /// otherwise the parsed text, with Guid.Empty when parsing fails.
        /// </summary>
        private static Guid GetGuidValue(object value)
        {
            if (value == null || value == DBNull.Value)
                return Guid.Empty;

            if (value is Guid guidValue)
                return guidValue;

            return Guid.TryParse(value.ToString(), out Guid parsedValue) ? parsedValue : Guid.Empty;
        }

        /// <summary>
        /// Returns the ErrorComando from ExecutaComando; a log entry is written only when at least
        /// one row was deleted.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // Read before the DELETE runs, because afterwards the row is gone and its ID could
                // no longer be put into the log text or IDTabela.
                NFModelo62_itens_RetTribDados old = SelectByGUID(GUID);
                string logString = getLogDelete(old?.ID.ToString());

                string sSQL = "DELETE FROM NFModelo62_itens_RetTrib WHERE GUID = @GUID";

                _cn.ComandoSQL.CommandText = sSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                
                ErrorComando exec = _cn.ExecutaComando();
                
                if (exec.LinhasAfetadas > 0)
                {
                    // Any exception while writing the log is swallowed, so the result of the
                    // delete reaches the caller whether or not logging worked.
                    try
                    {
                        var _logs = new Logs();
                        AcessoDados.Logs obj_log = new AcessoDados.Logs();
                        obj_log.EmpresaID = _userBO.EmpresaID.Value;
                        obj_log.CadastroID = _userBO.UserID.Value;
                        obj_log.IDTabela = old.ID;
                        obj_log.Tabela = "NFModelo62_itens_RetTrib";
                        obj_log.Tela = "NFModelo62_itens_RetTrib";
                        obj_log.Log = logString;
                        obj_log.IP = _userBO.IP;
                        _logs.Insert(obj_log);
                    }
                    catch { }
                }

                return exec;
            }
            // LinhasAfetadas -1 tells callers the statement never ran, apart from a run that
            // touched 0 rows.
            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// On success the passed object is filled with the new ID and GUID, so callers can keep
        /// using it after the call.
        /// </summary>
        public ErrorComando Insert(NFModelo62_itens_RetTribDados classe)
        {
            if (_userBO != null)
            {
                string logString = getLogInsert(classe.ID.ToString());

                // GUID is not in the column list, so the OUTPUT clause is what hands back the
                // value the table assigned along with the identity ID; SET NOCOUNT ON keeps the
                // INSERT's row count message out of the result, leaving the final SELECT as the
                // rows ExecutaSelect reads.
                string sSQL = @"
                    SET NOCOUNT ON;
                    DECLARE @Inserted TABLE (ID BIGINT, GUID UNIQUEIDENTIFIER);
                    INSERT INTO NFModelo62_itens_RetTrib 
                    (NFItenID, NotaFiscalID, Tipo, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, IRRF_Retencao, CadastroID)
                    OUTPUT INSERTED.ID, INSERTED.GUID INTO @Inserted
                    VALUES 
                    (@NFItenID, @NotaFiscalID, @Tipo, @PIS_Retencao, @COFINS_Retencao, @CSLL_Retencao, @Base_IRRF_Retencao, @IRRF_Retencao, @CadastroID);
                    SELECT ID, GUID FROM @Inserted;";

                _cn.ComandoSQL.CommandText = sSQL;
                
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", classe.NFItenID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS_Retencao", classe.PIS_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS_Retencao", classe.COFINS_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CSLL_Retencao", classe.CSLL_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_IRRF_Retencao", classe.Base_IRRF_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IRRF_Retencao", classe.IRRF_Retencao));
                // CadastroID always comes from the logged-in user, not from the passed object.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));

                // Reset first so a failed insert leaves _ID at 0 and not the ID from an earlier
                // insert.
                _iD = 0;
                ErrorComando exec = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref exec);

                // Exactly one returned row is required; zero rows or several both fall to the
                // failure branch below.
                if (exec.Success && dt != null && dt.Rows.Count == 1)
                {
                    _iD = Int64.Parse(dt.Rows[0]["ID"].ToString());
                    classe.ID = Int64.Parse(dt.Rows[0]["ID"].ToString());
                    classe.GUID = GetGuidValue(dt.Rows[0]["GUID"]);

                    try
                    {
                        var _logs = new Logs();
                        AcessoDados.Logs obj_log = new AcessoDados.Logs();
                        obj_log.EmpresaID = _userBO.EmpresaID.Value;
                        obj_log.CadastroID = _userBO.UserID.Value;
                        obj_log.IDTabela = classe.ID;
                        obj_log.Tabela = "NFModelo62_itens_RetTrib";
                        obj_log.Tela = "NFModelo62_itens_RetTrib";
                        obj_log.Log = logString;
                        obj_log.IP = _userBO.IP;
                        _logs.Insert(obj_log);
                    }
                    catch { }
                }
                else
                {
                    // Success is forced to false even when the command itself ran, and a message
                    // is filled in only when the connection left none.
                    exec.Success = false;
                    if (string.IsNullOrWhiteSpace(exec.Mensagem))
                        exec.Mensagem = "O insert de retenções tributárias não retornou exatamente um ID/GUID.";
                }

                return exec;
            }
            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Matches the row by classe.GUID; the ID inside classe is neither used in the WHERE clause
        /// nor changed.
        /// </summary>
        public ErrorComando Update(NFModelo62_itens_RetTribDados classe)
        {
            if (_userBO != null)
            {
                // The stored row is read before the UPDATE so getLogUpdate can compare old and new
                // values.
                NFModelo62_itens_RetTribDados old = SelectByGUID(classe.GUID);
                // The log text stays empty when no stored row was found or when no compared field
                // differs.
                string logString = old != null ? getLogUpdate(old, classe) : string.Empty;

                string sSQL = @"
                    UPDATE NFModelo62_itens_RetTrib SET 
                        NFItenID = @NFItenID, 
                        NotaFiscalID = @NotaFiscalID, 
                        Tipo = @Tipo, 
                        PIS_Retencao = @PIS_Retencao, 
                        COFINS_Retencao = @COFINS_Retencao, 
                        CSLL_Retencao = @CSLL_Retencao, 
                        Base_IRRF_Retencao = @Base_IRRF_Retencao, 
                        IRRF_Retencao = @IRRF_Retencao 
                    WHERE GUID = @GUID";

                _cn.ComandoSQL.CommandText = sSQL;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", classe.NFItenID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS_Retencao", classe.PIS_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS_Retencao", classe.COFINS_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CSLL_Retencao", classe.CSLL_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_IRRF_Retencao", classe.Base_IRRF_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IRRF_Retencao", classe.IRRF_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));

                ErrorComando exec = _cn.ExecutaComando();
                
                // Logging is skipped when the GUID matched nothing, and a failure inside the try
                // below is swallowed so the update result is still returned.
                if (exec.LinhasAfetadas > 0)
                {
                    try
                    {
                        var _logs = new Logs();
                        AcessoDados.Logs obj_log = new AcessoDados.Logs();
                        obj_log.EmpresaID = _userBO.EmpresaID.Value;
                        obj_log.CadastroID = _userBO.UserID.Value;
                        obj_log.IDTabela = old.ID;
                        obj_log.Tabela = "NFModelo62_itens_RetTrib";
                        obj_log.Tela = "NFModelo62_itens_RetTrib";
                        obj_log.Log = logString;
                        obj_log.IP = _userBO.IP;
                        _logs.Insert(obj_log);
                    }
                    catch { }
                }

                return exec;
            }
            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Returns every row of the user's company, newest ID first (ORDER BY 1 is the first
        /// selected column, ID); WITH (NOLOCK) lets the read see uncommitted data.
        /// </summary>
        public DataTable? SelectDataByEmpresaID()
        {
            if (_userBO != null)
            {
                string sSQL = @"
                SELECT ID, NFItenID, NotaFiscalID, Tipo, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, IRRF_Retencao 
                FROM NFModelo62_itens_RetTrib WITH (NOLOCK) 
                WHERE EmpresaID = @EmpresaID 
                ORDER BY 1 DESC";

                _cn.ComandoSQL.CommandText = sSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

                ErrorComando exec = new ErrorComando();
                return _cn.ExecutaSelect(ref exec);
            }
            return null;
        }

        /// <summary>
        /// Serves one page of a DataTables-style request: the list holds the rows of the page, and
        /// recordsTotal and recordsFiltered on the passed model are updated for the grid.
        /// </summary>
        public List<NFModelo62_itens_RetTribDados>? SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO != null)
            {
                List<NFModelo62_itens_RetTribDados> listC = new List<NFModelo62_itens_RetTribDados>();
                StringBuilder sSQLQuantidadeTotal = new StringBuilder();

                // Builds an optional Ativo IN filter from a comma-separated search value, e.g. "1,
                // 0,x" gives " AND Ativo in (1,0)"; only integers rewritten by ToString reach the
                // SQL text, and parts that don't parse are dropped.
                string whereAtivo = "";
                var colAtivo = datatable.columns.Find(x => x.data == "Ativo");
                if (colAtivo != null && !string.IsNullOrEmpty(colAtivo.search.value))
                {
                    var ativos = new List<string>();
                    foreach (string valor in colAtivo.search.value.Split(','))
                    {
                        if (int.TryParse(valor.Trim(), out int numero))
                            ativos.Add(numero.ToString());
                    }
                    if (ativos.Count > 0)
                        whereAtivo = " AND Ativo in (" + string.Join(",", ativos) + ")";
                }

                // Shared by the count query and the page query so both filter the same rows; when
                // @ID is null the ID filter is switched off, otherwise it matches IDs containing
                // the text, e.g. "12" matches 12, 112 and 1203.
                string whereClause = $@"
                FROM NFModelo62_itens_RetTrib WITH (NOLOCK) 
                WHERE EmpresaID = @EmpresaID 
                {whereAtivo} 
                AND (@ID IS NULL OR ID LIKE '%' + @ID + '%' )";

                // The total is counted only on the first request, when recordsTotal is 0; later
                // requests put the already-known total into the SELECT as a literal, e.g. 500
                // becomes "SELECT 500 AS QuantidadeTotal".
                if (datatable.recordsTotal == 0)
                {
                    sSQLQuantidadeTotal.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                    sSQLQuantidadeTotal.AppendLine(whereClause + "); ");
                }

                // Appends to the same builder, so any DECLARE @QuantidadeTotal line comes before
                // the SELECT that reads it.
                StringBuilder sSQL = sSQLQuantidadeTotal;
                // COUNT_BIG(1) OVER() is computed before OFFSET/FETCH, so Resultados is the number
                // of rows matching the filters, not the size of the page.
                sSQL.AppendLine($@"
                SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal, 
                COUNT_BIG(1) OVER() AS Resultados, 
                ID, NFItenID, NotaFiscalID, Tipo, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, IRRF_Retencao ");
                sSQL.AppendLine(whereClause);

                // Only the first sort entry is used; further sort columns are ignored.
                if (datatable.order.Count > 0)
                {
                    var order = datatable.order[0];
                    var col = datatable.columns[order.column];
                    // A sort on GUID is mapped to ID, and e.g. data "Tipo" with dir "asc" gives
                    // "ORDER BY Tipo ASC"; any dir other than ASC, in any case, becomes DESC.
                    string colName = col.data == "GUID" ? "ID" : col.data;
                    if (!colunasOrdenaveis.Contains(colName))
                        colName = "ID";
                    string dir = string.Equals(order.dir, "ASC", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
                    sSQL.AppendLine($"ORDER BY {colName} {dir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                else
                {
                    // Without a sort request the page is ordered by ID descending, as in
                    // SelectDataByEmpresaID.
                    sSQL.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }

                _cn.ComandoSQL.CommandText = sSQL.ToString();
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
                // When the grid has no ID column the parameter is DBNull, which turns the ID
                // filter in the WHERE clause off.
                _cn.ComandoSQL.Parameters.AddWithValue("@ID", datatable.columns.Find(x => x.data == "ID")?.search.value ?? (object)DBNull.Value);

                ErrorComando exec = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref exec);

                // A failed query, like an empty page, returns an empty list and leaves
                // recordsTotal and recordsFiltered unchanged.
                if (exec.Success)
                {
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            NFModelo62_itens_RetTribDados c = new NFModelo62_itens_RetTribDados();
                            // The casts below require the column types to match exactly: bigint
                            // for the IDs and decimal for the amounts, or an InvalidCastException
                            // is thrown.
                            c.ID = Int64.Parse(dr["ID"].ToString());
                            c.NFItenID = (long)dr["NFItenID"];
                            c.NotaFiscalID = (long)dr["NotaFiscalID"];
                            c.Tipo = dr["Tipo"].ToString();
                            c.PIS_Retencao = (decimal)dr["PIS_Retencao"];
                            c.COFINS_Retencao = (decimal)dr["COFINS_Retencao"];
                            c.CSLL_Retencao = (decimal)dr["CSLL_Retencao"];
                            c.Base_IRRF_Retencao = (decimal)dr["Base_IRRF_Retencao"];
                            c.IRRF_Retencao = (decimal)dr["IRRF_Retencao"];
                            listC.Add(c);
                        }

                        // Every row carries the same two counts, so the first row is enough.
                        datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
                        datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
                    }
                }
                return listC;
            }
            return null;
        }

        /// <summary>
        /// Returns the first matching row, or null when there is no user, the query fails or
        /// nothing matches.
        /// </summary>
        public NFModelo62_itens_RetTribDados? SelectByID(Int64 ID)
        {
            if (_userBO != null)
            {
                string sSQL = @"
                SELECT ID, GUID, NFItenID, NotaFiscalID, Tipo, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, IRRF_Retencao 
                FROM NFModelo62_itens_RetTrib WITH (NOLOCK) 
                WHERE ID = @ID";

                _cn.ComandoSQL.CommandText = sSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

                ErrorComando exec = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref exec);

                if (exec.Success && dt != null && dt.Rows.Count > 0)
                {
                    return MapRow(dt.Rows[0]);
                }
            }
            return null;
        }

        /// <summary>
        /// Also feeds Update and Delete their "before" image; returns null when the GUID matches
        /// nothing.
        /// </summary>
        public NFModelo62_itens_RetTribDados? SelectByGUID(Guid GUID)
        {
            if (_userBO != null)
            {
                string sSQL = @"
                SELECT ID, GUID, NFItenID, NotaFiscalID, Tipo, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, IRRF_Retencao 
                FROM NFModelo62_itens_RetTrib WITH (NOLOCK) 
                WHERE GUID = @GUID";

                _cn.ComandoSQL.CommandText = sSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                ErrorComando exec = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref exec);

                if (exec.Success && dt != null && dt.Rows.Count > 0)
                {
                    return MapRow(dt.Rows[0]);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null only when there is no user; a failed query or a nota with no rows both give
        /// an empty list.
        /// </summary>
        public List<NFModelo62_itens_RetTribDados>? SelectByNotaFiscalID(Int64 NotaFiscalID)
        {
            if (_userBO != null)
            {
                string sSQL = @"
                SELECT ID, GUID, NFItenID, NotaFiscalID, Tipo, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, IRRF_Retencao
                FROM NFModelo62_itens_RetTrib WITH (NOLOCK)
                WHERE NotaFiscalID = @NotaFiscalID";

                _cn.ComandoSQL.CommandText = sSQL;
                // Clears parameters left on the shared command before adding its own.
                _cn.ComandoSQL.Parameters.Clear();
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

                ErrorComando exec = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref exec);

                if (exec.Success && dt != null && dt.Rows.Count > 0)
                {
                    var list = new List<NFModelo62_itens_RetTribDados>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        list.Add(MapRow(dr));
                    }
                    return list;
                }
                return new List<NFModelo62_itens_RetTribDados>();
            }
            return null;
        }

        /// <summary>
        /// Shared by the single-row and list reads; GUID is optional because a result without that
        /// column can still be mapped, leaving GUID at its default.
        /// </summary>
        internal static NFModelo62_itens_RetTribDados MapRow(DataRow dr)
        {
            NFModelo62_itens_RetTribDados c = new NFModelo62_itens_RetTribDados();
            c.ID = Int64.Parse(dr["ID"].ToString());
            if (dr.Table.Columns.Contains("GUID"))
                c.GUID = GetGuidValue(dr["GUID"]);
            // Same exact-type casts as the paging loop: a NULL or differently typed column throws
            // here.
            c.NFItenID = (long)dr["NFItenID"];
            c.NotaFiscalID = (long)dr["NotaFiscalID"];
            c.Tipo = dr["Tipo"].ToString();
            c.PIS_Retencao = (decimal)dr["PIS_Retencao"];
            c.COFINS_Retencao = (decimal)dr["COFINS_Retencao"];
            c.CSLL_Retencao = (decimal)dr["CSLL_Retencao"];
            c.Base_IRRF_Retencao = (decimal)dr["Base_IRRF_Retencao"];
            c.IRRF_Retencao = (decimal)dr["IRRF_Retencao"];
            return c;
        }

        #region Logs

        /// <summary>
        /// Example: ID 42 gives "NFModelo62_itens_RetTrib '42' excluído."; getLogInsert below
        /// follows the same pattern.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            return strItem + " '" + Nome + "' excluído.";
        }

        private string getLogInsert(string Nome)
        {
            return strItem + " '" + Nome + "' inserido.";
        }

        /// <summary>
        /// Adds one line per changed field, e.g. PIS_Retencao 1.50 to 2.00 gives "PIS_Retencao
        /// alterado de '1.50' para '2.00'."; values are formatted by the current culture.
        /// </summary>
        private string getLogUpdate(NFModelo62_itens_RetTribDados OLD, NFModelo62_itens_RetTribDados NEW)
        {
            var sb = new StringBuilder();

            if (OLD.NFItenID != NEW.NFItenID) sb.Append($"NFItenID alterado de '{OLD.NFItenID}' para '{NEW.NFItenID}'.\n");
            if (OLD.NotaFiscalID != NEW.NotaFiscalID) sb.Append($"NotaFiscalID alterado de '{OLD.NotaFiscalID}' para '{NEW.NotaFiscalID}'.\n");
            if (OLD.Tipo != NEW.Tipo) sb.Append($"Tipo alterado de '{OLD.Tipo}' para '{NEW.Tipo}'.\n");
            if (OLD.PIS_Retencao != NEW.PIS_Retencao) sb.Append($"PIS_Retencao alterado de '{OLD.PIS_Retencao}' para '{NEW.PIS_Retencao}'.\n");
            if (OLD.COFINS_Retencao != NEW.COFINS_Retencao) sb.Append($"COFINS_Retencao alterado de '{OLD.COFINS_Retencao}' para '{NEW.COFINS_Retencao}'.\n");
            if (OLD.CSLL_Retencao != NEW.CSLL_Retencao) sb.Append($"CSLL_Retencao alterado de '{OLD.CSLL_Retencao}' para '{NEW.CSLL_Retencao}'.\n");
            if (OLD.Base_IRRF_Retencao != NEW.Base_IRRF_Retencao) sb.Append($"Base_IRRF_Retencao alterado de '{OLD.Base_IRRF_Retencao}' para '{NEW.Base_IRRF_Retencao}'.\n");
            if (OLD.IRRF_Retencao != NEW.IRRF_Retencao) sb.Append($"IRRF_Retencao alterado de '{OLD.IRRF_Retencao}' para '{NEW.IRRF_Retencao}'.\n");

            // The header with NEW.ID is put in front only when some field changed, so an unchanged
            // record yields an empty string.
            if (sb.Length > 0) 
            {
                sb.Insert(0, $"{strItem} '{NEW.ID}' alterado:\n");
            }

            return sb.ToString();
        }

        #endregion
    }
}
