/*
 * Data access for the Bancos table: creating, editing and deleting bank records, listing them for
 * paged grids, printable reports and selectize dropdowns, and looking them up by ID, GUID or code.
 * Every method writes SQL text and parameters into the one command held by the shared Connection
 * and then runs it. Insert, Update and Delete need a UsuarioBO, which supplies the company, user
 * and IP written to the audit log after a change succeeds. Update and Delete read the current row
 * with SelectByGUID before changing it, so the log can describe the old values.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    /// <summary>
    /// Works against the Bancos table and, for lookups, the Users table joined on CadastroID. The
    /// rows it returns are AcessoDados.Cadastros.Bancos objects, and its log entries go through
    /// Logs.
    /// </summary>
    public class Bancos
    {
        /// <summary>
        /// The single connection whose ComandoSQL every method fills with text and parameters
        /// before running it.
        /// </summary>
        private Connection _cn;

        /// <summary>
        /// The acting user. Its UserID becomes CadastroID on insert, and its EmpresaID, UserID and
        /// IP go into each log entry. When it is null, most methods return an error result or null.
        /// </summary>
        private UsuarioBO _userBO = null;

        /// <summary>
        /// Key of the row added by the last Insert. It is 0 when that insert returned no row.
        /// </summary>
        private int _bancoID;
        public int _BancoID { get => _bancoID; set => _bancoID = value; }

        /// <summary>
        /// Label put at the start of every audit message, and lowercased inside update messages.
        /// </summary>
        private string strItem = "Bancos";

        /// <summary>
        /// The caller may leave userBO out. Only SelectByID and SelectByCodigoExists then work. The
        /// write methods return an error result and the other queries return null.
        /// </summary>
        public Bancos(UsuarioBO userBO = null)
        {
            _cn = new Connection();

            _userBO = userBO;
        }

        /// <summary>
        /// Deletes the bank with this GUID and logs it when at least one row was removed. The
        /// returned ErrorComando comes from ExecutaComando, or has LinhasAfetadas -1 and Success
        /// false when there is no user.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // Read before the DELETE runs, because the name and BancoID used in the log are
                // gone once the row is removed.
                var selectAnterior = SelectByGUID(GUID);

                // If no row matched the GUID, the null-conditional passes a null name, so the
                // message still builds and shows empty quotes.
                var log = getLogDelete(selectAnterior?.Nome);

                var select = string.Format(@"DELETE FROM Bancos WHERE @GUID = GUID");
                _cn.ComandoSQL.CommandText = select;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                var ret = _cn.ExecutaComando();

                // Only a delete that actually removed a row produces a log entry.
                if (ret.LinhasAfetadas > 0)
                {
                    // Any exception thrown while writing the log is caught, so the caller still
                    // gets the result of the delete itself.
                    try
                    {
                        var logClass = new Logs();

                        var log_Logs = new AcessoDados.Logs();
                        log_Logs.EmpresaID = _userBO.EmpresaID.Value;
                        log_Logs.CadastroID = _userBO.UserID.Value;
                        log_Logs.IDTabela = selectAnterior.BancoID;
                        log_Logs.Tabela = "Bancos";
                        log_Logs.Tela = "Cadastros/Bancos";
                        log_Logs.Log = log;
                        log_Logs.IP = _userBO.IP;
                        logClass.Insert(log_Logs);
                    }
                    catch (Exception ex)
                    {

                    }
                }

                return ret;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Inserts a bank and writes the generated BancoID and GUID back into the caller's object,
        /// which is why it is passed by ref. The row is stamped with the current user as
        /// CadastroID.
        /// </summary>
        public ErrorComando Insert(ref AcessoDados.Cadastros.Bancos classe)
        {
            if (_userBO != null)
            {
                // The log text is built from the name before the insert, since the object is only
                // changed after success.
                var log = getLogInsert(classe.Nome);

                // The OUTPUT clause makes the INSERT return a result row with the new identity and
                // GUID, which is why this runs through ExecutaSelect rather than ExecutaComando.
                // The statement is passed through Utils.Get_InsertSQL_DBCCCHECKIDENT together with
                // the table and key column names.
                var select = Utils.Get_InsertSQL_DBCCCHECKIDENT("Bancos", "BancoID", string.Format(@"INSERT INTO Bancos 
									(Nome, Codigo, CadastroID) 
                                    OUTPUT INSERTED.BancoID, INSERTED.GUID 
									VALUES 
									(@Nome, @Codigo, @CadastroID)"));
                _cn.ComandoSQL.CommandText = select;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Nome", classe.Nome));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));

				// Reset first, so a failed insert leaves 0 here instead of the key from an earlier
				// call.
				_bancoID = 0;

				var retError = new ErrorComando();
                var dados = _cn.ExecutaSelect(ref retError);
                // Success alone is not enough. A returned row is required before the keys are read
                // and the log is written.
                if (retError.Success && dados != null && dados.Rows.Count > 0)
                {
					_bancoID = int.Parse(dados.Rows[0]["BancoID"].ToString());

					classe.BancoID = int.Parse(dados.Rows[0]["BancoID"].ToString());
                    classe.GUID = (Guid)dados.Rows[0]["GUID"];

                    // Logging failures are caught and ignored, so retError still reports the
                    // insert result.
                    try
                    {
                        var logClass = new Logs();

                        var log_Logs = new AcessoDados.Logs();
                        log_Logs.EmpresaID = _userBO.EmpresaID.Value;
                        log_Logs.CadastroID = _userBO.UserID.Value;
                        log_Logs.IDTabela = classe.BancoID;
                        log_Logs.Tabela = "Bancos";
                        log_Logs.Tela = "Cadastros/Bancos";
                        log_Logs.Log = log;
                        log_Logs.IP = _userBO.IP;
                        logClass.Insert(log_Logs);
                    }
                    catch (Exception ex)
                    {

                    }
                }

                return retError;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Updates Nome and Codigo of the row matched by classe.GUID. Codigo and the other columns
        /// are left as they are. classe.GUID must have a value, because .Value is read right away.
        /// </summary>
        public ErrorComando Update(AcessoDados.Cadastros.Bancos classe)
        {
            if (_userBO != null)
            {
                // Loads the stored row so getLogUpdate can compare old and new values before they
                // are overwritten.
                var selectAnterior = SelectByGUID(classe.GUID.Value);

                // When no stored row exists, the log text is empty rather than a comparison.
                var log = selectAnterior != null ? getLogUpdate(selectAnterior, classe) : "";

                var update = string.Format(@"
						UPDATE Bancos SET 
						Nome = @Nome, 
						Codigo = @Codigo
						WHERE GUID = @GUID");
                _cn.ComandoSQL.CommandText = update;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Nome", classe.Nome));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));

                var ret = _cn.ExecutaComando();

                // A log is written only when the UPDATE changed a row. The text can be empty when
                // neither field differed.
                if (ret.LinhasAfetadas > 0)
                {
                    try
                    {
                        var logClass = new Logs();

                        var log_Logs = new AcessoDados.Logs();
                        log_Logs.EmpresaID = _userBO.EmpresaID.Value;
                        log_Logs.CadastroID = _userBO.UserID.Value;
                        log_Logs.IDTabela = selectAnterior.BancoID;
                        log_Logs.Tabela = "Bancos";
                        log_Logs.Tela = "Cadastros/Bancos";
                        log_Logs.Log = log;
                        log_Logs.IP = _userBO.IP;
                        logClass.Insert(log_Logs);
                    }
                    catch (Exception ex)
                    {

                    }
                }

                return ret;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Serves one page of a DataTables-style grid. It applies date, code, name and global
        /// search filters, then sorts and pages on the server. On the way it writes recordsTotal
        /// and recordsFiltered back into the request object. It returns null without a user and an
        /// empty list when nothing matches.
        /// </summary>
        public List<AcessoDados.Cadastros.Bancos> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
                return null;

            List<AcessoDados.Cadastros.Bancos> list = new List<AcessoDados.Cadastros.Bancos>();

            StringBuilder sql = new StringBuilder();

            // The start date comes from the DataCadastro column's search.value. It is null when
            // the column, its search or the value is missing or empty.
            var data_ini = datatable.columns.Find(x => x.data == "DataCadastro") != null ? 
                datatable.columns.Find(x => x.data == "DataCadastro").search != null ? 
                    !string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value) ? 
                        datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue<DateTime?>() : null : null : null;

            // The end date is carried in the same column's search.regex field. It is ignored when
            // empty or "false". For example, value "2024-01-01" with regex "false" gives only a
            // lower bound.
            var data_fim = datatable.columns.Find(x => x.data == "DataCadastro") != null ?
                datatable.columns.Find(x => x.data == "DataCadastro").search != null ?
                    !string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex) ?
						datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false" ?
							datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue<DateTime?>() : null : null : null : null;


			// Shared FROM/WHERE text, used both for the total count and for the page query so the
			// two always filter alike. Dates are written as yyyy-MM-dd literals and compared
			// against DataCadastro with its time part removed.
			var sqlbody = $@"       FROM Bancos b WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = b.CadastroID
                                WHERE 1 = 1 
                                {(!data_ini.HasValue ? "" : "AND CAST(b.DataCadastro AS DATE) >= '" + data_ini.Value.ToString("yyyy-MM-dd") + "'")}
                                {(!data_fim.HasValue ? "" : "AND CAST(b.DataCadastro AS DATE) <= '" + data_fim.Value.ToString("yyyy-MM-dd") + "'")}
                                AND (@Codigo IS NULL OR b.Codigo LIKE '%' + @Codigo + '%' )
                                AND (@Nome IS NULL OR b.Nome LIKE '%' + @Nome + '%' )
                                AND (@Search = '' 
                                        OR b.Codigo LIKE '%' + @Search + '%' 
                                        OR b.Nome LIKE '%' + @Search + '%' 
                                    )
                                ";

			// A recordsTotal of 0 means no total is known yet, so a COUNT over the same filters is
			// stored in @QuantidadeTotal. Later requests pass the known total back and skip that
			// count.
			if (datatable.recordsTotal == 0)
			{
				sql.AppendLine("DECLARE @QuantidadeTotal INT = (SELECT COUNT(1) ");
				sql.AppendLine(sqlbody + "); ");
			}
			// COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so Resultados holds the number
			// of rows that match the filters, not the size of the page.
			sql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                COUNT_BIG(1) OVER() AS Resultados, 
                b.BancoID, b.GUID, b.Nome, b.Codigo, b.DataCadastro, uc.Nome as Cadastro
                ");
            sql.AppendLine(sqlbody);
            // Only the first sort instruction is used. Its column index picks a column from
            // datatable.columns.
            if (datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                var column = datatable.columns[order.column];

                var coluna = column.data;
                // A sort on GUID is mapped to b.BancoID.
                if (column.data == "GUID") coluna = "b.BancoID";
                // A column name is put into the SQL only if it is made of letters, digits,
                // underscores and dots. Anything else falls back to ORDER BY 1. For example, order
                // {column 2, dir "asc"} on a column "Nome" gives "ORDER BY Nome ASC".
                if (coluna == null || !Regex.IsMatch(coluna, @"^[A-Za-z0-9_\.]+$")) coluna = "1";
                // Any direction other than ASC, in any case, becomes DESC.
                var direcao = order.dir.ToUpper() == "ASC" ? "ASC" : "DESC";

                sql.AppendLine($"ORDER BY {coluna} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                sql.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = sql.ToString();

            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // An absent or blank global search becomes "", which the WHERE clause treats as no
            // search.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null ? !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() ?? "" : "" : "");
            // Expects the request to have columns whose data is "Codigo" and "Nome". A null filter
            // is sent as "", and LIKE '%%' then matches every non-null value.
            _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", datatable.columns.Find(x => x.data == "Codigo").search.value == null ? "" : datatable.columns.Find(x => x.data == "Codigo").search.value.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Nome", datatable.columns.Find(x => x.data == "Nome").search.value == null ? "" : datatable.columns.Find(x => x.data == "Nome").search.value.Trim() ?? "");

            var retError = new ErrorComando();
            var dados = _cn.ExecutaSelect(ref retError);
            if (retError.Success && dados != null && dados.Rows.Count > 0)
            {
                foreach (DataRow row in dados.Rows)
                {
                    AcessoDados.Cadastros.Bancos cob = new AcessoDados.Cadastros.Bancos();
                    cob.BancoID = int.Parse(row["BancoID"].ToString());
                    cob.GUID = (Guid)row["GUID"];
                    cob.Nome = row["Nome"].ToString();
                    cob.Codigo = row["Codigo"].ToString();
                    cob.Cadastro = row["Cadastro"].ToString();
                    cob.DataCadastro = (DateTime)row["DataCadastro"];
                    list.Add(cob);
                }
                // Both counts are read from the first row. When nothing is returned, the request's
                // previous counts stay as they were.
                datatable.recordsTotal = dados.Rows[0]["QuantidadeTotal"].GetValue<long>();
				datatable.recordsFiltered = dados.Rows[0]["Resultados"].GetValue<long>();
			}
            
            return list;
        }

        /// <summary>
        /// Print or export version of the grid query. It reads its filters from a dynamic object
        /// with DataIni, DataFim, Search, Codigo, Nome, Order and OrderColumn members, and returns
        /// every matching row without paging, including CadastroID.
        /// </summary>
        public List<AcessoDados.Cadastros.Bancos> SelectDataToDatatablePrint(dynamic datatable)
        {
            if (_userBO == null)
                return null;

            List<AcessoDados.Cadastros.Bancos> list = new List<AcessoDados.Cadastros.Bancos>();

            StringBuilder sql = new StringBuilder();

            // Date text is converted with SNExtensions.GetValue, which falls back to null. Missing
            // or empty strings skip the conversion.
            DateTime? data_ini = datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni) ? SNExtensions.GetValue<DateTime?>(datatable.DataIni, null) : null;
            DateTime? data_fim = datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim) ? SNExtensions.GetValue<DateTime?>(datatable.DataFim, null) : null;

            var sqlbody = $@"       FROM Bancos b WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = b.CadastroID
                                WHERE 1 = 1 
                                {(!data_ini.HasValue ? "" : "AND CAST(b.DataCadastro AS DATE) >= '" + data_ini.Value.ToString("yyyy-MM-dd") + "'")}
                                {(!data_fim.HasValue ? "" : "AND CAST(b.DataCadastro AS DATE) <= '" + data_fim.Value.ToString("yyyy-MM-dd") + "'")}
                                AND (@Codigo IS NULL OR b.Codigo LIKE '%' + @Codigo + '%' )
                                AND (@Nome IS NULL OR b.Nome LIKE '%' + @Nome + '%' )
                                AND (@Search = '' 
                                        OR b.Codigo LIKE '%' + @Search + '%' 
                                        OR b.Nome LIKE '%' + @Search + '%' 
                                    )
                                ";
            // Unlike the paged version, the total is counted on every call.
            sql.AppendLine("DECLARE @QuantidadeTotal INT = (SELECT COUNT(1) ");
            sql.AppendLine(sqlbody + "); ");
            sql.AppendLine(@"
				SELECT @QuantidadeTotal AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                b.BancoID, b.GUID, b.Nome, b.Codigo, b.CadastroID, b.DataCadastro, uc.Nome as Cadastro
                ");
            sql.AppendLine(sqlbody);
            // Sorting is used only when Order is given. OrderColumn goes through the same GUID
            // mapping and character check as the paged query, and no OFFSET or FETCH is added.
            if (datatable.Order != null)
            {
                string coluna = datatable.OrderColumn == "GUID" ? "b.BancoID" : datatable.OrderColumn;
                if (coluna == null || !Regex.IsMatch(coluna, @"^[A-Za-z0-9_\.]+$")) coluna = "1";
                string direcao = datatable.Order.ToUpper() == "ASC" ? "ASC" : "DESC";

                sql.Append($"ORDER BY {coluna} ");
                sql.Append($"{direcao} ");
                sql.AppendLine();
            }
            else
            {
                sql.AppendLine("ORDER BY 1 DESC ");
            }

            _cn.ComandoSQL.CommandText = sql.ToString();

            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.Search != null ? !string.IsNullOrEmpty(datatable.Search) ? datatable.Search.Trim() ?? "" : "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", datatable.Codigo != null ? !string.IsNullOrEmpty(datatable.Codigo) ? datatable.Codigo.Trim() ?? "" : "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Nome", datatable.Nome != null ? !string.IsNullOrEmpty(datatable.Nome) ? datatable.Nome.Trim() ?? "" : "" : "");

            var retError = new ErrorComando();
            var dados = _cn.ExecutaSelect(ref retError);
            if (retError.Success && dados != null && dados.Rows.Count > 0)
            {
                foreach (DataRow row in dados.Rows)
                {
                    AcessoDados.Cadastros.Bancos cob = new AcessoDados.Cadastros.Bancos();
                    cob.BancoID = int.Parse(row["BancoID"].ToString());
                    cob.GUID = (Guid)row["GUID"];
                    cob.Nome = row["Nome"].ToString();
                    cob.Codigo = row["Codigo"].ToString();
                    cob.Cadastro = row["Cadastro"].ToString();
                    cob.CadastroID = (int)row["CadastroID"];
                    cob.DataCadastro = (DateTime)row["DataCadastro"];
                    list.Add(cob);
                }
            }

            return list;
        }

		/// <summary>
		/// Builds options for a bank dropdown. Each option's text is "Codigo - Nome" and its ID is
		/// BancoID, and the code is also carried in Data. When no rows come back, it returns a
		/// single placeholder option with an empty ID.
		/// </summary>
		public List<SelectizeAjaxPostModelBOOutput> SelectDataToSelectize(SelectizeAjaxPostModelBOInput selectize)
		{
			if (_userBO == null)
				return null;

			List<SelectizeAjaxPostModelBOOutput> selectizeOutput = new List<SelectizeAjaxPostModelBOOutput>();

			StringBuilder sql = new StringBuilder();
			sql = sql
				.AppendLine($@"
                    SELECT BancoID, Nome, Codigo
                    FROM Bancos b WITH (NOLOCK) 
                    WHERE 1 = 1 ");

			// The text filter is added only when the user typed something. A match on the name,
			// the code or the combined "Codigo - Nome" text keeps the row.
			if (!string.IsNullOrEmpty(selectize.inputText))
			{
				sql
					.AppendLine(@"AND (
                                            (COALESCE(@Text, '') = '' OR b.Nome LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR b.Codigo LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR b.Codigo + ' - ' + b.Nome LIKE '%' + @Text + '%')
                                         )");

				_cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
			}
			// The UNION adds the currently selected bank, so it stays in the list even when the
			// typed text filters it out. UNION also drops the duplicate when the row already
			// matched.
			if (!string.IsNullOrEmpty(selectize.inputValue))
			{
				sql.AppendLine(@"
                UNION
				SELECT BancoID, Nome, Codigo
				FROM Bancos b WITH (NOLOCK) 
				WHERE BancoID = @Value");

				_cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
			}

			// This ORDER BY applies to the whole combined result, not just to the second SELECT.
			sql.AppendLine("ORDER BY BancoID");

			_cn.ComandoSQL.CommandText = sql.ToString();

			var retError = new ErrorComando();
			var dados = _cn.ExecutaSelect(ref retError);
			// Rows found end the method here. The placeholder below is reached only on failure or
			// an empty result.
			if (retError.Success && dados != null && dados.Rows.Count > 0)
			{
				foreach (DataRow row in dados.Rows)
				{
					var item = new SelectizeAjaxPostModelBOOutput();
					item.Text = row["Codigo"].ToString() + " - " + row["Nome"].ToString();
					item.ID = row["BancoID"].ToString();
					item.Data = new { Codigo = row["Codigo"].ToString() };

					selectizeOutput.Add(item);
				}
				return selectizeOutput;
			}

			if (selectizeOutput == null || selectizeOutput.Count == 0)
			{
				var item = new SelectizeAjaxPostModelBOOutput();
				item.Text = "Nenhum banco cadastrado!";
				item.ID = "";

				selectizeOutput.Add(item);
			}

			return selectizeOutput;
		}

		/// <summary>
		/// Dropdown options for the carteiras in BoletosCarteiras that belong to the bank given in
		/// idReference. Text is Descricao and ID is CarteiraID, and a placeholder is returned when
		/// nothing is found.
		/// </summary>
		public List<SelectizeAjaxPostModelBOOutput> SelectCarteiraDataToSelectize(SelectizeAjaxPostModelBOInput selectize)
		{
			if (_userBO == null)
				return null;

			// idReference must be numeric when present, since int.Parse throws otherwise. When it
			// is empty, 0 is used.
			int bancoid = !string.IsNullOrEmpty(selectize.idReference) ? int.Parse(selectize.idReference) : 0;

			List<SelectizeAjaxPostModelBOOutput> selectizeOutput = new List<SelectizeAjaxPostModelBOOutput>();

			StringBuilder sql = new StringBuilder();
			sql = sql
				.AppendLine($@"
                    SELECT CarteiraID, BancoID, Descricao
                    FROM BoletosCarteiras bc WITH (NOLOCK) 
                    WHERE BancoID = @BancoID ");

			if (!string.IsNullOrEmpty(selectize.inputText))
			{
				sql
					.AppendLine(@"AND (
                                            (COALESCE(@Text, '') = '' OR bc.Descricao LIKE '%' + @Text + '%')
                                         )");

				_cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
			}
			// As in the bank dropdown, the selected carteira is added back with UNION, limited to
			// the same bank.
			if (!string.IsNullOrEmpty(selectize.inputValue))
			{
				sql.AppendLine(@"
                UNION
				 SELECT CarteiraID, BancoID, Descricao
				FROM BoletosCarteiras bc WITH (NOLOCK) 
				WHERE CarteiraID = @Value AND BancoID = @BancoID");

				_cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
			}

			sql.AppendLine("ORDER BY CarteiraID");

			_cn.ComandoSQL.CommandText = sql.ToString();

			// Added after the SQL is fully built, because @BancoID is used by both the base query
			// and the UNION part.
			_cn.ComandoSQL.Parameters.AddWithValue("@BancoID", bancoid);

			var retError = new ErrorComando();
			var dados = _cn.ExecutaSelect(ref retError);
			if (retError.Success && dados != null && dados.Rows.Count > 0)
			{
				foreach (DataRow row in dados.Rows)
				{
					var item = new SelectizeAjaxPostModelBOOutput();
					item.Text = row["Descricao"].ToString();
					item.ID = row["CarteiraID"].ToString();

					selectizeOutput.Add(item);
				}
				return selectizeOutput;
			}

			if (selectizeOutput == null || selectizeOutput.Count == 0)
			{
				var item = new SelectizeAjaxPostModelBOOutput();
				item.Text = "Nenhuma carteira cadastrada!";
				item.ID = "";

				selectizeOutput.Add(item);
			}

			return selectizeOutput;
		}

		/// <summary>
		/// Loads one bank by numeric key, together with the name of the user who created it. It
		/// needs no user and returns null for keys of zero or below, for a failed query, or when no
		/// row is found.
		/// </summary>
		public AcessoDados.Cadastros.Bancos SelectByID(int BancoID)
        {
            if (BancoID <= 0)
                return null;

            var select = string.Format(@"
				SELECT b.BancoID, b.GUID, b.Nome, b.Codigo, b.CadastroID, b.DataCadastro, uc.Nome as Cadastro
				FROM Bancos b WITH (NOLOCK) 
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = b.CadastroID 
                WHERE b.BancoID = @BancoID");
            _cn.ComandoSQL.CommandText = select;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BancoID", BancoID));

            var retError = new ErrorComando();
            var dados = _cn.ExecutaSelect(ref retError);
            if (retError.Success && dados != null && dados.Rows.Count > 0)
            {
				AcessoDados.Cadastros.Bancos cob = new AcessoDados.Cadastros.Bancos()
				{
					BancoID = int.Parse(dados.Rows[0]["BancoID"].ToString()),
					GUID = (Guid)dados.Rows[0]["GUID"],
					Nome = dados.Rows[0]["Nome"].ToString(),
					Codigo = dados.Rows[0]["Codigo"].ToString(),
					Cadastro = dados.Rows[0]["Cadastro"].ToString(),
					CadastroID = (int)dados.Rows[0]["CadastroID"],
					DataCadastro = (DateTime)dados.Rows[0]["DataCadastro"]
				};

				return cob;
            }
            return null;
        }

        /// <summary>
        /// Same lookup as SelectByID but keyed on GUID. It returns null when there is no user or no
        /// match. Update and Delete use it to get the row as it was before the change.
        /// </summary>
        public AcessoDados.Cadastros.Bancos SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
                return null;

            var select = string.Format(@"
				SELECT b.BancoID, b.GUID, b.Nome, b.Codigo, b.CadastroID, b.DataCadastro, uc.Nome as Cadastro
				FROM Bancos b WITH (NOLOCK) 
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = b.CadastroID 
                WHERE b.GUID = @GUID");
            _cn.ComandoSQL.CommandText = select;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            var retError = new ErrorComando();
            var dados = _cn.ExecutaSelect(ref retError);
            if (retError.Success && dados != null && dados.Rows.Count > 0)
            {
                AcessoDados.Cadastros.Bancos cob = new AcessoDados.Cadastros.Bancos()
                {
                    BancoID = int.Parse(dados.Rows[0]["BancoID"].ToString()),
                    GUID = (Guid)dados.Rows[0]["GUID"],
                    Nome = dados.Rows[0]["Nome"].ToString(),
                    Codigo = dados.Rows[0]["Codigo"].ToString(),
                    Cadastro = dados.Rows[0]["Cadastro"].ToString(),
                    CadastroID = (int)dados.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dados.Rows[0]["DataCadastro"]
                };

                return cob;
            }
            return null;
        }

        /// <summary>
        /// Reports whether any bank already uses this code. When a GUID is given, that record is
        /// left out of the check, so editing a bank does not find its own code.
        /// </summary>
        public bool SelectByCodigoExists(string Codigo, Guid? GUID = null)
        {
            var select = $@"
                                    SELECT BancoID 
                                    FROM Bancos WITH (NOLOCK) 
                                    WHERE Codigo = @Codigo 
                                    {(GUID != null ? " AND GUID <> '" + GUID + "'" : "")}
                                ";
            _cn.ComandoSQL.CommandText = select;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", Codigo));

            var retError = new ErrorComando();
            var dados = _cn.ExecutaSelect(ref retError);
            if (retError.Success && dados != null && dados.Rows.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns every bank whose XYZ column equals the value given, without the creator's name.
        /// It returns null both when there is no user and when no row matches, never an empty list.
        /// </summary>
        public List<AcessoDados.Cadastros.Bancos> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
                return null;

            var select = string.Format(@"
				SELECT BancoID, GUID, Nome, Codigo, CadastroID, DataCadastro
				FROM Bancos WITH (NOLOCK) 
				WHERE XYZ = @XYZ");
            _cn.ComandoSQL.CommandText = select;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            var retError = new ErrorComando();
            var dados = _cn.ExecutaSelect(ref retError);
            if (retError.Success && dados != null && dados.Rows.Count > 0)
            {
                var listClass = new List<AcessoDados.Cadastros.Bancos>();
                foreach (DataRow row in dados.Rows)
                {
                    AcessoDados.Cadastros.Bancos cob = new AcessoDados.Cadastros.Bancos()
                    {
                        BancoID = int.Parse(row["BancoID"].ToString()),
                        GUID = (Guid)row["GUID"],
                        Nome = row["Nome"].ToString(),
                        Codigo = row["Codigo"].ToString(),
                        CadastroID = (int)row["CadastroID"],
                        DataCadastro = (DateTime)row["DataCadastro"]
                    };
                    listClass.Add(cob);
                }


                return listClass;
            }
            return null;
        }

        /// <summary>
        /// Message for a deletion. For Nome "Central" it gives "Bancos 'Central' excluído.".
        /// </summary>
        private string getLogDelete(string Nome)
        {
            var logStr = new StringBuilder();
            logStr.Append($"{strItem} '{Nome}' excluído.");

            return logStr.ToString();
        }
        /// <summary>
        /// Message for an insertion, using the same pattern as the delete message but ending in
        /// "inserido.".
        /// </summary>
        private string getLogInsert(string Nome)
        {
            var logStr = new StringBuilder();
            logStr.Append($"{strItem} '{Nome}' inserido.");

            return logStr.ToString();
        }
        /// <summary>
        /// Builds one line per changed field and returns "" when neither Nome nor Codigo differs.
        /// </summary>
        private string getLogUpdate(AcessoDados.Cadastros.Bancos OLD, AcessoDados.Cadastros.Bancos NEW)
        {
            var logStr = new StringBuilder();

            if (OLD.Nome != NEW.Nome)
                logStr.Append($"Nome do {strItem.ToLower()} alterado de '{OLD.Nome}' para '{NEW.Nome}'.\n");
            if (OLD.Codigo != NEW.Codigo)
                logStr.Append($"Codigo do {strItem.ToLower()} alterado de '{OLD.Codigo}' para '{NEW.Codigo}'.\n");

            // The header naming the bank by its new name is put in front only when there is at
            // least one change. For example, a code changed from "001" to "002" gives a header
            // line and then "Codigo do bancos alterado de '001' para '002'.".
            if (logStr.ToString() != "")
            {
                logStr.Insert(0, $"{strItem} '{NEW.Nome}' alterado:\n");
            }
            return logStr.ToString();
        }

    }
}
