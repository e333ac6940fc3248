/*
 * Builds one parameterized T-SQL batch that lists companies for invoice model 55 or 62 from a
 * DataTables server-side request, with filtering, status flags, counting and paging. Column
 * filters and the global search become WHERE predicates that load matching companies into
 * #InvoiceCompanies. BuildInvoiceCompanyFlagsSql then marks companies that have notes missing a
 * municipality code or stopped notes, and InvoiceCompanyStatusSql is appended after each flag
 * pass. Flags that a status filter or status ordering needs are computed over every filtered row
 * before counting and paging; the remaining flags are computed only for the rows of the requested
 * page. The caller reads the total from the @FilteredCount output parameter and the page from the
 * last SELECT.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using SyriVia.BusinessObject;

#pragma warning disable CA1416

namespace SyriVia.Classes.AcessoBanco.Cadastros {
	public partial class Empresas {
		/// <summary>
		/// Returns the command without executing it. All values go in as parameters, and only fixed
		/// column names from OrderColumn are spliced into the SQL. A null table is treated as an
		/// empty request, which gives no filters, start 0 and length 10.
		/// </summary>
		private static SqlCommand BuildInvoiceCompanyListCommand(DataTableAjaxPostModelBO table, int model) {
			// Tries the three exact day/month/year and ISO layouts first, then a general pt-BR
			// parse. It returns only the date part, or null when the text is empty or unparseable.
			DateTime? ParseDate(string value) {
				var culture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
				return DateTime.TryParseExact(value ?? "", new[] { "dd/MM/yyyy", "yyyy-MM-dd", "dd-MM-yyyy" }, culture, System.Globalization.DateTimeStyles.None, out var date)
					|| DateTime.TryParse(value, culture, System.Globalization.DateTimeStyles.None, out date) ? date.Date : (DateTime?)null;
			}
			// Any other model would pick the wrong header tables and status rules, so it is
			// rejected before any SQL is built.
			if(model != 55 && model != 62) throw new ArgumentOutOfRangeException(nameof(model));
			table ??= new DataTableAjaxPostModelBO();
			var cmd = new SqlCommand();
			var sql = new StringBuilder("SET NOCOUNT ON;\n");
			var predicates = new List<string>();
			var razaoSocial = AjaxColumnValue("company", "RazaoSocial");
			NfAddTextFilter(razaoSocial, "@RazaoSocial", "(e.RazaoSocial LIKE '%' + @RazaoSocial + '%' OR e.NomeFantasia LIKE '%' + @RazaoSocial + '%')");
			var cidade = AjaxColumnValue("city", "Cidade");
			NfAddTextFilter(cidade, "@Cidade", "m.Nome LIKE '%' + @Cidade + '%'");
			var documento = AjaxColumnValue("document", "CNPJ");
			if(documento.Length > 0) {
				AddTextParameter("@CNPJ", documento);
				// The typed document and e.CNPJ are normalized the same way and compared for
				// equality, so this filter needs an exact match, unlike the global search, which
				// uses LIKE.
				sql.AppendLine("DECLARE @Documento VARCHAR(MAX) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJ);");
				predicates.Add(NormalizedListingDocumentSql("e.CNPJ") + " = @Documento");
			}
			var ie = AjaxColumnValue("stateRegistration", "IE");
			if(ie.Length > 0) {
				AddTextParameter("@IE", ie);
				sql.AppendLine("DECLARE @IeNumeros VARCHAR(MAX) = dbo.fn_FiltraNumeros(@IE);");
				// Only the digits of the IE are compared, so punctuation in the stored or typed
				// value does not matter. The match is a contains check.
				predicates.Add("dbo.fn_FiltraNumeros(ISNULL(e.IE, '')) LIKE '%' + @IeNumeros + '%'");
			}
			var from = ParseDate(AjaxColumnValue("lastUpdate", "DataCadastro"));
			// The same lastUpdate column carries the range: its search value is the start and its
			// regex field is the end.
			var to = ParseDate(AjaxColumnValue("lastUpdate", "DataCadastro", true));
			// Fim +1 preserva datas inclusivas.
			if(from.HasValue) { cmd.Parameters.Add("@DataIni", SqlDbType.DateTime2).Value = from.Value; predicates.Add("e.CadastroData >= @DataIni"); }
			if(to.HasValue) {
				// AddDays(1) on the largest date would overflow. That end is therefore turned into
				// a plain non-null check instead of a bound.
				if(to.Value < DateTime.MaxValue.Date) { cmd.Parameters.Add("@DataFimExclusiva", SqlDbType.DateTime2).Value = to.Value.AddDays(1); predicates.Add("e.CadastroData < @DataFimExclusiva"); }
				else predicates.Add("e.CadastroData IS NOT NULL");
			}
			var search = (table.search?.value ?? "").Trim();
			if(search.Length > 0) {
				AddTextParameter("@Search", search);
				// Tokeniza e ignora acento/caixa.
				sql.AppendLine(@"DECLARE @SearchNumeros VARCHAR(MAX) = dbo.fn_FiltraNumeros(@Search),
                    @SearchDocumento VARCHAR(MAX) = dbo.fn_NormalizaDocumentoAlfanumerico(@Search);
                    SELECT LTRIM(RTRIM(value)) AS Token INTO #InvoiceSearchTokens FROM STRING_SPLIT(@Search, ' ')
                    WHERE NULLIF(LTRIM(RTRIM(value)), '') IS NOT NULL;");
				// A row matches if any branch holds. The name branch needs every token to appear
				// somewhere in RazaoSocial plus NomeFantasia, so "padaria silva" matches a company
				// whose legal name has one word and trade name the other. The digit branches are
				// skipped when the search contains no digits.
				predicates.Add(@"(TRY_CONVERT(BIGINT, @Search) = e.EmpresaID
                    OR NOT EXISTS (SELECT 1 FROM #InvoiceSearchTokens t WHERE
                        CONCAT(ISNULL(e.RazaoSocial, ''), ' ', ISNULL(e.NomeFantasia, '')) COLLATE Latin1_General_100_CI_AI
                        NOT LIKE ('%' + t.Token + '%') COLLATE Latin1_General_100_CI_AI)
                    OR m.Nome LIKE '%' + @Search + '%' OR e.UF LIKE '%' + @Search + '%' OR e.IE LIKE '%' + @Search + '%'
                    OR (@SearchNumeros <> '' AND (
                        dbo.fn_FiltraNumeros(ISNULL(e.Telefone, '')) LIKE '%' + @SearchNumeros + '%'
                        OR dbo.fn_FiltraNumeros(ISNULL(e.Celular, '')) LIKE '%' + @SearchNumeros + '%'
                        OR dbo.fn_FiltraNumeros(ISNULL(e.CEP, '')) LIKE '%' + @SearchNumeros + '%'
                        OR dbo.fn_FiltraNumeros(ISNULL(CONVERT(varchar(20), m.Codigo), '')) LIKE '%' + @SearchNumeros + '%'))
                    OR (@SearchDocumento <> '' AND " + NormalizedListingDocumentSql("e.CNPJ") + " LIKE '%' + @SearchDocumento + '%'))");
			}
			var order = table.order?.FirstOrDefault();
			string OrderColumn() {
				// An out-of-range or missing column index falls to the default RazaoSocial
				// ordering.
				var column = order is null || order.column < 0 || order.column >= (table.columns?.Count ?? 0) ? "" : table.columns[order.column].data;
				switch(column) {
				// This key means a different column depending on the model: EmpresaID for 55 and
				// RazaoSocial for 62.
				case "empresaId": return model == 55 ? "EmpresaID" : "RazaoSocial";
				case "EmpresaID": case "rowIndex": return "EmpresaID";
				case "document": case "CNPJ": return "CNPJ";
				case "company": case "RazaoSocial": return "RazaoSocial";
				case "stateRegistration": case "IE": return "IE";
				case "city": case "Cidade": return "Cidade";
				case "uf": case "UF": return "UF";
				case "Telefone": case "phone": return "Telefone";
				case "ibge": case "Ibge": return "Ibge";
				case "cep": case "Cep": return "Cep";
				case "StatusDescription": case "status": case "statusBadgeHtml": case "StatusCategory": return "StatusDescription";
				case "lastUpdate": case "DataCadastro": return "CadastroData";
				default: return "RazaoSocial";
				}
			}
			var orderBy = OrderColumn();
			var direction = string.Equals(order?.dir, "desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
			// EmpresaID is added as a tiebreaker so OFFSET paging stays stable when many rows
			// share the sort value.
			var orderSql = orderBy + " " + direction + (orderBy == "EmpresaID" ? "" : ", EmpresaID " + direction);
			var aggregateStatus = Clean55Columns(false, new[] { "status", "StatusCategory", "statusBadgeHtml" });
			// These categories are filtered as "stopped-notes", since only the stopped flag is
			// computed for them. For model 62 "error-notes" is folded in as well.
			if(aggregateStatus.Equals("awaiting-cancellation", StringComparison.OrdinalIgnoreCase) || aggregateStatus.Equals("awaiting-send", StringComparison.OrdinalIgnoreCase) || (model == 62 && aggregateStatus.Equals("error-notes", StringComparison.OrdinalIgnoreCase))) aggregateStatus = "stopped-notes";
			AddTextParameter("@StatusCategory", aggregateStatus);
			cmd.Parameters.Add("@Start", SqlDbType.Int).Value = Math.Max(0, table.start);
			// Zero or negative lengths become 10, so the page size is always positive.
			cmd.Parameters.Add("@Length", SqlDbType.Int).Value = table.length <= 0 ? 10 : table.length;
			cmd.Parameters.Add("@FilteredCount", SqlDbType.BigInt).Direction = ParameterDirection.Output;
			// The missing-municipality flag only looks at notes issued on or after this fixed
			// cutoff.
			cmd.Parameters.Add("@DataCorteIbge", SqlDbType.Date).Value = new DateTime(2025, 1, 1);
			// Used with LIKE against each note's latest error text; the trailing % makes it a
			// prefix match.
			AddTextParameter("@ErroEnvioParadoPrefix", model == 55 ? "Envio da nota fiscal parado pelo usu%" : "Envio da nota fiscal interrompido/parado pelo usu%");
			// SemIBGE, NotaParada and both status columns start empty and are filled by the flag
			// and status scripts. TelefoneInvalido is 1 only when neither phone nor mobile has 10
			// or 11 digits.
			sql.AppendLine($@"SELECT e.EmpresaID + 0 AS EmpresaID, e.RazaoSocial, e.NomeFantasia, e.CNPJ, e.IE,
                m.Nome AS Cidade, e.UF, e.EmailContato, e.Telefone, e.Celular, e.Cancelada, e.CEP AS Cep,
                m.Codigo AS Ibge, m.Codigo AS CodigoMunicipio, e.CadastroData,
                CONVERT(bit, CASE WHEN LEN(dbo.fn_FiltraNumeros(ISNULL(e.Telefone, ''))) NOT IN (10,11)
                    AND LEN(dbo.fn_FiltraNumeros(ISNULL(e.Celular, ''))) NOT IN (10,11) THEN 1 ELSE 0 END) AS TelefoneInvalido,
                CONVERT(bit, 0) AS SemIBGE, CONVERT(bit, 0) AS NotaParada,
                CONVERT(varchar(128), '') COLLATE DATABASE_DEFAULT AS StatusCategory,
                CONVERT(nvarchar(128), N'') COLLATE DATABASE_DEFAULT AS StatusDescription
                INTO #InvoiceCompanies FROM Empresas e WITH (NOLOCK)
                LEFT JOIN Municipios m WITH (NOLOCK) ON m.MunicipioID = e.MunicipioID
                {(predicates.Count == 0 ? "" : "WHERE " + string.Join("\n AND ", predicates))};
                CREATE UNIQUE CLUSTERED INDEX IX_InvoiceCompanies ON #InvoiceCompanies(EmpresaID);
                CREATE TABLE #InvoiceTargets(EmpresaID INT NOT NULL PRIMARY KEY);
                CREATE TABLE #InvoicePage(EmpresaID INT NOT NULL PRIMARY KEY);");
			var status = aggregateStatus;
			var orderingByStatus = orderBy == "StatusDescription";
			// Flags must cover all filtered rows before paging when rows are filtered or sorted by
			// status. "all" and "invalid-phone" need no flags for that.
			var aggregateFlags = orderingByStatus || (status.Length > 0 && !status.Equals("all", StringComparison.OrdinalIgnoreCase) && !status.Equals("invalid-phone", StringComparison.OrdinalIgnoreCase));
			// Computed up front unless the filter is "stopped-notes", which needs only the stopped
			// flag. The same holds for stoppedFlags below when the filter is "missing-city-ibge".
			bool missingFlags = aggregateFlags && (orderingByStatus || !status.Equals("stopped-notes", StringComparison.OrdinalIgnoreCase));
			bool stoppedFlags = aggregateFlags && (orderingByStatus || !status.Equals("missing-city-ibge", StringComparison.OrdinalIgnoreCase));
			if(status.Equals("invalid-phone", StringComparison.OrdinalIgnoreCase)) sql.AppendLine("DELETE FROM #InvoiceCompanies WHERE TelefoneInvalido = 0;");
			if(aggregateFlags) {
				sql.AppendLine("INSERT INTO #InvoiceTargets SELECT EmpresaID FROM #InvoiceCompanies;");
				sql.AppendLine(BuildInvoiceCompanyFlagsSql(model, missingFlags, stoppedFlags, recompile: !from.HasValue && !to.HasValue));
				sql.AppendLine(InvoiceCompanyStatusSql);
				// CHARINDEX keeps rows whose StatusCategory contains the requested category as a
				// substring.
				if(status.Length > 0 && !status.Equals("all", StringComparison.OrdinalIgnoreCase) && !status.Equals("invalid-phone", StringComparison.OrdinalIgnoreCase)) sql.AppendLine("DELETE FROM #InvoiceCompanies WHERE CHARINDEX(@StatusCategory, StatusCategory) = 0;");
				// Emptied so the page insert below cannot collide with the primary key of
				// #InvoiceTargets.
				sql.AppendLine("DELETE FROM #InvoiceTargets;");
			}
			// The count is taken after every filter, including the status deletes, so it matches
			// the paged set.
			sql.AppendLine($@"SELECT @FilteredCount = COUNT_BIG(*) FROM #InvoiceCompanies;
                INSERT INTO #InvoicePage SELECT EmpresaID FROM #InvoiceCompanies
                    ORDER BY {orderSql} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY;
                INSERT INTO #InvoiceTargets SELECT EmpresaID FROM #InvoicePage;");
			// Negating the first-pass choices computes here only the flags not yet computed, and
			// each temp table is created once. For example, "missing-city-ibge" computes missing
			// flags for all rows above and stopped flags only for the page here. When status
			// ordering computed both above, this adds nothing.
			sql.AppendLine(BuildInvoiceCompanyFlagsSql(model, !missingFlags, !stoppedFlags, recompile: !from.HasValue && !to.HasValue));
			sql.AppendLine(InvoiceCompanyStatusSql);
			// IN does not keep the page order, so the order is applied again.
			sql.AppendLine($@"SELECT EmpresaID, RazaoSocial, NomeFantasia, CNPJ, IE, Cidade, UF, EmailContato,
                Telefone, Celular, Cancelada, Cep, Ibge, CodigoMunicipio, CadastroData, StatusCategory, StatusDescription
                FROM #InvoiceCompanies WHERE EmpresaID IN (SELECT EmpresaID FROM #InvoicePage) ORDER BY {orderSql};");
			cmd.CommandText = sql.ToString();
			return cmd;

			string Clean55Columns(bool regex, string[] names) {
				foreach(var name in names) {
					var c = table.columns?.FirstOrDefault(column => string.Equals(column.data, name, StringComparison.OrdinalIgnoreCase));
					// With regex set, the column's regex field is read in place of its search
					// value, which is how the end date arrives.
					var s = regex ? c?.search?.regex : c?.search?.value;
					// SearchPanes envia regex false; tratá-lo como filtro falso zeraria o painel inicial.
					if(!string.IsNullOrEmpty(s) && (!regex || !s.Equals("false", StringComparison.OrdinalIgnoreCase))) return s.Trim();
				} return "";
			}
			// Server has two generations of the listing contract; keep both query strings working.
			string AjaxColumnValue(string name55, string name62, bool regex = false) =>
				model == 55 ? Clean55Columns(regex, new[] { name55, name62 }) : Clean55Columns(regex, new[] { name62, name55 });
			void AddTextParameter(string name, string value) =>
				cmd.Parameters.Add(name, SqlDbType.NVarChar, value.Length > 4000 ? -1 : 4000).Value = value;
			void NfAddTextFilter(string value, string parameter, string expression) {
				if(value.Length == 0) return;
				AddTextParameter(parameter, value);
				predicates.Add(expression);
			}
		}
		/// <summary>
		/// Returns an empty string when both flags are false. With model 55 it also skips deleted
		/// notes and notes of other models.
		/// </summary>
		private static string BuildInvoiceCompanyFlagsSql(int model, bool missing, bool stopped, bool recompile = true) {
			var headers = model == 55 ? "NFModelo5565" : "NFModelo62";
			var normalFilter = model == 55 ? "ISNULL(n.Excluido, 0) = 0 AND ISNULL(n.Modelo, 55) = 55 AND " : ""; var recompileOption = recompile ? " OPTION (RECOMPILE)" : "";
			var sql = new StringBuilder();
			// Notes with no recipient row also count, because the LEFT JOIN leaves d.Codigo_Mun
			// null.
			if(missing) sql.AppendLine($@"
                CREATE TABLE #InvoiceMissing(EmpresaID INT NOT NULL PRIMARY KEY);
                INSERT INTO #InvoiceMissing SELECT DISTINCT n.EmpresaID FROM {headers} n WITH (NOLOCK)
                    INNER JOIN #InvoiceTargets t ON t.EmpresaID = n.EmpresaID
                    LEFT JOIN {headers}_Destinatario d WITH (NOLOCK) ON d.NotaFiscalID = n.NotaFiscalID
                    WHERE {normalFilter}n.DataEmissao >= @DataCorteIbge AND {(model == 55 ? "(d.Codigo_Mun IS NULL OR d.Codigo_Mun = 0)" : "(d.Codigo_Mun IS NULL OR LTRIM(RTRIM(CONVERT(varchar(20), d.Codigo_Mun))) IN ('', '0', '0000000'))")}{recompileOption};
                UPDATE c SET SemIBGE = 1 FROM #InvoiceCompanies c INNER JOIN #InvoiceMissing m ON m.EmpresaID = c.EmpresaID;");
			// A company is stopped if a note awaits cancellation, sits unsent without error under
			// the model's rule, or is unsent with an error whose latest message matches
			// @ErroEnvioParadoPrefix. The latest error is the one with the highest DataErro, then
			// the highest ID.
			if(stopped) sql.AppendLine($@"
                CREATE TABLE #InvoiceStopped(EmpresaID INT NOT NULL PRIMARY KEY);
                INSERT INTO #InvoiceStopped SELECT DISTINCT n.EmpresaID FROM {headers} n WITH (NOLOCK)
                    INNER JOIN #InvoiceTargets t ON t.EmpresaID = n.EmpresaID
                    WHERE {normalFilter}((ISNULL(n.Cancelar, 0) = 1 AND ISNULL(n.Cancelado, 0) = 0)
                        OR (ISNULL(n.Enviada, 0) = 0 AND ISNULL(n.ComErro, 0) = 0 AND {(model == 55 ? "NOT (ISNULL(n.Cancelar, 0) = 1 AND ISNULL(n.Cancelado, 0) = 0)" : "ISNULL(n.Cancelar, 0) = 0 AND ISNULL(n.Cancelado, 0) = 0 AND (n.MotivoCancelamento IS NULL OR n.MotivoCancelamento = '')")})){recompileOption};
                -- Materializar antes do APPLY impede buscar erros de notas que não participam desta regra.
                CREATE TABLE #InvoiceErrorNotes(EmpresaID INT NOT NULL, NotaFiscalID BIGINT NOT NULL);
                INSERT INTO #InvoiceErrorNotes SELECT n.EmpresaID, n.NotaFiscalID FROM {headers} n WITH (NOLOCK)
                    INNER JOIN #InvoiceTargets t ON t.EmpresaID = n.EmpresaID
                    WHERE {normalFilter}ISNULL(n.Enviada, 0) = 0 AND ISNULL(n.ComErro, 0) = 1
                        AND NOT EXISTS (SELECT 1 FROM #InvoiceStopped s WHERE s.EmpresaID = n.EmpresaID){recompileOption};
                INSERT INTO #InvoiceStopped SELECT DISTINCT n.EmpresaID FROM #InvoiceErrorNotes n
                    CROSS APPLY (SELECT TOP (1) er.Erro FROM {headers}_Erros er WITH (NOLOCK)
                        WHERE er.NotaFiscalID = n.NotaFiscalID ORDER BY er.DataErro DESC, er.ID DESC) lastError
                    WHERE lastError.Erro LIKE @ErroEnvioParadoPrefix{recompileOption};
                UPDATE c SET NotaParada = 1 FROM #InvoiceCompanies c INNER JOIN #InvoiceStopped s ON s.EmpresaID = c.EmpresaID;");
			return sql.ToString();
		}
		private static readonly object _empresaOptionalColumnsLock = new object();
	}
}
