/*
 * Reads and writes rows of the NFModelo5565_itens_Declaracao_Importacao table through one
 * Connection held per instance, and adds an audit entry to Logs after each insert, update or
 * delete that reports affected rows or returns the new ID. Every public method first checks the
 * UsuarioBO given to the constructor; without it, the method returns null or an ErrorComando with
 * LinhasAfetadas -1, and no SQL runs. Each method sets CommandText and adds parameters on the
 * shared _cn.ComandoSQL. Delete and Update first run SelectByGUID on that same command to read the
 * stored row, and only then prepare their own statement. The private getLog helpers build the log
 * text from the stored or incoming values before the change is made.
 */
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565 {
    /// <summary>
    /// One instance pairs one user context with one Connection, and every method reuses that
    /// connection's ComandoSQL, so the calls on an instance run against the same command object one
    /// after another.
    /// </summary>
    public class NFModelo5565_itens_Declaracao_Importacao {
        /// <summary>
        /// Created once in the constructor; its ComandoSQL gets CommandText and parameters from
        /// each method before ExecutaComando or ExecutaSelect runs it.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Supplies EmpresaID, UserID and IP to the queries and the log entries; when null, every
        /// public method exits before touching the database.
        /// </summary>
        private SyriVia.BusinessObject.UsuarioBO _userBO;

        /// <summary>
        /// Set to 0 at the start of each Insert and to the new row's ID when the insert returns
        /// one, so after a failed insert _ID reads 0.
        /// </summary>
        private Int64 _id;
        public Int64 _ID {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Label placed at the start of every log message built by the getLog helpers; getLogUpdate
        /// also lowercases it inside each per-field line.
        /// </summary>
        string strItem = "NFModelo5565_itens_Declaracao_Importacao";

        /// <summary>
        /// Inicializa a classe. Sem UsuarioBO as ações não são executadas e retornam erro ou null.
        /// </summary>
        public NFModelo5565_itens_Declaracao_Importacao(SyriVia.BusinessObject.UsuarioBO userBO = null) {
            this._cn = new Connection();
            this._userBO = userBO;
        }

        /// <summary>
        /// Ação que exclui um NFModelo5565_itens_Declaracao_Importacao pelo GUID.
        /// </summary>
        /// <param name="GUID">GUID do NFModelo5565_itens_Declaracao_Importacao.</param>
        /// <returns>Retorna ErrorComando com o status e messagem da ação.</returns>
        public ErrorComando Delete(Guid GUID) {
            if (_userBO != null) {
                // The row is read before the DELETE so its NumeroDI and ID are still available for
                // the log, which means the GUID must match an existing row because grupo's fields
                // are read below.
                var grupo = SelectByGUID(GUID);

                // Built now from the stored NumeroDI, because the row no longer exists once the
                // DELETE has run.
                var log = getLogDelete(grupo.NumeroDI);

                var SQL = string.Format(
@"DELETE FROM NFModelo5565_itens_Declaracao_Importacao WHERE @GUID = GUID"
                );

                this._cn.ComandoSQL.CommandText = SQL;
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                // ExecutaComando reports the number of deleted rows in LinhasAfetadas; 0 means no
                // row had this GUID, and then no log entry is written.
                ErrorComando ret = _cn.ExecutaComando();
                if (ret.LinhasAfetadas > 0) {
                    // Any exception while writing the log is swallowed, so the returned ret
                    // reflects only the DELETE itself.
                    try {
                        var objLog = new SyriVia.Classes.AcessoDados.Logs();
                        // The log accessor is built with a null UsuarioBO; the user's company, ID
                        // and IP are copied onto objLog instead.
                        var objAcessoBanco = new AcessoBanco.Logs(null);
                        objLog.EmpresaID = this._userBO.EmpresaID.Value;
                        objLog.CadastroID = this._userBO.UserID.Value;
                        // The logged ID is the one read before the delete, since the row can no
                        // longer be queried.
                        objLog.IDTabela = grupo.ID;
                        objLog.Tabela = "NFModelo5565_itens_Declaracao_Importacao";
                        objLog.Tela = "NFModelo5565_itens_Declaracao_Importacao";
                        objLog.Log = log;
                        objLog.IP = _userBO.IP;
                        objAcessoBanco.Insert(objLog);
                    } catch {
                    }
                }
                return ret;
            }
            // LinhasAfetadas -1 sets this refusal apart from a statement that ran and matched no
            // row, which reports 0.
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Ação que insere NFModelo5565_itens_Declaracao_Importacao.
        /// </summary>
        /// <param name="classe">NFModelo5565_itens_Declaracao_Importacao.</param>
        /// <returns>Retorna ErrorComando com o status e messagem da ação.</returns>

        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao classe) {
            if (_userBO != null) {
                // The caller's NumeroDI names the row in the insert log; the text is built before
                // the insert runs.
                var log = getLogInsert(classe.NumeroDI);

                // The INSERT text goes through Utils.Get_InsertSQL_DBCCCHECKIDENT together with
                // the table name and the column name ID. The OUTPUT clause makes the statement
                // return the generated ID and GUID as a one-row result, which is why ExecutaSelect
                // is used below instead of ExecutaComando.
                var SQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_itens_Declaracao_Importacao", "ID", string.Format(
@"
					INSERT INTO NFModelo5565_itens_Declaracao_Importacao 
					(NFItenID, NotaFiscalID, NumeroDI, DataDI, LocalDesembaraco, UFDesembaraco, DataDesembaraco, ViaTransporte, 
					ValorAFRMM, TipoIntermedio, CNPJ, UFTerceiro, Exportador, CadastroID) 
					OUTPUT INSERTED.ID, INSERTED.GUID 
					VALUES 
					(@NFItenID, @NotaFiscalID, @NumeroDI, @DataDI, @LocalDesembaraco, @UFDesembaraco, @DataDesembaraco, @ViaTransporte, 
					@ValorAFRMM, @TipoIntermedio, @CNPJ, @UFTerceiro, @Exportador, @CadastroID)"
                ));

                this._cn.ComandoSQL.CommandText = SQL;
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", classe.NFItenID));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroDI", classe.NumeroDI));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataDI", classe.DataDI));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@LocalDesembaraco", classe.LocalDesembaraco));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@UFDesembaraco", classe.UFDesembaraco));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataDesembaraco", classe.DataDesembaraco));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ViaTransporte", classe.ViaTransporte));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorAFRMM", classe.ValorAFRMM));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoIntermedio", classe.TipoIntermedio));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", classe.CNPJ));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@UFTerceiro", classe.UFTerceiro));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Exportador", classe.Exportador));
                // CadastroID always comes from the current user, so whatever classe.CadastroID
                // holds is not written; UserID must have a value, or reading .Value throws
                // InvalidOperationException.
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (Int64)this._userBO.UserID.Value));
                _id = 0;
                ErrorComando ret = new ErrorComando();
                // ExecutaSelect fills ret through ref with the status and message, and returns the
                // OUTPUT row in retSelect.
                DataTable retSelect = _cn.ExecutaSelect(ref ret);
                // Success alone is not enough: the ID and GUID are read, and the log is written,
                // only when the OUTPUT row actually came back.
                if (ret.Success && retSelect != null && retSelect.Rows.Count > 0) {
                    _id = Int64.Parse(retSelect.Rows[0]["ID"].ToString());
                    // classe is updated in place, so after a successful call the caller's object
                    // carries the database ID and GUID; DataCadastro is not read back.
                    classe.ID = Int64.Parse(retSelect.Rows[0]["ID"].ToString());
                    classe.GUID = (Guid)retSelect.Rows[0]["GUID"];
                    // As in Delete, a failure while writing the log is ignored and does not change
                    // ret.
                    try {
                        var objLog = new SyriVia.Classes.AcessoDados.Logs();
                        var objAcessoBanco = new AcessoBanco.Logs(null);
                        objLog.EmpresaID = this._userBO.EmpresaID.Value;
                        objLog.CadastroID = this._userBO.UserID.Value;
                        objLog.IDTabela = classe.ID;
                        objLog.Tabela = "NFModelo5565_itens_Declaracao_Importacao";
                        objLog.Tela = "NFModelo5565_itens_Declaracao_Importacao";
                        objLog.Log = log;
                        objLog.IP = _userBO.IP;
                        objAcessoBanco.Insert(objLog);
                    } catch {
                    }
                }
                return ret;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Ação que altera NFModelo5565_itens_Declaracao_Importacao.
        /// </summary>
        /// <param name="classe">NFModelo5565_itens_Declaracao_Importacao.</param>
        /// <returns>Retorna ErrorComando com o status e messagem da ação.</returns>

        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao classe) {
            if (_userBO != null) {
                // The stored row is fetched by GUID before the UPDATE so getLogUpdate can compare
                // old and new values; the GUID must match an existing row because BUSCA's fields
                // are read.
                var BUSCA = SelectByGUID(classe.GUID);
                var log = getLogUpdate(BUSCA, classe);

                // Only the declaration fields are written: NFItenID, NotaFiscalID, CadastroID and
                // DataCadastro keep the values stored at insert, whatever classe carries.
                var SQL = string.Format(
@"
						UPDATE NFModelo5565_itens_Declaracao_Importacao SET 
						NumeroDI = @NumeroDI, 
						DataDI = @DataDI, 
						LocalDesembaraco = @LocalDesembaraco, 
						UFDesembaraco = @UFDesembaraco, 
						DataDesembaraco = @DataDesembaraco, 
						ViaTransporte = @ViaTransporte, 
						ValorAFRMM = @ValorAFRMM, 
						TipoIntermedio = @TipoIntermedio, 
						CNPJ = @CNPJ, 
						UFTerceiro = @UFTerceiro, 
						Exportador = @Exportador 
						WHERE GUID = @GUID"
                );

                this._cn.ComandoSQL.CommandText = SQL;
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroDI", classe.NumeroDI));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataDI", classe.DataDI));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@LocalDesembaraco", classe.LocalDesembaraco));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@UFDesembaraco", classe.UFDesembaraco));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataDesembaraco", classe.DataDesembaraco));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ViaTransporte", classe.ViaTransporte));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorAFRMM", classe.ValorAFRMM));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoIntermedio", classe.TipoIntermedio));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", classe.CNPJ));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@UFTerceiro", classe.UFTerceiro));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Exportador", classe.Exportador));
                // LinhasAfetadas 0 means no row matched classe.GUID, and the log is skipped. SQL
                // Server counts a matched row as affected even when no value changed, and in that
                // case the log text from getLogUpdate is an empty string.
                ErrorComando ret = _cn.ExecutaComando();
                if (ret.LinhasAfetadas > 0) {
                    try {
                        var objLog = new SyriVia.Classes.AcessoDados.Logs();
                        var objAcessoBanco = new AcessoBanco.Logs(null);
                        objLog.EmpresaID = this._userBO.EmpresaID.Value;
                        objLog.CadastroID = this._userBO.UserID.Value;
                        // The logged ID comes from the stored row read by GUID, not from classe.
                        objLog.IDTabela = BUSCA.ID;
                        objLog.Tabela = "NFModelo5565_itens_Declaracao_Importacao";
                        objLog.Tela = "NFModelo5565_itens_Declaracao_Importacao";
                        objLog.Log = log;
                        objLog.IP = _userBO.IP;
                        objAcessoBanco.Insert(objLog);
                    } catch {
                    }
                }
                return ret;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Ação que retorna os NFModelo5565_itens_Declaracao_Importacao conforme filtros informados e agrupados em páginas.
        /// </summary>
        /// <param name="datatable">BusinessObject.DataTableAjaxPostModelBO com os filtros informados.</param>
        /// <returns>Retorna uma lista List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao>.</returns>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao> SelectDataToDatatable(DataTableAjaxPostModelBO datatable) {
            // Null here means only that no user was given; a failed query or an empty page returns
            // the empty list created below.
            if (this._userBO == null) return null;
            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao> objRetorno = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao>();

            System.Text.StringBuilder sbSubSQL = new System.Text.StringBuilder();

            // strAtivo stays empty when the request has no Ativo column or its search value is
            // empty, and then no Ativo condition is added to the WHERE.
            String strAtivo = "";
            if (datatable.columns.Find(x => x.data == "Ativo") != null) {
                if (!String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value)) {
                    // The search value is a comma-separated list, and each trimmed item becomes
                    // its own parameter, so the list can go into an IN clause without putting
                    // values into the SQL text. Example: "1, 0" yields @Ativo0 = "1" and @Ativo1 =
                    // "0", and the condition AND Ativo in (@Ativo0,@Ativo1).
                    string[] valoresAtivo = datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("").Split(',');
                    List<string> parametrosAtivo = new List<string>();
                    for (int i = 0; i < valoresAtivo.Length; i++) {
                        parametrosAtivo.Add("@Ativo" + i);
                        this._cn.ComandoSQL.Parameters.AddWithValue("@Ativo" + i, valoresAtivo[i].Trim());
                    }
                    strAtivo = string.Join(",", parametrosAtivo);
                }
            }
            strAtivo = string.IsNullOrEmpty(strAtivo) ? "" : " AND Ativo in (" + strAtivo + ")";

            // Holds the FROM and WHERE shared by the count and the page query, so both see the
            // same filters. Rows are limited to the user's company through their NotaFiscalID
            // appearing in NFModelo5565 under @EmpresaID. With @NumeroDI set to an empty string,
            // the LIKE pattern becomes '%%', which matches every non-null NumeroDI.
            string strFROM =
@"       FROM NFModelo5565_itens_Declaracao_Importacao WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                " + strAtivo + @"
                                AND (@NumeroDI IS NULL OR NumeroDI LIKE '%' + @NumeroDI + '%' )
                                ";
            // When recordsTotal is 0, the filtered rows are counted into @QuantidadeTotal. Any
            // other value is written into the SELECT as a number literal instead, and no COUNT
            // runs.
            if (datatable.recordsTotal == 0) {
                sbSubSQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sbSubSQL.AppendLine(strFROM + "); ");
            }

            // COUNT_BIG(1) OVER() is computed over every row that passes the WHERE, before
            // OFFSET/FETCH trims the page, so Resultados is the filtered count and not the page
            // size. Example: 57 matching rows with @Length 10 return ten rows, each carrying
            // Resultados 57.
            sbSubSQL.AppendLine(
@"
				SELECT " + (datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString()) + @" AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NFItenID, NotaFiscalID, NumeroDI, DataDI, LocalDesembaraco, UFDesembaraco, DataDesembaraco, ViaTransporte, ValorAFRMM, TipoIntermedio, CNPJ, UFTerceiro, Exportador, CadastroID, DataCadastro 
                " + strFROM
            );

            // Only the first sort entry is used, and its column index picks an entry of
            // datatable.columns, so ord.column must be a valid index there.
            if (datatable.order.Count > 0) {
                BusinessObject.Order ord = datatable.order[0];
                BusinessObject.Column col = datatable.columns[ord.column];
                string colData = col.data;
                // A sort on the GUID column is turned into a sort on ID.
                if (col.data == "GUID") colData = "ID";
                string[] colunasPermitidas = { "ID", "NFItenID", "NotaFiscalID", "NumeroDI", "DataDI", "LocalDesembaraco", "UFDesembaraco", "DataDesembaraco", "ViaTransporte", "ValorAFRMM", "TipoIntermedio", "CNPJ", "UFTerceiro", "Exportador", "CadastroID", "DataCadastro" };
                // The column name goes into the SQL text as written, so any name outside this list
                // falls back to ID.
                if (Array.IndexOf(colunasPermitidas, colData) < 0) colData = "ID";
                // ASC only when dir is "asc" in any letter case; anything else, null included,
                // gives DESC.
                string direcao = ord.dir != null && ord.dir.ToUpper() == "ASC" ? "ASC" : "DESC";
                // Paging example: @Start 20 and @Length 10 skip 20 sorted rows and return rows 21
                // to 30.
                sbSubSQL.AppendLine("ORDER BY " + colData + " " + direcao + " OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            } else {
                // SQL Server accepts OFFSET/FETCH only after an ORDER BY, so an ORDER BY on
                // select-list position 1 is still emitted when no sort is requested.
                sbSubSQL.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            this._cn.ComandoSQL.CommandText = sbSubSQL.ToString();
            // EmpresaID is passed as it stands on UsuarioBO and scopes the subquery on
            // NFModelo5565.
            this._cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", this._userBO.EmpresaID);
            this._cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            this._cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            this._cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null && !String.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "");
            // The request must include a column whose data is NumeroDI, because Find's result is
            // used directly here; a null search value becomes an empty string.
            this._cn.ComandoSQL.Parameters.AddWithValue("@NumeroDI", datatable.columns.Find(x => x.data == "NumeroDI").search.value == null ? "" : datatable.columns.Find(x => x.data == "NumeroDI").search.value.Trim());

            ErrorComando retorno = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref retorno);
            // Columns read with a direct cast must hold non-null values whose CLR type is exactly
            // the cast type (Int64, DateTime, decimal, Int32), or the cast throws. Columns read
            // with ToString turn DBNull into an empty string.
            if (retorno.Success && dt != null && dt.Rows.Count > 0) {
                foreach (System.Data.DataRow dr in dt.Rows) {
                    var classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao();
                    classe.ID = Int64.Parse(dr["ID"].ToString());
                    classe.GUID = (Guid)dr["GUID"];
                    classe.NFItenID = (Int64)dr["NFItenID"];
                    classe.NotaFiscalID = (Int64)dr["NotaFiscalID"];
                    classe.NumeroDI = dr["NumeroDI"].ToString();
                    classe.DataDI = (DateTime)dr["DataDI"];
                    classe.LocalDesembaraco = dr["LocalDesembaraco"].ToString();
                    classe.UFDesembaraco = dr["UFDesembaraco"].ToString();
                    classe.DataDesembaraco = (DateTime)dr["DataDesembaraco"];
                    classe.ViaTransporte = dr["ViaTransporte"].ToString();
                    classe.ValorAFRMM = (decimal)dr["ValorAFRMM"];
                    classe.TipoIntermedio = dr["TipoIntermedio"].ToString();
                    classe.CNPJ = dr["CNPJ"].ToString();
                    classe.UFTerceiro = dr["UFTerceiro"].ToString();
                    classe.Exportador = dr["Exportador"].ToString();
                    classe.CadastroID = (Int32)dr["CadastroID"];
                    classe.DataCadastro = (DateTime)dr["DataCadastro"];
                    objRetorno.Add(classe);
                }

                // Both totals are read from the first row because every row carries the same two
                // values. They are written back onto the request object for the caller, and keep
                // their old values when no row is returned.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
            }
            return objRetorno;
        }

        /// <summary>
        /// Ação que retorna um único item da tabela NFModelo5565_itens_Declaracao_Importacao pelo ID.
        /// </summary>
        /// <param name="ID">ID do NFModelo5565_itens_Declaracao_Importacao.</param>
        /// <returns>Retorna um item da tabela NFModelo5565_itens_Declaracao_Importacao.</returns>

        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao SelectByID(Int64 ID) {
            if (_userBO == null) return null;

            var SQL = string.Format(
@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, NumeroDI, DataDI, LocalDesembaraco, UFDesembaraco, 
				DataDesembaraco, ViaTransporte, ValorAFRMM, TipoIntermedio, CNPJ, UFTerceiro, 
				Exportador, CadastroID, DataCadastro
				FROM NFModelo5565_itens_Declaracao_Importacao WITH (NOLOCK) 
				WHERE ID = @ID"
            );

            this._cn.ComandoSQL.CommandText = SQL;
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

            ErrorComando retorno = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref retorno);
            // Only the first row is mapped, with the same cast rules as the list query: cast
            // columns must be non-null and of the exact CLR type.
            if (retorno.Success && dt != null && dt.Rows.Count > 0) {
                var classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao();
                classe.ID = Int64.Parse(dt.Rows[0]["ID"].ToString());
                classe.GUID = (Guid)dt.Rows[0]["GUID"];
                classe.NFItenID = (Int64)dt.Rows[0]["NFItenID"];
                classe.NotaFiscalID = (Int64)dt.Rows[0]["NotaFiscalID"];
                classe.NumeroDI = dt.Rows[0]["NumeroDI"].ToString();
                classe.DataDI = (DateTime)dt.Rows[0]["DataDI"];
                classe.LocalDesembaraco = dt.Rows[0]["LocalDesembaraco"].ToString();
                classe.UFDesembaraco = dt.Rows[0]["UFDesembaraco"].ToString();
                classe.DataDesembaraco = (DateTime)dt.Rows[0]["DataDesembaraco"];
                classe.ViaTransporte = dt.Rows[0]["ViaTransporte"].ToString();
                classe.ValorAFRMM = (decimal)dt.Rows[0]["ValorAFRMM"];
                classe.TipoIntermedio = dt.Rows[0]["TipoIntermedio"].ToString();
                classe.CNPJ = dt.Rows[0]["CNPJ"].ToString();
                classe.UFTerceiro = dt.Rows[0]["UFTerceiro"].ToString();
                classe.Exportador = dt.Rows[0]["Exportador"].ToString();
                classe.CadastroID = (Int32)dt.Rows[0]["CadastroID"];
                classe.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                return classe;
            }
            // Null is returned for a missing user, a failed query or no matching row alike, so
            // callers cannot tell these cases apart.
            return null;
        }

        /// <summary>
        /// Ação que retorna um único item da tabela NFModelo5565_itens_Declaracao_Importacao pelo GUID.
        /// </summary>
        /// <param name="GUID">GUID do NFModelo5565_itens_Declaracao_Importacao.</param>
        /// <returns>Retorna um item da tabela NFModelo5565_itens_Declaracao_Importacao.</returns>

        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao SelectByGUID(Guid GUID) {
            // Delete and Update call this to read the stored row before changing it, on the same
            // ComandoSQL they then reuse.
            if (_userBO == null) return null;

            var SQL = string.Format(
@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, NumeroDI, DataDI, LocalDesembaraco, UFDesembaraco, 
				DataDesembaraco, ViaTransporte, ValorAFRMM, TipoIntermedio, CNPJ, UFTerceiro, 
				Exportador, CadastroID, DataCadastro
				FROM NFModelo5565_itens_Declaracao_Importacao WITH (NOLOCK)
				WHERE GUID = @GUID"
            );

            this._cn.ComandoSQL.CommandText = SQL;
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            ErrorComando retorno = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref retorno);
            // Same field mapping as SelectByID, so the same non-null and exact-type rules apply to
            // the cast columns.
            if (retorno.Success && dt != null && dt.Rows.Count > 0) {
                var classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao();
                classe.ID = Int64.Parse(dt.Rows[0]["ID"].ToString());
                classe.GUID = (Guid)dt.Rows[0]["GUID"];
                classe.NFItenID = (Int64)dt.Rows[0]["NFItenID"];
                classe.NotaFiscalID = (Int64)dt.Rows[0]["NotaFiscalID"];
                classe.NumeroDI = dt.Rows[0]["NumeroDI"].ToString();
                classe.DataDI = (DateTime)dt.Rows[0]["DataDI"];
                classe.LocalDesembaraco = dt.Rows[0]["LocalDesembaraco"].ToString();
                classe.UFDesembaraco = dt.Rows[0]["UFDesembaraco"].ToString();
                classe.DataDesembaraco = (DateTime)dt.Rows[0]["DataDesembaraco"];
                classe.ViaTransporte = dt.Rows[0]["ViaTransporte"].ToString();
                classe.ValorAFRMM = (decimal)dt.Rows[0]["ValorAFRMM"];
                classe.TipoIntermedio = dt.Rows[0]["TipoIntermedio"].ToString();
                classe.CNPJ = dt.Rows[0]["CNPJ"].ToString();
                classe.UFTerceiro = dt.Rows[0]["UFTerceiro"].ToString();
                classe.Exportador = dt.Rows[0]["Exportador"].ToString();
                classe.CadastroID = (Int32)dt.Rows[0]["CadastroID"];
                classe.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                return classe;
            }
            return null;
        }

        /// <summary>
        /// Ação que retorna um lista de itens da tabela NFModelo5565_itens_Declaracao_Importacao pelo XYZ.
        /// </summary>
        /// <param name="XYZ">XYZ do NFModelo5565_itens_Declaracao_Importacao.</param>
        /// <returns>Retorna uma lista de itens da tabela NFModelo5565_itens_Declaracao_Importacao.</returns>

        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao> SelectListByXYZ(object XYZ) {
            if (_userBO == null) return null;

            var SQL = string.Format(
@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, NumeroDI, DataDI, LocalDesembaraco, UFDesembaraco, 
				DataDesembaraco, ViaTransporte, ValorAFRMM, TipoIntermedio, CNPJ, UFTerceiro, 
				Exportador, CadastroID, DataCadastro
				FROM NFModelo5565_itens_Declaracao_Importacao WITH (NOLOCK)
				WHERE XYZ = @XYZ"
            );


            this._cn.ComandoSQL.CommandText = SQL;
            // XYZ is used both as the column name in the WHERE and as the parameter value; the
            // object goes to SqlParameter as given, so its runtime type decides the SQL type of
            // the parameter.
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
            ErrorComando retorno = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref retorno);
            if (retorno.Success && dt != null && dt.Rows.Count > 0) {
                List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao> listaRetorno = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao>();
                foreach (System.Data.DataRow dr in dt.Rows) {
                    var classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao();
                    classe.ID = Int64.Parse(dr["ID"].ToString());
                    classe.GUID = (Guid)dr["GUID"];
                    classe.NFItenID = (Int64)dr["NFItenID"];
                    classe.NotaFiscalID = (Int64)dr["NotaFiscalID"];
                    classe.NumeroDI = dr["NumeroDI"].ToString();
                    classe.DataDI = (DateTime)dr["DataDI"];
                    classe.LocalDesembaraco = dr["LocalDesembaraco"].ToString();
                    classe.UFDesembaraco = dr["UFDesembaraco"].ToString();
                    classe.DataDesembaraco = (DateTime)dr["DataDesembaraco"];
                    classe.ViaTransporte = dr["ViaTransporte"].ToString();
                    classe.ValorAFRMM = (decimal)dr["ValorAFRMM"];
                    classe.TipoIntermedio = dr["TipoIntermedio"].ToString();
                    classe.CNPJ = dr["CNPJ"].ToString();
                    classe.UFTerceiro = dr["UFTerceiro"].ToString();
                    classe.Exportador = dr["Exportador"].ToString();
                    classe.CadastroID = (Int32)dr["CadastroID"];
                    classe.DataCadastro = (DateTime)dr["DataCadastro"];
                    listaRetorno.Add(classe);
                }
                return listaRetorno;
            }
            // No matching rows gives null rather than an empty list, unlike SelectDataToDatatable,
            // so callers must check for null.
            return null;
        }

        /// <summary>
        /// Example: Nome "123" gives "NFModelo5565_itens_Declaracao_Importacao '123' excluído."; a
        /// null Nome leaves nothing between the quotes.
        /// </summary>
        private string getLogDelete(string Nome) {
            var log = new System.Text.StringBuilder();
            log.Append(strItem + " '" + Nome + "' excluído.");
            return log.ToString();
        }

        /// <summary>
        /// Same shape as getLogDelete, ending in "inserido."; Insert passes the NumeroDI of the row
        /// about to be inserted.
        /// </summary>
        private string getLogInsert(string Nome) {
            var log = new System.Text.StringBuilder();
            log.Append(strItem + " '" + Nome + "' inserido.");
            return log.ToString();
        }

        /// <summary>
        /// Writes one line for each field whose old and new values differ. Strings are compared by
        /// value with != and DateTime values by ticks, and a null string field shows as empty text
        /// between the quotes.
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao NEW) {
            var log = new System.Text.StringBuilder();
            if (OLD.GUID != NEW.GUID)
                log.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
            if (OLD.NFItenID != NEW.NFItenID)
                log.Append("NFItenID do " + strItem.ToLower() + " alterado de '" + OLD.NFItenID.ToString() + "' para '" + NEW.NFItenID.ToString() + "'.\n");
            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
                log.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");
            if (OLD.NumeroDI != NEW.NumeroDI)
                log.Append("NumeroDI do " + strItem.ToLower() + " alterado de '" + OLD.NumeroDI + "' para '" + NEW.NumeroDI + "'.\n");
            if (OLD.DataDI != NEW.DataDI)
                log.Append("DataDI do " + strItem.ToLower() + " alterado de '" + OLD.DataDI.ToString() + "' para '" + NEW.DataDI.ToString() + "'.\n");
            if (OLD.LocalDesembaraco != NEW.LocalDesembaraco)
                log.Append("LocalDesembaraco do " + strItem.ToLower() + " alterado de '" + OLD.LocalDesembaraco + "' para '" + NEW.LocalDesembaraco + "'.\n");
            if (OLD.UFDesembaraco != NEW.UFDesembaraco)
                log.Append("UFDesembaraco do " + strItem.ToLower() + " alterado de '" + OLD.UFDesembaraco + "' para '" + NEW.UFDesembaraco + "'.\n");
            if (OLD.DataDesembaraco != NEW.DataDesembaraco)
                log.Append("DataDesembaraco do " + strItem.ToLower() + " alterado de '" + OLD.DataDesembaraco.ToString() + "' para '" + NEW.DataDesembaraco.ToString() + "'.\n");
            if (OLD.ViaTransporte != NEW.ViaTransporte)
                log.Append("ViaTransporte do " + strItem.ToLower() + " alterado de '" + OLD.ViaTransporte + "' para '" + NEW.ViaTransporte + "'.\n");
            if (OLD.ValorAFRMM != NEW.ValorAFRMM)
                log.Append("ValorAFRMM do " + strItem.ToLower() + " alterado de '" + OLD.ValorAFRMM.ToString() + "' para '" + NEW.ValorAFRMM.ToString() + "'.\n");
            if (OLD.TipoIntermedio != NEW.TipoIntermedio)
                log.Append("TipoIntermedio do " + strItem.ToLower() + " alterado de '" + OLD.TipoIntermedio + "' para '" + NEW.TipoIntermedio + "'.\n");
            if (OLD.CNPJ != NEW.CNPJ)
                log.Append("CNPJ do " + strItem.ToLower() + " alterado de '" + OLD.CNPJ + "' para '" + NEW.CNPJ + "'.\n");
            if (OLD.UFTerceiro != NEW.UFTerceiro)
                log.Append("UFTerceiro do " + strItem.ToLower() + " alterado de '" + OLD.UFTerceiro + "' para '" + NEW.UFTerceiro + "'.\n");
            if (OLD.Exportador != NEW.Exportador)
                log.Append("Exportador do " + strItem.ToLower() + " alterado de '" + OLD.Exportador + "' para '" + NEW.Exportador + "'.\n");
            if (OLD.CadastroID != NEW.CadastroID)
                log.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n");
            if (OLD.DataCadastro != NEW.DataCadastro)
                log.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");
            // The header naming the new NumeroDI is prepended only when at least one field
            // differed. Example: if only CNPJ changed, the result is the header line followed by
            // one CNPJ line; if nothing differs, the result is an empty string.
            if (log.ToString() != "")
                log.Insert(0, strItem + " '" + NEW.NumeroDI + "' alterado:\n");
            return log.ToString();
        }
    }
}
