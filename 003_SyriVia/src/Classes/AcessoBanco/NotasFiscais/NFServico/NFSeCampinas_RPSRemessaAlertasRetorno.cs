/*
 * Reads and writes rows of the NFSeCampinas_RPSRemessaAlertasRetorno table through one Connection
 * per instance, mapping each row to the data class of the same name under AcessoDados. Every
 * public data method first checks that a UsuarioBO was passed to the constructor; without it,
 * writes return an ErrorComando with LinhasAfetadas -1 and reads return null without running a
 * query. Delete and Update call SelectByGUID before building their own command, so the stored row
 * is read and turned into audit text by the private getLog methods before it changes. After a
 * write succeeds, a Logs record is inserted with the user's company, user ID and IP, and any
 * exception while logging is swallowed so it never alters the returned result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using SyriVia.BusinessObject;
using Utils = SyriVia.Utils;
using Logs = SyriVia.Classes.AcessoBanco.Logs;
using SyriVia.Classes.AcessoDados;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFServico
{
    /// <summary>
    /// Each method loads its text and parameters into the same ComandoSQL object, so calls on one
    /// instance share that command and run one after another.
    /// </summary>
    public class NFSeCampinas_RPSRemessaAlertasRetorno
    {
        /// <summary>
        /// Created once in the constructor; every method sets CommandText on its ComandoSQL, adds
        /// parameters and then runs ExecutaSelect or ExecutaComando.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Acting user: null turns every data method into a no-op failure or null, otherwise it
        /// supplies EmpresaID for the company filter and EmpresaID, UserID and IP for the audit
        /// log.
        /// </summary>
        private UsuarioBO _userBO;

        /// <summary>
        /// Identity of the last row inserted by this instance: Insert resets it to 0 before running
        /// and sets it from the OUTPUT result only when a row comes back, so 0 after Insert means
        /// no id was returned.
        /// </summary>
        public long _NFSeCampinas_RPSRemessaAlertasRetornoID
        {
            get { return _nFSeCampinas_RPSRemessaAlertasRetornoID; }
            set { _nFSeCampinas_RPSRemessaAlertasRetornoID = value; }
        }
        private long _nFSeCampinas_RPSRemessaAlertasRetornoID;

        /// <summary>
        /// Prefix of every audit message; getLogUpdate also uses it in lower case inside each
        /// changed-field line.
        /// </summary>
        private string strItem = "NFSeCampinas_RPSRemessaAlertasRetorno";

        /// <summary>
        /// userBO is optional in the signature, but leaving it null makes every data method return
        /// a failure or null without running any SQL.
        /// </summary>
        public NFSeCampinas_RPSRemessaAlertasRetorno(UsuarioBO userBO = null)
        {
            _cn = new Connection();

            _userBO = userBO;
        }

        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                var itemBD = SelectByGUID(GUID);
                string logDelete = getLogDelete(itemBD?.NFSeCampinas_RPSRemessaAlertasRetornoID.ToString());

                // The parameter is on the left of the comparison; the match is the same as GUID =
                // @GUID.
                string sql = $"DELETE FROM NFSeCampinas_RPSRemessaAlertasRetorno WHERE @GUID = GUID";

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                // The ErrorComando from ExecutaComando is returned to the caller as is; only its
                // LinhasAfetadas decides whether the audit entry is written.
                var ret = _cn.ExecutaComando();

                if (ret.LinhasAfetadas > 0)
                {
                    #region gravar log
                    // Logging is best effort: an exception here, for example from EmpresaID or
                    // UserID having no value when .Value is read, is caught and the delete result
                    // is still returned.
                    try
                    {
                        Logs oLogs = new Logs();
                        SyriVia.Classes.AcessoDados.Logs classLogs = new SyriVia.Classes.AcessoDados.Logs();

                        classLogs.EmpresaID = _userBO.EmpresaID.Value;
                        classLogs.CadastroID = _userBO.UserID.Value;
                        classLogs.IDTabela = itemBD.NFSeCampinas_RPSRemessaAlertasRetornoID;
                        classLogs.Tabela = "NFSeCampinas_RPSRemessaAlertasRetorno";
                        classLogs.Tela = "NFSeCampinas_RPSRemessaAlertasRetorno";
                        classLogs.Log = logDelete;
                        classLogs.IP = _userBO.IP;

                        oLogs.Insert(classLogs);
                    }
                    catch { }
                    #endregion
                }

                return ret;
            }

            // -1 separates "nothing was attempted" from 0, which means the DELETE ran and matched
            // no row.
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Inserts one row from classe and writes the new identity and GUID back into both classe
        /// and the _NFSeCampinas_RPSRemessaAlertasRetornoID property. The audit text is built
        /// before the insert runs, so it carries whatever id classe held at call time.
        /// </summary>
        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessaAlertasRetorno classe)
        {
            if (_userBO != null)
            {
                string logInsert = getLogInsert(classe.NFSeCampinas_RPSRemessaAlertasRetornoID.ToString());

                // Get_InsertSQL_DBCCCHECKIDENT receives the table name, the identity column and
                // the INSERT text and returns the SQL that is run. The OUTPUT clause makes the
                // insert return the new id and GUID as a result set, which is why this runs
                // through ExecutaSelect instead of ExecutaComando.
                string strSQL = Utils.Get_InsertSQL_DBCCCHECKIDENT($"NFSeCampinas_RPSRemessaAlertasRetorno", "NFSeCampinas_RPSRemessaAlertasRetornoID", $@"
					INSERT INTO NFSeCampinas_RPSRemessaAlertasRetorno 
					(GUID, NFSeCampinas_RPSRemessaID, AlertaItem, Codigo, Descricao, InscricaoPrestador, SerieRPS, NumeroLote, NumeroRPS, DataEmissaoRPS, RazaoSocialPrestador, DataCadastro) 
					OUTPUT INSERTED.NFSeCampinas_RPSRemessaAlertasRetornoID, INSERTED.GUID 
					VALUES 
					(@GUID, @NFSeCampinas_RPSRemessaID, @AlertaItem, @Codigo, @Descricao, @InscricaoPrestador, @SerieRPS, @NumeroLote, @NumeroRPS, @DataEmissaoRPS, @RazaoSocialPrestador, @DataCadastro)
					");

                _cn.ComandoSQL.CommandText = strSQL;

                // Parameter names match the VALUES list one for one; adding a column means
                // changing the column list, the VALUES list and this block together.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", classe.NFSeCampinas_RPSRemessaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AlertaItem", classe.AlertaItem));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@InscricaoPrestador", classe.InscricaoPrestador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SerieRPS", classe.SerieRPS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", classe.NumeroLote));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroRPS", classe.NumeroRPS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEmissaoRPS", classe.DataEmissaoRPS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocialPrestador", classe.RazaoSocialPrestador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataCadastro", classe.DataCadastro));

                // Cleared first so a failed insert leaves 0 instead of the id from an earlier call
                // on this instance.
                _NFSeCampinas_RPSRemessaAlertasRetornoID = 0;
                ErrorComando ret = new ErrorComando();

                var dt = _cn.ExecutaSelect(ref ret);
                // Only a successful call that returned at least one row counts as inserted;
                // otherwise ret is returned as ExecutaSelect filled it and no log is written.
                if (ret.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The id is read through ToString and long.Parse, so it is accepted whether
                    // the column comes back as int or bigint.
                    _NFSeCampinas_RPSRemessaAlertasRetornoID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSRemessaAlertasRetornoID"].ToString());
                    classe.NFSeCampinas_RPSRemessaAlertasRetornoID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSRemessaAlertasRetornoID"].ToString());
                    // GUID is read back as well, so classe ends up holding the value the database
                    // stored.
                    classe.GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString());

                    #region gravar log
                    try
                    {
                        Logs oLogs = new Logs();
                        SyriVia.Classes.AcessoDados.Logs classLogs = new SyriVia.Classes.AcessoDados.Logs();

                        classLogs.EmpresaID = _userBO.EmpresaID.Value;
                        classLogs.CadastroID = _userBO.UserID.Value;
                        classLogs.IDTabela = classe.NFSeCampinas_RPSRemessaAlertasRetornoID;
                        classLogs.Tabela = "NFSeCampinas_RPSRemessaAlertasRetorno";
                        classLogs.Tela = "NFSeCampinas_RPSRemessaAlertasRetorno";
                        classLogs.Log = logInsert;
                        classLogs.IP = _userBO.IP;

                        oLogs.Insert(classLogs);
                    }
                    catch { }
                    #endregion
                }

                return ret;
            }

            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Overwrites every column of the row whose GUID equals classe.GUID with the values in
        /// classe, then logs the differences. The current row is read first so getLogUpdate can
        /// compare old and new values; when no row is found the log text is empty.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessaAlertasRetorno classe)
        {
            if (_userBO != null)
            {
                var itemBD = SelectByGUID(classe.GUID);
                string logUpdate = itemBD == null ? "" : getLogUpdate(itemBD, classe);

                // GUID is both assigned and used as the key, so it cannot change through this
                // statement; every other column, DataCadastro included, is taken from classe, so
                // callers must pass a fully filled object and not only the fields they edit.
                string sql = $@"
						UPDATE NFSeCampinas_RPSRemessaAlertasRetorno SET 
						GUID = @GUID, 
						NFSeCampinas_RPSRemessaID = @NFSeCampinas_RPSRemessaID, 
						AlertaItem = @AlertaItem, 
						Codigo = @Codigo, 
						Descricao = @Descricao, 
						InscricaoPrestador = @InscricaoPrestador, 
						SerieRPS = @SerieRPS, 
						NumeroLote = @NumeroLote, 
						NumeroRPS = @NumeroRPS, 
						DataEmissaoRPS = @DataEmissaoRPS, 
						RazaoSocialPrestador = @RazaoSocialPrestador, 
						DataCadastro = @DataCadastro
						WHERE GUID = @GUID";

                _cn.ComandoSQL.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", classe.NFSeCampinas_RPSRemessaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AlertaItem", classe.AlertaItem));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@InscricaoPrestador", classe.InscricaoPrestador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SerieRPS", classe.SerieRPS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", classe.NumeroLote));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroRPS", classe.NumeroRPS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEmissaoRPS", classe.DataEmissaoRPS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocialPrestador", classe.RazaoSocialPrestador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataCadastro", classe.DataCadastro));

                // The log is written whenever at least one row matched, even when no field
                // differed, in which case logUpdate is an empty string.
                var ret = _cn.ExecutaComando();

                if (ret.LinhasAfetadas > 0)
                {
                    #region gravar log
                    try
                    {
                        Logs oLogs = new Logs();
                        SyriVia.Classes.AcessoDados.Logs classLogs = new SyriVia.Classes.AcessoDados.Logs();

                        classLogs.EmpresaID = _userBO.EmpresaID.Value;
                        classLogs.CadastroID = _userBO.UserID.Value;
                        classLogs.IDTabela = itemBD.NFSeCampinas_RPSRemessaAlertasRetornoID;
                        classLogs.Tabela = "NFSeCampinas_RPSRemessaAlertasRetorno";
                        classLogs.Tela = "NFSeCampinas_RPSRemessaAlertasRetorno";
                        classLogs.Log = logUpdate;
                        classLogs.IP = _userBO.IP;

                        oLogs.Insert(classLogs);
                    }
                    catch { }
                    #endregion
                }

                return ret;
            }

            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Returns every row of the user's company as a raw DataTable, highest id first, since
        /// ORDER BY 1 refers to the first selected column, the id.
        /// </summary>
        public DataTable SelectDataByEmpresaID()
        {
            ErrorComando ret = null;
            if (_userBO == null) return null;
            ret = new ErrorComando();

            string sql = $@"
				SELECT NFSeCampinas_RPSRemessaAlertasRetornoID, GUID, NFSeCampinas_RPSRemessaID, AlertaItem, Codigo, Descricao, InscricaoPrestador, SerieRPS, NumeroLote, NumeroRPS, DataEmissaoRPS, RazaoSocialPrestador, DataCadastro
				FROM NFSeCampinas_RPSRemessaAlertasRetorno WITH (NOLOCK) 
				where EmpresaID = @EmpresaID order by 1 desc";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

            return _cn.ExecutaSelect(ref ret);
        }

        /// <summary>
        /// Serves one page of a server-side table request: it builds a filter from the Ativo and id
        /// columns, adds sorting and OFFSET/FETCH paging from datatable, maps the rows and writes
        /// recordsTotal and recordsFiltered back into datatable. The list is empty rather than null
        /// when the query fails or finds nothing, and then the counters keep their previous values.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessaAlertasRetorno> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessaAlertasRetorno> ret = null;
            if (_userBO == null) return ret;

            ret = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessaAlertasRetorno>();

            StringBuilder sql = new StringBuilder();

            #region where
            // where first holds the raw Ativo search text and is later replaced by the SQL
            // fragment built from it.
            string where = "";
            string[] valoresAtivo = new string[0];
            var parametrosAtivo = new List<string>();
            // If the Ativo column's search value, read through GetValue, is "1,0", it becomes
            // @Ativo0 and @Ativo1, giving AND Ativo in (@Ativo0,@Ativo1); the values themselves
            // are bound later and never placed in the SQL text.
            var colAtivo = datatable.columns.Find(x => x.data == "Ativo");
            if (colAtivo != null)
            {
                if (!string.IsNullOrEmpty(colAtivo.search.value))
                {
                    where = string.Join(",", new[] { colAtivo.search.value.GetValue("") });
                }
            }
            // An empty search leaves parametrosAtivo empty, so no Ativo condition is added.
            if (!string.IsNullOrEmpty(where))
            {
                valoresAtivo = where.Split(',');
                for (int i = 0; i < valoresAtivo.Length; i++)
                {
                    parametrosAtivo.Add("@Ativo" + i);
                }
            }
            where = parametrosAtivo.Count == 0 ? "" : " AND Ativo in (" + string.Join(",", parametrosAtivo) + ")";
            // Shared FROM/WHERE text used by both the count and the page query so both see the
            // same filter. The id parameter is always sent as a string, empty when nothing is
            // typed; an empty value gives LIKE '%%', which matches every id, and "12" matches ids
            // such as 12, 120 or 512.
            string innerJoin = $@"
       FROM NFSeCampinas_RPSRemessaAlertasRetorno WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                {where}
                                AND (@NFSeCampinas_RPSRemessaAlertasRetornoID IS NULL OR NFSeCampinas_RPSRemessaAlertasRetornoID LIKE '%' + @NFSeCampinas_RPSRemessaAlertasRetornoID + '%' )
                                ";
            #endregion

            // O "retona quantidade total" está numa condição para ocorrer apenas uma vez no datatable,
            // na interface o "recordsTotal" deve ser alimentado pelo primeiro Select e utilizado no demais
            // Caso a rotina não execute o select para a quantidade total, o datatable não recarergará a 
            // paginação como desejado.            
            if (datatable.recordsTotal == 0)
            {
                // The total is counted only when recordsTotal is 0, meaning the first request;
                // later requests reuse the total the client sends back, which is written into the
                // SELECT as a literal number.
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");                
                sql.AppendLine(innerJoin + "); ");
            }

            #region Primeira consulta - Quantidade Total e Resultados
            // QuantidadeTotal is the count of the filtered set and Resultados, COUNT_BIG(1)
            // OVER(), counts the rows the WHERE matched before OFFSET/FETCH, so every row of the
            // page carries both: with 250 matches and length 10, ten rows each show Resultados
            // 250.
            sql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                NFSeCampinas_RPSRemessaAlertasRetornoID, GUID, NFSeCampinas_RPSRemessaID, AlertaItem, Codigo, Descricao, InscricaoPrestador, SerieRPS, NumeroLote, NumeroRPS, DataEmissaoRPS, RazaoSocialPrestador, DataCadastro 
                ");
            sql.AppendLine(innerJoin);
            #endregion

            // Only the first sort instruction of the request is used.
            if (datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                // order.column indexes datatable.columns, so it must point at a column that is
                // present in the request.
                var colunaOrdenacao = datatable.columns[order.column];
                string campoOrdenacao = colunaOrdenacao.data;
                // The GUID column is sorted by id instead.
                if (colunaOrdenacao.data == "GUID")
                {
                    campoOrdenacao = "NFSeCampinas_RPSRemessaAlertasRetornoID";
                }

                string[] camposOrdenacao = { "NFSeCampinas_RPSRemessaAlertasRetornoID", "NFSeCampinas_RPSRemessaID", "AlertaItem", "Codigo", "Descricao", "InscricaoPrestador", "SerieRPS", "NumeroLote", "NumeroRPS", "DataEmissaoRPS", "RazaoSocialPrestador", "DataCadastro", "Ativo" };
                // Column names go into the SQL text directly, so any name outside this list falls
                // back to the id; the direction becomes ASC only for "asc" in any letter case and
                // DESC for anything else.
                if (!camposOrdenacao.Contains(campoOrdenacao))
                {
                    campoOrdenacao = "NFSeCampinas_RPSRemessaAlertasRetornoID";
                }
                string direcaoOrdenacao = string.Equals(order.dir, "ASC", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

                sql.AppendLine($"ORDER BY {campoOrdenacao} {direcaoOrdenacao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // OFFSET/FETCH needs an ORDER BY, so one is appended on both branches.
                sql.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = sql.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // start and length come from the request: start 20 with length 10 returns rows 21 to
            // 30 of the sorted set.
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null && !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() ?? "" : "");
            // The request must contain a column whose data is the id field; a null search value is
            // sent as an empty string, otherwise the trimmed text is sent.
            _cn.ComandoSQL.Parameters.AddWithValue("@NFSeCampinas_RPSRemessaAlertasRetornoID", datatable.columns.Find(x => x.data == "NFSeCampinas_RPSRemessaAlertasRetornoID").search.value == null ? "" : datatable.columns.Find(x => x.data == "NFSeCampinas_RPSRemessaAlertasRetornoID").search.value.Trim() ?? "");
            // Binds each Ativo value by index; valoresAtivo and parametrosAtivo have the same
            // length because both come from the same split.
            for (int i = 0; i < parametrosAtivo.Count; i++)
            {
                _cn.ComandoSQL.Parameters.AddWithValue(parametrosAtivo[i], valoresAtivo[i].Trim());
            }

            ErrorComando retComando = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retComando);
            if (retComando.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    var item = new SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessaAlertasRetorno();
                    item.NFSeCampinas_RPSRemessaAlertasRetornoID = long.Parse(dr["NFSeCampinas_RPSRemessaAlertasRetornoID"].ToString());
                    item.GUID = Guid.Parse(dr["GUID"].ToString());
                    item.NFSeCampinas_RPSRemessaID = (long)dr["NFSeCampinas_RPSRemessaID"];
                    item.AlertaItem = (int)dr["AlertaItem"];
                    // A nullable column is recognised by ToString returning an empty string, which
                    // is what DBNull gives; otherwise the cast unboxes the stored value, so the
                    // column type must be exactly int.
                    item.Codigo = dr["Codigo"].ToString() == "" ? null : (int?)dr["Codigo"];
                    item.Descricao = dr["Descricao"].ToString();
                    item.InscricaoPrestador = dr["InscricaoPrestador"].ToString();
                    item.SerieRPS = dr["SerieRPS"].ToString();
                    item.NumeroLote = (long)dr["NumeroLote"];
                    item.NumeroRPS = dr["NumeroRPS"].ToString() == "" ? null : (long?)dr["NumeroRPS"];
                    item.DataEmissaoRPS = dr["DataEmissaoRPS"].ToString() == "" ? null : (DateTime?)dr["DataEmissaoRPS"];
                    item.RazaoSocialPrestador = dr["RazaoSocialPrestador"].ToString();
                    item.DataCadastro = (DateTime)dr["DataCadastro"];

                    ret.Add(item);
                }
                // The counters come from the first row because every row carries the same values;
                // 0L is passed as the default for GetValue.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>(0L);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>(0L);
            }

            return ret;
        }

        /// <summary>
        /// Returns the row with this id, or null when none matches, the query fails or no user is
        /// set; the mapping is the same as in SelectByGUID.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessaAlertasRetorno SelectByID(long NFSeCampinas_RPSRemessaAlertasRetornoID)
        {
            ErrorComando ret = null;
            if (_userBO == null) return null;
            ret = new ErrorComando();

            string sql = $@"
				SELECT NFSeCampinas_RPSRemessaAlertasRetornoID, GUID, NFSeCampinas_RPSRemessaID, AlertaItem, Codigo, Descricao, InscricaoPrestador, SerieRPS, NumeroLote, NumeroRPS, DataEmissaoRPS, RazaoSocialPrestador, DataCadastro 
			    FROM NFSeCampinas_RPSRemessaAlertasRetorno WITH (NOLOCK)  
				WHERE NFSeCampinas_RPSRemessaAlertasRetornoID = @NFSeCampinas_RPSRemessaAlertasRetornoID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaAlertasRetornoID", NFSeCampinas_RPSRemessaAlertasRetornoID));

            var dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                var item = new SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessaAlertasRetorno();
                item.NFSeCampinas_RPSRemessaAlertasRetornoID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSRemessaAlertasRetornoID"].ToString());
                item.GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString());
                item.NFSeCampinas_RPSRemessaID = (long)dt.Rows[0]["NFSeCampinas_RPSRemessaID"];
                item.AlertaItem = (int)dt.Rows[0]["AlertaItem"];
                // Codigo, NumeroRPS and DataEmissaoRPS may be NULL in the table and map to null;
                // the other casts assume the column holds a value.
                item.Codigo = dt.Rows[0]["Codigo"].ToString() == "" ? null : (int?)dt.Rows[0]["Codigo"];
                item.Descricao = dt.Rows[0]["Descricao"].ToString();
                item.InscricaoPrestador = dt.Rows[0]["InscricaoPrestador"].ToString();
                item.SerieRPS = dt.Rows[0]["SerieRPS"].ToString();
                item.NumeroLote = (long)dt.Rows[0]["NumeroLote"];
                item.NumeroRPS = dt.Rows[0]["NumeroRPS"].ToString() == "" ? null : (long?)dt.Rows[0]["NumeroRPS"];
                item.DataEmissaoRPS = dt.Rows[0]["DataEmissaoRPS"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataEmissaoRPS"];
                item.RazaoSocialPrestador = dt.Rows[0]["RazaoSocialPrestador"].ToString();
                item.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                return item;
            }

            return null;
        }

        /// <summary>
        /// Used by Delete and Update to read the current row before they change it; only the first
        /// returned row is mapped, and null means no row has this GUID.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessaAlertasRetorno SelectByGUID(Guid GUID)
        {
            ErrorComando ret = null;
            if (_userBO == null) return null;
            ret = new ErrorComando();

            string sql = $@"
				SELECT NFSeCampinas_RPSRemessaAlertasRetornoID, GUID, NFSeCampinas_RPSRemessaID, AlertaItem, Codigo, Descricao, InscricaoPrestador, SerieRPS, NumeroLote, NumeroRPS, DataEmissaoRPS, RazaoSocialPrestador, DataCadastro 
				FROM NFSeCampinas_RPSRemessaAlertasRetorno WITH (NOLOCK) 
				WHERE GUID = @GUID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            var dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                var item = new SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessaAlertasRetorno();
                item.NFSeCampinas_RPSRemessaAlertasRetornoID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSRemessaAlertasRetornoID"].ToString());
                item.GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString());
                item.NFSeCampinas_RPSRemessaID = (long)dt.Rows[0]["NFSeCampinas_RPSRemessaID"];
                item.AlertaItem = (int)dt.Rows[0]["AlertaItem"];
                item.Codigo = dt.Rows[0]["Codigo"].ToString() == "" ? null : (int?)dt.Rows[0]["Codigo"];
                item.Descricao = dt.Rows[0]["Descricao"].ToString();
                item.InscricaoPrestador = dt.Rows[0]["InscricaoPrestador"].ToString();
                item.SerieRPS = dt.Rows[0]["SerieRPS"].ToString();
                item.NumeroLote = (long)dt.Rows[0]["NumeroLote"];
                item.NumeroRPS = dt.Rows[0]["NumeroRPS"].ToString() == "" ? null : (long?)dt.Rows[0]["NumeroRPS"];
                item.DataEmissaoRPS = dt.Rows[0]["DataEmissaoRPS"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataEmissaoRPS"];
                item.RazaoSocialPrestador = dt.Rows[0]["RazaoSocialPrestador"].ToString();
                item.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                return item;
            }

            return null;
        }

        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessaAlertasRetorno> SelectListByXYZ(object XYZ)
        {
            ErrorComando ret = null;
            if (_userBO == null) return null;
            ret = new ErrorComando();

            string sql = $@"
				SELECT NFSeCampinas_RPSRemessaAlertasRetornoID, GUID, NFSeCampinas_RPSRemessaID, AlertaItem, Codigo, Descricao, InscricaoPrestador, SerieRPS, NumeroLote, NumeroRPS, DataEmissaoRPS, RazaoSocialPrestador, DataCadastro, 
			    FROM NFSeCampinas_RPSRemessaAlertasRetorno WITH (NOLOCK) 
				WHERE XYZ = @XYZ";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            var dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                var lista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessaAlertasRetorno>();
                foreach (DataRow dr in dt.Rows)
                {
                    var item = new SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessaAlertasRetorno();
                    item.NFSeCampinas_RPSRemessaAlertasRetornoID = long.Parse(dr["NFSeCampinas_RPSRemessaAlertasRetornoID"].ToString());
                    item.GUID = Guid.Parse(dr["GUID"].ToString());
                    item.NFSeCampinas_RPSRemessaID = (long)dr["NFSeCampinas_RPSRemessaID"];
                    item.AlertaItem = (int)dr["AlertaItem"];
                    item.Codigo = dr["Codigo"].ToString() == "" ? null : (int?)dr["Codigo"];
                    item.Descricao = dr["Descricao"].ToString();
                    item.InscricaoPrestador = dr["InscricaoPrestador"].ToString();
                    item.SerieRPS = dr["SerieRPS"].ToString();
                    item.NumeroLote = (long)dr["NumeroLote"];
                    item.NumeroRPS = dr["NumeroRPS"].ToString() == "" ? null : (long?)dr["NumeroRPS"];
                    item.DataEmissaoRPS = dr["DataEmissaoRPS"].ToString() == "" ? null : (DateTime?)dr["DataEmissaoRPS"];
                    item.RazaoSocialPrestador = dr["RazaoSocialPrestador"].ToString();
                    item.DataCadastro = (DateTime)dr["DataCadastro"];
                    lista.Add(item);
                }
                return lista;
            }

            return null;
        }

        /// <summary>
        /// Returns all alerts whose NFSeCampinas_RPSRemessaID equals the argument, or null instead
        /// of an empty list when there are none, so callers must check for null before iterating.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessaAlertasRetorno> SelectListByNFSeRPSRetornoID(long NFSeRetornoID)
        {
            ErrorComando ret = null;
            if (_userBO == null) return null;
            ret = new ErrorComando();

            string sql = $@"
				SELECT NFSeCampinas_RPSRemessaAlertasRetornoID, GUID, NFSeCampinas_RPSRemessaID, AlertaItem, Codigo, Descricao,
                InscricaoPrestador, SerieRPS, NumeroLote, NumeroRPS, DataEmissaoRPS, RazaoSocialPrestador, DataCadastro 
			    FROM NFSeCampinas_RPSRemessaAlertasRetorno WITH (NOLOCK) 
				WHERE NFSeCampinas_RPSRemessaID = @NFSeCampinas_RPSRemessaID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", NFSeRetornoID));

            var dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                var lista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessaAlertasRetorno>();
                foreach (DataRow dr in dt.Rows)
                {
                    var item = new SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessaAlertasRetorno();
                    item.NFSeCampinas_RPSRemessaAlertasRetornoID = long.Parse(dr["NFSeCampinas_RPSRemessaAlertasRetornoID"].ToString());
                    item.GUID = Guid.Parse(dr["GUID"].ToString());
                    item.NFSeCampinas_RPSRemessaID = (long)dr["NFSeCampinas_RPSRemessaID"];
                    item.AlertaItem = (int)dr["AlertaItem"];
                    item.Codigo = dr["Codigo"].ToString() == "" ? null : (int?)dr["Codigo"];
                    item.Descricao = dr["Descricao"].ToString();
                    item.InscricaoPrestador = dr["InscricaoPrestador"].ToString();
                    item.SerieRPS = dr["SerieRPS"].ToString();
                    item.NumeroLote = (long)dr["NumeroLote"];
                    item.NumeroRPS = dr["NumeroRPS"].ToString() == "" ? null : (long?)dr["NumeroRPS"];
                    item.DataEmissaoRPS = dr["DataEmissaoRPS"].ToString() == "" ? null : (DateTime?)dr["DataEmissaoRPS"];
                    item.RazaoSocialPrestador = dr["RazaoSocialPrestador"].ToString();
                    item.DataCadastro = (DateTime)dr["DataCadastro"];
                    lista.Add(item);
                }
                return lista;
            }

            return null;
        }
        /// <summary>
        /// Nome is the id as text and a null value leaves the quotes empty; for id 42 the result is
        /// NFSeCampinas_RPSRemessaAlertasRetorno '42' excluído.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder sbLog = new StringBuilder();

            sbLog.Append(strItem + " '" + Nome + "' excluído.");

            return sbLog.ToString();
        }

        /// <summary>
        /// Same format as the delete text; for id 42 it ends in '42' inserido.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder sbLog = new StringBuilder();

            sbLog.Append(strItem + " '" + Nome + "' inserido.");

            return sbLog.ToString();
        }

        /// <summary>
        /// Adds one line per differing field, each ending in a newline, and puts a header with
        /// NEW's id in front only if at least one field differs, so identical objects give an empty
        /// string. For AlertaItem changed from 1 to 2 the text is the header, then AlertaItem do
        /// nfsecampinas_rpsremessaalertasretorno alterado de '1' para '2'.
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessaAlertasRetorno OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessaAlertasRetorno NEW)
        {
            StringBuilder sbLog = new StringBuilder();

            // When called from Update, OLD was read by NEW's GUID, so this branch only fires if
            // the caller passes objects from elsewhere.
            if (OLD.GUID != NEW.GUID)
            {
                sbLog.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID + "' para '" + NEW.GUID + "'.\n");
            }
            if (OLD.NFSeCampinas_RPSRemessaID != NEW.NFSeCampinas_RPSRemessaID)
            {
                sbLog.Append("NFSeCampinas_RPSRemessaID do " + strItem.ToLower() + " alterado de '" + OLD.NFSeCampinas_RPSRemessaID + "' para '" + NEW.NFSeCampinas_RPSRemessaID + "'.\n");
            }
            if (OLD.AlertaItem != NEW.AlertaItem)
            {
                sbLog.Append("AlertaItem do " + strItem.ToLower() + " alterado de '" + OLD.AlertaItem + "' para '" + NEW.AlertaItem + "'.\n");
            }
            // Nullable fields use the lifted != operator, so null against a value counts as a
            // change and the null side prints as empty quotes.
            if (OLD.Codigo != NEW.Codigo)
            {
                sbLog.Append("Codigo do " + strItem.ToLower() + " alterado de '" + OLD.Codigo + "' para '" + NEW.Codigo + "'.\n");
            }
            if (OLD.Descricao != NEW.Descricao)
            {
                sbLog.Append("Descricao do " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");
            }
            if (OLD.InscricaoPrestador != NEW.InscricaoPrestador)
            {
                sbLog.Append("InscricaoPrestador do " + strItem.ToLower() + " alterado de '" + OLD.InscricaoPrestador + "' para '" + NEW.InscricaoPrestador + "'.\n");
            }
            if (OLD.SerieRPS != NEW.SerieRPS)
            {
                sbLog.Append("SerieRPS do " + strItem.ToLower() + " alterado de '" + OLD.SerieRPS + "' para '" + NEW.SerieRPS + "'.\n");
            }
            if (OLD.NumeroLote != NEW.NumeroLote)
            {
                sbLog.Append("NumeroLote do " + strItem.ToLower() + " alterado de '" + OLD.NumeroLote + "' para '" + NEW.NumeroLote + "'.\n");
            }
            if (OLD.NumeroRPS != NEW.NumeroRPS)
            {
                sbLog.Append("NumeroRPS do " + strItem.ToLower() + " alterado de '" + OLD.NumeroRPS + "' para '" + NEW.NumeroRPS + "'.\n");
            }
            // Dates print through the current culture's default DateTime format, so the log text
            // depends on the server's culture.
            if (OLD.DataEmissaoRPS != NEW.DataEmissaoRPS)
            {
                sbLog.Append("DataEmissaoRPS do " + strItem.ToLower() + " alterado de '" + OLD.DataEmissaoRPS + "' para '" + NEW.DataEmissaoRPS + "'.\n");
            }
            if (OLD.RazaoSocialPrestador != NEW.RazaoSocialPrestador)
            {
                sbLog.Append("RazaoSocialPrestador do " + strItem.ToLower() + " alterado de '" + OLD.RazaoSocialPrestador + "' para '" + NEW.RazaoSocialPrestador + "'.\n");
            }
            if (OLD.DataCadastro != NEW.DataCadastro)
            {
                sbLog.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro + "' para '" + NEW.DataCadastro + "'.\n");
            }

            // The header is inserted at position 0 after all field lines are known, which keeps an
            // unchanged object's result empty.
            if (sbLog.ToString() != "")
            {
                sbLog.Insert(0, strItem + " '" + NEW.NFSeCampinas_RPSRemessaAlertasRetornoID + "' alterado:\n");
            }

            return sbLog.ToString();
        }
    }
}
