/*
 * Reads and writes rows of the TreinamentosTopicosTreinamentos table, each holding a TreinamentoID
 * and a TopicoTreinamentoID, through one Connection. Each method fills that connection's shared
 * command with its own SQL and parameters before running it. The UsuarioBO given to the
 * constructor gates the work: without it, the write methods return a failed ErrorComando and most
 * reads return null. With it, Insert, Update and Delete each add an entry through Logs after a
 * write that succeeds. Update and Delete first call SelectByGUID to load the stored row, which
 * feeds the private log builders at the end, while SelectDataToDatatable answers paged grid
 * requests and writes the counts back into the request.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.Cadastros;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public class TreinamentosTopicosTreinamentos
    {
        /// <summary>
        /// Created once per instance and used by every method, each of which sets CommandText on
        /// its ComandoSQL and adds its own parameters, so all calls on one instance go through the
        /// same command object.
        /// </summary>
        Connection _cn;
        UsuarioBO _userBO;
        /// <summary>
        /// Holds the identity returned by the latest Insert; Insert sets it to 0 before running, so
        /// after a failed insert it reads 0 rather than an earlier ID.
        /// </summary>
        private long _treinamentoTopicoTreinamentoID;
        public long _TreinamentoTopicoTreinamentoID { get { return _treinamentoTopicoTreinamentoID; } set { _treinamentoTopicoTreinamentoID = value; } }
        /// <summary>
        /// Label placed at the start of every log text; getLogUpdate also uses it lower-cased
        /// inside each per-field line.
        /// </summary>
        string strItem = "TreinamentosTopicosTreinamentos";

        /// <summary>
        /// The user is optional here, but when it is null every method except SelectByTreinamentoID
        /// returns null or a failed ErrorComando without touching the database.
        /// </summary>
        public TreinamentosTopicosTreinamentos(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes the row with the given GUID and, when a row was removed, writes a log entry tied
        /// to the current user's EmpresaID, UserID and IP.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // Pega os dados da classe no banco de dados para gerar o log pedindo para deletar.
                Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos classebanco = this.SelectByGUID(GUID);
                // The stored row is read before the DELETE because it cannot be read afterwards;
                // when no row has this GUID, the log text stays empty.
                string log = classebanco == null ? "" : getLogDelete(classebanco.TreinamentoID.ToString());

                string SQL = string.Format(@"DELETE FROM TreinamentosTopicosTreinamentos WHERE @GUID = GUID");
                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                // ExecutaComando is used since DELETE returns no rows; LinhasAfetadas of 0 means
                // no row had this GUID, and then no log entry is written.
                ErrorComando errorComando = _cn.ExecutaComando(false);

                if (errorComando.LinhasAfetadas > 0)
                {
                    // Any exception while filling or inserting the log entry is discarded, so a
                    // logging failure never changes the result returned to the caller.
                    try
                    {
                        Logs logsBanco = new Logs(null);
                        Classes.AcessoDados.Logs logs = new Classes.AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = classebanco.TreinamentoTopicoTreinamentoID;
                        logs.Tabela = "TreinamentosTopicosTreinamentos";
                        logs.Tela = "TreinamentosTopicosTreinamentos";
                        logs.Log = log;
                        logs.IP = _userBO.IP;
                        logsBanco.Insert(logs);
                    }
                    catch (Exception) { }
                }

                return errorComando;
            }

            // LinhasAfetadas of -1 separates "no user" from a statement that ran and affected 0
            // rows.
            return new ErrorComando() { LinhasAfetadas= -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        public ErrorComando Insert(Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos classe)
        {
            if (_userBO != null)
            {
                // The log text is built from TreinamentoID before the insert runs; it is written
                // only if the insert returns a row.
                string log = getLogInsert(classe.TreinamentoID.ToString());

                // The INSERT text is passed to Utils.Get_InsertSQL_DBCCCHECKIDENT with the table
                // and its ID column. GUID is not in the column list, so its value comes from the
                // table itself, and the OUTPUT clause sends back the new ID and GUID as a result
                // row.
                string SQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("TreinamentosTopicosTreinamentos", "TreinamentoTopicoTreinamentoID", string.Format(@"
					INSERT INTO TreinamentosTopicosTreinamentos 
					(TreinamentoID, TopicoTreinamentoID, CadastroID) 
					OUTPUT INSERTED.TreinamentoTopicoTreinamentoID, INSERTED.GUID 
					VALUES 
					(@TreinamentoID, @TopicoTreinamentoID, @CadastroID)
					"));
                _cn.ComandoSQL.CommandText = SQL;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TreinamentoID", classe.TreinamentoID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TopicoTreinamentoID", classe.TopicoTreinamentoID));
                // CadastroID on insert always comes from the current user, never from classe,
                // whereas Update writes classe.CadastroID as given.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));
                _treinamentoTopicoTreinamentoID = 0;

                ErrorComando error = new ErrorComando();
                // ExecutaSelect, not ExecutaComando, because the OUTPUT clause returns a row that
                // must be read to learn the new ID and GUID.
                DataTable dataTable = _cn.ExecutaSelect(ref error);
                if (error.Success && dataTable != null && dataTable.Rows.Count > 0)
                {
                    // On success the new ID goes both into the property and into classe, and the
                    // table's GUID is copied into classe, so the caller's object matches the
                    // stored row.
                    _treinamentoTopicoTreinamentoID = long.Parse(dataTable.Rows[0]["TreinamentoTopicoTreinamentoID"].ToString());
                    classe.TreinamentoTopicoTreinamentoID = long.Parse(dataTable.Rows[0]["TreinamentoTopicoTreinamentoID"].ToString());
                    classe.GUID = (Guid)dataTable.Rows[0]["GUID"];

                    // Same log pattern as Delete, keyed by the new ID; an exception here is
                    // swallowed, so the insert result is returned either way.
                    try
                    {
                        Logs logsBanco = new Logs(null);
                        Classes.AcessoDados.Logs logs = new Classes.AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = classe.TreinamentoTopicoTreinamentoID;
                        logs.Tabela = "TreinamentosTopicosTreinamentos";
                        logs.Tela = "TreinamentosTopicosTreinamentos";
                        logs.Log = log;
                        logs.IP = _userBO.IP;
                        logsBanco.Insert(logs);
                    }
                    catch (Exception) { }
                }

                return error;
            }

            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        public ErrorComando Update(Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos classe)
        {
            if (_userBO != null)
            {
                // Pega os dados da classe no banco de dados antes de alterar, para comparar os campos.
                Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos classebanco = this.SelectByGUID(classe.GUID);

                // When the GUID matches no stored row, the log text is empty; otherwise
                // getLogUpdate lists each field whose stored value differs from the incoming one.
                string log = classebanco == null ? "" : getLogUpdate(classebanco, classe);

                // GUID is both set and matched, so it never changes. CadastroID and DataCadastro
                // are overwritten with whatever classe carries, so the caller must fill them, for
                // example from SelectByGUID, or they replace the stored values.
                string SQL = string.Format(@"
						UPDATE TreinamentosTopicosTreinamentos SET 
						GUID = @GUID, 
						TreinamentoID = @TreinamentoID, 
						TopicoTreinamentoID = @TopicoTreinamentoID, 
						CadastroID = @CadastroID, 
						DataCadastro = @DataCadastro
						WHERE GUID = @GUID");
                _cn.ComandoSQL.CommandText = SQL;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TreinamentoID", classe.TreinamentoID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TopicoTreinamentoID", classe.TopicoTreinamentoID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", classe.CadastroID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataCadastro", classe.DataCadastro));

                ErrorComando errorComando = _cn.ExecutaComando(false);

                // A log entry is written only when at least one row matched the GUID.
                if (errorComando.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs logsBanco = new Logs(null);
                        Classes.AcessoDados.Logs logs = new Classes.AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        // The logged ID comes from the row read before the update, not from
                        // classe.
                        logs.IDTabela = classebanco.TreinamentoTopicoTreinamentoID;
                        logs.Tabela = "TreinamentosTopicosTreinamentos";
                        logs.Tela = "TreinamentosTopicosTreinamentos";
                        logs.Log = log;
                        logs.IP = _userBO.IP;
                        logsBanco.Insert(logs);
                    }
                    catch (Exception) { }
                }

                return errorComando;
            }

            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Answers one grid request: it builds a filtered, sorted and paged SELECT scoped to the
        /// user's EmpresaID, maps the page into objects, and stores the total and filtered counts
        /// back into the request. It returns null without a user and an empty list when nothing
        /// matches.
        /// </summary>
        public List<Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
                return null;

            List<Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos> lstResultado = new List<Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos>();

            StringBuilder strSQL = new StringBuilder();

            string strStatus = "";
            // The "Ativo" column's search text is split on commas, trimmed, and only integer
            // tokens are kept, because they are pasted into the SQL text. For example, "1, x, 0"
            // gives "1,0" and then " AND Ativo in (1,0)", while input with no integer gives no
            // status filter.
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                {
                    strStatus = string.Join(",", (datatable.columns.Find(x => x.data == "Ativo").search.value).GetValue("")
                        .Split(',').Select(s => s.Trim()).Where(s => int.TryParse(s, out _)));
                }
            }
            strStatus = string.IsNullOrEmpty(strStatus) ? "" : " AND Ativo in (" + strStatus + ")";

            // One WHERE clause is shared by the count and the page query, so both apply the same
            // filters. The TreinamentoID filter is a substring match: a search of "12" matches 12,
            // 112 and 1205.
            string sqlWhere = @"       FROM TreinamentosTopicosTreinamentos WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                " + strStatus + @"
                                AND (@TreinamentoID IS NULL OR TreinamentoID LIKE '%' + @TreinamentoID + '%' )
                                ";

            // The count query runs only when the request has no total yet (recordsTotal 0); later
            // pages reuse the total the caller sends back, which saves a second pass over the
            // table.
            if (datatable.recordsTotal == 0)
            {
                strSQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                strSQL.AppendLine(sqlWhere + "); ");
            }
            // QuantidadeTotal is either the declared count or the caller's total written as a
            // literal. COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so each row carries
            // the number of matching rows, not the page size.
            strSQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                TreinamentoTopicoTreinamentoID, GUID, TreinamentoID, TopicoTreinamentoID, CadastroID, DataCadastro 
                ");
            strSQL.AppendLine(sqlWhere);


            // Only the first sort entry is used, and its column index selects the entry in
            // datatable.columns, whose data name gives the sort column.
            if (datatable.order.Count > 0)
            {
                Order order = datatable.order[0];
                Column column = datatable.columns[order.column];

                string orderColumn = column.data;

                // Busca pelo id não pelo guid
                if (column.data == "GUID")
                {
                    orderColumn = "TreinamentoTopicoTreinamentoID";
                }

                // Only listed column names reach the ORDER BY text. Any other name falls back to
                // ordinal 1, the first select-list column, which is QuantidadeTotal and the same
                // for every row.
                string[] colunasOrdenaveis = { "TreinamentoTopicoTreinamentoID", "TreinamentoID", "TopicoTreinamentoID", "CadastroID", "DataCadastro" };
                if (!colunasOrdenaveis.Contains(orderColumn))
                {
                    orderColumn = "1";
                }
                // Only "desc" in any letter case sorts descending; null or any other value sorts
                // ascending.
                string orderDir = order.dir != null && order.dir.ToUpper() == "DESC" ? "DESC" : "ASC";

                strSQL.AppendLine($"ORDER BY {orderColumn} {orderDir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // With no sort requested, rows come highest ID first.
                strSQL.AppendLine("ORDER BY TreinamentoTopicoTreinamentoID DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = strSQL.ToString();

            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null && !string.IsNullOrEmpty(datatable.search.value) ? (datatable.search.value.Trim() ?? "") : "");
            // The request must contain a column named "TreinamentoID", since its search value is
            // read without a null check. A null value becomes "", and LIKE '%%' then matches every
            // non-null TreinamentoID.
            _cn.ComandoSQL.Parameters.AddWithValue("@TreinamentoID", datatable.columns.Find(x => x.data == "TreinamentoID").search.value != null ? (datatable.columns.Find(x => x.data == "TreinamentoID").search.value.Trim() ?? "") : "");

            ErrorComando errorComando = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref errorComando);

            // With no rows, the list stays empty and recordsTotal and recordsFiltered keep their
            // incoming values.
            if (errorComando.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos classe = new Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos();
                    classe.TreinamentoTopicoTreinamentoID = long.Parse(row["TreinamentoTopicoTreinamentoID"].ToString());
                    classe.GUID = (Guid)row["GUID"];
                    // These are unboxing casts, so the database types must match exactly: bigint
                    // for TreinamentoID, int for TopicoTreinamentoID and CadastroID, and datetime
                    // for DataCadastro. Otherwise an InvalidCastException is thrown.
                    classe.TreinamentoID = (long)row["TreinamentoID"];
                    classe.TopicoTreinamentoID = (int)row["TopicoTreinamentoID"];
                    classe.CadastroID = (int)row["CadastroID"];
                    classe.DataCadastro = (DateTime)row["DataCadastro"];
                    lstResultado.Add(classe);
                }

                // Both counts are read from the first row, because every row carries the same two
                // values.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>(0);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>(0);
            }

            return lstResultado;
        }

        /// <summary>
        /// Returns the single row with this ID, or null when there is no user, the query fails or
        /// no row matches.
        /// </summary>
        public Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos SelectByID(long TreinamentoTopicoTreinamentoID)
        {
            if (_userBO == null)
                return null;

            string SQL = string.Format(@"
				SELECT TreinamentoTopicoTreinamentoID, GUID, TreinamentoID, TopicoTreinamentoID, CadastroID, DataCadastro
			    FROM TreinamentosTopicosTreinamentos WITH (NOLOCK)  
				WHERE TreinamentoTopicoTreinamentoID = @TreinamentoTopicoTreinamentoID");
            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TreinamentoTopicoTreinamentoID", TreinamentoTopicoTreinamentoID));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                return new AcessoDados.Cadastros.TreinamentosTopicosTreinamentos()
                {
                    TreinamentoTopicoTreinamentoID = long.Parse(dt.Rows[0]["TreinamentoTopicoTreinamentoID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    TreinamentoID = (long)dt.Rows[0]["TreinamentoID"],
                    TopicoTreinamentoID = (int)dt.Rows[0]["TopicoTreinamentoID"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
                };

            }

            return null;
        }

        /// <summary>
        /// Same as SelectByID but matched on GUID; Update and Delete use it to load the stored row
        /// before changing it.
        /// </summary>
        public Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
                return null;

            string SQL = string.Format(@"
				SELECT TreinamentoTopicoTreinamentoID, GUID, TreinamentoID, TopicoTreinamentoID, CadastroID, DataCadastro 
				FROM TreinamentosTopicosTreinamentos WITH (NOLOCK) 
				WHERE GUID = @GUID");
            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                return new AcessoDados.Cadastros.TreinamentosTopicosTreinamentos()
                {
                    TreinamentoTopicoTreinamentoID = long.Parse(dt.Rows[0]["TreinamentoTopicoTreinamentoID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    TreinamentoID = (long)dt.Rows[0]["TreinamentoID"],
                    TopicoTreinamentoID = (int)dt.Rows[0]["TopicoTreinamentoID"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
                };
            }

            return null;
        }

        /// <summary>
        /// Returns every row whose XYZ column equals the argument, with the parameter type inferred
        /// from the object passed. It returns null, not an empty list, when no row matches.
        /// </summary>
        public List<Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
                return null;

            string SQL = string.Format(@"
				SELECT TreinamentoTopicoTreinamentoID, GUID, TreinamentoID, TopicoTreinamentoID, CadastroID, DataCadastro
			    FROM TreinamentosTopicosTreinamentos WITH (NOLOCK) 
				WHERE XYZ = @XYZ");
            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                List<Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos> lst = new List<Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos>();

                foreach (DataRow row in dt.Rows)
                {
                    Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos classe = new Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos();
                    classe.TreinamentoTopicoTreinamentoID = long.Parse(row["TreinamentoTopicoTreinamentoID"].ToString());
                    classe.GUID = (Guid)row["GUID"];
                    classe.TreinamentoID = (long)row["TreinamentoID"];
                    classe.TopicoTreinamentoID = (int)row["TopicoTreinamentoID"];
                    classe.CadastroID = (int)row["CadastroID"];
                    classe.DataCadastro = (DateTime)row["DataCadastro"];
                    lst.Add(classe);
                }
                return lst;
            }

            return null;
        }

        /// <summary>
        /// Lists the rows for one TreinamentoID together with the Descricao of each topic. It has
        /// no user check, so it runs even for an instance built without a UsuarioBO, and it returns
        /// null when nothing matches.
        /// </summary>
        public List<Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos> SelectByTreinamentoID(
            long TreinamentoID
        )
        {
            string SQL = string.Format(@"
                    SELECT tt.TreinamentoTopicoTreinamentoID, tt.TreinamentoID, tt.TopicoTreinamentoID, tt.CadastroID, tt.DataCadastro, t.Descricao
                    FROM TreinamentosTopicosTreinamentos tt WITH (NOLOCK)
                    INNER JOIN TopicosTreinamentos t WITH (NOLOCK) on t.TopicoTreinamentoID = tt.TopicoTreinamentoID
                    WHERE tt.TreinamentoID = @TreinamentoID");

            // The INNER JOIN leaves out any row whose TopicoTreinamentoID has no match in
            // TopicosTreinamentos, and GUID is not selected, so each object returned keeps the
            // default GUID.
            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TreinamentoID", TreinamentoID));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                List<Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos> lst = new List<Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos>();

                foreach (DataRow row in dt.Rows)
                {
                    Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos classe = new Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos();
                    // The ID is parsed as int and then widened, so an ID above Int32.MaxValue
                    // makes int.Parse throw an OverflowException.
                    classe.TreinamentoTopicoTreinamentoID = int.Parse(row["TreinamentoTopicoTreinamentoID"].ToString());
                    classe.TreinamentoID = (long)row["TreinamentoID"];
                    classe.TopicoTreinamentoID = (int)row["TopicoTreinamentoID"];
                    classe.CadastroID = (int)row["CadastroID"];
                    classe.DataCadastro = (DateTime)row["DataCadastro"];
                    // Descricao comes from the joined TopicosTreinamentos row; the other methods
                    // never fill it.
                    classe.Descricao = row["Descricao"].ToString();
                    lst.Add(classe);
                }
                return lst;
            }

            return null;
        }

        /// <summary>
        /// Gives "TreinamentosTopicosTreinamentos '5' excluído." for a TreinamentoID of 5; Delete
        /// passes the TreinamentoID even though the parameter is named Nome.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder log = new StringBuilder();
            log.Append(strItem + " '" + Nome + "' excluído.");

            return log.ToString();
        }

        /// <summary>
        /// Same form as the delete text, ending in "inserido.", built from the TreinamentoID of the
        /// object being inserted.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder log = new StringBuilder();
            log.Append(strItem + " '" + Nome + "' inserido.");
            return log.ToString();
        }

        /// <summary>
        /// Adds one line for each field that differs. For example, with TreinamentoID 12 and
        /// TopicoTreinamentoID changed from 3 to 7, the text is "TreinamentosTopicosTreinamentos
        /// '12' alterado:\nTopicoTreinamentoID do treinamentostopicostreinamentos alterado de '3'
        /// para '7'.\n". Fields with equal values add nothing.
        /// </summary>
        private string getLogUpdate(Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos OLD, Classes.AcessoDados.Cadastros.TreinamentosTopicosTreinamentos NEW)
        {
            StringBuilder log = new StringBuilder();
            if (OLD.GUID != NEW.GUID)
            {
                log.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
            }
            if (OLD.TreinamentoID != NEW.TreinamentoID)
            {
                log.Append("TreinamentoID do " + strItem.ToLower() + " alterado de '" + OLD.TreinamentoID.ToString() + "' para '" + NEW.TreinamentoID.ToString() + "'.\n");
            }
            if (OLD.TopicoTreinamentoID != NEW.TopicoTreinamentoID)
            {
                log.Append("TopicoTreinamentoID do " + strItem.ToLower() + " alterado de '" + OLD.TopicoTreinamentoID.ToString() + "' para '" + NEW.TopicoTreinamentoID.ToString() + "'.\n");
            }
            if (OLD.CadastroID != NEW.CadastroID)
            {
                log.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n");
            }
            if (OLD.DataCadastro != NEW.DataCadastro)
            {
                log.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");
            }

            // The header is inserted at the front only after the field lines are built, so an
            // update that changes nothing returns an empty string rather than a header alone.
            if (log.ToString() != "")
            {
                log.Insert(0, strItem + " '" + NEW.TreinamentoID.ToString() + "' alterado:\n");
            }

            return log.ToString();
        }
    }
}
