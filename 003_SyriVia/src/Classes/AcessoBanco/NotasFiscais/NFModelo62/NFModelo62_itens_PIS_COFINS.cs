/*
 * Reads and writes the PIS/COFINS rows tied to model 62 invoice items in table
 * NFModelo62_itens_PIS_COFINS, and records an audit entry after each successful write. Every
 * public method first requires the UsuarioBO given to the constructor; without it, the write
 * methods return an ErrorComando with LinhasAfetadas -1 and the reads return null. All commands go
 * through the single Connection held by the instance: each method sets CommandText, adds its
 * parameters and then executes. Delete and Update call SelectByID on that same connection before
 * their own command, so the old row is read before it is changed. Insert and Update normalize CST
 * through NFModelo62PisCofinsCst and reject the record when it does not validate.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco;
using SyriVia.Classes.Funcoes;
using SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    /// <summary>
    /// Data access object for one table. One instance holds one Connection and one user context,
    /// and every method below relies on both.
    /// </summary>
    public class NFModelo62_itens_PIS_COFINS
    {
        /// <summary>
        /// Shared by every method. Each call overwrites CommandText and adds parameters to this one
        /// command object.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Supplies EmpresaID for filtering and logs, and UserID for CadastroID. When it is null,
        /// every public method exits early.
        /// </summary>
        private BusinessObject.UsuarioBO _userBO;
        /// <summary>
        /// Holds the ID produced by the last Insert on this instance. Insert resets it to 0 before
        /// running, so it stays 0 when the insert does not return exactly one row.
        /// </summary>
        private Int64 _iD;

        public Int64 _ID
        {
            get { return _iD; }
            set { _iD = value; }
        }

        /// <summary>
        /// Label used as the table name in log messages. getLogUpdate writes it in lower case
        /// inside each change line.
        /// </summary>
        private string strItem = "NFModelo62_itens_PIS_COFINS";
        /// <summary>
        /// userBO may be omitted, but then every public method refuses to run.
        /// </summary>
        public NFModelo62_itens_PIS_COFINS(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }
        /// <summary>
        /// Deletes one row by ID and writes an audit log only when at least one row was affected.
        /// The return value is the ErrorComando from the delete itself.
        /// </summary>
        public ErrorComando Delete(Int64 Id)
        {
            if (_userBO != null)
            {
                // Reads the row before deleting it, because the log entry below uses its ID.
                var old = this.SelectByID(Id);
                var strLogDelete = getLogDelete(Id);
                string comandoSQL = "DELETE FROM NFModelo62_itens_PIS_COFINS WHERE ID = @ID";
                _cn.ComandoSQL.CommandText = comandoSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", Id));
                ErrorComando ret = _cn.ExecutaComando();

                // Logging is skipped when nothing was deleted, for example when Id does not exist.
                if (ret.LinhasAfetadas > 0)
                {
                    // The empty catch keeps a logging failure from changing the result of the
                    // delete, which has already run.
                    try
                    {
                        Logs _Logs = new Logs();
                        AcessoDados.Logs _logsDados = new AcessoDados.Logs();
                        _logsDados.EmpresaID = _userBO.EmpresaID.Value;
                        _logsDados.CadastroID = _userBO.UserID.Value;
                        _logsDados.IDTabela = old.ID;
                        _logsDados.Tabela = "NFModelo62_itens_PIS_COFINS";
                        _logsDados.Tela = "NFModelo62_itens_PIS_COFINS";
                        _logsDados.Log = strLogDelete;
                        _Logs.Insert(_logsDados);
                    }
                    catch { }
                }
                return ret;
            }
            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }
        /// <summary>
        /// Validates and inserts one row. On success it sets classe.ID and classe.GUID from the
        /// values the database generated, and it also sets _iD.
        /// </summary>
        public ErrorComando Insert(AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS classe)
        {
            if (_userBO != null)
            {
                // Checked before CST normalization, which reads classe.CST.
                if (classe == null)
                {
                    return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Registro de PIS/COFINS não informado." };
                }

                // Only the normalized CST is stored. If normalization fails, nothing is sent to
                // the database, and the error message depends on classe.Tipo.
                if (!NFModelo62PisCofinsCst.TryNormalizar(classe.CST, false, out var cstNormalizado))
                {
                    return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = NFModelo62PisCofinsCst.CriarMensagemInvalido(classe.Tipo) };
                }

                classe.CST = cstNormalizado;
                // The log text is built here, before the insert runs, from the ID the caller
                // passed in.
                var strLogInsert = getLogInsert(classe.ID);
                // SET NOCOUNT ON together with OUTPUT INTO a table variable means the only result
                // set is the final SELECT. That set holds the generated ID and GUID, and
                // ExecutaSelect reads it. EmpresaID is not among the inserted columns.
                string comandoSQL = @"SET NOCOUNT ON;
                                    DECLARE @Inserted TABLE (ID BIGINT, GUID UNIQUEIDENTIFIER);
                                    INSERT INTO NFModelo62_itens_PIS_COFINS
									(NFItenID, NotaFiscalID, Tipo, CST, Aliquota, BaseCalculo, Valor, CadastroID) 
									OUTPUT INSERTED.ID, INSERTED.GUID INTO @Inserted
									VALUES 
									(@NFItenID, @NotaFiscalID, @Tipo, @CST, @Aliquota, @BaseCalculo, @Valor, @CadastroID);
                                    SELECT ID, GUID FROM @Inserted;";
                _cn.ComandoSQL.CommandText = comandoSQL;
            
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", classe.NFItenID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
				// CadastroID always comes from the current user and never from classe.
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));
					
                _iD = 0;
                ErrorComando ret = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref ret);
                // Success requires exactly one returned row. Zero rows, or a failed select, falls
                // through to the else branch.
                if (ret.Success && dt != null && dt.Rows.Count == 1)
                {
                    _iD = Int64.Parse(dt.Rows[0]["ID"].ToString());
                    classe.ID = Int64.Parse(dt.Rows[0]["ID"].ToString());
                    // A NULL GUID column becomes Guid.Empty instead of failing to parse.
                    classe.GUID = dt.Rows[0]["GUID"] == DBNull.Value ? Guid.Empty : Guid.Parse(dt.Rows[0]["GUID"].ToString());
                    try
                    {
                        Logs _Logs = new Logs();
                        AcessoDados.Logs _logsDados = new AcessoDados.Logs();
                        _logsDados.EmpresaID = _userBO.EmpresaID.Value;
                        _logsDados.CadastroID = _userBO.UserID.Value;
                        _logsDados.IDTabela = classe.ID;
                        _logsDados.Tabela = "NFModelo62_itens_PIS_COFINS";
                        _logsDados.Tela = "NFModelo62_itens_PIS_COFINS";
                        _logsDados.Log = strLogInsert;
                        _Logs.Insert(_logsDados);
                    }
                    catch { }
                }
                else
                {
                    // Forced to false because the select itself may have succeeded while returning
                    // no row or several rows. A message from the connection is kept; the generic
                    // one is used only when it is blank.
                    ret.Success = false;
                    if (String.IsNullOrWhiteSpace(ret.Mensagem))
                    {
                        ret.Mensagem = "O insert de PIS/COFINS não retornou exatamente um ID/GUID.";
                    }
                }

                return ret;
            }
            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };

        }
        /// <summary>
        /// Rewrites Tipo, CST, Aliquota, BaseCalculo and Valor of the row with classe.ID. NFItenID
        /// and NotaFiscalID are not part of the UPDATE.
        /// </summary>
        public ErrorComando Update(AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS classe)
        {
            if (_userBO != null)
            {
                if (classe == null)
                {
                    return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Registro de PIS/COFINS não informado." };
                }

                if (!NFModelo62PisCofinsCst.TryNormalizar(classe.CST, false, out var cstNormalizado))
                {
                    return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = NFModelo62PisCofinsCst.CriarMensagemInvalido(classe.Tipo) };
                }

                classe.CST = cstNormalizado;
                // The current row is loaded before the update so that getLogUpdate can compare old
                // and new values. When the row is missing, the log text stays empty.
                var old = this.SelectByID(classe.ID);
                var strLogUpdate = old != null ? getLogUpdate(old, classe) : string.Empty;

                string comandoSQL = @"
						UPDATE NFModelo62_itens_PIS_COFINS SET 
						Tipo = @Tipo, 
						CST = @CST, 
						Aliquota = @Aliquota, 
						BaseCalculo = @BaseCalculo, 
						Valor = @Valor
						WHERE ID = @ID";

                _cn.ComandoSQL.CommandText = comandoSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));
                
                ErrorComando ret = _cn.ExecutaComando();
                // The log is written only when the update affected at least one row. Any exception
                // inside the log block is swallowed.
                if (ret.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs _Logs = new Logs();
                        AcessoDados.Logs _logsDados = new AcessoDados.Logs();
                        _logsDados.EmpresaID = _userBO.EmpresaID.Value;
                        _logsDados.CadastroID = _userBO.UserID.Value;
                        _logsDados.IDTabela = old.ID;
                        _logsDados.Tabela = "NFModelo62_itens_PIS_COFINS";
                        _logsDados.Tela = "NFModelo62_itens_PIS_COFINS";
                        _logsDados.Log = strLogUpdate;
                        _Logs.Insert(_logsDados);
                    }
                    catch { }
                }
                return ret;
            }
            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };

        }
        /// <summary>
        /// Returns every row of the user's company, newest ID first. The ErrorComando is discarded,
        /// so the caller sees only the DataTable that ExecutaSelect returns.
        /// </summary>
        public DataTable SelectDataByEmpresaID()
        {
            if (_userBO != null)
            {
                string comandoSQL = $@"
				SELECT ID, NFItenID, NotaFiscalID, Tipo, CST, Aliquota, BaseCalculo, Valor
				FROM NFModelo62_itens_PIS_COFINS WITH (NOLOCK) 
				where EmpresaID = @EmpresaID order by 1 desc";
                _cn.ComandoSQL.CommandText = comandoSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));
                ErrorComando ret = new ErrorComando();
                return _cn.ExecutaSelect(ref ret);
            }
            return null;
        }
        /// <summary>
        /// Builds one page for a DataTables-style server-side grid. It fills datatable.recordsTotal
        /// and datatable.recordsFiltered as a side effect and returns the mapped page. The result
        /// is an empty list when no rows match, and null only when there is no user.
        /// </summary>
        public List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO != null)
            {
                var listRet = new List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS>();
                StringBuilder sbSql = new StringBuilder();
                string strAtivo = "";
                // The Ativo filter comes from that grid column's own search box, when the column
                // exists and has a value.
                if (datatable.columns.Find(x => x.data == "Ativo") != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    {
                        strAtivo = String.Join(",", new string[] { datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("") });
                    }
                }
                // The value is spliced into the SQL text, so only a comma-separated list of
                // integers survives. Example: "1, 0" passes and becomes " AND Ativo in (1, 0)",
                // while "1;x" fails the pattern and removes the filter.
                if (!Regex.IsMatch(strAtivo, @"^\s*\d+(\s*,\s*\d+)*\s*$")) strAtivo = "";
                strAtivo = String.IsNullOrEmpty(strAtivo) ? "" : " AND Ativo in (" + strAtivo + ")";

                // Shared FROM/WHERE clause for both the count and the page query. When @CST is
                // empty the CST test is disabled; otherwise CST must contain it as a substring.
                string strFromAndWhere = @"       FROM NFModelo62_itens_PIS_COFINS WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                " + strAtivo + @"
                                AND (@CST = '' OR CST LIKE '%' + @CST + '%' )
                                ";

                // When the request carries no total yet, the total is counted in the same batch
                // into @QuantidadeTotal. Later requests reuse the total they already carry, which
                // the code embeds as a literal number.
                if (datatable.recordsTotal == 0)
                {
                    sbSql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                    sbSql.AppendLine(strFromAndWhere + "); ");
                }

                // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so Resultados holds the
                // number of rows matching the filter, not the page size.
                sbSql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                ID, NFItenID, NotaFiscalID, Tipo, CST, Aliquota, BaseCalculo, Valor
                ");
                sbSql.AppendLine(strFromAndWhere);
                // Only the first sort entry is used. Its column index selects the grid column
                // whose data name becomes the ORDER BY column.
                if (datatable.order.Count > 0)
                {
                    SyriVia.BusinessObject.Order order = datatable.order[0];
                    Column c = datatable.columns[order.column];
                    string column = c.data;
                    // GUID is not selected, so sorting by it is mapped to ID.
                    if (c.data == "GUID") column = "ID";
                    // Column names are concatenated into the SQL, so anything that is not a plain
                    // identifier falls back to positional ORDER BY 1.
                    if (!Regex.IsMatch(column ?? "", @"^[A-Za-z_][A-Za-z0-9_]*$")) column = "1";
                    // Only "desc" in any letter case gives DESC; every other value gives ASC.
                    string direction = order.dir.ToUpper() == "DESC" ? "DESC" : "ASC";
                    sbSql.AppendLine($"ORDER BY {column} {direction} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                else
                {
                    // Without a sort request the page is ordered by position 1 descending, which
                    // in this SELECT is the QuantidadeTotal column.
                    sbSql.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                _cn.ComandoSQL.CommandText = sbSql.ToString();
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);

                _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null ? (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "") : "");
                // Feeds the CST filter in strFromAndWhere. A missing column, search object or
                // value all become "", which turns the filter off.
                _cn.ComandoSQL.Parameters.AddWithValue("@CST", datatable.columns.Find(x => x.data == "CST")?.search?.value?.Trim() ?? "");

                ErrorComando ret = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref ret);
                // With no rows the counters in datatable are left as they were and the returned
                // list is empty.
                if (ret.Success && dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow rw in dt.Rows)
                    {
                        var obj = new AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS();
                        obj.ID = Int64.Parse(rw["ID"].ToString());
                        // The direct casts expect non-null bigint and decimal columns. A DBNull
                        // value would throw InvalidCastException.
                        obj.NFItenID = (long)rw["NFItenID"];
                        obj.NotaFiscalID = (long)rw["NotaFiscalID"];
                        obj.Tipo = rw["Tipo"].ToString();
                        obj.CST = rw["CST"].ToString();
                        obj.Aliquota = (decimal)rw["Aliquota"];
                        obj.BaseCalculo = (decimal)rw["BaseCalculo"];
                        obj.Valor = (decimal)rw["Valor"];
                        listRet.Add(obj);
                    }
                    // Both counters are repeated on every row, so reading them from the first row
                    // is enough.
                    datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
                    datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
                }
                return listRet;
            }
            return null;
        }
        /// <summary>
        /// Returns the row with this ID, or null when there is no user, the select fails or no row
        /// matches. Delete and Update call it on the shared connection before running their own
        /// commands.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS SelectByID(Int64 ID)
        {
            if (_userBO != null)
            {
                string comandoSQL = $@"
				SELECT ID, NFItenID, NotaFiscalID, Tipo, CST, Aliquota, BaseCalculo, Valor
				FROM NFModelo62_itens_PIS_COFINS WITH (NOLOCK)  WHERE ID = @ID";
                _cn.ComandoSQL.CommandText = comandoSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));
                ErrorComando ret = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref ret);
                if (ret.Success && dt != null && dt.Rows.Count > 0)
                {
                    var obj = new AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS();
                    obj.ID = Int64.Parse(dt.Rows[0]["ID"].ToString());
                    obj.NFItenID = (long)dt.Rows[0]["NFItenID"];
                    obj.NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"];
                    obj.Tipo = dt.Rows[0]["Tipo"].ToString();
                    obj.CST = dt.Rows[0]["CST"].ToString();
                    obj.Aliquota = (decimal)dt.Rows[0]["Aliquota"];
                    obj.BaseCalculo = (decimal)dt.Rows[0]["BaseCalculo"];
                    obj.Valor = (decimal)dt.Rows[0]["Valor"];
                    return obj;
                }
            }
            return null;
        }
        /// <summary>
        /// Same mapping as SelectByID, but looked up by the GUID that Insert returns.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS SelectByGUID(Guid GUID)
        {
            if (_userBO != null)
            {
                string comandoSQL = $@"
				SELECT ID, NFItenID, NotaFiscalID, Tipo, CST, Aliquota, BaseCalculo, Valor
				FROM NFModelo62_itens_PIS_COFINS WITH (NOLOCK) 
				WHERE GUID = @GUID";
                _cn.ComandoSQL.CommandText = comandoSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                ErrorComando ret = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref ret);
                if (ret.Success && dt != null && dt.Rows.Count > 0)
                {
                    var obj = new AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS();
                    obj.ID = Int64.Parse(dt.Rows[0]["ID"].ToString());
                    obj.NFItenID = (long)dt.Rows[0]["NFItenID"];
                    obj.NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"];
                    obj.Tipo = dt.Rows[0]["Tipo"].ToString();
                    obj.CST = dt.Rows[0]["CST"].ToString();
                    obj.Aliquota = (decimal)dt.Rows[0]["Aliquota"];
                    obj.BaseCalculo = (decimal)dt.Rows[0]["BaseCalculo"];
                    obj.Valor = (decimal)dt.Rows[0]["Valor"];
                    return obj;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns null both when the select fails and when the invoice has no PIS/COFINS rows,
        /// because MapPisCofins62PrintRows returns null for an empty table. It never returns an
        /// empty list.
        /// </summary>
        public List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS> SelectByNotaFiscalID(Int64 NotaFiscalID)
        {
            if (_userBO != null)
            {
                string comandoSQL = BuildPisCofins62PrintQuery();
                _cn.ComandoSQL.CommandText = comandoSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));
                ErrorComando ret = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref ret);
                if (!ret.Success)
                {
                    return null;
                }

                return MapPisCofins62PrintRows(dt);
            }
            return null;
        }

        internal string BuildPisCofins62PrintQuery()
        {
            return string.Format(@"
				SELECT ID, NFItenID, NotaFiscalID, Tipo, CST, Aliquota, BaseCalculo, Valor
				FROM NFModelo62_itens_PIS_COFINS WITH (NOLOCK)  WHERE NotaFiscalID = @NotaFiscalID");
        }

        /// <summary>
        /// Static and independent of the connection, so any DataTable with these columns can be
        /// mapped. A null or empty table gives null instead of an empty list.
        /// </summary>
        internal static List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS> MapPisCofins62PrintRows(DataTable dt)
        {
            if (dt != null && dt.Rows.Count > 0)
            {
                var listRet = new List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS>();
                foreach (DataRow rw in dt.Rows)
                {
                    var obj = new AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS();
                    obj.ID = Int64.Parse(rw["ID"].ToString());
                    obj.NFItenID = (long)rw["NFItenID"];
                    obj.NotaFiscalID = (long)rw["NotaFiscalID"];
                    obj.Tipo = rw["Tipo"].ToString();
                    obj.CST = rw["CST"].ToString();
                    obj.Aliquota = (decimal)rw["Aliquota"];
                    obj.BaseCalculo = (decimal)rw["BaseCalculo"];
                    obj.Valor = (decimal)rw["Valor"];
                    listRet.Add(obj);
                }
                return listRet;
            }
            return null;
        }
        /// <summary>
        /// Uses the same column list and mapping as the other list reads, and returns null when no
        /// rows come back.
        /// </summary>
        public List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS> SelectListByXYZ(Object XYZ)
        {
           if (_userBO != null)
            {
                string comandoSQL = $@"
				SELECT ID, NFItenID, NotaFiscalID, Tipo, CST, Aliquota, BaseCalculo, Valor
				FROM NFModelo62_itens_PIS_COFINS WITH (NOLOCK) 
				WHERE XYZ = @XYZ";
                _cn.ComandoSQL.CommandText = comandoSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
                ErrorComando ret = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref ret);
                if (ret.Success && dt != null && dt.Rows.Count > 0)
                {
                    var listRet = new List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS>();
                    foreach (DataRow rw in dt.Rows)
                    {
                        var obj = new AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS();
                        obj.ID = Int64.Parse(rw["ID"].ToString());
                        obj.NFItenID = (long)rw["NFItenID"];
                        obj.NotaFiscalID = (long)rw["NotaFiscalID"];
                        obj.Tipo = rw["Tipo"].ToString();
                        obj.CST = rw["CST"].ToString();
                        obj.Aliquota = (decimal)rw["Aliquota"];
                        obj.BaseCalculo = (decimal)rw["BaseCalculo"];
                        obj.Valor = (decimal)rw["Valor"];
                        listRet.Add(obj);
                    }
                    return listRet;
                }
            }
            return null;
        }
        /// <summary>
        /// Produces a single line such as "NFModelo62_itens_PIS_COFINS '12' excluído.".
        /// </summary>
        private string getLogDelete(Int64 id)
        {
            StringBuilder sbLog = new StringBuilder();
            sbLog.Append(strItem + " '" + id.ToString() + "' excluído.");
            return sbLog.ToString();
        }
        private string getLogInsert(Int64 id)
        {
            StringBuilder sbLog = new StringBuilder();
            sbLog.Append(strItem + " '" + id.ToString() + "' inserido.");
            return sbLog.ToString();
        }
        /// <summary>
        /// Compares the two records field by field and adds one line per changed value. The header
        /// is prepended only when something changed. Example: with ID 5 and only CST changed from
        /// "01" to "02", the result is "NFModelo62_itens_PIS_COFINS '5' alterado:\nCST do
        /// nfmodelo62_itens_pis_cofins alterado de '01' para '02'.\n".
        /// </summary>
        private string getLogUpdate(AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS OLD, AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS NEW)
        {
            StringBuilder sbLog = new StringBuilder();

			if (OLD.NFItenID != NEW.NFItenID)
            {
                sbLog.Append($"NFItenID do " + strItem.ToLower() +" alterado de '" + OLD.NFItenID.ToString() + "' para '" + NEW.NFItenID.ToString() + "'.\n");
            }

			if (OLD.NotaFiscalID != NEW.NotaFiscalID)
            {
                sbLog.Append($"NotaFiscalID do " + strItem.ToLower() +" alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");
            }

			if (OLD.Tipo != NEW.Tipo)
            {
                sbLog.Append($"Tipo do " + strItem.ToLower() +" alterado de '" + OLD.Tipo + "' para '" + NEW.Tipo + "'.\n");
            }

			if (OLD.CST != NEW.CST)
            {
                sbLog.Append($"CST do " + strItem.ToLower() +" alterado de '" + OLD.CST + "' para '" + NEW.CST + "'.\n");
            }

			// Decimals are compared by value, so 1.0 and 1.00 count as equal and produce no line,
			// even though their ToString output differs.
			if (OLD.Aliquota != NEW.Aliquota)
            {
                sbLog.Append($"Aliquota do " + strItem.ToLower() +" alterado de '" + OLD.Aliquota.ToString() + "' para '" + NEW.Aliquota.ToString() + "'.\n");
            }

			if (OLD.BaseCalculo != NEW.BaseCalculo)
            {
                sbLog.Append($"BaseCalculo do " + strItem.ToLower() +" alterado de '" + OLD.BaseCalculo.ToString() + "' para '" + NEW.BaseCalculo.ToString() + "'.\n");
            }

			if (OLD.Valor != NEW.Valor)
            {
                sbLog.Append($"Valor do " + strItem.ToLower() +" alterado de '" + OLD.Valor.ToString() + "' para '" + NEW.Valor.ToString() + "'.\n");
            }

            // An empty builder means no field differed, and the method returns an empty string.
            if (sbLog.ToString() != "")
            {
                sbLog.Insert(0, strItem + " '" + NEW.ID.ToString() + "' alterado:\n");
            }
            return sbLog.ToString();
        }
        /// <summary>
        /// Builds a one-sentence status message that shows ATIVO when Ativo is true and INATIVO
        /// otherwise.
        /// </summary>
        private string getLogUpdateAtivo(string Nome, bool Ativo)
        {
            StringBuilder sbLog = new StringBuilder();
            sbLog.Append("Status da " + strItem + " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");
            return sbLog.ToString();
        }
    }
}
