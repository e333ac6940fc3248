/*
 * Reads and writes rows of the NFSeCampinas_RPSDeducao table through one Connection held per
 * instance. After a delete, insert or update that changes data, it writes an audit entry through
 * Logs. Every public method first checks the UsuarioBO given to the constructor and returns an
 * error result or null when it is missing; that user's EmpresaID, UserID and IP fill the audit
 * entries and the company filter of the listing queries. Delete and Update call SelectByGUID
 * before their own command so the log can describe the row as it was. Reads map DataTable rows
 * into the AcessoDados data class of the same name.
 */
using SyriVia;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFServico
{
    /// <summary>
    /// Builds SQL text on the shared command, binds values as parameters, and turns results into
    /// ErrorComando values, DataTables or data-class instances.
    /// </summary>
    public class NFSeCampinas_RPSDeducao
	{
		/// <summary>
		/// Created once in the constructor and reused by every method. Each call overwrites
		/// ComandoSQL.CommandText and adds to ComandoSQL.Parameters, so one instance runs one
		/// command at a time.
		/// </summary>
		private Connection _cn;
		/// <summary>
		/// May be null. When it is, each public method returns before touching the database: the
		/// write methods return LinhasAfetadas -1 with Success false, and the read methods return
		/// null.
		/// </summary>
		private UsuarioBO _userBO;

        /// <summary>
        /// Set by Insert to the identity value the database returned. Insert resets it to 0 first,
        /// so it stays 0 when the insert fails or returns no row.
        /// </summary>
        private int _nFSeCampinas_RPSDeducaoID = 0;
        public int _NFSeCampinas_RPSDeducaoID 
		{
            get { return _nFSeCampinas_RPSDeducaoID; }
            set { _nFSeCampinas_RPSDeducaoID = value; }
        }

        /// <summary>
        /// Prefix used by the getLog helpers. For example, getLogDelete("5") yields
        /// "NFSeCampinas_RPSDeducao '5' excluído.".
        /// </summary>
        private string strItem = "NFSeCampinas_RPSDeducao";

        /// <summary>
        /// userBO defaults to null, which leaves the instance unable to run any query; pass it
        /// whenever data must be read or written.
        /// </summary>
        public NFSeCampinas_RPSDeducao(UsuarioBO userBO = null)
        {
            this._cn = new Connection();
			this._userBO = userBO;
        }

        /// <summary>
        /// Deletes the row with the given GUID and returns the command result. An audit entry is
        /// written only when at least one row was affected.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
			if (_userBO == null)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }
            // Read before the DELETE so the row's ID is still available for the log text and the
            // log's IDTabela.
            SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSDeducao classeAntigo = SelectByGUID(GUID);

            // When no row was found, the null-conditional yields a null name, and the text becomes
            // "NFSeCampinas_RPSDeducao '' excluído.".
            var logDelete = getLogDelete(classeAntigo?.NFSeCampinas_RPSDeducaoID.ToString());

            // The comparison is written with the parameter on the left; it matches the same rows
            // as GUID = @GUID.
            var query = $"DELETE FROM NFSeCampinas_RPSDeducao WHERE @GUID = GUID";
            this._cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            
            // LinhasAfetadas decides whether a log is written; a GUID that matches nothing gives 0
            // and no log.
            ErrorComando error = _cn.ExecutaComando();
			if (error.LinhasAfetadas > 0)
            {
                // Any exception while building or saving the log is swallowed, including a missing
                // prior row or null EmpresaID/UserID. Because of this, the delete result is
                // returned whatever happens to the audit entry.
                try
                {
                    Logs logsBO = new Logs();
                    SyriVia.Classes.AcessoDados.Logs logs = new SyriVia.Classes.AcessoDados.Logs();
                    logs.EmpresaID = _userBO.EmpresaID.Value;
                    logs.CadastroID = _userBO.UserID.Value;
                    logs.IDTabela = classeAntigo.NFSeCampinas_RPSDeducaoID;
                    logs.Tabela = "NFSeCampinas_RPSDeducao";
                    logs.Tela = "NFSeCampinas_RPSDeducao";
                    logs.Log = logDelete;
                    logs.IP = _userBO.IP;

                    logsBO.Insert(logs);
                }
                catch { }
            }
            
            return error;
        }

        /// <summary>
        /// Inserts the row described by classe and writes the new identity and GUID back into it.
        /// Success and failure are reported through the returned ErrorComando.
        /// </summary>
        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSDeducao classe)
        {
			if (_userBO == null)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }

			// Built from the ID already on classe before the insert runs, not from the identity
			// the database assigns.
			var logInsert = getLogInsert(classe.NFSeCampinas_RPSDeducaoID.ToString());

            // OUTPUT INSERTED returns the new identity and GUID as a result set. That is why this
            // method runs ExecutaSelect rather than ExecutaComando.
            var queryInsert = @"
					INSERT INTO NFSeCampinas_RPSDeducao 
					(GUID, NFSeCampinas_RPSRemessaID, DeducaoPor, TipoDeducao, CPFCNPJReferencia, NumeroNFReferencia, ValorTotalReferencia, PercentualDeduzir, ValorDeduzir, DataCadastro) 
					OUTPUT INSERTED.NFSeCampinas_RPSDeducaoID, INSERTED.GUID 
					VALUES 
					(@GUID, @NFSeCampinas_RPSRemessaID, @DeducaoPor, @TipoDeducao, @CPFCNPJReferencia, @NumeroNFReferencia, @ValorTotalReferencia, @PercentualDeduzir, @ValorDeduzir, @DataCadastro)
					";
			
            // The insert text is passed to Utils.Get_InsertSQL_DBCCCHECKIDENT together with the
            // table and identity column names, and the string it returns is what gets executed.
            var query = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFSeCampinas_RPSDeducao", "NFSeCampinas_RPSDeducaoID", queryInsert);
            this._cn.ComandoSQL.CommandText = query;

			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", classe.NFSeCampinas_RPSRemessaID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DeducaoPor", classe.DeducaoPor));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoDeducao", classe.TipoDeducao));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CPFCNPJReferencia", classe.CPFCNPJReferencia));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroNFReferencia", classe.NumeroNFReferencia));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorTotalReferencia", classe.ValorTotalReferencia));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercentualDeduzir", classe.PercentualDeduzir));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorDeduzir", classe.ValorDeduzir));
			// The parameters are added in the order of the column list, though they bind by name,
			// so the order is not required.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataCadastro", classe.DataCadastro));

            _NFSeCampinas_RPSDeducaoID = 0;

            ErrorComando error = new ErrorComando();
            // error is filled by reference. Success false skips the ID write-back and the log,
            // leaving classe and the ID property as they were apart from the reset to 0.
            DataTable dt = _cn.ExecutaSelect(ref error);
            if (error.Success)
            {
            if(dt != null && dt.Rows.Count > 0)
				{
                    // The same value goes to this object's property and to the caller's instance,
                    // so both report the new ID after a successful insert.
                    _NFSeCampinas_RPSDeducaoID = int.Parse(dt.Rows[0]["NFSeCampinas_RPSDeducaoID"].ToString());
                    classe.NFSeCampinas_RPSDeducaoID = int.Parse(dt.Rows[0]["NFSeCampinas_RPSDeducaoID"].ToString());
                    // The GUID is cast directly from the OUTPUT column, which returns whatever
                    // value the database stored for it.
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];

                    // Logging failures are swallowed here as well; the insert result is returned
                    // even when the audit entry cannot be saved.
                    try
                    {
                        Logs logsBO = new Logs();
                        SyriVia.Classes.AcessoDados.Logs logs = new SyriVia.Classes.AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = classe.NFSeCampinas_RPSDeducaoID;
                        logs.Tabela = "NFSeCampinas_RPSDeducao";
                        logs.Tela = "NFSeCampinas_RPSDeducao";
                        logs.Log = logInsert;
                        logs.IP = _userBO.IP;

                        logsBO.Insert(logs);
                    }
                    catch { }
                }
            }

            return error;
        }

        /// <summary>
        /// Overwrites every column of the row whose GUID equals classe.GUID, then logs the
        /// differences from the prior values.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSDeducao classe)
        {
			if (_userBO == null)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
            }

            // The current database row is read first so getLogUpdate can compare old and new
            // values field by field.
            SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSDeducao classeAntigo = SelectByGUID(classe.GUID);
			// When no row exists for that GUID the log text is empty; the UPDATE then matches
			// nothing and no log is written.
			var logUpdate = classeAntigo == null ? "" : getLogUpdate(classeAntigo, classe);
			
			// GUID is both set and used in the WHERE clause with the same parameter, so the row's
			// GUID keeps its value.
			var query = @"
						UPDATE NFSeCampinas_RPSDeducao SET 
						GUID = @GUID, 
						NFSeCampinas_RPSRemessaID = @NFSeCampinas_RPSRemessaID, 
						DeducaoPor = @DeducaoPor, 
						TipoDeducao = @TipoDeducao, 
						CPFCNPJReferencia = @CPFCNPJReferencia, 
						NumeroNFReferencia = @NumeroNFReferencia, 
						ValorTotalReferencia = @ValorTotalReferencia, 
						PercentualDeduzir = @PercentualDeduzir, 
						ValorDeduzir = @ValorDeduzir, 
						DataCadastro = @DataCadastro
						WHERE GUID = @GUID";

			this._cn.ComandoSQL.CommandText = query;
			
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", classe.NFSeCampinas_RPSRemessaID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DeducaoPor", classe.DeducaoPor));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoDeducao", classe.TipoDeducao));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CPFCNPJReferencia", classe.CPFCNPJReferencia));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroNFReferencia", classe.NumeroNFReferencia));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorTotalReferencia", classe.ValorTotalReferencia));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercentualDeduzir", classe.PercentualDeduzir));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorDeduzir", classe.ValorDeduzir));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataCadastro", classe.DataCadastro));

            // LinhasAfetadas above 0 means a row with that GUID existed and was rewritten, even if
            // no value actually changed.
            ErrorComando error = _cn.ExecutaComando();

			if (error.LinhasAfetadas > 0)
            {
                // The audit entry uses the ID of the row read before the update. Any exception in
                // logging is swallowed and the update result still returns.
                try
                {
                    Logs logsBO = new Logs();
                    SyriVia.Classes.AcessoDados.Logs logs = new SyriVia.Classes.AcessoDados.Logs();
                    logs.EmpresaID = _userBO.EmpresaID.Value;
                    logs.CadastroID = _userBO.UserID.Value;
                    logs.IDTabela = classeAntigo.NFSeCampinas_RPSDeducaoID;
                    logs.Tabela = "NFSeCampinas_RPSDeducao";
                    logs.Tela = "NFSeCampinas_RPSDeducao";
                    // May be an empty string when no compared field differs; the entry is still
                    // written in that case.
                    logs.Log = logUpdate;
                    logs.IP = _userBO.IP;

                    logsBO.Insert(logs);
                }
                catch { }
            }

			return error;
        }

        /// <summary>
        /// Returns every row of the user's company as a raw DataTable, newest identity first.
        /// Returns null when no user is set.
        /// </summary>
        public DataTable SelectDataByEmpresaID()
        {
            if (_userBO == null)
            {
                return null;
            }

            var query = $@"
				SELECT NFSeCampinas_RPSDeducaoID, GUID, NFSeCampinas_RPSRemessaID, DeducaoPor, TipoDeducao, CPFCNPJReferencia, NumeroNFReferencia, ValorTotalReferencia, PercentualDeduzir, ValorDeduzir, DataCadastro
				FROM NFSeCampinas_RPSDeducao WITH (NOLOCK) 
				where EmpresaID = @EmpresaID order by 1 desc";
			this._cn.ComandoSQL.CommandText = query;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

            ErrorComando error = new ErrorComando();
            // The error object is discarded, so the caller sees only whatever table ExecutaSelect
            // returns.
            return _cn.ExecutaSelect(ref error);
        }

        /// <summary>
        /// Serves one page of a DataTables-style grid. It fills recordsTotal and recordsFiltered on
        /// the datatable argument and returns the page's rows as objects, or an empty list when
        /// nothing matches or the query fails.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSDeducao> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
            {
                return null;
            }

            var classe = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSDeducao>();
            var sb = new StringBuilder();
            
            // Only the Ativo column's search value can add a status filter. An absent column or an
            // empty value leaves status empty and applies no filter.
            string status = "";
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x=>x.data == "Ativo").search.value))
                {
                    var valorAtivo = datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("") ?? "";
                    // Keeps only comma-separated pieces that parse as integers, which makes the
                    // text safe to splice into the SQL. For example, "1, x ,0" becomes "1,0".
                    status = string.Join(",", valorAtivo.Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
                }
            }
            // Continuing the example, status becomes " AND Ativo in (1,0)"; no valid integers
            // gives an empty string.
            status = string.IsNullOrEmpty(status) ? "" : " AND Ativo in (" + status + ")";

            // Shared FROM/WHERE text used by both the count and the page query, so both always see
            // the same filters.
            string queryCommon = $@"       FROM NFSeCampinas_RPSDeducao WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                {status}
                                AND (@NFSeCampinas_RPSDeducaoID IS NULL OR NFSeCampinas_RPSDeducaoID LIKE '%' + @NFSeCampinas_RPSDeducaoID + '%' )
                                ";
            // A recordsTotal of 0 means the total is not yet known. In that case a COUNT_BIG over
            // the same filters is stored in @QuantidadeTotal before the page query.
            if (datatable.recordsTotal == 0)
            {
                sb.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sb.AppendLine(queryCommon + "); ");
            }
            // The total is either the freshly counted variable or the caller's known number
            // inlined as a literal, for example 250, which skips a second count on later pages.
            sb.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                NFSeCampinas_RPSDeducaoID, GUID, NFSeCampinas_RPSRemessaID, DeducaoPor, TipoDeducao, CPFCNPJReferencia, NumeroNFReferencia, ValorTotalReferencia, PercentualDeduzir, ValorDeduzir, DataCadastro 
                ");
            sb.AppendLine(queryCommon);
            // Only the first sort entry is used; further entries are ignored.
            if (datatable.order.Count > 0)
            {
                var ordenacao = datatable.order[0];
                var coluna = datatable.columns[ordenacao.column];
                var columnName = coluna.data;
                // The grid's GUID column is sorted by the identity column instead.
                if (coluna.data == "GUID")
                {
                    columnName = "NFSeCampinas_RPSDeducaoID";
                }
                var colunasValidas = new[] { "QuantidadeTotal", "Resultados", "NFSeCampinas_RPSDeducaoID", "NFSeCampinas_RPSRemessaID", "DeducaoPor", "TipoDeducao", "CPFCNPJReferencia", "NumeroNFReferencia", "ValorTotalReferencia", "PercentualDeduzir", "ValorDeduzir", "DataCadastro" };
                // Any name not in this list becomes the positional "1", the first select-list
                // column (QuantidadeTotal), so unknown column text never reaches the SQL.
                if (!colunasValidas.Contains(columnName))
                {
                    columnName = "1";
                }
                // Only "asc" in any letter case gives ASC; null, "desc" or anything else gives
                // DESC.
                var direcao = ordenacao.dir?.ToUpper() == "ASC" ? "ASC" : "DESC";
                sb.AppendLine($"ORDER BY {columnName} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            } else
            {
                // With no sort requested, paging still needs an ORDER BY, so the positional first
                // column is used.
                sb.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            this._cn.ComandoSQL.CommandText = sb.ToString();

            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // Start and length come straight from the grid request. For example, start 20 and
            // length 10 returns rows 21 to 30 of the ordered result.
            _cn.ComandoSQL.Parameters.AddWithValue($"@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue($"@Length", datatable.length);

            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.search != null && !string.IsNullOrEmpty(datatable.search.value)) ? datatable.search.value.Trim() : "");
            // Looks up the column by name; the value is trimmed and a null search value becomes
            // "".
            _cn.ComandoSQL.Parameters.AddWithValue("@NFSeCampinas_RPSDeducaoID", datatable.columns.Find(x => x.data == "NFSeCampinas_RPSDeducaoID").search.value?.Trim() ?? "");
            ErrorComando error = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref error);
            if (error.Success)
            {
                if(dt != null && dt.Rows.Count > 0)
                {
                    // Each result row becomes a new data object. The casts expect the database
                    // types to match exactly: bigint, int, decimal and datetime.
                    foreach (DataRow dr in dt.Rows)
            {
                SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSDeducao classeTemp = new SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSDeducao();
                classeTemp.NFSeCampinas_RPSDeducaoID = long.Parse(dr["NFSeCampinas_RPSDeducaoID"].ToString());
                classeTemp.GUID = Guid.Parse(dr["GUID"].ToString());
                classeTemp.NFSeCampinas_RPSRemessaID = (long)dr["NFSeCampinas_RPSRemessaID"];
				classeTemp.DeducaoPor = dr["DeducaoPor"].ToString();
				classeTemp.TipoDeducao = dr["TipoDeducao"].ToString();
				classeTemp.CPFCNPJReferencia = dr["CPFCNPJReferencia"].ToString();
				classeTemp.NumeroNFReferencia = (int)dr["NumeroNFReferencia"];
				classeTemp.ValorTotalReferencia = (decimal)dr["ValorTotalReferencia"];
				classeTemp.PercentualDeduzir = (decimal)dr["PercentualDeduzir"];
				classeTemp.ValorDeduzir = (decimal)dr["ValorDeduzir"];
				classeTemp.DataCadastro = (DateTime)dr["DataCadastro"];
				
                classe.Add(classeTemp);
            }

                    // Both counts are read from the first row, since every row carries the same
                    // values. When no row comes back, the datatable counts keep their incoming
                    // values.
                    datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
                    datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
                }
            }

            return classe;
        }

		/// <summary>
		/// Returns the row with this identity, or null when there is no user, the query fails, or
		/// no row matches.
		/// </summary>
		public SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSDeducao SelectByID(int NFSeCampinas_RPSDeducaoID)
		{
			if (_userBO == null)
            {
                return null;
            }

			var query = $@"
				SELECT NFSeCampinas_RPSDeducaoID, GUID, NFSeCampinas_RPSRemessaID, DeducaoPor, TipoDeducao, CPFCNPJReferencia, NumeroNFReferencia, ValorTotalReferencia, PercentualDeduzir, ValorDeduzir, DataCadastro 
			    FROM NFSeCampinas_RPSDeducao WITH (NOLOCK)  
				WHERE NFSeCampinas_RPSDeducaoID = @NFSeCampinas_RPSDeducaoID";
			this._cn.ComandoSQL.CommandText = query;
			
			// The parameter takes an int, while the loaded object's ID is parsed as long.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSDeducaoID", NFSeCampinas_RPSDeducaoID));

			ErrorComando error = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref error);
			if (error.Success)
			{
			if(dt != null && dt.Rows.Count > 0)
			{
				// Only the first row is mapped; the ID and GUID are parsed from their text form,
				// and the other fields are cast directly.
				return new SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSDeducao{ NFSeCampinas_RPSDeducaoID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSDeducaoID"].ToString()), GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString()), NFSeCampinas_RPSRemessaID = (long)dt.Rows[0]["NFSeCampinas_RPSRemessaID"], DeducaoPor = dt.Rows[0]["DeducaoPor"].ToString(), TipoDeducao = dt.Rows[0]["TipoDeducao"].ToString(), CPFCNPJReferencia = dt.Rows[0]["CPFCNPJReferencia"].ToString(), NumeroNFReferencia = (int)dt.Rows[0]["NumeroNFReferencia"], ValorTotalReferencia = (decimal)dt.Rows[0]["ValorTotalReferencia"], PercentualDeduzir = (decimal)dt.Rows[0]["PercentualDeduzir"], ValorDeduzir = (decimal)dt.Rows[0]["ValorDeduzir"], DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]};
			}
			}
			return null;
		}

        /// <summary>
        /// Used by Delete and Update to read a row's state before changing it. Returns null when
        /// there is no user, the query fails, or the GUID is not found.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSDeducao SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
            {
                return null;
            }

            var query = $@"
				SELECT NFSeCampinas_RPSDeducaoID, GUID, NFSeCampinas_RPSRemessaID, DeducaoPor, TipoDeducao, CPFCNPJReferencia, NumeroNFReferencia, ValorTotalReferencia, PercentualDeduzir, ValorDeduzir, DataCadastro  
				FROM NFSeCampinas_RPSDeducao WITH (NOLOCK) 
				WHERE GUID = @GUID";
            this._cn.ComandoSQL.CommandText = query;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            if (error.Success)
            {
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Only the first row is mapped, in the same way as SelectByID.
                    return new SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSDeducao { NFSeCampinas_RPSDeducaoID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSDeducaoID"].ToString()), GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString()), NFSeCampinas_RPSRemessaID = (long)dt.Rows[0]["NFSeCampinas_RPSRemessaID"], DeducaoPor = dt.Rows[0]["DeducaoPor"].ToString(), TipoDeducao = dt.Rows[0]["TipoDeducao"].ToString(), CPFCNPJReferencia = dt.Rows[0]["CPFCNPJReferencia"].ToString(), NumeroNFReferencia = (int)dt.Rows[0]["NumeroNFReferencia"], ValorTotalReferencia = (decimal)dt.Rows[0]["ValorTotalReferencia"], PercentualDeduzir = (decimal)dt.Rows[0]["PercentualDeduzir"], ValorDeduzir = (decimal)dt.Rows[0]["ValorDeduzir"], DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"] };
                }
            }
            return null;
        }

		/// <summary>
		/// Returns all rows whose XYZ column equals the given value. The value is passed as an
		/// untyped parameter whose SQL type is inferred from the object.
		/// </summary>
		public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSDeducao> SelectListByXYZ(object XYZ)
		{
			if (_userBO == null)
            {
                return null;
            }

			var query = $@"
				SELECT NFSeCampinas_RPSDeducaoID, GUID, NFSeCampinas_RPSRemessaID, DeducaoPor, TipoDeducao, CPFCNPJReferencia, NumeroNFReferencia, ValorTotalReferencia, PercentualDeduzir, ValorDeduzir, DataCadastro 
			    FROM NFSeCampinas_RPSDeducao WITH (NOLOCK) 
				WHERE XYZ = @XYZ";
			this._cn.ComandoSQL.CommandText = query;

			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

			ErrorComando error = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref error);
			if (error.Success)
			{
			if(dt != null && dt.Rows.Count > 0)
			{
				List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSDeducao> retorno = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSDeducao>();
				foreach(DataRow dr in dt.Rows)
				{
					retorno.Add(new SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSDeducao{ NFSeCampinas_RPSDeducaoID = long.Parse(dr["NFSeCampinas_RPSDeducaoID"].ToString()), GUID = Guid.Parse(dr["GUID"].ToString()), NFSeCampinas_RPSRemessaID = (long)dr["NFSeCampinas_RPSRemessaID"], DeducaoPor = dr["DeducaoPor"].ToString(), TipoDeducao = dr["TipoDeducao"].ToString(), CPFCNPJReferencia = dr["CPFCNPJReferencia"].ToString(), NumeroNFReferencia = (int)dr["NumeroNFReferencia"], ValorTotalReferencia = (decimal)dr["ValorTotalReferencia"], PercentualDeduzir = (decimal)dr["PercentualDeduzir"], ValorDeduzir = (decimal)dr["ValorDeduzir"], DataCadastro = (DateTime)dr["DataCadastro"]});
				}
				// A list is returned only when at least one row matched.
				return retorno;
			}
			}
			// Returns null, not an empty list, when nothing matches or the query fails, so callers
			// must check for null before iterating.
			return null;
		}
		#region Private Methods
		/// <summary>
		/// Builds the delete log text from the given name; a null name gives empty quotes.
		/// </summary>
		private string getLogDelete(string Nome)
        {
            StringBuilder retorno = new StringBuilder();
            retorno.Append(strItem + " '" + Nome + "' excluído.");
            return retorno.ToString();
        }

        /// <summary>
        /// Builds the insert log text in the same form, ending in "inserido.".
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder retorno = new StringBuilder();
            retorno.Append(strItem + " '" + Nome + "' inserido.");
            return retorno.ToString();
        }

        /// <summary>
        /// Lists each field whose value differs between OLD and NEW, one line each ending in "\n".
        /// Numbers and dates are formatted with the current culture.
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSDeducao OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSDeducao NEW)
        {
            StringBuilder retorno = new StringBuilder();
			if(OLD.GUID != NEW.GUID)
			{
				// The item name is lowercased inside each change line, while the header line keeps
				// strItem as declared.
				retorno.Append("GUID do " + strItem.ToLower() + " alterado de '" +  OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
			}
			if(OLD.NFSeCampinas_RPSRemessaID != NEW.NFSeCampinas_RPSRemessaID)
			{
				retorno.Append("NFSeCampinas_RPSRemessaID do " + strItem.ToLower() + " alterado de '" +  OLD.NFSeCampinas_RPSRemessaID.ToString() + "' para '" + NEW.NFSeCampinas_RPSRemessaID.ToString() + "'.\n");
			}
			if(OLD.DeducaoPor != NEW.DeducaoPor)
			{
				retorno.Append("DeducaoPor do " + strItem.ToLower() + " alterado de '" +  OLD.DeducaoPor + "' para '" + NEW.DeducaoPor + "'.\n");
			}
			if(OLD.TipoDeducao != NEW.TipoDeducao)
			{
				retorno.Append("TipoDeducao do " + strItem.ToLower() + " alterado de '" +  OLD.TipoDeducao + "' para '" + NEW.TipoDeducao + "'.\n");
			}
			if(OLD.CPFCNPJReferencia != NEW.CPFCNPJReferencia)
			{
				retorno.Append("CPFCNPJReferencia do " + strItem.ToLower() + " alterado de '" +  OLD.CPFCNPJReferencia + "' para '" + NEW.CPFCNPJReferencia + "'.\n");
			}
			if(OLD.NumeroNFReferencia != NEW.NumeroNFReferencia)
			{
				retorno.Append("NumeroNFReferencia do " + strItem.ToLower() + " alterado de '" +  OLD.NumeroNFReferencia.ToString() + "' para '" + NEW.NumeroNFReferencia.ToString() + "'.\n");
			}
			if(OLD.ValorTotalReferencia != NEW.ValorTotalReferencia)
			{
				retorno.Append("ValorTotalReferencia do " + strItem.ToLower() + " alterado de '" +  OLD.ValorTotalReferencia.ToString() + "' para '" + NEW.ValorTotalReferencia.ToString() + "'.\n");
			}
			if(OLD.PercentualDeduzir != NEW.PercentualDeduzir)
			{
				retorno.Append("PercentualDeduzir do " + strItem.ToLower() + " alterado de '" +  OLD.PercentualDeduzir.ToString() + "' para '" + NEW.PercentualDeduzir.ToString() + "'.\n");
			}
			if(OLD.ValorDeduzir != NEW.ValorDeduzir)
			{
				retorno.Append("ValorDeduzir do " + strItem.ToLower() + " alterado de '" +  OLD.ValorDeduzir.ToString() + "' para '" + NEW.ValorDeduzir.ToString() + "'.\n");
			}
			// Compared at full DateTime precision, so a change in the time part alone also
			// produces a line.
			if(OLD.DataCadastro != NEW.DataCadastro)
			{
				retorno.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" +  OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");
			}
			
			// The header is added only when at least one field changed; otherwise the result is an
			// empty string.
			if(retorno.ToString() != "")
			{
				// Uses NEW's ID. For example, if only ValorDeduzir goes from 10 to 12.5 on row 7,
				// the text reads "NFSeCampinas_RPSDeducao '7' alterado:" followed by the
				// ValorDeduzir line.
				retorno.Insert(0, strItem + " '" + NEW.NFSeCampinas_RPSDeducaoID.ToString() + "' alterado:\n");
			}

            return retorno.ToString();
        }
        #endregion
    }
}
