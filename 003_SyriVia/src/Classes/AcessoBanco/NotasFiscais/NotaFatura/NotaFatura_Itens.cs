/*
 * Reads and writes rows of the NotaFatura_Itens table through one shared Connection, and maps each
 * result row onto the AcessoDados NotaFatura_Itens object. Every public method first checks the
 * user object given to the constructor. Without it, writes return a failed ErrorComando with
 * LinhasAfetadas -1 and reads return null. Delete and Update call SelectByGUID before running
 * their own command, which captures the row's prior state for the audit text. After a write that
 * affects rows, a Logs entry is inserted; any exception there is swallowed so the write's result
 * is still returned.
 */
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NotaFatura
{
    public class NotaFatura_Itens
    {
        /// <summary>
        /// Single Connection reused by every method on this instance; each call sets
        /// ComandoSQL.CommandText and adds its parameters before executing, so a lookup done inside
        /// Delete or Update runs on the same command object first.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Supplies EmpresaID, UserID and IP for inserts, list filtering and log entries; when it
        /// is null every public method short-circuits.
        /// </summary>
        private UsuarioBO _userBO;
        /// <summary>
        /// Label placed at the start of each audit message, and lower-cased in the per-field lines
        /// of getLogUpdate.
        /// </summary>
        string strItem = "NotaFatura_Itens";
        /// <summary>
        /// Set only by Insert. It is reset to 0 before the command runs, so after a failed or empty
        /// insert it reads 0 rather than a previous item's id.
        /// </summary>
        private long _notaFaturaItemID;
        public long _NotaFaturaItemID
        {
            get { return _notaFaturaItemID; }
            set { _notaFaturaItemID = value; }
        }


        /// <summary>
        /// The user object is optional here, but no public method does any work without it.
        /// </summary>
        public NotaFatura_Itens(UsuarioBO? userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Removes the item whose GUID matches and logs it only when at least one row was deleted;
        /// the returned ErrorComando is the raw result of ExecutaComando.
        /// </summary>
        public SyriVia.ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // Fetched before the delete, because afterwards the description and numeric id
                // needed for the log no longer exist. A missing or unreadable row gives null, and
                // the log text then shows empty quotes.
                var item = SelectByGUID(GUID);
                var StrLog = getLogDelete(item?.Descricao);
                string query = $@"DELETE FROM NotaFatura_Itens WHERE @GUID = GUID";
                _cn.ComandoSQL.CommandText = query;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                var resultado = _cn.ExecutaComando();
                // With zero rows affected, no log is written. If item was null, reading
                // item.NotaFaturaItemID throws inside the try and the empty catch drops the entry.
                if (resultado.LinhasAfetadas > 0)
                {
                    try
                    {
                        AcessoBanco.Logs Log = new AcessoBanco.Logs();
                        SyriVia.Classes.AcessoDados.Logs _logs = new AcessoDados.Logs();

                        // EmpresaID and UserID are read with .Value, so a user object with either
                        // unset throws here; the catch below absorbs it and only the log is lost.
                        _logs.EmpresaID = _userBO.EmpresaID.Value;
                        _logs.CadastroID = _userBO.UserID.Value;
                        _logs.IDTabela = item.NotaFaturaItemID;
                        _logs.Tabela = "NotaFatura_Itens";
                        _logs.Tela = "Nota Fiscal / Nota Fatura";
                        _logs.Log = StrLog;
                        _logs.IP = _userBO.IP;
                        Log.Insert(_logs);
                    }
                    catch { }
                }
                return resultado;
            }
            else
                return new SyriVia.ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// The object is passed by ref and filled in with the new NotaFaturaItemID and
        /// database-generated GUID on success. CadastroID comes from the current user, not from the
        /// object.
        /// </summary>
        public SyriVia.ErrorComando Insert(ref SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens classe)
        {
            if (_userBO != null)
            {
                // Built before the insert from the caller's description, so the log records what
                // was sent rather than what was stored.
                var StrLog = getLogInsert(classe.Descricao);

                var query = $@"
					INSERT INTO NotaFatura_Itens 
					(NotaFaturaID, Descricao, Quantidade, ValorUnit, CadastroID) 
					OUTPUT INSERTED.NotaFaturaItemID, INSERTED.GUID 
					VALUES 
					(@NotaFaturaID, @Descricao, @Quantidade, @ValorUnit, @CadastroID)";

                // The helper receives the table and identity column names along with the
                // statement, and whatever text it returns is what gets executed.
                query = Utils.Get_InsertSQL_DBCCCHECKIDENT("NotaFatura_Itens", "NotaFaturaItemID", query);

                _cn.ComandoSQL.CommandText = query;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFaturaID", classe.NotaFaturaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Quantidade", classe.Quantidade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorUnit", classe.ValorUnit));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID));

                _notaFaturaItemID = 0;

                ErrorComando returnCmd = new ErrorComando();
                System.Data.DataTable result = _cn.ExecutaSelect(ref returnCmd);

                // All three checks must pass before the row is read. A failed command or an empty
                // result returns returnCmd unchanged, and classe keeps its old id and GUID.
                if (returnCmd.Success && result != null && result.Rows.Count > 0)
                {
                    _notaFaturaItemID = long.Parse(result.Rows[0]["NotaFaturaItemID"].ToString());

                    // Atualizando a classe
                    classe.NotaFaturaItemID = long.Parse(result.Rows[0]["NotaFaturaItemID"].ToString());
                    // The GUID column is unboxed directly, so the database column must come back
                    // as uniqueidentifier.
                    classe.GUID = (Guid)result.Rows[0]["GUID"];
                    try
                    {
                        AcessoBanco.Logs Log = new AcessoBanco.Logs();
                        SyriVia.Classes.AcessoDados.Logs _logs = new AcessoDados.Logs();

                        _logs.EmpresaID = _userBO.EmpresaID.Value;
                        _logs.CadastroID = _userBO.UserID.Value;
                        _logs.IDTabela = classe.NotaFaturaItemID;
                        _logs.Tabela = "NotaFatura_Itens";
                        _logs.Tela = "Nota Fiscal / Nota Fatura";
                        _logs.Log = StrLog;
                        _logs.IP = _userBO.IP;
                        Log.Insert(_logs);
                    }
                    catch { }
                }

                return returnCmd;
            }
            else
                return new SyriVia.ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Updates only Descricao, Quantidade and ValorUnit, matching the row by GUID. NotaFaturaID
        /// and CadastroID are never changed by this method.
        /// </summary>
        public SyriVia.ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens classe)
        {
            if (_userBO != null)
            {
                // The stored row is read first so getLogUpdate can compare old and new values. If
                // classe has no GUID, OLD is null and the log text is empty.
                var OLD = classe.GUID.HasValue ? SelectByGUID(classe.GUID.Value) : null;
                var StrLog = OLD == null ? "" : getLogUpdate(OLD, classe);

                var query = $@"
						UPDATE NotaFatura_Itens SET 
						Descricao = @Descricao, 
						Quantidade = @Quantidade, 
						ValorUnit = @ValorUnit
						WHERE GUID = @GUID";

                _cn.ComandoSQL.CommandText = query;

                // A null GUID on classe matches no row, so LinhasAfetadas is 0 and no log is
                // attempted.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Quantidade", classe.Quantidade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorUnit", classe.ValorUnit));


                var resultado = _cn.ExecutaComando();
                // Every successful update is logged, including one where no field actually
                // changed, in which case StrLog is empty.
                if (resultado.LinhasAfetadas > 0)
                {
                    try
                    {
                        AcessoBanco.Logs Log = new AcessoBanco.Logs();
                        SyriVia.Classes.AcessoDados.Logs _logs = new AcessoDados.Logs();

                        _logs.EmpresaID = _userBO.EmpresaID.Value;
                        _logs.CadastroID = _userBO.UserID.Value;
                        // When OLD is null, this dereference throws, and the empty catch skips the
                        // log entry. The update result is still returned.
                        _logs.IDTabela = OLD.NotaFaturaItemID;
                        _logs.Tabela = "NotaFatura_Itens";
                        _logs.Tela = "Nota Fiscal / Nota Fatura";
                        _logs.Log = StrLog;
                        _logs.IP = _userBO.IP;
                        Log.Insert(_logs);
                    }
                    catch { }
                }
                return resultado;
            }
            else
                return new SyriVia.ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Serves a paged, filtered and sorted grid request. It returns the page's items, writes
        /// totals back into the same request object, and gives null only when no user is set.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens>? SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
            {
                return null;
            }

            var result = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens>();

            StringBuilder query = new StringBuilder();

            string sqlAtivo = "";

            // The Ativo filter keeps only comma-separated values that parse as int. For example,
            // "1, x,0" becomes "1,0", which is then inlined as " AND Ativo in (1,0)". Values that
            // fail to parse are dropped instead of reaching the SQL text.
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                {
                    var ativoValues = datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("")
                        .Split(',')
                        .Select(v => v.Trim())
                        .Where(v => int.TryParse(v, out _));
                    sqlAtivo = string.Join(",", ativoValues);
                }
            }

            // An empty or fully rejected filter adds no condition at all, so every Ativo value is
            // listed.
            sqlAtivo = string.IsNullOrEmpty(sqlAtivo) ? "" : " AND Ativo in (" + sqlAtivo + ")";

            // This FROM/WHERE fragment is shared by the count query and the page query, so both
            // always see the same filters.
            string sqlColumns =
                @"       FROM NotaFatura_Itens WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                " + sqlAtivo + @"
                                AND (@Descricao IS NULL OR Descricao LIKE '%' + @Descricao + '%' )
                                ";

            // A total of 0 signals that the unfiltered count is not yet known. It is then computed
            // in a preceding DECLARE. Otherwise the known number is written straight into the
            // SELECT; for example, 57 yields "SELECT 57 AS QuantidadeTotal".
            if (datatable.recordsTotal == 0)
            {
                query.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                query.AppendLine(sqlColumns + "); ");
            }

            query.AppendLine(@$"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                NotaFaturaItemID, GUID, NotaFaturaID, Descricao, Quantidade, ValorUnit, CadastroID, DataCadastro 
                ");
            query.AppendLine(sqlColumns);

            if (datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                // Only the first sort instruction is used. Its column index selects the grid
                // column whose data name becomes the sort key.
                var col = datatable.columns[order.column];
                var colName = col.data;
                // The GUID column sorts by the numeric id instead.
                if (col.data == "GUID")
                    colName = "NotaFaturaItemID";

                // Any name outside this list falls back to NotaFaturaItemID, and any direction
                // other than "ASC" (case-insensitive) becomes DESC. This keeps arbitrary text out
                // of the ORDER BY clause.
                var allowedColumns = new[] { "NotaFaturaItemID", "NotaFaturaID", "Descricao", "Quantidade", "ValorUnit", "CadastroID", "DataCadastro" };
                if (!allowedColumns.Contains(colName))
                    colName = "NotaFaturaItemID";
                var dir = order.dir.ToUpper() == "ASC" ? "ASC" : "DESC";

                query.AppendLine($"ORDER BY {colName} {dir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // With no sort requested, ordinal 1 refers to the first column in the select list.
                query.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = query.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.search == null ? "" : (string.IsNullOrEmpty(datatable.search.value) ? "" : datatable.search.value.Trim())));
            // A missing Descricao search value is sent as an empty string, which the LIKE in
            // sqlColumns turns into '%%'.
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", (datatable.columns.Find(x => x.data == "Descricao").search.value == null ? "" : datatable.columns.Find(x => x.data == "Descricao").search.value.Trim()));
            ErrorComando returnCmd = new ErrorComando();

            var resultado = _cn.ExecutaSelect(ref returnCmd);

            if (returnCmd.Success)
            {
                if (resultado != null)
                {
                    if (resultado.Rows.Count > 0)
                    {
                        // Columns are unboxed to exact types, such as long for NotaFaturaID and
                        // int for CadastroID, so a database type that differs makes the cast
                        // throw. A DBNull GUID becomes an empty string and is mapped to null.
                        foreach (DataRow dr in resultado.Rows)
                        {
                            result.Add(new SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens
                            {
                                NotaFaturaItemID = long.Parse(dr["NotaFaturaItemID"].ToString()),
                                GUID = (dr["GUID"].ToString() == "" ? null : (Guid?)dr["GUID"]),
                                NotaFaturaID = (long)dr["NotaFaturaID"],
                                Descricao = dr["Descricao"].ToString(),
                                Quantidade = (decimal)dr["Quantidade"],
                                ValorUnit = (decimal)dr["ValorUnit"],
                                CadastroID = (int)dr["CadastroID"],
                                DataCadastro = (DateTime)dr["DataCadastro"],
                            });
                        }

                        // Totals are read from the first row only, since every row carries the
                        // same values. When no rows come back, recordsTotal and recordsFiltered
                        // keep the values the caller passed in.
                        datatable.recordsTotal = resultado.Rows[0]["QuantidadeTotal"].GetValue(0L);
                        datatable.recordsFiltered = resultado.Rows[0]["Resultados"].GetValue(0L);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up one item by numeric id with a plain single-table read; Cadastro stays unset
        /// here. It returns null if there is no user, the command fails or no row exists.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens? SelectByID(long NotaFaturaItemID)
        {
            if (_userBO == null)
            {
                return null;
            }

            var query = $@"
				SELECT NotaFaturaItemID, GUID, NotaFaturaID, Descricao, Quantidade, ValorUnit, CadastroID, DataCadastro
				FROM NotaFatura_Itens WITH (NOLOCK)  
				WHERE NotaFaturaItemID = @NotaFaturaItemID";

            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFaturaItemID", NotaFaturaItemID));

            ErrorComando returnCmd = new ErrorComando();
            System.Data.DataTable result = _cn.ExecutaSelect(ref returnCmd);

            if (returnCmd.Success && result != null && result.Rows.Count > 0)
            {
                return new SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens
                {
                    NotaFaturaItemID = long.Parse(result.Rows[0]["NotaFaturaItemID"].ToString()),
                    GUID = (result.Rows[0]["GUID"].ToString() == "" ? null : (Guid?)result.Rows[0]["GUID"]),
                    NotaFaturaID = (long)result.Rows[0]["NotaFaturaID"],
                    Descricao = result.Rows[0]["Descricao"].ToString(),
                    Quantidade = (decimal)result.Rows[0]["Quantidade"],
                    ValorUnit = (decimal)result.Rows[0]["ValorUnit"],
                    CadastroID = (int)result.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)result.Rows[0]["DataCadastro"],
                };
            }

            return null;
        }

        /// <summary>
        /// Unlike SelectByID, this joins Users to fill Cadastro with the creator's name. Because
        /// the join is INNER, an item whose CadastroID has no Users row is reported as not found.
        /// Delete and Update rely on this result for their logs.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens? SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
            {
                return null;
            }

            var query = $@"
				SELECT nf_i.NotaFaturaItemID, nf_i.GUID, nf_i.NotaFaturaID, nf_i.Descricao, nf_i.Quantidade, nf_i.ValorUnit, nf_i.CadastroID, nf_i.DataCadastro, uc.Nome as Cadastro
				FROM NotaFatura_Itens nf_i WITH (NOLOCK) 
				INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = nf_i.CadastroID
				WHERE nf_i.GUID = @GUID";

            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando returnCmd = new ErrorComando();
            System.Data.DataTable result = _cn.ExecutaSelect(ref returnCmd);

            if (returnCmd.Success && result != null && result.Rows.Count > 0)
            {
                return new SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens
                {
                    NotaFaturaItemID = long.Parse(result.Rows[0]["NotaFaturaItemID"].ToString()),
                    GUID = (result.Rows[0]["GUID"].ToString() == "" ? null : (Guid?)result.Rows[0]["GUID"]),
                    NotaFaturaID = (long)result.Rows[0]["NotaFaturaID"],
                    Descricao = result.Rows[0]["Descricao"].ToString(),
                    Quantidade = (decimal)result.Rows[0]["Quantidade"],
                    ValorUnit = (decimal)result.Rows[0]["ValorUnit"],
                    Cadastro = result.Rows[0]["Cadastro"].ToString(),
                    CadastroID = (int)result.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)result.Rows[0]["DataCadastro"],
                };
            }

            return null;
        }

        /// <summary>
        /// Returns every item of one nota with the creator's name and a line total computed in SQL.
        /// For example, Quantidade 3 × ValorUnit 12.50 gives a ValorTotal of 37.50. When there are
        /// no items, it returns null rather than an empty list.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens>? SelectListByNotaFaturaID(long NotaFaturaID)
        {
            if (_userBO == null)
            {
                return null;
            }

            var query = $@"
				SELECT nf_i.NotaFaturaItemID, nf_i.GUID, nf_i.NotaFaturaID, nf_i.Descricao, nf_i.Quantidade, nf_i.ValorUnit, 
				nf_i.CadastroID, nf_i.DataCadastro, uc.Nome as Cadastro,
				(nf_i.Quantidade * nf_i.ValorUnit) as ValorTotal
				FROM NotaFatura_Itens nf_i WITH (NOLOCK) 
				INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = nf_i.CadastroID
                WHERE nf_i.NotaFaturaID = @NotaFaturaID";

            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFaturaID", NotaFaturaID));

            ErrorComando returnCmd = new ErrorComando();
            System.Data.DataTable result = _cn.ExecutaSelect(ref returnCmd);

            if (returnCmd.Success && result != null && result.Rows.Count > 0)
            {
                var ListaNotaFatura = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens>();
                foreach (DataRow dr in result.Rows)
                {
                    ListaNotaFatura.Add(new SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens
                    {
                        NotaFaturaItemID = long.Parse(dr["NotaFaturaItemID"].ToString()),
                        GUID = (dr["GUID"].ToString() == "" ? null : (Guid?)dr["GUID"]),
                        NotaFaturaID = (long)dr["NotaFaturaID"],
                        Descricao = dr["Descricao"].ToString(),
                        Quantidade = (decimal)dr["Quantidade"],
                        ValorUnit = (decimal)dr["ValorUnit"],
                        CadastroID = (int)dr["CadastroID"],
                        DataCadastro = (DateTime)dr["DataCadastro"],
                        Cadastro = dr["Cadastro"].ToString(),
                        ValorTotal = (decimal)dr["ValorTotal"],
                    });
                }

                return ListaNotaFatura;
            }

            return null;
        }

        /// <summary>
        /// Filters on a column named XYZ, binding the given object as its value. Rows map the same
        /// way as in SelectByID, and an empty result returns null.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens>? SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
            {
                return null;
            }

            var query = $@"
				SELECT NotaFaturaItemID, GUID, NotaFaturaID, Descricao, Quantidade, ValorUnit, CadastroID, DataCadastro
				FROM NotaFatura_Itens WITH (NOLOCK) 
				WHERE XYZ = @XYZ";

            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            ErrorComando returnCmd = new ErrorComando();
            System.Data.DataTable result = _cn.ExecutaSelect(ref returnCmd);

            if (returnCmd.Success && result != null && result.Rows.Count > 0)
            {
                var ListaNotaFatura = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens>();
                foreach (DataRow dr in result.Rows)
                {
                    ListaNotaFatura.Add(new SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens
                    {
                        NotaFaturaItemID = long.Parse(dr["NotaFaturaItemID"].ToString()),
                        GUID = (dr["GUID"].ToString() == "" ? null : (Guid?)dr["GUID"]),
                        NotaFaturaID = (long)dr["NotaFaturaID"],
                        Descricao = dr["Descricao"].ToString(),
                        Quantidade = (decimal)dr["Quantidade"],
                        ValorUnit = (decimal)dr["ValorUnit"],
                        CadastroID = (int)dr["CadastroID"],
                        DataCadastro = (DateTime)dr["DataCadastro"],
                    });
                }

                return ListaNotaFatura;
            }

            return null;
        }

        /// <summary>
        /// Produces strItem, the quoted name and "excluído."; a null name leaves the quotes empty.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder StrLog = new StringBuilder();
            StrLog.Append(strItem + " '" + Nome + "' excluído.");
            return StrLog.ToString();
        }

        /// <summary>
        /// Same shape as the delete message, ending in "inserido.".
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder StrLog = new StringBuilder();
            StrLog.Append(strItem + " '" + Nome + "' inserido.");
            return StrLog.ToString();
        }

        /// <summary>
        /// Adds one line for each of Descricao, Quantidade and ValorUnit that differs between OLD
        /// and NEW, then puts a header with NEW's description in front. With no differences it
        /// returns an empty string.
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens OLD,
            SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens NEW)
        {
            StringBuilder StrLog = new StringBuilder();
            if (OLD.Descricao != NEW.Descricao)
            {
                StrLog.Append("Descricao do " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");
            }
            if (OLD.Quantidade != NEW.Quantidade)
            {
                // For example, a quantity changed from 2 to 3 adds "Quantidade do notafatura_itens
                // alterado de '2' para '3'." followed by a newline.
                StrLog.Append("Quantidade do " + strItem.ToLower() + " alterado de '" + OLD.Quantidade.ToString() + "' para '" + NEW.Quantidade.ToString() + "'.\n");
            }
            if (OLD.ValorUnit != NEW.ValorUnit)
            {
                StrLog.Append("ValorUnit do " + strItem.ToLower() + " alterado de '" + OLD.ValorUnit.ToString() + "' para '" + NEW.ValorUnit.ToString() + "'.\n");
            }

            // The header is inserted at position 0, and only when at least one field line exists,
            // so an unchanged item yields "" and not a bare header.
            if (StrLog.ToString() != "")
            {
                StrLog.Insert(0, strItem + " '" + NEW.Descricao + "' alterado:\n");
            }
            return StrLog.ToString();
        }
    }

}
