/*
 * Reads and writes rows of the NFModelo5565_GrupoAutorizacao table, each tied to a NotaFiscalID
 * and holding a name, a person type and a CNPJCPF. Each successful insert, update or delete also
 * writes an audit entry. All database work goes through one Connection created in the constructor:
 * each method sets the command text and adds its parameters on that shared command before
 * executing it. Every public method needs the UsuarioBO passed at construction; without it the
 * write methods return a failed ErrorComando and the reads return null. Update and Delete first
 * load the current row through SelectByGUID so the log text can describe what was stored before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;

using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_GrupoAutorizacao
    {
        /// <summary>
        /// Single connection used by every query of this instance; each method writes its own
        /// CommandText and parameters onto the same ComandoSQL object.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Supplies EmpresaID, UserID and IP for the company filter, for the CadastroID of new rows
        /// and for the audit entries; when it is null, every public method returns before touching
        /// the database.
        /// </summary>
        private UsuarioBO _userBO;

        /// <summary>
        /// Identity of the row created by the last Insert on this instance; Insert resets it to 0
        /// before running, so it stays 0 when the insert returns no row.
        /// </summary>
        private long _nfGrupoAutorizacaoID = 0;
        public long _NFGrupoAutorizacaoID { get { return _nfGrupoAutorizacaoID; } set { _nfGrupoAutorizacaoID = value; } }

        /// <summary>
        /// Label placed at the start of every message built by the getLog methods, and lower-cased
        /// inside the per-field lines of getLogUpdate.
        /// </summary>
        string strItem = "NFModelo5565_GrupoAutorizacao";

        /// <summary>
        /// Conexão ao banco de dados e o usuário de log ( _userBO pode ser nulo )
        /// </summary>
        public NFModelo5565_GrupoAutorizacao(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Maps a raw TipoEmpresa column value to 'F' or 'J'. Null, DBNull or a value that is blank
        /// after trimming all give 'J'. Otherwise only the first character counts, upper-cased, so
        /// " fisica" gives 'F' while "X" or "juridica" give 'J'. Every read method passes
        /// TipoEmpresa through here, so callers only ever see these two letters.
        /// </summary>
        private static char NormalizarTipoEmpresa(object tipoEmpresa)
        {
            if (tipoEmpresa == null || tipoEmpresa == DBNull.Value)
            {
                return 'J';
            }

            var texto = tipoEmpresa.ToString().Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(texto))
            {
                return 'J';
            }

            return texto[0] == 'F' ? 'F' : 'J';
        }

        #region Ações
        /// <summary>
        /// Deletes the row with the given GUID. The stored row is loaded first because its Nome
        /// goes into the log text and its NFGrupoAutorizacaoID into the log's IDTabela. The
        /// ErrorComando from the delete is returned as it came from ExecutaComando.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao NFModelo5565_GrupoAutorizacao_old = SelectByGUID(GUID);

                #region Log
                string log_delete = getLogDelete(NFModelo5565_GrupoAutorizacao_old.Nome);
                #endregion

                string sql = string.Format(@"DELETE FROM NFModelo5565_GrupoAutorizacao WHERE @GUID = GUID");
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                ErrorComando error = _cn.ExecutaComando();

                // Zero affected rows means no row had this GUID, so no log entry is written.
                if (error.LinhasAfetadas > 0)
                {
                    // Logging runs after the delete has executed; any exception here is swallowed
                    // so the caller still receives the delete's own result.
                    try
                    {
                        #region Log
                        Logs LogsBLL = new Logs();
                        AcessoDados.Logs logs = new AcessoDados.Logs();

                        logs.EmpresaID = (int)_userBO.EmpresaID;
                        logs.CadastroID = (int)_userBO.UserID;
                        logs.IDTabela = NFModelo5565_GrupoAutorizacao_old.NFGrupoAutorizacaoID;
                        logs.Tabela = "NFModelo5565_GrupoAutorizacao";
                        logs.Tela = "NFModelo5565_GrupoAutorizacao";
                        logs.Log = log_delete;
                        logs.IP = _userBO.IP;
                        LogsBLL.Insert(logs);
                        #endregion
                    }
                    catch
                    {
                        //ignorado
                    }
                }

                return error;
            }

            // Without a user no SQL runs; LinhasAfetadas -1 tells this case apart from a command
            // that ran and affected 0 rows.
            return new ErrorComando()
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
            };
        }

        /// <summary>
        /// Inserts a new row and fills the caller's object with the NFGrupoAutorizacaoID and GUID
        /// returned by the database. CadastroID is taken from the logged-in user, not from classe,
        /// and DataCadastro is not sent.
        /// </summary>
        public ErrorComando Insert(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao classe)
        {
            if (_userBO != null)
            {
                #region Log
                string log_insert = getLogInsert(classe.Nome);
                #endregion

                // The INSERT text is passed to Utils.Get_InsertSQL_DBCCCHECKIDENT together with
                // the table and identity column names, and the SQL it returns is what runs. The
                // OUTPUT clause makes the statement return the new NFGrupoAutorizacaoID and GUID
                // as a result row, which is why it is executed with ExecutaSelect instead of
                // ExecutaComando.
                string sql = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_GrupoAutorizacao", "NFGrupoAutorizacaoID", string.Format(@"INSERT INTO NFModelo5565_GrupoAutorizacao 
									(NotaFiscalID, Nome, TipoEmpresa, CNPJCPF, CadastroID) 
									OUTPUT INSERTED.NFGrupoAutorizacaoID, INSERTED.GUID 
									VALUES 
									(@NotaFiscalID, @Nome, @TipoEmpresa, @CNPJCPF, @CadastroID)"));

                _cn.ComandoSQL.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Nome", classe.Nome));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoEmpresa", classe.TipoEmpresa));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", classe.CNPJCPF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID));

                // Reset before running so a failed or empty result leaves 0 rather than the id
                // from an earlier insert.
                _nfGrupoAutorizacaoID = 0;

                ErrorComando error = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref error);

                // Only a successful query with at least one row copies the ids back and writes the
                // log; otherwise classe keeps its incoming ids and the error is returned as is.
                if (error.Success)
                {
                    if (dt != null)
                    {
                        if (dt.Rows.Count > 0)
                        {
                            // The id is parsed from its string form, which works whether the
                            // column comes back as int or bigint.
                            _nfGrupoAutorizacaoID = long.Parse(dt.Rows[0]["NFGrupoAutorizacaoID"].ToString());

                            classe.NFGrupoAutorizacaoID = long.Parse(dt.Rows[0]["NFGrupoAutorizacaoID"].ToString());
                            classe.GUID = (Guid)dt.Rows[0]["GUID"];

                            // A logging failure is ignored, so the returned error still reports
                            // only the insert's outcome.
                            try
                            {
                                #region Log
                                Logs LogsBLL = new Logs();
                                AcessoDados.Logs logs = new AcessoDados.Logs();

                                logs.EmpresaID = (int)_userBO.EmpresaID;
                                logs.CadastroID = (int)_userBO.UserID;
                                logs.IDTabela = classe.NFGrupoAutorizacaoID;
                                logs.Tabela = "NFModelo5565_GrupoAutorizacao";
                                logs.Tela = "NFModelo5565_GrupoAutorizacao";
                                logs.Log = log_insert;
                                logs.IP = _userBO.IP;
                                LogsBLL.Insert(logs);
                                #endregion
                            }
                            catch
                            {
                                //ignorado
                            }
                        }
                    }
                }

                return error;
            }

            return new ErrorComando()
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
            };
        }

        /// <summary>
        /// Updates Nome, TipoEmpresa and CNPJCPF of the row matched by classe.GUID; NotaFiscalID,
        /// CadastroID and DataCadastro in classe are not written. The stored row must be read
        /// before the UPDATE runs, or getLogUpdate would compare the new values with themselves.
        /// </summary>
        public ErrorComando Update(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao classe)
        {
            if (_userBO != null)
            {
                AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao NFModelo5565_GrupoAutorizacao_old = SelectByGUID(classe.GUID);

                #region Log
                // getLogUpdate compares every field, including the three that this UPDATE leaves
                // unchanged in the table.
                string log_update = getLogUpdate(NFModelo5565_GrupoAutorizacao_old, classe);
                #endregion

                String query = string.Format(@"
						UPDATE NFModelo5565_GrupoAutorizacao SET 
						Nome = @Nome, 
						TipoEmpresa = @TipoEmpresa, 
						CNPJCPF = @CNPJCPF
						WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = query;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", (Guid)classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Nome", classe.Nome));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoEmpresa", classe.TipoEmpresa));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", classe.CNPJCPF));

                ErrorComando error = _cn.ExecutaComando();

                // A log entry is written only when a row matched the GUID; the ErrorComando is
                // returned unchanged either way.
                if (error.LinhasAfetadas > 0)
                {
                    try
                    {
                        #region Log
                        Logs LogsBLL = new Logs();
                        AcessoDados.Logs logs = new AcessoDados.Logs();

                        logs.EmpresaID = (int)_userBO.EmpresaID;
                        logs.CadastroID = (int)_userBO.UserID;
                        logs.IDTabela = (long)NFModelo5565_GrupoAutorizacao_old.NFGrupoAutorizacaoID;
                        logs.Tabela = "NFModelo5565_GrupoAutorizacao";
                        logs.Tela = "NFModelo5565_GrupoAutorizacao";
                        logs.Log = log_update;
                        logs.IP = _userBO.IP;
                        LogsBLL.Insert(logs);
                        #endregion
                    }
                    catch
                    {
                        //ignorado
                    }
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
        #endregion

        #region Buscas
        /// <summary>
        /// Serves one page for a DataTables-style grid request. Rows are limited to NotaFiscalIDs
        /// of NFModelo5565 records with the user's EmpresaID, optionally filtered by the Ativo and
        /// Nome column searches, sorted by the first requested order and cut with OFFSET/FETCH.
        /// datatable.recordsTotal is both input and output: when it is 0 the total is counted in
        /// SQL, otherwise the known value is reused. After a non-empty page, recordsTotal and
        /// recordsFiltered are written back; an empty page returns an empty list and leaves both
        /// counts as they were.
        /// </summary>
        public List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
            {
                return null;
            }

            var NFModelo5565_GrupoAutorizacaoList = new List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao>();

            StringBuilder sql = new StringBuilder();

            String filterStatus = "";

            var colunaAtivo = datatable.columns.Find(x => x.data == "Ativo");
            if (colunaAtivo != null)
            {
                if (!string.IsNullOrEmpty(colunaAtivo.search.value))
                {
                    // Only comma-separated tokens that parse as int are kept, so the text can be
                    // placed directly in the SQL. For example the search "1, x ,0" becomes "1,0"
                    // and then " AND Ativo in (1,0)"; if no token survives, no Ativo condition is
                    // added.
                    filterStatus = string.Join(",", (colunaAtivo.search.value.GetValue<string>("") ?? "").Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
                }
            }
            filterStatus = string.IsNullOrEmpty(filterStatus) ? "" : " AND Ativo in (" + filterStatus + ")";

            #region Query: Count
            String count = @"SELECT COUNT_BIG(1)";
            #endregion
            #region Query: Select
            // When recordsTotal is 0 the column reads the @QuantidadeTotal variable declared
            // before this SELECT; otherwise the known total is written as a literal, so 57 gives
            // "SELECT 57 AS QuantidadeTotal". COUNT_BIG(1) OVER() counts all rows matching the
            // WHERE before OFFSET/FETCH trims them, so every row of the page carries the filtered
            // count.
            String select = $@"SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados,	
                NFGrupoAutorizacaoID, GUID, NotaFiscalID, Nome, TipoEmpresa, CNPJCPF, CadastroID, DataCadastro ";
            #endregion
            #region Query: From
            // The company restriction is applied through NotaFiscalID by the subquery on
            // NFModelo5565. The caller always binds @Nome as a string, so with no name search it
            // is "" and LIKE '%%' matches every non-null Nome.
            String from = @"       FROM NFModelo5565_GrupoAutorizacao WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) " + filterStatus + @"
                                AND (@Nome IS NULL OR Nome LIKE '%' + @Nome + '%' )
                                ";
            #endregion

            // The count reuses the same FROM and WHERE text as the page query, so the stored total
            // respects the company, Ativo and Nome filters, giving "DECLARE @QuantidadeTotal
            // BIGINT = (SELECT COUNT_BIG(1) FROM ...); ".
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (" + count);
                sql.AppendLine(from + "); ");
            }

            sql.AppendLine(select);
            sql.AppendLine(from);

            // Only the first sort entry is used, and its column index picks the entry in
            // datatable.columns. GUID is sorted by NFGrupoAutorizacaoID, any name outside the list
            // falls back to ordinal 1, and any direction other than "asc" in any letter case sorts
            // descending. The list keeps client-sent column names out of the SQL text.
            if (datatable.order.Count > 0)
            {
                var orderby = datatable.order[0];
                var column = datatable.columns[orderby.column];
                var column_data = column.data;
                if (column.data == "GUID")
                {
                    column_data = "NFGrupoAutorizacaoID";
                }
                var colunasOrdenaveis = new[] { "NFGrupoAutorizacaoID", "NotaFiscalID", "Nome", "TipoEmpresa", "CNPJCPF", "CadastroID", "DataCadastro" };
                if (Array.IndexOf(colunasOrdenaveis, column_data) < 0)
                {
                    column_data = "1";
                }
                var direcao = string.Equals(orderby.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
                sql.AppendLine($"ORDER BY {column_data} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                sql.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            // @Start and @Length come from the request and feed OFFSET/FETCH, so start 20 with
            // length 10 returns rows 21 to 30 of the ordered result.
            _cn.ComandoSQL.CommandText = sql.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null && !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "");
            // The Nome column's search is trimmed, and a null search value becomes "".
            _cn.ComandoSQL.Parameters.AddWithValue("@Nome", datatable.columns.Find(x => x.data == "Nome").search.value != null ? datatable.columns.Find(x => x.data == "Nome").search.value.Trim() : "");

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            if (error.Success)
            {
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        // Each row becomes one object; NotaFiscalID and CadastroID are unboxed
                        // directly, so they must come back as bigint and int respectively or the
                        // cast throws.
                        foreach (DataRow row in dt.Rows)
                        {
                            var NFModelo5565_GrupoAutorizacao = new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao();
                            NFModelo5565_GrupoAutorizacao.NFGrupoAutorizacaoID = long.Parse(row["NFGrupoAutorizacaoID"].ToString());
                            NFModelo5565_GrupoAutorizacao.GUID = (Guid)row["GUID"];
                            NFModelo5565_GrupoAutorizacao.NotaFiscalID = (long)row["NotaFiscalID"];
                            NFModelo5565_GrupoAutorizacao.Nome = row["Nome"].ToString();
                            NFModelo5565_GrupoAutorizacao.TipoEmpresa = NormalizarTipoEmpresa(row["TipoEmpresa"]);
                            NFModelo5565_GrupoAutorizacao.CNPJCPF = row["CNPJCPF"].ToString();
                            NFModelo5565_GrupoAutorizacao.CadastroID = (int)row["CadastroID"];
                            NFModelo5565_GrupoAutorizacao.DataCadastro = (DateTime)row["DataCadastro"];

                            NFModelo5565_GrupoAutorizacaoList.Add(NFModelo5565_GrupoAutorizacao);
                        }

                        // Both count columns hold the same value on every row, so reading them
                        // from the first row is enough.
                        datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>(0);
                        datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>(0);
                    }
                }
            }

            return NFModelo5565_GrupoAutorizacaoList;
        }

        /// <summary>
        /// Loads one row by its identity id. Returns null when there is no user, when the query
        /// fails or when no row matches; only the first row of the result is mapped.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao SelectByID(long NFGrupoAutorizacaoID)
        {
            if (_userBO == null)
            {
                return null;
            }

            string sql = string.Format(@"
				SELECT 
				NFGrupoAutorizacaoID, GUID, NotaFiscalID, Nome, TipoEmpresa, CNPJCPF, CadastroID, DataCadastro
				FROM NFModelo5565_GrupoAutorizacao WITH (NOLOCK)  
				WHERE NFGrupoAutorizacaoID = @NFGrupoAutorizacaoID");

            _cn.ComandoSQL.CommandText = sql;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFGrupoAutorizacaoID", NFGrupoAutorizacaoID));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            if (error.Success)
            {
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        var NFModelo5565_GrupoAutorizacao = new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao();
                        NFModelo5565_GrupoAutorizacao.NFGrupoAutorizacaoID = long.Parse(dt.Rows[0]["NFGrupoAutorizacaoID"].ToString());
                        NFModelo5565_GrupoAutorizacao.GUID = (Guid)dt.Rows[0]["GUID"];
                        NFModelo5565_GrupoAutorizacao.NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"];
                        NFModelo5565_GrupoAutorizacao.Nome = dt.Rows[0]["Nome"].ToString();
                        NFModelo5565_GrupoAutorizacao.TipoEmpresa = NormalizarTipoEmpresa(dt.Rows[0]["TipoEmpresa"]);
                        NFModelo5565_GrupoAutorizacao.CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString();
                        NFModelo5565_GrupoAutorizacao.CadastroID = (int)dt.Rows[0]["CadastroID"];
                        NFModelo5565_GrupoAutorizacao.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                        return NFModelo5565_GrupoAutorizacao;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same mapping as SelectByID but keyed by GUID; Delete and Update use it to capture the
        /// stored state before they change anything.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
            {
                return null;
            }

            string sql = string.Format(@"
				SELECT 
				NFGrupoAutorizacaoID, GUID, NotaFiscalID, Nome, TipoEmpresa, CNPJCPF, CadastroID, DataCadastro
				FROM NFModelo5565_GrupoAutorizacao WITH (NOLOCK) 
				WHERE GUID = @GUID");

            _cn.ComandoSQL.CommandText = sql;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            if (error.Success)
            {
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        var NFModelo5565_GrupoAutorizacao = new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao();
                        NFModelo5565_GrupoAutorizacao.NFGrupoAutorizacaoID = long.Parse(dt.Rows[0]["NFGrupoAutorizacaoID"].ToString());
                        NFModelo5565_GrupoAutorizacao.GUID = (Guid)dt.Rows[0]["GUID"];
                        NFModelo5565_GrupoAutorizacao.NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"];
                        NFModelo5565_GrupoAutorizacao.Nome = dt.Rows[0]["Nome"].ToString();
                        NFModelo5565_GrupoAutorizacao.TipoEmpresa = NormalizarTipoEmpresa(dt.Rows[0]["TipoEmpresa"]);
                        NFModelo5565_GrupoAutorizacao.CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString();
                        NFModelo5565_GrupoAutorizacao.CadastroID = (int)dt.Rows[0]["CadastroID"];
                        NFModelo5565_GrupoAutorizacao.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                        return NFModelo5565_GrupoAutorizacao;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns every row whose XYZ column equals the given value, with the parameter's SQL type
        /// inferred by SqlParameter from the object passed. Unlike SelectDataToDatatable, an empty
        /// result gives null rather than an empty list.
        /// </summary>
        public List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
            {
                return null;
            }

            string sql = string.Format(@"
				SELECT 
				NFGrupoAutorizacaoID, GUID, NotaFiscalID, Nome, TipoEmpresa, CNPJCPF, CadastroID, DataCadastro
				FROM NFModelo5565_GrupoAutorizacao WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

            _cn.ComandoSQL.CommandText = sql;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            if (error.Success)
            {
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao> NFModelo5565_GrupoAutorizacaoList = new List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao>();

                        foreach (DataRow row in dt.Rows)
                        {
                            var NFModelo5565_GrupoAutorizacao = new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao();
                            NFModelo5565_GrupoAutorizacao.NFGrupoAutorizacaoID = long.Parse(row["NFGrupoAutorizacaoID"].ToString());
                            NFModelo5565_GrupoAutorizacao.GUID = (Guid)row["GUID"];
                            NFModelo5565_GrupoAutorizacao.NotaFiscalID = (long)row["NotaFiscalID"];
                            NFModelo5565_GrupoAutorizacao.Nome = row["Nome"].ToString();
                            NFModelo5565_GrupoAutorizacao.TipoEmpresa = NormalizarTipoEmpresa(row["TipoEmpresa"]);
                            NFModelo5565_GrupoAutorizacao.CNPJCPF = row["CNPJCPF"].ToString();
                            NFModelo5565_GrupoAutorizacao.CadastroID = (int)row["CadastroID"];
                            NFModelo5565_GrupoAutorizacao.DataCadastro = (DateTime)row["DataCadastro"];
                            NFModelo5565_GrupoAutorizacaoList.Add(NFModelo5565_GrupoAutorizacao);
                        }
                        return NFModelo5565_GrupoAutorizacaoList;
                    }
                }
            }

            return null;
        }

        #endregion

        #region Logs
        /// <summary>
        /// Builds the delete message; for a Nome of "Grupo A" it returns
        /// "NFModelo5565_GrupoAutorizacao 'Grupo A' excluído.".
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder log = new StringBuilder();
            log.Append(strItem + " '" + Nome + "' excluído.");
            return log.ToString();
        }

        /// <summary>
        /// Same format as the delete message, ending in "inserido.".
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder log = new StringBuilder();
            log.Append(strItem + " '" + Nome + "' inserido.");
            return log.ToString();
        }

        /// <summary>
        /// Appends one line per field that differs between OLD and NEW, each ending in "\n". Only
        /// if at least one line was added does it prefix a header naming NEW.Nome; with no
        /// differences it returns an empty string. Example: only Nome changing from "A" to "B"
        /// yields "NFModelo5565_GrupoAutorizacao 'B' alterado:\nNome do
        /// nfmodelo5565_grupoautorizacao alterado de 'A' para 'B'.\n".
        /// </summary>
        private string getLogUpdate(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao OLD, AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao NEW)
        {
            System.Text.StringBuilder log = new System.Text.StringBuilder();
            if (OLD.GUID != NEW.GUID)
            {
                log.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
            }
            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
            {
                log.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");
            }
            if (OLD.Nome != NEW.Nome)
            {
                log.Append("Nome do " + strItem.ToLower() + " alterado de '" + OLD.Nome + "' para '" + NEW.Nome + "'.\n");
            }
            if (OLD.TipoEmpresa != NEW.TipoEmpresa)
            {
                log.Append("TipoEmpresa do " + strItem.ToLower() + " alterado de '" + OLD.TipoEmpresa.ToString() + "' para '" + NEW.TipoEmpresa.ToString() + "'.\n");
            }
            if (OLD.CNPJCPF != NEW.CNPJCPF)
            {
                log.Append("CNPJCPF do " + strItem.ToLower() + " alterado de '" + OLD.CNPJCPF + "' para '" + NEW.CNPJCPF + "'.\n");
            }
            if (OLD.CadastroID != NEW.CadastroID)
            {
                log.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n");
            }
            if (OLD.DataCadastro != NEW.DataCadastro)
            {
                log.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");
            }
            // The header is inserted at position 0 after all field lines are built, so it lands
            // first and only appears when some line exists.
            if (log.ToString() != "")
            {
                log.Insert(0, strItem + " '" + NEW.Nome + "' alterado:\n");
            }
            return log.ToString();
        }

        #endregion
    }
}
