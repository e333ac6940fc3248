/*
 * Persists Sintegra file records in the NFModelo2122_Sintegra table for the current user's
 * company, covering insert, update, cancel, approve, delete and a paged grid query. Every public
 * method first requires the UsuarioBO passed to the constructor, which supplies the company, user
 * and IP. Without it the writers return a failed ErrorComando and the grid query returns null.
 * Each writer sets SQL text and parameters on the instance's shared Connection command and runs
 * it. Only after the change takes effect does it write an audit entry through Logs, and any error
 * from that entry is discarded. Delete, Update and the cancel and approve methods read the current
 * row with SelectByGUID before building their command, so the log text reflects the state before
 * the change.
 */
using Newtonsoft.Json;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NFModelo2122_Sintegra_Model = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
    public partial class NFModelo2122_Sintegra
    {
        /// <summary>
        /// One connection is created per instance, and every method sets CommandText and adds
        /// parameters on its ComandoSQL. All calls made on one instance therefore go through this
        /// same command object.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Caller context that supplies EmpresaID, UserID and IP for inserts, grid filters and
        /// audit logs; when null, every operation in this class refuses to run.
        /// </summary>
        private UsuarioBO _userBO;

        private int _sintegraID;
        /// <summary>
        /// Exposes the identity of the row created by this instance's most recent Insert.
        /// </summary>
        public int _SintegraID
        {
            get { return _sintegraID; }
            set { _sintegraID = value; }
        }

        string strItem = "Sintegra";
        #region Construtor

        /// <summary>
        /// The user is optional at construction, but each public method checks it before doing any
        /// database work.
        /// </summary>
        public NFModelo2122_Sintegra(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        #endregion

        #region  Função Delete

        /// <summary>
        /// Faz toda a exclusão do Sintegra
        /// </summary>
        /// <param name="GUID">Guid</param>
        /// <returns>ErrorComando</returns>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // The row is read before deleting so that its description and SintegraID are still
                // available for the log entry afterwards.
                var model = SelectByGUID(GUID);
                var strLog = this.getLogDelete(model.Descricao);
                // The parameter is written on the left of the comparison, but it still matches
                // only the row whose GUID equals the argument.
                string sql = string.Format(@"DELETE FROM NFModelo2122_Sintegra WHERE @GUID = GUID");

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                var result = _cn.ExecutaComando(false);
                // A log entry is written only when a row was actually removed; a GUID that matched
                // nothing returns the result without logging.
                if (result.LinhasAfetadas > 0)
                {
                    // Any exception while writing the audit log is swallowed, so the returned
                    // result reports only the outcome of the DELETE itself.
                    try
                    {

                        Logs _clsLogs = new Logs();
                        var logs = new AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = model.SintegraID;
                        logs.Tabela = "NFModelo2122_Sintegra";
                        logs.Tela = "Notas Fiscais / Arquivo Sintegra";
                        logs.Log = strLog;
                        logs.IP = _userBO.IP;
                        _clsLogs.Insert(logs);
                    }
                    catch { }

                }
                return result;
            }
            else
            {
                // Without a user the method returns a failure result instead of throwing;
                // LinhasAfetadas -1 marks that no command was run.
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
                };
            }
        }

        #endregion

        #region Função Insert 

        /// <summary>
        /// Insere na tabela NFModelo2122_Sintegra
        /// </summary>
        /// <returns>ErrorComando</returns>
        public ErrorComando Insert(ref NFModelo2122_Sintegra_Model classe)
        {
            if (_userBO != null)
            {
                //Montagem do Log
                var strLog = this.getLogInsert(classe.Descricao);

                // The OUTPUT clause returns the generated SintegraID and GUID as a result set, so
                // the statement is run with ExecutaSelect to read them back. The helper wraps the
                // statement using the table and identity column names.
                string sql = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo2122_Sintegra", "SintegraID", @"
					INSERT INTO NFModelo2122_Sintegra 
					(EmpresaID, Descricao, Ano, Mes, Status, NomeArquivo, Arquivo, NomeResponsavel, CadastroID) 
					OUTPUT INSERTED.SintegraID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @Descricao, @Ano, @Mes, @Status, @NomeArquivo, @Arquivo, @NomeResponsavel, @CadastroID)");

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao_Completa));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", classe.Ano));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", classe.Mes));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", classe.Status));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeArquivo", classe.NomeArquivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Arquivo", classe.Arquivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeResponsavel", classe.NomeResponsavel));
                // CadastroID records the current user as the creator and is not taken from the
                // model.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));

                // Reset before running so that _SintegraID is 0 whenever the insert fails or
                // returns no row.
                this._sintegraID = 0;

                var result = new ErrorComando();
                var dtResult = _cn.ExecutaSelect(ref result);

                if (result.Success)
                {
                    // A successful command that returns no row leaves the model's ID and GUID
                    // untouched and skips logging.
                    if (dtResult != null && dtResult.Rows.Count > 0)
                    {
                        // The new identity is copied both to this instance and into the caller's
                        // model, which is passed by ref. GUID is not in the insert column list, so
                        // its value comes from the database and is read back here.
                        this._sintegraID = int.Parse(dtResult.Rows[0]["SintegraID"].ToString());
                        classe.SintegraID = int.Parse(dtResult.Rows[0]["SintegraID"].ToString());
                        classe.GUID = (Guid)dtResult.Rows[0]["GUID"];

                        try
                        {
                            Logs _clsLogs = new Logs();
                            var logs = new AcessoDados.Logs();
                            logs.EmpresaID = _userBO.EmpresaID.Value;
                            logs.CadastroID = _userBO.UserID.Value;
                            logs.IDTabela = classe.SintegraID;
                            logs.Tabela = "NFModelo2122_Sintegra";
                            logs.Tela = "Notas Fiscais / Arquivo Sintegra";
                            logs.Log = strLog;
                            logs.IP = _userBO.IP;
                            _clsLogs.Insert(logs);
                        }
                        catch { }
                    }
                }

                return result;
            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
                };
            }

        }

        #endregion

        #region Função Update

        /// <summary>
        /// Faz o Update na Tabela NFModelo2122_Sintegra
        /// </summary>
        /// <returns>ErrorComando</returns>
        public ErrorComando Update(NFModelo2122_Sintegra_Model classe)
        {
            if (_userBO != null)
            {
                // classe.GUID is nullable and .Value is taken, so the model must carry the GUID of
                // an existing row. The stored row is read so getLogUpdate can compare the old and
                // new values.
                var modeloSelecionado = this.SelectByGUID(classe.GUID.Value);
                string strLog = getLogUpdate(modeloSelecionado, classe);

                // Only these columns are rewritten; EmpresaID, CadastroID and the cancel and
                // approval fields keep their stored values.
                string sql =
                    $@"
						UPDATE NFModelo2122_Sintegra SET 
						Descricao = @Descricao, 
						Ano = @Ano, 
						Mes = @Mes, 
						Status = @Status, 
						NomeArquivo = @NomeArquivo, 
						Arquivo = @Arquivo, 
						NomeResponsavel = @NomeResponsavel
						WHERE GUID = @GUID";
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                // Update writes Descricao as given, whereas Insert stores Descricao_Completa in
                // this column.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", classe.Ano));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", classe.Mes));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", classe.Status));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeArquivo", classe.NomeArquivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Arquivo", classe.Arquivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeResponsavel", classe.NomeResponsavel));

                var result = _cn.ExecutaComando(false);
                // As in Delete, the log uses the SintegraID read before the change and is written
                // only when a row was affected.
                if (result.LinhasAfetadas > 0)
                {
                    try
                    {

                        Logs _clsLogs = new Logs();
                        var logs = new AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = modeloSelecionado.SintegraID;
                        logs.Tabela = "NFModelo2122_Sintegra";
                        logs.Tela = "Notas Fiscais / Arquivo Sintegra";
                        logs.Log = strLog;
                        logs.IP = _userBO.IP;
                        _clsLogs.Insert(logs);
                    }
                    catch { }

                }

                return result;
            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
                };
            }
        }

        #endregion

        #region Função Update Cancelar

        /// <summary>
        /// Cancelar o NFModelo2122_Sintegra
        /// </summary>
        /// <returns>ErrorComando</returns>
        public ErrorComando UpdateCancelar(Guid GUID, int CanceladoID)
        {
            if (_userBO != null)
            {
                var model = SelectByGUID(GUID);
                // The log receives the inverse of the Cancelado flag as stored before this update.
                string strLog = this.getLogUpdateCancelar(model.Descricao, !model.Cancelado);

                // This always sets Cancelado to 1, stamps DataCancelado with the database server's
                // current time and records the cancelling user in CanceladoID. Nothing here clears
                // the flag again.
                string sql = @"
				UPDATE NFModelo2122_Sintegra SET 
				CanceladoID = @CanceladoID, Cancelado = 1 , DataCancelado = GETDATE()
				WHERE GUID = @GUID
				";
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", CanceladoID));

                var result = _cn.ExecutaComando(false);
                if (result.LinhasAfetadas > 0)
                {
                    try
                    {

                        Logs _clsLogs = new Logs();
                        var logs = new AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = model.SintegraID;
                        logs.Tabela = "NFModelo2122_Sintegra";
                        logs.Tela = "Notas Fiscais / Arquivo Sintegra";
                        logs.Log = strLog;
                        logs.IP = _userBO.IP;
                        _clsLogs.Insert(logs);
                    }
                    catch { }

                }

                return result;
            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação UpdateCancelar. UsuarioBO é NULL."
                };
            }
        }

        #endregion

        #region Função Update Aprovar

        /// <summary>
        /// Aprovar o NFModelo2122_Sintegra
        /// </summary>
        /// <returns>ErrorComando</returns>
        public ErrorComando UpdateAprovar(Guid GUID, int AprovadaID)
        {
            if (_userBO != null)
            {
                var model = this.SelectByGUID(GUID);
                // The log text is built from the description of the row as read before approval.
                string strLog = this.getLogUpdateAprovar(model.Descricao, !model.Cancelado);

                // Approval sets Aprovada to 1, puts the server time in DataAprovada and stores the
                // approving user in AprovadaID. It neither checks nor changes Cancelado.
                string sql = @"
				UPDATE NFModelo2122_Sintegra SET 
				AprovadaID = @AprovadaID, Aprovada = 1 , DataAprovada = GETDATE()
				WHERE GUID = @GUID
				";
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AprovadaID", AprovadaID));

                var result = _cn.ExecutaComando(false);
                if (result.LinhasAfetadas > 0)
                {
                    try
                    {

                        Logs _clsLogs = new Logs();
                        var logs = new AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = model.SintegraID;
                        logs.Tabela = "NFModelo2122_Sintegra";
                        logs.Tela = "Notas Fiscais / Arquivo Sintegra";
                        logs.Log = strLog;
                        logs.IP = _userBO.IP;
                        _clsLogs.Insert(logs);
                    }
                    catch { }

                }

                return result;
            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação UpdateAprovar. UsuarioBO é NULL."
                };
            }
        }

        #endregion

        #region Função SelectModelo

        /// <summary>
        /// Retorna uma lista de NFModelo2122_Sintegra
        /// </summary>
        /// <returns>Lista de NFModelo2122_Sintegra</returns>
        public List<NFModelo2122_Sintegra_Model> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            // Unlike the writers, a missing user yields null rather than a failure result, so
            // callers must handle null separately from an empty list.
            if (_userBO == null)
                return null;

            // The list stays empty when the query fails or matches nothing.
            var retorno = new List<NFModelo2122_Sintegra_Model>();
            var sql = new StringBuilder();
			
			// The Cancelado filter comes from the grid column's search value and is applied only
			// when that column exists, has a search object and the value is non-empty.
			string Cancelado = "";
			if (datatable.columns.Find(x => x.data == "Cancelado") != null) {
				if (datatable.columns.Find(x => x.data == "Cancelado").search != null) {
					if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Cancelado").search.value)) {
						Cancelado = string.Join(",", datatable.columns.Find(x => x.data == "Cancelado").search.value.GetValue(""));
					}
				}
			}
            // Each comma-separated value gets its own parameter. For "1,0" this adds @Cancelado0 =
            // "1" and @Cancelado1 = "0" and yields " AND sin.Cancelado IN
            // (@Cancelado0,@Cancelado1)". Values are trimmed, so "1, 0" behaves the same.
            if (!string.IsNullOrEmpty(Cancelado)) {
                var valoresCancelado = Cancelado.Split(',');
                var nomesCancelado = new List<string>();
                for (int idx = 0; idx < valoresCancelado.Length; idx++) {
                    nomesCancelado.Add("@Cancelado" + idx);
                    _cn.ComandoSQL.Parameters.AddWithValue("@Cancelado" + idx, valoresCancelado[idx].Trim());
                }
                Cancelado = " AND sin.Cancelado IN (" + string.Join(",", nomesCancelado) + ")";
            }

            // The DataCadastro column carries a date range, with the start date in search.value.
            DateTime? DataCadastro_Start = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null) {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null) {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value)) {
                        DataCadastro_Start = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue<DateTime?>(null);
                    }
                }
            }
            // The end date of the same range travels in search.regex and is ignored when that text
            // is empty or equals "false" in any case.
            DateTime? DataCadastro_End = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null) {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null) {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex)) {
                        if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false") {
                            DataCadastro_End = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue<DateTime?>(null);
                        }
                    }
                }
            }

            // Status uses the same one-parameter-per-value scheme as Cancelado, so "A,B" becomes "
            // AND sin.Status IN (@Status0,@Status1)".
            var Status = "";
            var colunaStatus = datatable.columns.Find(x => x.data == "Status");
            if (colunaStatus != null && !string.IsNullOrEmpty(colunaStatus.search.value)) {
                var valoresStatus = colunaStatus.search.value.GetValue("").Split(',');
                var nomesStatus = new List<string>();
                for (int idx = 0; idx < valoresStatus.Length; idx++) {
                    nomesStatus.Add("@Status" + idx);
                    _cn.ComandoSQL.Parameters.AddWithValue("@Status" + idx, valoresStatus[idx].Trim());
                }
                Status = string.Join(",", nomesStatus);
            }

            // An empty selection leaves Status empty, so no status condition is added.
            Status = string.IsNullOrEmpty(Status) ? "" : " AND sin.Status IN (" + Status + ")";

            // A month filter, and the year filter below, is applied only when its column has a
            // non-empty search value.
            int? Mes = null;
			if (datatable.columns.Find(x => x.data == "Mes") != null) {
				if (datatable.columns.Find(x => x.data == "Mes").search != null) {
					if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Mes").search.value)){
                        Mes = datatable.columns.Find(x => x.data == "Mes").search.value.GetValue<int?>(null);
                    }
                }
            }

            int? Ano = null;
            if (datatable.columns.Find(x => x.data == "Ano") != null) {
                if (datatable.columns.Find(x => x.data == "Ano").search != null) {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ano").search.value))
                    {
                        Ano = datatable.columns.Find(x => x.data == "Ano").search.value.GetValue<int?>(null);
                    }
                }
            }

            // This FROM/WHERE block is shared by the total count and the page query, so both see
            // identical filters. Date bounds are formatted yyyy-MM-dd and compared with
            // DataCadastro cast to DATE, so both ends include the whole day. An empty @Search adds
            // no condition; otherwise it is matched as a substring of description, month, year or
            // status.
            var TextoCustomizado =
                $@"       FROM NFModelo2122_Sintegra sin WITH (NOLOCK)
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = sin.CadastroID
                                WHERE sin.EmpresaID = @EmpresaID 
								{(DataCadastro_Start.HasValue ? "AND CAST(sin.DataCadastro AS DATE) >= '" + DataCadastro_Start.Value.ToString("yyyy-MM-dd") + "'" : "")}
                                {(DataCadastro_End.HasValue ? "AND CAST(sin.DataCadastro AS DATE) <= '" + DataCadastro_End.Value.ToString("yyyy-MM-dd") + "'" : "")}
								{(Mes.HasValue ? "AND CAST(sin.Mes AS INT) = '" + Mes.ToString() + "'" : "")}
								{(Ano.HasValue ? "AND CAST(sin.Ano AS INT) = '" + Ano.ToString() + "'" : "")}
                                {Cancelado}
								{Status}
                                AND (@Descricao IS NULL OR sin.Descricao LIKE '%' + @Descricao + '%' )
								AND (@Search = '' 
                                    OR sin.Descricao LIKE '%' + @Search + '%'
									OR sin.Mes LIKE '%' + @Search + '%'
									OR sin.Ano LIKE '%' + @Search + '%'
									OR sin.Status LIKE '%' + @Search + '%'
									)
                                ";

            // When the client sends recordsTotal 0, the filtered total is counted once into
            // @QuantidadeTotal. A non-zero value is echoed back as a literal and that count is
            // skipped.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(TextoCustomizado + "); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so Resultados is the number of
            // filtered rows across all pages, repeated on every row of the page.
            sql.AppendLine(
                $@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                sin.SintegraID,
				sin.GUID,
				sin.Descricao,
				sin.Mes,
				sin.Ano,
				sin.Status,
				sin.Cancelado,
				sin.DataCadastro,
				uc.Nome AS Cadastro 
            ");
            sql.AppendLine(TextoCustomizado);

            // Only the first sort instruction is honoured; its column index selects the grid
            // column whose data name becomes the ORDER BY field.
            if (datatable.order.Count > 0) {
                var order = datatable.order[0];
                var column = datatable.columns[order.column];
                string campo = column.data;

                // A sort on the GUID column orders by sin.SintegraID instead.
                if (column.data == "GUID")
                    campo = "sin.SintegraID";

                // The field is placed directly into the SQL text, so only identifier-like names of
                // letters, digits, underscores and dots that don't start with a digit are
                // accepted. "sin.Ano" passes, "Ano DESC;" does not. Anything rejected or empty
                // becomes ordinal 1, the first column of the SELECT list.
                if (string.IsNullOrEmpty(campo) || !Regex.IsMatch(campo, @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
                    campo = "1";
                // Any direction other than "asc" in any letter case, including null, sorts
                // descending.
                string direcao = order.dir != null && order.dir.ToUpper() == "ASC" ? "ASC" : "DESC";
    
                // @Start is the number of rows skipped and @Length the page size; for example
                // start 20 and length 10 return the 21st to 30th rows.
                sql.AppendLine($"ORDER BY {campo} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                sql.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = sql.ToString();
            // EmpresaID is bound from the user's nullable value, limiting the rows to that
            // company.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length); 
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null ? (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "") : "");
            // A null Descricao search becomes an empty string, so the IS NULL test is false and
            // LIKE '%%' matches any non-null description.
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.columns.Find(x => x.data == "Descricao").search.value != null ? datatable.columns.Find(x => x.data == "Descricao").search.value.Trim() : "");

            var result = new ErrorComando();
            var dtResult = _cn.ExecutaSelect(ref result);

            if (result.Success)
            {

                if (dtResult != null && dtResult.Rows.Count > 0)
                {
                    foreach (DataRow dr in dtResult.Rows)
                    {
                        var model = new NFModelo2122_Sintegra_Model();
                        model.SintegraID = int.Parse(dr["SintegraID"].ToString());
                        model.GUID = (Guid)dr["GUID"];
                        model.Descricao = dr["Descricao"].ToString();
                        // DBNull converts to an empty string, which is how a null Ano or Mes is
                        // detected and mapped to null.
                        model.Ano = dr["Ano"].ToString() != "" ? (int?)dr["Ano"] : null;
                        model.Mes = dr["Mes"].ToString() != "" ? (int?)dr["Mes"] : null;
                        model.Status = dr["Status"].ToString();
                        model.Cancelado = (bool)dr["Cancelado"];
                        model.DataCadastro = (DateTime)dr["DataCadastro"];
                        model.Cadastro = dr["Cadastro"].ToString();

                        retorno.Add(model);
                    }

                    // Both totals are read from the first row and written back into the datatable
                    // object for the response. When no rows come back, they keep the values the
                    // client sent.
                    datatable.recordsTotal = dtResult.Rows[0]["QuantidadeTotal"].GetValue(0L);
                    datatable.recordsFiltered = dtResult.Rows[0]["Resultados"].GetValue(0L);
                }
            }

            return retorno;
        }

        #endregion
    }
}
