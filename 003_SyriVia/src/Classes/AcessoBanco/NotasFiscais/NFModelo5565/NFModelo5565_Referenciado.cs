/*
 * Reads and writes rows of the NFModelo5565_Referenciado table for the user passed to the
 * constructor, and maps each row to the AcessoDados class of the same name. Every public method
 * first checks that a UsuarioBO was given. Without one, writes return a failed ErrorComando with
 * LinhasAfetadas -1 and reads return null. All methods share the one Connection in _cn: each sets
 * its command text, adds parameters and runs it. Update and Delete first load the stored row by
 * GUID, and Insert, Update and Delete each write an audit entry through Logs once the database
 * reports success.
 */
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    /// <summary>
    /// Data-access class for the referenced-document rows; one instance serves one user and reuses
    /// one connection for every call.
    /// </summary>
    public class NFModelo5565_Referenciado
    {
        /// <summary>
        /// Shared by every method: each call writes CommandText and adds parameters on the same
        /// ComandoSQL, so Update and Delete run their SelectByGUID lookup and then their own
        /// statement through this one object, one after the other.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Current user. When null, every method stops at its first check. EmpresaID, UserID and IP
        /// fill the audit entries, EmpresaID also scopes the grid query, and UserID becomes
        /// CadastroID on insert.
        /// </summary>
        private UsuarioBO _userBO;
        private long _id;
        /// <summary>
        /// ID of the row created by the last Insert; Insert resets it to 0 first, so it stays 0
        /// when no row comes back.
        /// </summary>
        public long _ID { get { return _id; } set { _id = value; } }
        /// <summary>
        /// Label that starts every audit message; getLogUpdate also uses it lower-cased inside each
        /// per-field line.
        /// </summary>
        string strItem = "NFModelo5565_Referenciado";

        /// <summary>
        /// Column names allowed in the ORDER BY of SelectDataToDatatable. The sort column is placed
        /// in the SQL text, not passed as a parameter, so any name outside this list is replaced by
        /// ID.
        /// </summary>
        private static readonly string[] colunasOrdenacao = { "ID", "NotaFiscalID", "ChaveNFe", "CodigoUF", "AnoMes", "CNPJ", "Modelo", "Serie", "Numero", "CadastroID", "DataCadastro" };

        /// <summary>
        /// userBO is optional. Construction always succeeds, but with null the methods only return
        /// failures or null.
        /// </summary>
        public NFModelo5565_Referenciado(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes the row with this GUID. The row is loaded first, so a missing row returns a
        /// failure without running the DELETE, and its ChaveNFe and ID are available for the log.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado NFModelo5565_Referenciado = SelectByGUID(GUID);
                if (NFModelo5565_Referenciado == null) { return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. Registro não encontrado." }; }

                // The log text comes from the row loaded above, so it can name the key even though
                // the row is gone by the time the log is written.
                string Log = getLogDelete(NFModelo5565_Referenciado.ChaveNFe);

                string SQL = string.Format(@"DELETE FROM NFModelo5565_Referenciado WHERE @GUID = GUID");

                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                // The audit entry is written only when at least one row was affected; a DELETE
                // that matched nothing returns ret without logging.
                ErrorComando ret = _cn.ExecutaComando(false);

                if (ret.LinhasAfetadas > 0)
                {
                    // Any exception while writing the log is swallowed, so the caller's result
                    // depends only on the DELETE.
                    try
                    {
                        Logs _Logs = new Logs();
                        AcessoDados.Logs logs = new AcessoDados.Logs();
                        logs.EmpresaID = (long)_userBO.EmpresaID;
                        logs.CadastroID = (int)_userBO.UserID;
                        logs.IDTabela = NFModelo5565_Referenciado.ID;
                        logs.Tabela = "NFModelo5565_Referenciado";
                        logs.Tela = "NFModelo5565_Referenciado";
                        logs.Log = Log;
                        logs.IP = _userBO.IP;
                        _Logs.Insert(logs);
                    }
                    catch { }
                }

                return ret;
            }
            else { return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." }; }
        }

        /// <summary>
        /// Inserts classe and, on success, copies the generated ID and GUID back into classe and
        /// _id. The INSERT has OUTPUT INSERTED.ID, INSERTED.GUID, so the new keys return as a
        /// result row; that is why it runs through ExecutaSelect rather than ExecutaComando.
        /// </summary>
        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado classe)
        {
            if (_userBO != null)
            {
                // Log text is built from the ChaveNFe the caller supplied, before the row exists.
                string Log = getLogInsert(classe.ChaveNFe);

                string SQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_Referenciado", "ID",
                    string.Format(@"
					INSERT INTO NFModelo5565_Referenciado 
					(NotaFiscalID, ChaveNFe, CodigoUF, AnoMes, CNPJ, Modelo, Serie, Numero, CadastroID) 
					OUTPUT INSERTED.ID, INSERTED.GUID 
					VALUES 
					(@NotaFiscalID, @ChaveNFe, @CodigoUF, @AnoMes, @CNPJ, @Modelo, @Serie, @Numero, @CadastroID)"));

                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ChaveNFe", classe.ChaveNFe));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoUF", classe.CodigoUF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AnoMes", classe.AnoMes));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", classe.CNPJ));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", classe.Modelo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", classe.Serie));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
                // CadastroID comes from the current user, not from classe, so any value the caller
                // set there is not saved.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID));

                // Cleared before running so a failed insert leaves _ID at 0 and not the key of an
                // earlier insert.
                _id = 0;
                ErrorComando ret = new();
                DataTable dt = _cn.ExecutaSelect(ref ret);

                // Keys are copied and the log is written only when the statement succeeded and
                // returned a row; otherwise classe keeps its old ID and GUID and ret is returned
                // as it came.
                if (ret.Success && dt != null && dt.Rows.Count > 0)
                {
                    // Parsing the string form converts any integer type the driver returns for ID
                    // into long.
                    _id = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];

                    // A failure while logging is ignored; the insert itself has already completed.
                    try
                    {
                        Logs _Logs = new Logs();
                        AcessoDados.Logs logs = new AcessoDados.Logs();
                        logs.EmpresaID = (long)_userBO.EmpresaID;
                        logs.CadastroID = (int)_userBO.UserID;
                        logs.IDTabela = classe.ID;
                        logs.Tabela = "NFModelo5565_Referenciado";
                        logs.Tela = "NFModelo5565_Referenciado";
                        logs.Log = Log;
                        logs.IP = _userBO.IP;
                        _Logs.Insert(logs);
                    }
                    catch { }
                }

                return ret;
            }
            else { return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." }; }
        }

        /// <summary>
        /// Updates the row found by classe.GUID. Only ChaveNFe, Serie and Numero are written; the
        /// other properties of classe are not saved. A GUID that matches no row returns a failure
        /// before any UPDATE.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado classe)
        {
            if (_userBO != null)
            {
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado OldNFModelo5565_Referenciado = SelectByGUID(classe.GUID);
                if (OldNFModelo5565_Referenciado == null) { return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. Registro não encontrado." }; }

                // getLogUpdate compares every field of the stored row with classe, not only the
                // three columns this UPDATE writes.
                string Log = getLogUpdate(OldNFModelo5565_Referenciado, classe);

                string SQL = string.Format(@"
						UPDATE NFModelo5565_Referenciado SET 
						ChaveNFe = @ChaveNFe, 
						Serie = @Serie, 
						Numero = @Numero
						WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ChaveNFe", classe.ChaveNFe));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", classe.Serie));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));

                ErrorComando ret = _cn.ExecutaComando(false);

                // As in Delete, logging happens only when the UPDATE touched a row, and its errors
                // are swallowed.
                if (ret.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs _Logs = new Logs();
                        AcessoDados.Logs logs = new AcessoDados.Logs();
                        logs.EmpresaID = (long)_userBO.EmpresaID;
                        logs.CadastroID = (int)_userBO.UserID;
                        // IDTabela is taken from the row loaded from the database rather than from
                        // classe.
                        logs.IDTabela = OldNFModelo5565_Referenciado.ID;
                        logs.Tabela = "NFModelo5565_Referenciado";
                        logs.Tela = "NFModelo5565_Referenciado";
                        logs.Log = Log;
                        logs.IP = _userBO.IP;
                        _Logs.Insert(logs);
                    }
                    catch { }
                }

                return ret;
            }
            else { return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." }; }
        }

        /// <summary>
        /// Serves one page of a grid request described by datatable for the user's company. Totals
        /// are written back into datatable.recordsTotal and recordsFiltered. The result is an empty
        /// list when nothing matches or the query fails, and null when there is no user.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado> SelectDataToDatatable(SyriVia.BusinessObject.DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null) { return null; }

            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado> lista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado>();


            /* Construir Query SQL */
            StringBuilder sql = new StringBuilder();

            string filterAtivo = "";
            // The search value of an "Ativo" column, if present, is split on commas and trimmed,
            // and only parts that parse as int are kept. For example, "1, x,0" becomes "1,0" and
            // the clause " AND Ativo in (1,0)". Because only integers survive, the list can go
            // into the SQL text. No valid numbers means no clause.
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                {
                    filterAtivo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue(""));
                }
            }
            filterAtivo = string.Join(",", (filterAtivo ?? "").Split(',').Select(x => x.Trim()).Where(x => int.TryParse(x, out _)));
            filterAtivo = string.IsNullOrEmpty(filterAtivo) ? "" : $" AND Ativo in ({filterAtivo})";

            // One FROM/WHERE block feeds both the count and the page query, so both apply the same
            // filters. Rows are limited to invoices in NFModelo5565 with the user's EmpresaID, and
            // ChaveNFe is matched as a substring. Because @ChaveNFe is sent as "" when empty, the
            // LIKE becomes '%%', which matches every non-null key.
            string from = $@"       FROM NFModelo5565_Referenciado WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                {filterAtivo}
                                AND (@ChaveNFe IS NULL OR ChaveNFe LIKE '%' + @ChaveNFe + '%' )
                                ";

            // A recordsTotal of 0 means the total is unknown, so the query first counts the
            // matching rows into @QuantidadeTotal. A known total is embedded as a literal instead
            // and the count is skipped; for example, recordsTotal 250 gives "SELECT 250 AS
            // QuantidadeTotal".
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine($@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(from + "); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so each returned row carries
            // the count of all matching rows, not just the page. It is read back as
            // recordsFiltered.
            sql.AppendLine(@$"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NotaFiscalID, ChaveNFe, CodigoUF, AnoMes, CNPJ, Modelo, Serie, Numero, CadastroID, DataCadastro 
                ");

            sql.AppendLine(from);

            // Only the first sort instruction is used, and its column is looked up by index in
            // datatable.columns. GUID maps to ID, names outside colunasOrdenacao fall back to ID,
            // and any direction other than ASC in any case becomes DESC. For example, column
            // "CNPJ" with dir "asc" gives "ORDER BY CNPJ ASC".
            if (datatable.order.Count > 0)
            {
                var ordem = datatable.order[0];
                var coluna = datatable.columns[ordem.column];
                string orderby = coluna.data;
                if (coluna.data == "GUID") { orderby = "ID"; }
                if (!colunasOrdenacao.Contains(orderby)) { orderby = "ID"; }
                string direcao = string.Equals(ordem.dir, "ASC", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
                sql.AppendLine($@"ORDER BY {orderby} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // OFFSET/FETCH needs an ORDER BY, so one is given even when the request has no
                // sort.
                sql.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = sql.ToString();

            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // @Start is the number of rows to skip and @Length the page size: start 20 with length
            // 10 returns matching rows 21 to 30.
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.search != null && !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : ""));
            // Trimmed search text of the ChaveNFe column, or "" when that column or its search
            // value is missing.
            _cn.ComandoSQL.Parameters.AddWithValue("@ChaveNFe", (datatable.columns.Find(x => x.data == "ChaveNFe")?.search?.value != null ? datatable.columns.Find(x => x.data == "ChaveNFe").search.value.Trim() : ""));

            ErrorComando ret = new();
            DataTable dt = _cn.ExecutaSelect(ref ret);
            // On failure or no rows the list stays empty and recordsTotal and recordsFiltered keep
            // the values received.
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado();
                    classe.ID = long.Parse(dr["ID"].ToString());
                    classe.GUID = (Guid)dr["GUID"];
                    // The direct casts expect NotaFiscalID as bigint and the numeric columns below
                    // as int; a DBNull or another type in any of them throws InvalidCastException.
                    classe.NotaFiscalID = (long)dr["NotaFiscalID"];
                    classe.ChaveNFe = dr["ChaveNFe"].ToString();
                    classe.CodigoUF = (int)dr["CodigoUF"];
                    classe.AnoMes = (int)dr["AnoMes"];
                    classe.CNPJ = dr["CNPJ"].ToString();
                    classe.Modelo = dr["Modelo"].ToString();
                    classe.Serie = (int)dr["Serie"];
                    classe.Numero = (int)dr["Numero"];
                    classe.CadastroID = (int)dr["CadastroID"];
                    classe.DataCadastro = (DateTime)dr["DataCadastro"];
                    lista.Add(classe);
                }

                // Read from the first row because every row carries the same two totals;
                // GetValue(0L) supplies the default type.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
            }

            return lista;
        }

        /// <summary>
        /// Returns the row with this ID, or null when there is no user, the query fails or no row
        /// matches.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado? SelectByID(long ID)
        {
            if (_userBO == null) { return null; }

            string SQL = string.Format(@"
				SELECT 
				ID, GUID, NotaFiscalID, ChaveNFe, CodigoUF, AnoMes, CNPJ, Modelo, Serie, Numero, CadastroID, DataCadastro
				FROM NFModelo5565_Referenciado WITH (NOLOCK)  
				WHERE ID = @ID");

            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

            ErrorComando ret = new();
            DataTable dt = _cn.ExecutaSelect(ref ret);

            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado()
                {
                    ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
                    ChaveNFe = dt.Rows[0]["ChaveNFe"].ToString(),
                    CodigoUF = (int)dt.Rows[0]["CodigoUF"],
                    AnoMes = (int)dt.Rows[0]["AnoMes"],
                    CNPJ = dt.Rows[0]["CNPJ"].ToString(),
                    Modelo = dt.Rows[0]["Modelo"].ToString(),
                    Serie = (int)dt.Rows[0]["Serie"],
                    Numero = (int)dt.Rows[0]["Numero"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                };
            }
            return null;
        }

        /// <summary>
        /// Returns the row with this GUID, or null on the same conditions as SelectByID. Update and
        /// Delete use it to load the stored row before changing it.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado? SelectByGUID(Guid GUID)
        {
            if (_userBO == null) { return null; }

            string SQL = string.Format(@"
				SELECT 
				ID, GUID, NotaFiscalID, ChaveNFe, CodigoUF, AnoMes, CNPJ, Modelo, Serie, Numero, CadastroID, DataCadastro
				FROM NFModelo5565_Referenciado WITH (NOLOCK) 
				WHERE GUID = @GUID");

            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando ret = new();
            DataTable dt = _cn.ExecutaSelect(ref ret);

            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado()
                {
                    ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
                    ChaveNFe = dt.Rows[0]["ChaveNFe"].ToString(),
                    CodigoUF = (int)dt.Rows[0]["CodigoUF"],
                    AnoMes = (int)dt.Rows[0]["AnoMes"],
                    CNPJ = dt.Rows[0]["CNPJ"].ToString(),
                    Modelo = dt.Rows[0]["Modelo"].ToString(),
                    Serie = (int)dt.Rows[0]["Serie"],
                    Numero = (int)dt.Rows[0]["Numero"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                };
            }
            return null;
        }

        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado> SelectListByXYZ(Object XYZ)
        {
            if (_userBO == null) { return null; }

            string SQL = string.Format(@"
				SELECT 
				ID, GUID, NotaFiscalID, ChaveNFe, CodigoUF, AnoMes, CNPJ, Modelo, Serie, Numero, CadastroID, DataCadastro
				FROM NFModelo5565_Referenciado WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            ErrorComando ret = new();
            DataTable dt = _cn.ExecutaSelect(ref ret);

            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado> lista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado>();
                foreach (DataRow dr in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado();
                    classe.ID = long.Parse(dr["ID"].ToString());
                    classe.GUID = (Guid)dr["GUID"];
                    classe.NotaFiscalID = (long)dr["NotaFiscalID"];
                    classe.ChaveNFe = dr["ChaveNFe"].ToString();
                    classe.CodigoUF = (int)dr["CodigoUF"];
                    classe.AnoMes = (int)dr["AnoMes"];
                    classe.CNPJ = dr["CNPJ"].ToString();
                    classe.Modelo = dr["Modelo"].ToString();
                    classe.Serie = (int)dr["Serie"];
                    classe.Numero = (int)dr["Numero"];
                    classe.CadastroID = (int)dr["CadastroID"];
                    classe.DataCadastro = (DateTime)dr["DataCadastro"];
                    lista.Add(classe);
                }
                return lista;
            }
            return null;
        }

        /// <summary>
        /// Builds the delete message from the label and the name, which Delete passes as ChaveNFe.
        /// For key K the text is "NFModelo5565_Referenciado 'K' excluído.".
        /// </summary>
        private string getLogDelete(String Nome)
        {
            StringBuilder retorno = new StringBuilder();
            retorno.Append(strItem + " '" + Nome + "' excluído.");
            return retorno.ToString();
        }

        /// <summary>
        /// Same format as getLogDelete, ending in "inserido."; Insert passes the new row's
        /// ChaveNFe.
        /// </summary>
        private string getLogInsert(String Nome)
        {
            StringBuilder retorno = new StringBuilder();
            retorno.Append(strItem + " '" + Nome + "' inserido.");
            return retorno.ToString();
        }

        /// <summary>
        /// Lists each field whose value differs between OLD and NEW, one "\n"-terminated line per
        /// field. A header naming NEW.ChaveNFe is added only when at least one field differs, so an
        /// update with no differences gives an empty log. For example, Serie 1 to 2 yields the
        /// header followed by "Serie do nfmodelo5565_referenciado alterado de '1' para '2'.".
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado NEW)
        {
            StringBuilder retorno = new StringBuilder();

            if (OLD.GUID != NEW.GUID)
            {
                retorno.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
            }

            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
            {
                retorno.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");
            }

            if (OLD.ChaveNFe != NEW.ChaveNFe)
            {
                retorno.Append("ChaveNFe do " + strItem.ToLower() + " alterado de '" + OLD.ChaveNFe + "' para '" + NEW.ChaveNFe + "'.\n");
            }

            if (OLD.CodigoUF != NEW.CodigoUF)
            {
                retorno.Append("CodigoUF do " + strItem.ToLower() + " alterado de '" + OLD.CodigoUF.ToString() + "' para '" + NEW.CodigoUF.ToString() + "'.\n");
            }

            if (OLD.AnoMes != NEW.AnoMes)
            {
                retorno.Append("AnoMes do " + strItem.ToLower() + " alterado de '" + OLD.AnoMes.ToString() + "' para '" + NEW.AnoMes.ToString() + "'.\n");
            }

            // String fields use != on strings, which is ordinal and case-sensitive, so "abc" and
            // "ABC" are logged as a change, and so are null and "".
            if (OLD.CNPJ != NEW.CNPJ)
            {
                retorno.Append("CNPJ do " + strItem.ToLower() + " alterado de '" + OLD.CNPJ + "' para '" + NEW.CNPJ + "'.\n");
            }

            if (OLD.Modelo != NEW.Modelo)
            {
                retorno.Append("Modelo do " + strItem.ToLower() + " alterado de '" + OLD.Modelo + "' para '" + NEW.Modelo + "'.\n");
            }

            if (OLD.Serie != NEW.Serie)
            {
                retorno.Append("Serie do " + strItem.ToLower() + " alterado de '" + OLD.Serie.ToString() + "' para '" + NEW.Serie.ToString() + "'.\n");
            }

            if (OLD.Numero != NEW.Numero)
            {
                retorno.Append("Numero do " + strItem.ToLower() + " alterado de '" + OLD.Numero.ToString() + "' para '" + NEW.Numero.ToString() + "'.\n");
            }

            if (OLD.CadastroID != NEW.CadastroID)
            {
                retorno.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n");
            }

            // DateTime comparison is exact to the tick, and the values are written with the
            // current culture's ToString format.
            if (OLD.DataCadastro != NEW.DataCadastro)
            {
                retorno.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");
            }

            // The header is inserted at position 0 so it comes before the per-field lines appended
            // above.
            if (retorno.ToString() != "") { retorno.Insert(0, strItem + " '" + NEW.ChaveNFe + "' alterado:\n"); }
            return retorno.ToString();
        }
    }
}
