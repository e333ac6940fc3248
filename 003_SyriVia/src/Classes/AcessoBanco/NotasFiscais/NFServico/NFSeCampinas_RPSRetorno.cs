/*
 * Reads and writes rows of the NFSeCampinas_RPSRetorno table for a signed-in user and turns each
 * result row into the data-access object of the same name. Every statement goes through the single
 * Connection in _cn: a method sets the command text, adds its parameters, then calls
 * ExecutaComando or ExecutaSelect. Because of that, Delete and Update run SelectByGUID on the same
 * command before they prepare their own statement. After a successful change, Insert, Update and
 * Delete write an entry through AcessoBanco.Logs, with text built by the getLog helpers.
 * SelectDataToDatatable serves paged, sorted grid requests, and SelectByNFSeCampinas_RPSRemessaID
 * joins a row with authorized XML read over a separate connection.
 */
using Newtonsoft.Json.Linq;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Transactions;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFServico
{
    public class NFSeCampinas_RPSRetorno
    {
        /// <summary>
        /// One connection wrapper reused by every method. Its ComandoSQL holds the text and
        /// parameters of whichever statement is being prepared, so one instance cannot prepare two
        /// statements at the same time.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// User context: EmpresaID filters the company queries, UserID fills CadastroID and the
        /// log, and IP goes into the log. When it is null, the guarded methods return a failure or
        /// null without touching the database; SelectByNFSeCampinas_RPSRemessaID and
        /// RetornaUltimoRPS do not check it.
        /// </summary>
        UsuarioBO _userBO;

        private long _nFSeCampinas_RPSRetornoID;
        /// <summary>
        /// Set by Insert. It is reset to 0 before the statement runs and replaced with the
        /// database-generated ID only when the OUTPUT row comes back, so after a failed insert it
        /// reads 0 and not an earlier ID.
        /// </summary>
        public long _NFSeCampinas_RPSRetornoID
        {
            get { return _nFSeCampinas_RPSRetornoID; }
            set { _nFSeCampinas_RPSRetornoID = value; }
        }
        /// <summary>
        /// Prefix of every log message. getLogUpdate also puts its lower-case form inside each
        /// changed-field line.
        /// </summary>
        private String strItem = "NFSeCampinas_RPSRetorno";

        /// <summary>
        /// Whitelist of column names that SelectDataToDatatable may paste into ORDER BY. The sort
        /// column comes from the client request, so any name not listed here is replaced before it
        /// reaches the SQL text.
        /// </summary>
        private static readonly string[] colunasOrdenacao = new string[]
        {
            "NFSeCampinas_RPSRetornoID", "NFSeCampinas_RPSRemessaID", "NumeroLote", "DataEnvioLote", "RetornoItem", "InscricaoPrestador",
            "NumeroNFe", "CodigoVerificacao", "RazaoSocialPrestador", "SerieRPS", "NumeroRPS", "DataEmissaoRPS", "DataCadastro"
        };

        /// <summary>
        /// The user is optional, but the null-forgiving assignment keeps a missing user as null,
        /// and the guarded methods then refuse to run.
        /// </summary>
        public NFSeCampinas_RPSRetorno(UsuarioBO? userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO!;
        }

        /// <summary>
        /// Reads the row first so the log can name its ID, deletes by GUID, and writes a log entry
        /// only when at least one row was removed. The ErrorComando from the delete is returned
        /// unchanged, whatever happens during logging.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO == null) return new ErrorComando() { Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL.", LinhasAfetadas = -1 };

            // Must run before the DELETE is prepared, because SelectByGUID sets its own text on
            // the shared command. With no row for this GUID it returns null, and the log line
            // becomes "NFSeCampinas_RPSRetorno '' excluído." because the null name concatenates as
            // empty.
            Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno oldDados = SelectByGUID(GUID);

            string strLog = getLogDelete(oldDados?.NFSeCampinas_RPSRetornoID.ToString());

            string strSQL = string.Format(@"DELETE FROM NFSeCampinas_RPSRetorno WHERE @GUID = GUID");

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            var retorno = _cn.ExecutaComando(false);
            // A result of 0 affected rows (no row with this GUID) skips logging and is returned as
            // is.
            if (retorno.LinhasAfetadas > 0)
            {
                // Logging errors are caught and dropped, so a completed delete is still reported
                // through retorno.
                try
                {
                    AcessoBanco.Logs oLogs = new AcessoBanco.Logs();
                    Classes.AcessoDados.Logs Classe = new Classes.AcessoDados.Logs();
                    // EmpresaID and UserID are unwrapped with .Value. A user missing either makes
                    // this throw inside the try, so no log is written but the delete result
                    // stands.
                    Classe.EmpresaID = _userBO.EmpresaID!.Value;
                    Classe.CadastroID = _userBO.UserID!.Value;
                    Classe.IDTabela = oldDados.NFSeCampinas_RPSRetornoID;
                    Classe.Tabela = "NFSeCampinas_RPSRetorno";
                    Classe.Tela = "NFSeCampinas_RPSRetorno";
                    Classe.Log = strLog;
                    Classe.IP = _userBO.IP;

                    oLogs.Insert(Classe);
                }
                catch (Exception e)
                {

                }
            }

            return retorno;
        }

        /// <summary>
        /// Inserts one row and copies the database-assigned ID and GUID back onto classe and into
        /// _NFSeCampinas_RPSRetornoID. GUID is not in the column list, so its value comes from the
        /// table. DataCadastro is set by the server's GETDATE(), and any value on classe is
        /// ignored.
        /// </summary>
        public ErrorComando Insert(Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno classe)
        {
            if (_userBO == null) return new ErrorComando() { Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL.", LinhasAfetadas = -1 };

            #region Log
            string strLog;
            // The log text is built before the insert, from whatever ID the incoming object
            // carries at that moment.
            Int64 idLog = classe.NFSeCampinas_RPSRetornoID;
            strLog = getLogInsert(idLog.ToString());
            #endregion Log

            // The OUTPUT INSERTED clause makes the INSERT return a one-row result set, which is
            // why it runs through ExecutaSelect and not ExecutaComando.
            string strSQL = @"
					INSERT INTO NFSeCampinas_RPSRetorno 
					(NFSeCampinas_RPSRemessaID, NumeroLote, DataEnvioLote, RetornoItem, InscricaoPrestador, NumeroNFe, CodigoVerificacao, RazaoSocialPrestador, SerieRPS, NumeroRPS, DataEmissaoRPS, CadastroID, DataCadastro)
					OUTPUT INSERTED.NFSeCampinas_RPSRetornoID, INSERTED.GUID 
					VALUES 
					(@NFSeCampinas_RPSRemessaID, @NumeroLote, @DataEnvioLote, @RetornoItem, @InscricaoPrestador, @NumeroNFe, @CodigoVerificacao, @RazaoSocialPrestador, @SerieRPS, @NumeroRPS, @DataEmissaoRPS, @CadastroID, GETDATE());";

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", classe.NFSeCampinas_RPSRemessaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", classe.NumeroLote));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEnvioLote", classe.DataEnvioLote));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RetornoItem", classe.RetornoItem));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@InscricaoPrestador", classe.InscricaoPrestador));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroNFe", classe.NumeroNFe));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoVerificacao", classe.CodigoVerificacao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocialPrestador", classe.RazaoSocialPrestador));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SerieRPS", classe.SerieRPS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroRPS", classe.NumeroRPS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEmissaoRPS", classe.DataEmissaoRPS));
            // When the user has no UserID, CadastroID falls back to Utils.SyncUserIDSistema,
            // converted to int for the parameter.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", Convert.ToInt32(_userBO.UserID ?? Utils.SyncUserIDSistema)));

            _NFSeCampinas_RPSRetornoID = 0;

            ErrorComando result = new ErrorComando();
            // Success alone is not enough; the ID and GUID are read only when the OUTPUT row is
            // actually present.
            DataTable dt = _cn.ExecutaSelect(ref result);
            if (result.Success && dt != null && dt.Rows.Count > 0)
            {
                // Both values arrive as column objects and are parsed from their text form.
                _NFSeCampinas_RPSRetornoID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSRetornoID"].ToString()!);
                classe.NFSeCampinas_RPSRetornoID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSRetornoID"].ToString()!);
                classe.GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString()!);
                #region Log
                // As in Delete, a logging failure is swallowed and result still reports the
                // insert.
                try
                {
                    AcessoBanco.Logs oLogs = new AcessoBanco.Logs();
                    Classes.AcessoDados.Logs Classe = new Classes.AcessoDados.Logs();
                    Classe.EmpresaID = _userBO.EmpresaID!.Value;
                    Classe.CadastroID = _userBO.UserID!.Value;
                    Classe.IDTabela = classe.NFSeCampinas_RPSRetornoID;
                    Classe.Tabela = "NFSeCampinas_RPSRetorno";
                    Classe.Tela = "NFSeCampinas_RPSRetorno";
                    Classe.Log = strLog;
                    Classe.IP = _userBO.IP;

                    oLogs.Insert(Classe);
                }
                catch (Exception e)
                {

                }
                #endregion
            }

            return result;
        }

        /// <summary>
        /// Overwrites every column of the row matched by classe.GUID with the values on classe,
        /// including DataCadastro, and logs a diff of old against new when a row changed. The old
        /// row is fetched first, on the shared command, so the diff reflects the state before the
        /// UPDATE.
        /// </summary>
        public ErrorComando Update(Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno classe)
        {
            if (_userBO == null) return new ErrorComando() { Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL.", LinhasAfetadas = -1 };

            Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno oldDados = SelectByGUID(classe.GUID);

            // With no existing row the log text is empty; otherwise getLogUpdate lists only the
            // fields that differ. A matched update that changes nothing therefore still logs, with
            // empty text.
            string strLog = oldDados == null ? "" : getLogUpdate(oldDados, classe);

            // GUID is set from the same parameter used in WHERE, so the matched row keeps its
            // GUID; it identifies the row and is not changed here.
            string strSQL = @"
						UPDATE NFSeCampinas_RPSRetorno SET 
						GUID = @GUID, 
						NFSeCampinas_RPSRemessaID = @NFSeCampinas_RPSRemessaID, 
						NumeroLote = @NumeroLote, 
						DataEnvioLote = @DataEnvioLote, 
						RetornoItem = @RetornoItem, 
						InscricaoPrestador = @InscricaoPrestador, 
						NumeroNFe = @NumeroNFe, 
						CodigoVerificacao = @CodigoVerificacao, 
						RazaoSocialPrestador = @RazaoSocialPrestador, 
						SerieRPS = @SerieRPS, 
						NumeroRPS = @NumeroRPS, 
						DataEmissaoRPS = @DataEmissaoRPS, 
						DataCadastro = @DataCadastro
						WHERE GUID = @GUID";

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", classe.NFSeCampinas_RPSRemessaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", classe.NumeroLote));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEnvioLote", classe.DataEnvioLote));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RetornoItem", classe.RetornoItem));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@InscricaoPrestador", classe.InscricaoPrestador));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroNFe", classe.NumeroNFe));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoVerificacao", classe.CodigoVerificacao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocialPrestador", classe.RazaoSocialPrestador));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SerieRPS", classe.SerieRPS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroRPS", classe.NumeroRPS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEmissaoRPS", classe.DataEmissaoRPS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataCadastro", classe.DataCadastro));

            var retorno = _cn.ExecutaComando(false);
            // Only a matched row is logged, and IDTabela comes from the row read before the
            // update.
            if (retorno.LinhasAfetadas > 0)
            {
                try
                {
                    AcessoBanco.Logs oLogs = new AcessoBanco.Logs();
                    Classes.AcessoDados.Logs Classe = new Classes.AcessoDados.Logs();
                    Classe.EmpresaID = _userBO.EmpresaID!.Value;
                    Classe.CadastroID = _userBO.UserID!.Value;
                    Classe.IDTabela = oldDados.NFSeCampinas_RPSRetornoID;
                    Classe.Tabela = "NFSeCampinas_RPSRetorno";
                    Classe.Tela = "NFSeCampinas_RPSRetorno";
                    Classe.Log = strLog;
                    Classe.IP = _userBO.IP;

                    oLogs.Insert(Classe);
                }
                catch (Exception e)
                {

                }
            }

            return retorno;
        }

        /// <summary>
        /// Returns every row of the user's company as a raw DataTable, ordered by the first
        /// selected column (the ID) descending. The ErrorComando is discarded, so callers see only
        /// what ExecutaSelect returns.
        /// </summary>
        public DataTable SelectDataByEmpresaID()
        {
            if (_userBO == null) return null!;

            string strSQL = string.Format(@"
				SELECT NFSeCampinas_RPSRetornoID, GUID, NFSeCampinas_RPSRemessaID, NumeroLote, DataEnvioLote, RetornoItem, InscricaoPrestador, NumeroNFe, CodigoVerificacao, RazaoSocialPrestador, SerieRPS, NumeroRPS, DataEmissaoRPS, DataCadastro
				FROM NFSeCampinas_RPSRetorno WITH (NOLOCK) 
				where EmpresaID = @EmpresaID order by 1 desc");

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));
            ErrorComando errorComando = new ErrorComando();
            return _cn.ExecutaSelect(ref errorComando);
        }

        /// <summary>
        /// Serves one page of a grid request. It filters by the user's company, an optional Ativo
        /// list and an optional ID substring, sorts by one whitelisted column, and pages with
        /// OFFSET/FETCH. It also writes recordsTotal and recordsFiltered back onto datatable, which
        /// is how the caller learns the counts. It returns an empty list when nothing matches or
        /// the query fails.
        /// </summary>
        public List<Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null) return null!;

            List<Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno> listaDados = new List<Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno>();
            StringBuilder sbSQL = new StringBuilder();

            // The Ativo filter turns on only when the request has a column whose data is "Ativo".
            var colunaAtivo = datatable.columns.Find(x => x.data == "Ativo");

            string ativo = "";

            if (colunaAtivo != null)
            {
                // Keeps only the tokens that parse as int, so the value can be pasted into the SQL
                // text. For example "1, 0, x" becomes "1,0", and input with no numeric token gives
                // an empty string and no filter.
                if (!string.IsNullOrEmpty(colunaAtivo.search.value))
                    ativo = string.Join(",", colunaAtivo.search.value.GetValue("").Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
            }

            // Example: "1,0" becomes " AND Ativo in (1,0)", while an empty list adds nothing to
            // the WHERE clause.
            ativo = (string.IsNullOrEmpty(ativo) ? "" : " AND Ativo in (" + ativo + ")");

            // The total count and the page query share this FROM/WHERE, so both always filter the
            // same way. The ID filter is a substring match: an empty search sends "", which is not
            // NULL, so LIKE '%%' matches every row, and "12" matches IDs such as 12, 120 or 312.
            var fromWhere = @"       FROM NFSeCampinas_RPSRetorno WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                " + ativo + @"
                                AND (@NFSeCampinas_RPSRetornoID IS NULL OR NFSeCampinas_RPSRetornoID LIKE '%' + @NFSeCampinas_RPSRetornoID + '%' )
                                ";

            //montando query para recuperar a qtd total antes do filtro
            if (datatable.recordsTotal == 0)
            {
                // The count is computed only on the first request, when recordsTotal is 0. Later
                // requests send back the total they were given, and it is written into the SELECT
                // as a literal; for example 250 becomes "SELECT 250 AS QuantidadeTotal".
                sbSQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sbSQL.AppendLine(fromWhere + "); ");
            }

            //montando a query do select principal
            sbSQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                NFSeCampinas_RPSRetornoID, GUID, NFSeCampinas_RPSRemessaID, NumeroLote, DataEnvioLote, RetornoItem, InscricaoPrestador, NumeroNFe, CodigoVerificacao, RazaoSocialPrestador, SerieRPS, NumeroRPS, DataEmissaoRPS, DataCadastro 
                " + fromWhere);

            // Only the first sort entry is used, and its column index picks a request column. GUID
            // sorts through the ID, and any name not in colunasOrdenacao becomes the ordinal 1, so
            // no request text reaches ORDER BY.
            if (datatable.order.Count > 0)
            {
                var ordenar = datatable.order[0];
                var colunaIndice = datatable.columns[ordenar.column];

                var campo = colunaIndice.data;

                if (colunaIndice.data == "GUID")
                {
                    campo = "NFSeCampinas_RPSRetornoID";
                }

                if (!colunasOrdenacao.Contains(campo))
                {
                    campo = "1";
                }

                // Direction is reduced to DESC or ASC; any value other than "desc" in any letter
                // case sorts ascending.
                string direcao = string.Equals(ordenar.dir, "desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";

                // OFFSET/FETCH requires an ORDER BY, so both branches end with one.
                sbSQL.AppendLine($"ORDER BY {campo} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                sbSQL.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = sbSQL.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // @Start is the zero-based row offset and @Length the page size. For example, start 20
            // with length 10 returns rows 21 to 30 of the sorted result.
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search?.value?.Trim() ?? "");
            // The ID column's search value is sent as "" when empty, which by the LIKE above
            // matches every row.
            _cn.ComandoSQL.Parameters.AddWithValue("@NFSeCampinas_RPSRetornoID", datatable.columns.Find(x => x.data == "NFSeCampinas_RPSRetornoID").search.value?.Trim() ?? "");

            ErrorComando errorComando = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref errorComando);
            // A failed query or an empty page leaves the list empty and leaves datatable's counts
            // untouched.
            if (errorComando.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno p = new Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno();
                    p.NFSeCampinas_RPSRetornoID = long.Parse(dr["NFSeCampinas_RPSRetornoID"].ToString()!);
                    p.GUID = Guid.Parse(dr["GUID"].ToString()!);
                    p.NFSeCampinas_RPSRemessaID = (long)dr["NFSeCampinas_RPSRemessaID"];
                    p.NumeroLote = (long)dr["NumeroLote"];
                    p.DataEnvioLote = (DateTime)dr["DataEnvioLote"];
                    p.RetornoItem = (int)dr["RetornoItem"];
                    p.InscricaoPrestador = dr["InscricaoPrestador"].ToString()!;
                    // DBNull.ToString() is an empty string, so a NULL NumeroNFe maps to null; any
                    // other value is cast as a bigint.
                    p.NumeroNFe = (dr["NumeroNFe"].ToString() != "" ? (long)dr["NumeroNFe"] : null);
                    p.CodigoVerificacao = dr["CodigoVerificacao"].ToString()!;
                    p.RazaoSocialPrestador = dr["RazaoSocialPrestador"].ToString()!;
                    p.SerieRPS = dr["SerieRPS"].ToString()!;
                    p.NumeroRPS = (long)dr["NumeroRPS"];
                    p.DataEmissaoRPS = (DateTime)dr["DataEmissaoRPS"];
                    p.DataCadastro = (DateTime)dr["DataCadastro"];

                    listaDados.Add(p);
                }
                // QuantidadeTotal is the same on every row, so the first row is enough. Storing it
                // back lets a caller that returns it on the next request skip the count.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
                // Resultados is COUNT_BIG(1) OVER(), evaluated over all rows passing the WHERE
                // before OFFSET/FETCH trims the page. It is the filtered total, not the page size:
                // 35 matches shown 10 at a time give 35.
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
            }

            return listaDados;
        }

        /// <summary>
        /// Looks up one row by its ID without a company filter and maps it to the data-access
        /// object. It returns null when the user is missing, the query fails or nothing matches.
        /// </summary>
        public Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno SelectByID(long NFSeCampinas_RPSRetornoID)
        {
            if (_userBO == null) return null!;

            string strSQL = string.Format(@"
				SELECT NFSeCampinas_RPSRetornoID, GUID, NFSeCampinas_RPSRemessaID, NumeroLote, DataEnvioLote, RetornoItem, InscricaoPrestador, NumeroNFe, CodigoVerificacao, RazaoSocialPrestador, SerieRPS, NumeroRPS, DataEmissaoRPS, DataCadastro 
			    FROM NFSeCampinas_RPSRetorno WITH (NOLOCK)  
				WHERE NFSeCampinas_RPSRetornoID = @NFSeCampinas_RPSRetornoID");

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRetornoID", NFSeCampinas_RPSRetornoID));
            ErrorComando errorComando = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref errorComando);
            if (errorComando.Success && dt != null && dt.Rows.Count > 0)
            {
                Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno retorno = new Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno();
                retorno.NFSeCampinas_RPSRetornoID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSRetornoID"].ToString()!);
                retorno.GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString()!);
                retorno.NFSeCampinas_RPSRemessaID = (long)dt.Rows[0]["NFSeCampinas_RPSRemessaID"];
                retorno.NumeroLote = (long)dt.Rows[0]["NumeroLote"];
                retorno.DataEnvioLote = (DateTime)dt.Rows[0]["DataEnvioLote"];
                retorno.RetornoItem = (int)dt.Rows[0]["RetornoItem"];
                retorno.InscricaoPrestador = dt.Rows[0]["InscricaoPrestador"].ToString()!;
                retorno.NumeroNFe = (dt.Rows[0]["NumeroNFe"].ToString() != "" ? (long)dt.Rows[0]["NumeroNFe"] : null);
                retorno.CodigoVerificacao = dt.Rows[0]["CodigoVerificacao"].ToString()!;
                retorno.RazaoSocialPrestador = dt.Rows[0]["RazaoSocialPrestador"].ToString()!;
                retorno.SerieRPS = dt.Rows[0]["SerieRPS"].ToString()!;
                retorno.NumeroRPS = (long)dt.Rows[0]["NumeroRPS"];
                retorno.DataEmissaoRPS = (DateTime)dt.Rows[0]["DataEmissaoRPS"];
                retorno.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];

                return retorno;
            }

            return null!;
        }

        /// <summary>
        /// Same mapping as SelectByID, keyed by GUID. Delete and Update rely on it to read the row
        /// before changing it, and a null result means no row has that GUID.
        /// </summary>
        public Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno SelectByGUID(Guid GUID)
        {
            if (_userBO == null) return null!;

            string strSQL = string.Format(@"
				SELECT NFSeCampinas_RPSRetornoID, GUID, NFSeCampinas_RPSRemessaID, NumeroLote, DataEnvioLote, RetornoItem, InscricaoPrestador, NumeroNFe, CodigoVerificacao, RazaoSocialPrestador, SerieRPS, NumeroRPS, DataEmissaoRPS, DataCadastro  
				FROM NFSeCampinas_RPSRetorno WITH (NOLOCK) 
				WHERE GUID = @GUID");

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            ErrorComando errorComando = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref errorComando);
            if (errorComando.Success && dt != null && dt.Rows.Count > 0)
            {
                Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno retorno = new Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno();
                retorno.NFSeCampinas_RPSRetornoID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSRetornoID"].ToString()!);
                retorno.GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString()!);
                retorno.NFSeCampinas_RPSRemessaID = (long)dt.Rows[0]["NFSeCampinas_RPSRemessaID"];
                retorno.NumeroLote = (long)dt.Rows[0]["NumeroLote"];
                retorno.DataEnvioLote = (DateTime)dt.Rows[0]["DataEnvioLote"];
                retorno.RetornoItem = (int)dt.Rows[0]["RetornoItem"];
                retorno.InscricaoPrestador = dt.Rows[0]["InscricaoPrestador"].ToString()!;
                retorno.NumeroNFe = (dt.Rows[0]["NumeroNFe"].ToString() != "" ? (long)dt.Rows[0]["NumeroNFe"] : null);
                retorno.CodigoVerificacao = dt.Rows[0]["CodigoVerificacao"].ToString()!;
                retorno.RazaoSocialPrestador = dt.Rows[0]["RazaoSocialPrestador"].ToString()!;
                retorno.SerieRPS = dt.Rows[0]["SerieRPS"].ToString()!;
                retorno.NumeroRPS = (long)dt.Rows[0]["NumeroRPS"];
                retorno.DataEmissaoRPS = (DateTime)dt.Rows[0]["DataEmissaoRPS"];
                retorno.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];

                return retorno;
            }

            return null!;
        }

        public List<Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null) return null!;

            string strSQL = string.Format(@"
				SELECT NFSeCampinas_RPSRetornoID, GUID, NFSeCampinas_RPSRemessaID, NumeroLote, DataEnvioLote, RetornoItem, InscricaoPrestador, NumeroNFe, CodigoVerificacao, RazaoSocialPrestador, SerieRPS, NumeroRPS, DataEmissaoRPS, DataCadastro 
			    FROM NFSeCampinas_RPSRetorno WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
            ErrorComando errorComando = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref errorComando);
            if (errorComando.Success && dt != null && dt.Rows.Count > 0)
            {
                List<Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno> lista = new List<Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno>();
                foreach (DataRow dr in dt.Rows)
                {
                    Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno retorno = new Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno();
                    retorno.NFSeCampinas_RPSRetornoID = long.Parse(dr["NFSeCampinas_RPSRetornoID"].ToString()!);
                    retorno.GUID = Guid.Parse(dr["GUID"].ToString()!);
                    retorno.NFSeCampinas_RPSRemessaID = (long)dr["NFSeCampinas_RPSRemessaID"];
                    retorno.NumeroLote = (long)dr["NumeroLote"];
                    retorno.DataEnvioLote = (DateTime)dr["DataEnvioLote"];
                    retorno.RetornoItem = (int)dr["RetornoItem"];
                    retorno.InscricaoPrestador = dr["InscricaoPrestador"].ToString()!;
                    retorno.NumeroNFe = (dr["NumeroNFe"].ToString() != "" ? (long)dr["NumeroNFe"] : null);
                    retorno.CodigoVerificacao = dr["CodigoVerificacao"].ToString()!;
                    retorno.RazaoSocialPrestador = dr["RazaoSocialPrestador"].ToString()!;
                    retorno.SerieRPS = dr["SerieRPS"].ToString()!;
                    retorno.NumeroRPS = (long)dr["NumeroRPS"];
                    retorno.DataEmissaoRPS = (DateTime)dr["DataEmissaoRPS"];
                    retorno.DataCadastro = (DateTime)dr["DataCadastro"];
                    lista.Add(retorno);
                }

                return lista;
            }

            return null!;
        }

        /// <summary>
        /// Combines two sources for one remessa: the retorno row, if there is one, and the latest
        /// authorized XML from NFSeCampinas_RPSTentativa. It does not check _userBO and filters
        /// only by remessa. The result is the row plus its XML; a stub carrying only the remessa ID
        /// and XML when no retorno row exists yet; or null when neither is found.
        /// </summary>
        public Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno? SelectByNFSeCampinas_RPSRemessaID(long NFSeCampinas_RPSRemessaID)
        {
            // Runs on its own connection, so it does not disturb the command prepared next on _cn.
            string? authorizedXml = SelectAuthorizedXml(NFSeCampinas_RPSRemessaID);

            string strSQL = String.Format(@"SELECT NFSeCampinas_RPSRetornoID, [GUID], NFSeCampinas_RPSRemessaID, NumeroLote, DataEnvioLote,
            RetornoItem, InscricaoPrestador, NumeroNFe, CodigoVerificacao, RazaoSocialPrestador, SerieRPS, NumeroRPS, DataEmissaoRPS, DataCadastro
            FROM NFSeCampinas_RPSRetorno
            WHERE NFSeCampinas_RPSRemessaID = @NFSeCampinas_RPSRemessaID");

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", NFSeCampinas_RPSRemessaID));
            ErrorComando errorComando = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref errorComando);
            // If several retorno rows share the remessa, the first one returned is used; the query
            // has no ORDER BY.
            if (dt != null && dt.Rows.Count > 0)
            {
                Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno retorno = new Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno();
                retorno.NFSeCampinas_RPSRetornoID = int.Parse(dt.Rows[0]["NFSeCampinas_RPSRetornoID"].ToString()!);
                retorno.GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString()!);
                retorno.NFSeCampinas_RPSRemessaID = (long)dt.Rows[0]["NFSeCampinas_RPSRemessaID"];
                retorno.NumeroLote = (long)dt.Rows[0]["NumeroLote"];
                retorno.DataEnvioLote = (DateTime)dt.Rows[0]["DataEnvioLote"];
                retorno.RetornoItem = (int)dt.Rows[0]["RetornoItem"];
                retorno.InscricaoPrestador = dt.Rows[0]["InscricaoPrestador"].ToString()!;
                retorno.NumeroNFe = (dt.Rows[0]["NumeroNFe"].ToString() != "" ? (long)dt.Rows[0]["NumeroNFe"] : null);
                retorno.CodigoVerificacao = dt.Rows[0]["CodigoVerificacao"].ToString()!;
                retorno.RazaoSocialPrestador = dt.Rows[0]["RazaoSocialPrestador"].ToString()!;
                retorno.SerieRPS = dt.Rows[0]["SerieRPS"].ToString()!;
                retorno.NumeroRPS = (long)dt.Rows[0]["NumeroRPS"];
                retorno.DataEmissaoRPS = (DateTime)dt.Rows[0]["DataEmissaoRPS"];
                retorno.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                retorno.XmlAutorizado = authorizedXml;
                return retorno;
            }

            // Null or whitespace-only XML counts as nothing authorized, so execution falls through
            // to the null return.
            if (!string.IsNullOrWhiteSpace(authorizedXml))
            {
                return new Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno
                {
                    NFSeCampinas_RPSRemessaID = NFSeCampinas_RPSRemessaID,
                    XmlAutorizado = authorizedXml
                };
            }

            return null;
        }

        /// <summary>
        /// Reads the newest authorized send attempt for a remessa. It opens its own connection from
        /// Connection.ResolveEffectiveConnectionString and first checks that the attempt table
        /// exists. It returns null when the table is absent or no attempt matches.
        /// </summary>
        private static string? SelectAuthorizedXml(long remessaId)
        {
            using SqlConnection connection = new SqlConnection(Connection.ResolveEffectiveConnectionString());
            connection.Open();

            using SqlCommand cmd = connection.CreateCommand();
            cmd.CommandTimeout = 30;

            // OBJECT_ID with type N'U' yields NULL unless a user table with that name exists,
            // which lets the method run against databases without the attempt table.
            cmd.CommandText = "SELECT OBJECT_ID(N'dbo.NFSeCampinas_RPSTentativa', N'U')";
            object obj = cmd.ExecuteScalar();
            if (obj is DBNull) return null;
            // Prefers XmlAutorizado and falls back to RespostaBruta. Because RespostaBruta must be
            // non-null, the COALESCE is never NULL for a matched row. When several attempts
            // qualify, the highest NFSeCampinas_RPSTentativaID wins.
            cmd.CommandText = @"SELECT TOP (1) COALESCE(XmlAutorizado, RespostaBruta)
FROM dbo.NFSeCampinas_RPSTentativa
WHERE NFSeCampinas_RPSRemessaID=@ID AND Operacao=N'Envio' AND Status=N'Autorizada'
  AND RespostaBruta IS NOT NULL
ORDER BY NFSeCampinas_RPSTentativaID DESC";
            cmd.Parameters.Add("@ID", SqlDbType.BigInt).Value = remessaId;
            // ExecuteScalar gives null when no row is found, and the as-cast turns any non-string
            // value into null as well.
            return cmd.ExecuteScalar() as string;
        }

        /// <summary>
        /// Returns the highest NumeroRPS among retornos whose remessa belongs to the given company.
        /// The company filter applies to the remessa's EmpresaID through the join. The parameter is
        /// used in place of _userBO, and no user check is made.
        /// </summary>
        public Int64 RetornaUltimoRPS(int EmpresaID)
        {
            try
            {
                string strSQL = string.Format(@"SELECT MAX(RET.NumeroRPS) AS NumeroRPS FROM NFSeCampinas_RPSRetorno RET WITH (NOLOCK)
                        INNER JOIN NFSeCampinas_RPSRemessa REM ON REM.NFSeCampinas_RPSRemessaID = RET.NFSeCampinas_RPSRemessaID  
                        WHERE REM.EmpresaID = @EmpresaID");

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
                ErrorComando errorComando = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref errorComando);
                if (errorComando.Success && dt != null && dt.Rows.Count > 0)
                {
                    // With no matching rows MAX yields NULL: the company has no RPS yet, so 0.
                    return dt.Rows[0]["NumeroRPS"] == DBNull.Value ? 0 : (long)dt.Rows[0]["NumeroRPS"];
                }

                // Reached when the query failed or returned no row; the catch below wraps this
                // like any other error.
                throw new DataException(errorComando.Mensagem);
            }
            catch (Exception ex)
            {
                // A failed query must not read as "no RPS yet", or callers would reuse numbers.
                throw new InvalidOperationException("Não foi possível consultar o último número de RPS.", ex);
            }
        }

        #region Log
        /// <summary>
        /// Message for a removed row. For example, Nome "42" gives "NFSeCampinas_RPSRetorno '42'
        /// excluído.", and a null Nome leaves the quotes empty.
        /// </summary>
        private String getLogDelete(String Nome)
        {
            StringBuilder strLog = new StringBuilder();
            strLog.Append(strItem + " '" + Nome + "' excluído.");
            return strLog.ToString();
        }
        /// <summary>
        /// Same shape as the delete message, ending in "inserido.".
        /// </summary>
        private String getLogInsert(String Nome)
        {
            StringBuilder strLog = new StringBuilder();
            strLog.Append(strItem + " '" + Nome + "' inserido.");
            return strLog.ToString();
        }

        /// <summary>
        /// Adds one line for each field that differs between OLD and NEW, then adds a header with
        /// NEW's ID only if at least one line was added; equal records give an empty string. For
        /// example, NumeroLote 5 to 6 on row 42 yields "NFSeCampinas_RPSRetorno '42' alterado:"
        /// followed by "NumeroLote do nfsecampinas_rpsretorno alterado de '5' para '6'.".
        /// </summary>
        private String getLogUpdate(Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno OLD, Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno NEW)
        {
            StringBuilder strLog = new StringBuilder();

            if (OLD.GUID != NEW.GUID)
            {
                strLog.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
            }
            if (OLD.NFSeCampinas_RPSRemessaID != NEW.NFSeCampinas_RPSRemessaID)
            {
                strLog.Append("NFSeCampinas_RPSRemessaID do " + strItem.ToLower() + " alterado de '" + OLD.NFSeCampinas_RPSRemessaID.ToString() + "' para '" + NEW.NFSeCampinas_RPSRemessaID.ToString() + "'.\n");
            }
            if (OLD.NumeroLote != NEW.NumeroLote)
            {
                strLog.Append("NumeroLote do " + strItem.ToLower() + " alterado de '" + OLD.NumeroLote.ToString() + "' para '" + NEW.NumeroLote.ToString() + "'.\n");
            }
            // Dates are compared exactly and printed with DateTime.ToString in the current
            // culture's format.
            if (OLD.DataEnvioLote != NEW.DataEnvioLote)
            {
                strLog.Append("DataEnvioLote do " + strItem.ToLower() + " alterado de '" + OLD.DataEnvioLote.ToString() + "' para '" + NEW.DataEnvioLote.ToString() + "'.\n");
            }
            if (OLD.RetornoItem != NEW.RetornoItem)
            {
                strLog.Append("RetornoItem do " + strItem.ToLower() + " alterado de '" + OLD.RetornoItem.ToString() + "' para '" + NEW.RetornoItem.ToString() + "'.\n");
            }
            if (OLD.InscricaoPrestador != NEW.InscricaoPrestador)
            {
                strLog.Append("InscricaoPrestador do " + strItem.ToLower() + " alterado de '" + OLD.InscricaoPrestador + "' para '" + NEW.InscricaoPrestador + "'.\n");
            }
            // NumeroNFe is nullable: null against a value counts as a change, and a null prints as
            // an empty string inside the quotes.
            if (OLD.NumeroNFe != NEW.NumeroNFe)
            {
                strLog.Append("NumeroNFe do " + strItem.ToLower() + " alterado de '" + OLD.NumeroNFe.ToString() + "' para '" + NEW.NumeroNFe.ToString() + "'.\n");
            }
            if (OLD.CodigoVerificacao != NEW.CodigoVerificacao)
            {
                strLog.Append("CodigoVerificacao do " + strItem.ToLower() + " alterado de '" + OLD.CodigoVerificacao + "' para '" + NEW.CodigoVerificacao + "'.\n");
            }
            if (OLD.RazaoSocialPrestador != NEW.RazaoSocialPrestador)
            {
                strLog.Append("RazaoSocialPrestador do " + strItem.ToLower() + " alterado de '" + OLD.RazaoSocialPrestador + "' para '" + NEW.RazaoSocialPrestador + "'.\n");
            }
            if (OLD.SerieRPS != NEW.SerieRPS)
            {
                strLog.Append("SerieRPS do " + strItem.ToLower() + " alterado de '" + OLD.SerieRPS + "' para '" + NEW.SerieRPS + "'.\n");
            }
            if (OLD.NumeroRPS != NEW.NumeroRPS)
            {
                strLog.Append("NumeroRPS do " + strItem.ToLower() + " alterado de '" + OLD.NumeroRPS.ToString() + "' para '" + NEW.NumeroRPS.ToString() + "'.\n");
            }
            if (OLD.DataEmissaoRPS != NEW.DataEmissaoRPS)
            {
                strLog.Append("DataEmissaoRPS do " + strItem.ToLower() + " alterado de '" + OLD.DataEmissaoRPS.ToString() + "' para '" + NEW.DataEmissaoRPS.ToString() + "'.\n");
            }
            if (OLD.DataCadastro != NEW.DataCadastro)
            {
                strLog.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");
            }
            // The header is inserted at position 0 only after every comparison, so it is written
            // once and only when there is something to report.
            if (strLog.ToString() != "")
            {
                strLog.Insert(0, strItem + " '" + NEW.NFSeCampinas_RPSRetornoID.ToString() + "' alterado:\n");
            }
            return strLog.ToString();
        }
        #endregion
    }
}
