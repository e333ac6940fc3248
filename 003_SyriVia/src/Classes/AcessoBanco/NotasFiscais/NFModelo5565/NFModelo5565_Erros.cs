/*
 * Reads and writes rows of the NFModelo5565_Erros table, which holds error messages linked to a
 * NotaFiscalID. After each successful insert, update or delete it writes an audit entry through
 * Logs. Every method reuses the one Connection created in the constructor: it sets CommandText and
 * adds parameters on the shared ComandoSQL, then calls ExecutaComando or ExecutaSelect. Nothing
 * runs without a UsuarioBO; write methods then return an ErrorComando with LinhasAfetadas -1, and
 * read methods return null. Update and Delete first load the current row by GUID, so the log can
 * describe what changed or what was removed.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Erros
    {

        private long _id;
        /// <summary>
        /// Holds the ID of the row created by the last Insert on this instance. Insert sets it to 0
        /// before running and sets the new ID only after the database confirms it.
        /// </summary>
        public long _ID
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Prefix of every audit message built by the getLog methods. Inside the per-field lines of
        /// getLogUpdate it is lower-cased.
        /// </summary>
        private string strItem = "NFModelo5565_Erros";
        private Connection _cn;
        private UsuarioBO _userBO;
        /// <summary>
        /// The OUTPUT clause makes the INSERT return a one-row result with the generated ID and
        /// GUID. That is why Insert runs it through ExecutaSelect instead of ExecutaComando.
        /// </summary>
        private const string SqlInsertErro = @"
			INSERT INTO NFModelo5565_Erros
				(NotaFiscalID, DataErro, Erro, CadastroID)
			OUTPUT INSERTED.ID, INSERTED.GUID
			VALUES
				(@NotaFiscalID, @DataErro, @Erro, @CadastroID)";

        /// <summary>
        /// Without a userBO, every method refuses to touch the database. The user supplies the
        /// EmpresaID, UserID and IP that are used for filtering and auditing.
        /// </summary>
        public NFModelo5565_Erros(UsuarioBO userBO = null)
        {
            _cn = new SyriVia.Connection();
            _userBO = userBO;
        }

        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // The row is read before it is deleted because its Erro text and ID, which the
                // audit entry needs, cannot be fetched afterwards.
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros NFModelo5565_Erros_Delete = SelectByGUID(GUID);
                string log = getLogDelete(NFModelo5565_Erros_Delete.Erro);
                string sql = string.Format(@"DELETE FROM NFModelo5565_Erros WHERE @GUID = GUID");
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));

                // The ErrorComando from ExecutaComando is returned to the caller unchanged. The
                // audit entry is written only when LinhasAfetadas is above 0.
                ErrorComando error = _cn.ExecutaComando(false);
                if (error.LinhasAfetadas > 0)
                {
                    // Failures while writing the audit entry are swallowed, so a logging problem
                    // does not change the result of a delete that already happened.
                    try
                    {
                        Logs acessoLog = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs cls = new SyriVia.Classes.AcessoDados.Logs();
                        cls.EmpresaID = _userBO.EmpresaID.Value;
                        cls.CadastroID = _userBO.UserID.Value;
                        cls.IDTabela = NFModelo5565_Erros_Delete.ID;
                        cls.Tabela = "NFModelo5565_Erros";
                        cls.Tela = "NFModelo5565_Erros";
                        cls.Log = log;
                        cls.IP = _userBO.IP;
                        acessoLog.Insert(cls);
                    }
                    catch { }
                }
                return error;
            }
            // Returned without touching the database when no user was given. LinhasAfetadas -1
            // separates this case from a command that ran but matched no rows (0).
            return new ErrorComando()
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
            };
        }

        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros classe)
        {
            if (_userBO != null)
            {
                // The audit text is built from the Erro message before the insert runs.
                string log = getLogInsert(classe.Erro);
                _cn.ComandoSQL.CommandText = SqlInsertErro;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataErro", classe.DataErro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Erro", classe.Erro));
                // When the user has no UserID, the row is attributed to Utils.SyncUserIDSistema;
                // the audit entry below uses the same fallback.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID ?? Utils.SyncUserIDSistema));
                // Reset first so that _ID reads 0 after a failed insert instead of keeping an ID
                // from an earlier call.
                _id = 0;

                ErrorComando errorInsert = new ErrorComando();
                // A failure reported by ExecutaSelect is returned as is, before any check of the
                // result rows.
                DataTable dataTable = _cn.ExecutaSelect(ref errorInsert);
                if (!errorInsert.Success)
                    return errorInsert;

                // The insert counts as confirmed only if the first returned row has an ID that
                // parses to a positive long and a GUID that parses as a Guid. For example, an
                // empty result or an ID of "0" becomes a failure with LinhasAfetadas 0, even
                // though ExecutaSelect succeeded.
                if (dataTable == null || dataTable.Rows.Count == 0 ||
                    !dataTable.Columns.Contains("ID") || !dataTable.Columns.Contains("GUID") ||
                    !long.TryParse(dataTable.Rows[0]["ID"]?.ToString(), out long insertedId) || insertedId <= 0 ||
                    !Guid.TryParse(dataTable.Rows[0]["GUID"]?.ToString(), out Guid insertedGuid))
                {
                    errorInsert.Success = false;
                    errorInsert.LinhasAfetadas = 0;
                    errorInsert.Mensagem = "O banco de dados não confirmou o ID e o GUID do erro fiscal incluído.";
                    return errorInsert;
                }

                // The generated keys go both to _id and back into the caller's entity, so the
                // caller can pass classe.GUID to a later Update or Delete.
                _id = insertedId;
                classe.ID = insertedId;
                classe.GUID = insertedGuid;
                // Set to 1 because the checks above confirmed exactly one returned row.
                errorInsert.LinhasAfetadas = 1;

                // As in Delete, logging errors are swallowed after the row is already stored.
                try
                {
                    Logs acessoLog = new Logs(null);
                    SyriVia.Classes.AcessoDados.Logs cls = new SyriVia.Classes.AcessoDados.Logs();
                    cls.EmpresaID = _userBO.EmpresaID.Value ;
                    cls.CadastroID = _userBO.UserID ?? Utils.SyncUserIDSistema;
                    cls.IDTabela = classe.ID;
                    cls.Tabela = "NFModelo5565_Erros";
                    cls.Tela = "NFModelo5565_Erros";
                    cls.Log = log;
                    cls.IP = _userBO.IP;
                    acessoLog.Insert(cls);
                }
                catch { }
                return errorInsert;
            }

            return new ErrorComando()
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
            };
        }

        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros classe)
        {
            if (_userBO != null)
            {
                // The stored row is loaded by GUID before the update so getLogUpdate can compare
                // old and new values. The GUID is the key of the WHERE clause and is not changed
                // by the UPDATE.
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros NFModelo5565_ErrosOLD = SelectByGUID(classe.GUID);
                string log = getLogUpdate(NFModelo5565_ErrosOLD, classe);
                // Only NotaFiscalID, DataErro and Erro are written. CadastroID and DataCadastro on
                // the passed entity are not part of the statement, though getLogUpdate still
                // compares them.
                string sql = string.Format(@"
						UPDATE NFModelo5565_Erros SET 
						NotaFiscalID = @NotaFiscalID, 
						DataErro = @DataErro, 
						Erro = @Erro 
						WHERE GUID = @GUID");
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DataErro", classe.DataErro));
_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Erro", classe.Erro));

                ErrorComando error = _cn.ExecutaComando(false);
                // The audit entry is written only when the UPDATE matched a row, and it uses the
                // ID of the row read before the update.
                if (error.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs acessoLog = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs cls = new SyriVia.Classes.AcessoDados.Logs();
                        cls.EmpresaID = _userBO.EmpresaID.Value ;
                        cls.CadastroID = _userBO.UserID.Value;
                        cls.IDTabela = NFModelo5565_ErrosOLD.ID;
                        cls.Tabela = "NFModelo5565_Erros";
                        cls.Tela = "NFModelo5565_Erros";
                        cls.Log = log;
                        cls.IP = _userBO.IP;
                        acessoLog.Insert(cls);
                    }
                    catch { }
                }
                return error;
            }

            return new ErrorComando()
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
            };
        }

        /// <summary>
        /// Answers a grid request with one SQL batch built from the request's filters, sort and
        /// paging. It maps the returned page to entities and stores the overall and filtered counts
        /// back into datatable.recordsTotal and recordsFiltered. Returns null without a user and an
        /// empty list when nothing matches.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null) return null;
            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros> listData = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros>();
            StringBuilder sql = new StringBuilder();
            string st_Ativo = "";
            // The Ativo column filter is split on commas, and only parts that parse as int are
            // kept before being placed in the SQL text. For example, "1, x ,0" becomes "1,0" and
            // then " AND Ativo in (1,0)". With no valid part, no Ativo condition is added.
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    st_Ativo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("").Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
            st_Ativo = string.IsNullOrEmpty(st_Ativo) ? "" : " AND Ativo in (" + st_Ativo + ")";
// Rows are limited to those whose NotaFiscalID belongs to an NFModelo5565 row of the user's
// EmpresaID. When the Razao column filter is absent, @Razao gets an empty string, and LIKE '%' +
// '' + '%' then matches any non-null Erro.
string sqlFrom = @"       FROM NFModelo5565_Erros WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                " + st_Ativo + @"
                                AND (@Razao IS NULL OR Erro LIKE '%' + @Razao + '%' )
                                ";
            // On the first request (recordsTotal 0) the unpaged count is computed once into
            // @QuantidadeTotal. Later requests inline the total already known, so a value of 250
            // gives "SELECT 250 AS QuantidadeTotal" and the count query is skipped.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(sqlFrom + "); ");
            }
            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so each returned row carries
            // the number of rows that match the filters, not the page size.
            sql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NotaFiscalID, DataErro, Erro, CadastroID, DataCadastro
                ");
            sql.AppendLine(sqlFrom);
            // Only the first sort entry is used, and its column index picks a column of the
            // request. That column's data name must appear in the sortable list, or the sort falls
            // back to ID; GUID is always sorted by ID. Any direction other than asc, in any letter
            // case, becomes DESC. This keeps free text from the request out of the ORDER BY
            // clause.
            if (datatable.order.Count > 0)
            {
                Order order = datatable.order[0];
                Column col = datatable.columns[order.column];
                string data = col.data;
                if (col.data == "GUID") data = "ID";
                string[] sortable = { "ID", "NotaFiscalID", "DataErro", "Erro", "CadastroID", "DataCadastro", "QuantidadeTotal", "Resultados" };
                if (!sortable.Contains(data)) data = "ID";
                string dir = string.Equals(order.dir, "ASC", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
                sql.AppendLine($"ORDER BY {data} {dir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // Without a sort entry, rows are ordered by the first column of the select list.
                sql.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            _cn.ComandoSQL.CommandText = sql.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // start and length go straight into OFFSET and FETCH NEXT; for example, start 20 and
            // length 10 return rows 21 to 30 of the sorted set.
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.search != null ? (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "") : ""));
            _cn.ComandoSQL.Parameters.AddWithValue("@Razao", datatable.columns.Find(x => x.data == "Razao")?.search.value == null ? "" : datatable.columns.Find(x => x.data == "Razao").search.value.Trim());

            ErrorComando error = new ErrorComando();
            System.Data.DataTable dbdatatable = _cn.ExecutaSelect(ref error);

            // Totals are written back only when at least one row came back. Otherwise datatable
            // keeps its previous recordsTotal and recordsFiltered.
            if (error.Success && dbdatatable != null && dbdatatable.Rows.Count > 0)
            {
                foreach (DataRow item in dbdatatable.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros cls = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros();
                    cls.ID = long.Parse(item["ID"].ToString());
                    cls.GUID = (Guid)item["GUID"];
                    cls.NotaFiscalID = (long)item["NotaFiscalID"];
                    // A NULL DataErro arrives as DBNull, whose ToString is empty, so it maps to a
                    // null DateTime?. The direct casts of NotaFiscalID to long and CadastroID to
                    // int need the columns to be bigint and int, because unboxing does no
                    // conversion.
                    cls.DataErro = string.IsNullOrEmpty(item["DataErro"].ToString()) ? new DateTime?() : (DateTime?)item["DataErro"];
                    cls.Erro = item["Erro"].ToString();
                    cls.CadastroID = (int)item["CadastroID"];
                    cls.DataCadastro = (DateTime)item["DataCadastro"];
                    listData.Add(cls);
                }
                // QuantidadeTotal and Resultados have the same value on every row, so they are
                // read from the first row only.
                datatable.recordsTotal = dbdatatable.Rows[0]["QuantidadeTotal"].GetValue(0L);
                datatable.recordsFiltered = dbdatatable.Rows[0]["Resultados"].GetValue(0L);
            }
            return listData;
        }

        /// <summary>
        /// Loads one row by its numeric ID. Returns null when there is no user, the select fails or
        /// no row matches.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros SelectByID(long ID)
        {
            if (_userBO == null) return null;
            string sql = string.Format(@"
				SELECT ID, GUID, NotaFiscalID, DataErro, Erro, CadastroID, DataCadastro
				FROM NFModelo5565_Erros WITH (NOLOCK) 
				WHERE ID = @ID");
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ID", ID));
            ErrorComando error = new ErrorComando();
            System.Data.DataTable dbdatatable = _cn.ExecutaSelect(ref error);
            if (error.Success && dbdatatable != null && dbdatatable.Rows.Count > 0)
            {
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros cls = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros();
                cls.ID = long.Parse(dbdatatable.Rows[0]["ID"].ToString());
                cls.GUID = (Guid)dbdatatable.Rows[0]["GUID"];
                cls.NotaFiscalID = (long)dbdatatable.Rows[0]["NotaFiscalID"];
                cls.DataErro = string.IsNullOrEmpty((string)dbdatatable.Rows[0]["DataErro"].ToString()) ? new DateTime?() : (DateTime?)dbdatatable.Rows[0]["DataErro"];
                cls.Erro = dbdatatable.Rows[0]["Erro"].ToString();
                cls.CadastroID = (int)dbdatatable.Rows[0]["CadastroID"];
                cls.DataCadastro = (DateTime)dbdatatable.Rows[0]["DataCadastro"];
                return cls;
            }
            return null;
        }
        /// <summary>
        /// Uses the same mapping as SelectByID but is keyed by GUID. Update and Delete call it to
        /// capture the row before they change it.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros SelectByGUID(Guid GUID)
        {
            if (_userBO == null) return null;
            string sql = string.Format(@"
				SELECT ID, GUID, NotaFiscalID, DataErro, Erro, CadastroID, DataCadastro
				FROM NFModelo5565_Erros WITH (NOLOCK) 
				WHERE GUID = @GUID");
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));
            ErrorComando error = new ErrorComando();
            System.Data.DataTable dbdatatable = _cn.ExecutaSelect(ref error);
            if (error.Success && dbdatatable != null && dbdatatable.Rows.Count > 0)
            {
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros cls = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros();
                cls.ID = long.Parse(dbdatatable.Rows[0]["ID"].ToString());
                cls.GUID = (Guid)dbdatatable.Rows[0]["GUID"];
                cls.NotaFiscalID = (long)dbdatatable.Rows[0]["NotaFiscalID"];
                cls.DataErro = string.IsNullOrEmpty((string)dbdatatable.Rows[0]["DataErro"].ToString()) ? new DateTime?() : (DateTime?)dbdatatable.Rows[0]["DataErro"];
                cls.Erro = dbdatatable.Rows[0]["Erro"].ToString();
                cls.CadastroID = (int)dbdatatable.Rows[0]["CadastroID"];
                cls.DataCadastro = (DateTime)dbdatatable.Rows[0]["DataCadastro"];
                return cls;
            }
            return null;
        }

        /// <summary>
        /// Returns all errors of one NotaFiscalID, newest DataErro first. With no matching rows it
        /// returns null rather than an empty list, unlike SelectDataToDatatable.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros> SelectByNotaFiscalID(long NotaFiscalID)
        {
            if (_userBO == null) return null;
            string sql = @"
				SELECT ID, GUID, NotaFiscalID, DataErro, Erro, CadastroID, DataCadastro
				FROM NFModelo5565_Erros WITH (NOLOCK) 
				WHERE NotaFiscalID = @NotaFiscalID
				ORDER BY DataErro DESC";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            ErrorComando error = new ErrorComando();
            System.Data.DataTable dbdatatable = _cn.ExecutaSelect(ref error);
            if (error.Success && dbdatatable != null && dbdatatable.Rows.Count > 0)
            {
                List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros> listData = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros>();
                foreach (DataRow item in dbdatatable.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros cls = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros();
                    cls.ID = long.Parse(item["ID"].ToString());
                    cls.GUID = (Guid)item["GUID"];
                    cls.NotaFiscalID = (long)item["NotaFiscalID"];
                    cls.DataErro = string.IsNullOrEmpty(item["DataErro"].ToString()) ? new DateTime?() : (DateTime?)item["DataErro"];
                    cls.Erro = item["Erro"].ToString();
                    cls.CadastroID = (int)item["CadastroID"];
                    cls.DataCadastro = (DateTime)item["DataCadastro"];
                    listData.Add(cls);
                }
                return listData;
            }
            return null;
        }

        /// <summary>
        /// Filters on the XYZ column, passing the given value as a parameter, and returns null when
        /// no row comes back. Each row is mapped with the same conversions as the other select
        /// methods.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null) return null;
            _cn.ComandoSQL.CommandText = @"
				SELECT ID, GUID, NotaFiscalID, DataErro, Erro, CadastroID, DataCadastro
				FROM NFModelo5565_Erros WITH (NOLOCK) 
				WHERE XYZ = @XYZ";
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@XYZ", XYZ));
            ErrorComando error = new ErrorComando();
            System.Data.DataTable dbdatatable = _cn.ExecutaSelect(ref error);
            if (!error.Success || dbdatatable == null || dbdatatable.Rows.Count == 0)
                return null;

            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros> listData = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros>();
            foreach (DataRow row in dbdatatable.Rows)
            {
                listData.Add(new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros
                {
                    ID = long.Parse(row["ID"].ToString()),
                    GUID = (Guid)row["GUID"],
                    NotaFiscalID = (long)row["NotaFiscalID"],
                    DataErro = row["DataErro"].ToString() == "" ? (DateTime?)null : (DateTime?)row["DataErro"],
                    Erro = row["Erro"].ToString(),
                    CadastroID = (int)row["CadastroID"],
                    DataCadastro = (DateTime)row["DataCadastro"]
                });
            }
            return listData;
        }

        /// <summary>
        /// Builds the delete audit text; for Nome "timeout" it gives "NFModelo5565_Erros 'timeout'
        /// excluído."
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder sbLog = new StringBuilder();
            sbLog.Append(strItem + " '" + Nome + "' excluído.");
            return sbLog.ToString();
        }

        /// <summary>
        /// Follows the same pattern as getLogDelete, ending with "inserido." instead.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder sbLog = new StringBuilder();
            sbLog.Append(strItem + " '" + Nome + "' inserido.");
            return sbLog.ToString();
        }

        /// <summary>
        /// Compares each field of the old and new entity and adds one line per difference. The
        /// header naming the new Erro is prepended only if some line was added, so an update with
        /// no changes gives an empty log text. For example, Erro changing from "A" to "B" yields
        /// "NFModelo5565_Erros 'B' alterado:\nErro do nfmodelo5565_erros alterado de 'A' para
        /// 'B'.\n".
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Erros NEW)
        {
            StringBuilder sbLog = new StringBuilder();
            if (OLD.GUID != NEW.GUID) sbLog.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID + "' para '" + NEW.GUID + "'.\n");
if (OLD.NotaFiscalID != NEW.NotaFiscalID) sbLog.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID + "' para '" + NEW.NotaFiscalID + "'.\n");
// DataErro is nullable, so a change to or from null counts as a difference, and the null side
// prints as empty quotes.
if (OLD.DataErro != NEW.DataErro) sbLog.Append("DataErro do " + strItem.ToLower() + " alterado de '" + OLD.DataErro + "' para '" + NEW.DataErro + "'.\n");
if (OLD.Erro != NEW.Erro) sbLog.Append("Erro do " + strItem.ToLower() + " alterado de '" + OLD.Erro + "' para '" + NEW.Erro + "'.\n");
            if (OLD.CadastroID != NEW.CadastroID) sbLog.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID + "' para '" + NEW.CadastroID + "'.\n");
            if (OLD.DataCadastro != NEW.DataCadastro) sbLog.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro + "' para '" + NEW.DataCadastro + "'.\n");
            if (sbLog.ToString() != "")
                sbLog.Insert(0, strItem + " '" + NEW.Erro + "' alterado:\n");
            return sbLog.ToString();
        }
    }
}
