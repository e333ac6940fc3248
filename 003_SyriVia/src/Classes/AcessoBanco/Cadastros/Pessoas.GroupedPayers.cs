/*
 * Reads payer people (Pessoas rows with Pagador = 1 and EmpresaID = 1) that appear as
 * PessoaPagadoraID in PessoasAgrupadas, where each payer links to one or more grouped people
 * through PessoaSistemaID. It also lists people who are not yet in any grouping as candidates. The
 * results come back as dropdown options, summary rows, a paged grid page or selectize items. Every
 * method returns early when _userBO is null, and all of them share _cn's single command object.
 * Each method sets CommandText and parameters, calls ExecutaSelect with an ErrorComando passed by
 * ref, and then maps the DataTable rows into result objects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.Json;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.MenuSync;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Pessoas
    {

        /// <summary>
        /// Returns null, not an empty list, when there is no user, when the query fails or when it
        /// finds no rows, so callers must test for null.
        /// </summary>
        public List<SelectOption> SelectListPessoasAgrupadasPagadoras()
        {
            if (_userBO == null) { return null; }

            // DISTINCT is needed because the join yields one row per grouped person; a payer with
            // three grouped people would otherwise appear three times. COALESCE stops one NULL
            // column from making the whole label NULL under SQL Server's default concatenation
            // rule. An empty document still keeps its caption, giving for example "X - CNPJ:  -
            // IE: ".
            var sqlString = $@"
                    SELECT DISTINCT 
                        PessoaID, 
                        COALESCE(RazaoSocial, '') + ' - CNPJ: ' + COALESCE(CNPJCPF, '') + ' - IE: ' + COALESCE(IERG, '') AS Cliente
                    FROM Pessoas p WITH (NOLOCK)
                    INNER JOIN PessoasAgrupadas pa WITH (NOLOCK) ON p.PessoaID = pa.PessoaPagadoraID
                    WHERE EmpresaID = 1 AND p.Pagador = 1
                    ORDER BY PessoaID DESC";

            // The query takes no parameters, so only the command text is set here.
            _cn.ComandoSQL.CommandText = sqlString;

            var error = new ErrorComando();
            // ExecutaSelect reports failure through error rather than by throwing, so both
            // error.Success and dt are checked before any row is read.
            var dt = _cn.ExecutaSelect(ref error);

            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                var listOption = new List<SelectOption>();
                foreach (DataRow item in dt.Rows)
                {
                    var option = new SelectOption();
                    // PessoaID goes through Int64 before becoming a string, so the option value is
                    // plain decimal digits; a NULL ID gives an empty value.
                    option.Value = item["PessoaID"] != System.DBNull.Value ? Convert.ToInt64(item["PessoaID"]).ToString() : "";
                    option.Text = item["Cliente"] != System.DBNull.Value ? item["Cliente"].ToString() : "";
                    
                    listOption.Add(option);
                }
                return listOption;
            }
            else
                return null;
        }

        /// <summary>
        /// Returns every payer summary that matches a free-text search, with no paging. It returns
        /// null only when there is no user; a failed query or no rows gives an empty list.
        /// </summary>
        public List<GroupedPayerSummaryData> SelectGroupedPayers(string search)
        {
            if (_userBO == null) { return null; }

            _cn.ComandoSQL.CommandType = CommandType.Text;
            // Each payer becomes one row through the GROUP BY. QuantidadeEmpresas counts distinct
            // grouped people. EmpresaIDsAgrupadas is built by FOR XML PATH as a sorted,
            // comma-joined list of their distinct EmpresaOrigemID values, and STUFF removes the
            // leading comma. For origins 5, 2, 5 and 0 the list is ",2,5", which becomes "2,5";
            // NULL and 0 are skipped. Telefone prefers Celular, then Telefone, and treats empty
            // strings as missing. PossuiEmpresaVinculada is 1 only when the payer's own
            // EmpresaOrigemID is neither NULL nor 0.
            _cn.ComandoSQL.CommandText = @"
                    SELECT
                        p.PessoaID AS PessoaPagadoraID,
                        p.EmpresaOrigemID AS EmpresaID,
                        p.RazaoSocial,
                        p.NomeFantasia,
                        p.CNPJCPF AS Documento,
                        p.IERG AS IE,
                        p.Email,
                        COALESCE(NULLIF(p.Celular, ''), NULLIF(p.Telefone, ''), '') AS Telefone,
                        COUNT(DISTINCT pa.PessoaSistemaID) AS QuantidadeEmpresas,
                        COALESCE(
                            STUFF((
                                SELECT ',' + CONVERT(VARCHAR(20), empresaAgrupada.EmpresaID)
                                FROM (
                                    SELECT DISTINCT pessoaAgrupada.EmpresaOrigemID AS EmpresaID
                                    FROM PessoasAgrupadas paIds WITH (NOLOCK)
                                    INNER JOIN Pessoas pessoaAgrupada WITH (NOLOCK)
                                        ON pessoaAgrupada.PessoaID = paIds.PessoaSistemaID
                                    WHERE paIds.PessoaPagadoraID = p.PessoaID
                                      AND pessoaAgrupada.EmpresaOrigemID IS NOT NULL
                                      AND pessoaAgrupada.EmpresaOrigemID > 0
                                ) empresaAgrupada
                                ORDER BY empresaAgrupada.EmpresaID
                                FOR XML PATH(''), TYPE
                            ).value('.', 'VARCHAR(MAX)'), 1, 1, ''),
                            '') AS EmpresaIDsAgrupadas,
                        CASE
                            WHEN p.EmpresaOrigemID IS NULL OR p.EmpresaOrigemID = 0 THEN CAST(0 AS bit)
                            ELSE CAST(1 AS bit)
                        END AS PossuiEmpresaVinculada
                    FROM Pessoas p WITH (NOLOCK)
                    INNER JOIN PessoasAgrupadas pa WITH (NOLOCK) ON pa.PessoaPagadoraID = p.PessoaID
                    WHERE p.EmpresaID = 1
                      AND p.Pagador = 1
                      AND (
                            @Search = ''
                            OR p.RazaoSocial LIKE '%' + @Search + '%'
                            OR p.NomeFantasia LIKE '%' + @Search + '%'
                            OR p.CNPJCPF LIKE '%' + @Search + '%'
                            OR p.IERG LIKE '%' + @Search + '%'
                          )
                    GROUP BY
                        p.PessoaID,
                        p.EmpresaOrigemID,
                        p.RazaoSocial,
                        p.NomeFantasia,
                        p.CNPJCPF,
                        p.IERG,
                        p.Email,
                        p.Celular,
                        p.Telefone
                    ORDER BY p.PessoaID DESC";

            // A null search becomes empty and any search is trimmed, so "  ACME " searches for
            // "ACME". An empty value makes @Search = '' true, which returns all payers.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Search", (object)(search ?? string.Empty).Trim()));

            var error = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref error);

            var retorno = new List<GroupedPayerSummaryData>();
            // A failure and an empty result give the same empty list, so callers cannot tell them
            // apart.
            if (!error.Success || dt == null || dt.Rows.Count == 0)
                return retorno;

            foreach (DataRow item in dt.Rows)
            {
                // A NULL payer ID maps to 0 and a NULL EmpresaID stays null. The text columns use
                // ToString, which turns DBNull into an empty string, so NULL text arrives as ""
                // rather than null.
                retorno.Add(new GroupedPayerSummaryData
                {
                    PessoaPagadoraID = item["PessoaPagadoraID"] == System.DBNull.Value ? 0 : Convert.ToInt64(item["PessoaPagadoraID"]),
                    EmpresaID = item["EmpresaID"] == System.DBNull.Value ? null : Convert.ToInt32(item["EmpresaID"]),
                    RazaoSocial = item["RazaoSocial"]?.ToString(),
                    NomeFantasia = item["NomeFantasia"]?.ToString(),
                    Documento = item["Documento"]?.ToString(),
                    IE = item["IE"]?.ToString(),
                    Email = item["Email"]?.ToString(),
                    Telefone = item["Telefone"]?.ToString(),
                    QuantidadeEmpresas = item["QuantidadeEmpresas"] == System.DBNull.Value ? 0 : Convert.ToInt32(item["QuantidadeEmpresas"]),
                    EmpresaIDsAgrupadas = item["EmpresaIDsAgrupadas"]?.ToString(),
                    PossuiEmpresaVinculada = item["PossuiEmpresaVinculada"] != System.DBNull.Value && Convert.ToBoolean(item["PossuiEmpresaVinculada"])
                });
            }

            return retorno;
        }

        /// <summary>
        /// Serves DataTables server-side paging. It reads the global search, per-column filters,
        /// the first sort entry and start/length, then runs one batch that counts all payers and
        /// the filtered payers and returns a single page. Both counts are written back into
        /// datatable's recordsTotal and recordsFiltered, so the caller must read them from the same
        /// model object it passed in.
        /// </summary>
        public List<GroupedPayerSummaryData> SelectGroupedPayers(DataTableAjaxPostModelBO datatable)
        {
            // Returns the search value of the first listed column found by case-insensitive name
            // that has a non-empty value. For { "RazaoSocial", "DescricaoExibicao" }, an empty
            // RazaoSocial search and "acme" on DescricaoExibicao gives "acme". It never returns
            // null, and it reads the captured datatable variable, so the defaults assigned below
            // already apply when it runs.
            string GetColumnSearchValue(string[] dataNames)
            {
                if (datatable.columns == null || dataNames == null)
                    return "";

                foreach (var dataName in dataNames)
                {
                    var column = datatable.columns.Find(cr => string.Equals(cr.data, dataName, StringComparison.OrdinalIgnoreCase));
                    if (column?.search != null && !string.IsNullOrEmpty(column.search.value))
                        return column.search.value;
                }

                return "";
            }

            // When there is no user, recordsTotal and recordsFiltered are left untouched.
            if (_userBO == null) { return new List<GroupedPayerSummaryData>(); }

            // A missing model or column list is replaced with an empty one, so the Find, Count and
            // indexer calls below do not throw.
            datatable ??= new DataTableAjaxPostModelBO();
            datatable.columns ??= new List<Column>();

            var retorno = new List<GroupedPayerSummaryData>();
            var sb = new StringBuilder();

            _cn.ComandoSQL.CommandType = CommandType.Text;
            // The command object is shared, so earlier parameters are removed before the named
            // parameters below are added again.
            _cn.ComandoSQL.Parameters.Clear();

            // A blank or whitespace-only global search counts as no search.
            var search = datatable.search != null && !string.IsNullOrWhiteSpace(datatable.search.value) ? datatable.search.value.Trim() : "";
            var razaoSocial = (GetColumnSearchValue(new[] { "RazaoSocial", "DescricaoExibicao" }) ?? "").Trim();
            var documento = (GetColumnSearchValue(new[] { "Documento" }) ?? "").Trim();
            var email = (GetColumnSearchValue(new[] { "Email" }) ?? "").Trim();

            // A negative start becomes 0, and a length of 0 or less becomes 10. This includes
            // DataTables' -1, which is its "all rows" value, so that request still gets only 10
            // rows.
            var start = datatable.start < 0 ? 0 : datatable.start;
            var length = datatable.length <= 0 ? 10 : datatable.length;
            var orderColumn = "PessoaPagadoraID";
            var orderDir = "DESC";

            // Only the first sort entry is used. The Count check keeps an index past the end of
            // the columns list from being read.
            if (datatable.order != null && datatable.order.Count > 0 && datatable.columns.Count > datatable.order[0].column)
            {
                var order = datatable.order[0];
                var dataName = datatable.columns[order.column].data;

                // The column name is interpolated into ORDER BY, so the client's value is mapped
                // onto a fixed set of names. Anything unknown, such as "Telefone", falls back to
                // PessoaPagadoraID, and DescricaoExibicao sorts by RazaoSocial.
                orderColumn = dataName switch
                {
                    "RazaoSocial" => "RazaoSocial",
                    "DescricaoExibicao" => "RazaoSocial",
                    "Documento" => "Documento",
                    "Email" => "Email",
                    "QuantidadeEmpresas" => "QuantidadeEmpresas",
                    "PessoaPagadoraID" => "PessoaPagadoraID",
                    _ => "PessoaPagadoraID"
                };

                // Any direction other than "asc", in any letter case, sorts descending.
                orderDir = string.Equals(order.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
            }

            // The derived table base aggregates each payer once, like the search overload but
            // without EmpresaIDsAgrupadas. Both counts and the page select reuse this text, so the
            // filters apply to exactly the same columns in each.
            const string fromClause = @"
                FROM (
                    SELECT
                        p.PessoaID AS PessoaPagadoraID,
                        p.EmpresaOrigemID AS EmpresaID,
                        p.RazaoSocial,
                        p.NomeFantasia,
                        p.CNPJCPF AS Documento,
                        p.IERG AS IE,
                        p.Email,
                        COALESCE(NULLIF(p.Celular, ''), NULLIF(p.Telefone, ''), '') AS Telefone,
                        COUNT(DISTINCT pa.PessoaSistemaID) AS QuantidadeEmpresas,
                        CASE
                            WHEN p.EmpresaOrigemID IS NULL OR p.EmpresaOrigemID = 0 THEN CAST(0 AS bit)
                            ELSE CAST(1 AS bit)
                        END AS PossuiEmpresaVinculada
                    FROM Pessoas p WITH (NOLOCK)
                    INNER JOIN PessoasAgrupadas pa WITH (NOLOCK) ON pa.PessoaPagadoraID = p.PessoaID
                    WHERE p.EmpresaID = 1
                      AND p.Pagador = 1
                    GROUP BY
                        p.PessoaID,
                        p.EmpresaOrigemID,
                        p.RazaoSocial,
                        p.NomeFantasia,
                        p.CNPJCPF,
                        p.IERG,
                        p.Email,
                        p.Celular,
                        p.Telefone
                ) base";

            // Each filter group is switched off by an empty parameter, and the groups are joined
            // with AND. The global search also matches the ID as text, so "12" matches 123 and
            // 412. The RazaoSocial filter also checks NomeFantasia. Document comparisons pass both
            // sides through fn_NormalizaDocumentoAlfanumerico. A NULL @PessoaPagadoraId disables
            // the ID filter.
            const string filterClause = @"
                WHERE (
                        @Search = ''
                        OR CONVERT(VARCHAR(20), base.PessoaPagadoraID) LIKE '%' + @Search + '%'
                        OR base.RazaoSocial LIKE '%' + @Search + '%'
                        OR base.NomeFantasia LIKE '%' + @Search + '%'
                        OR dbo.fn_NormalizaDocumentoAlfanumerico(base.Documento) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Search) + '%'
                        OR base.IE LIKE '%' + @Search + '%'
                        OR base.Email LIKE '%' + @Search + '%'
                        OR base.Telefone LIKE '%' + @Search + '%'
                    )
                  AND (
                        @RazaoSocial = ''
                        OR base.RazaoSocial LIKE '%' + @RazaoSocial + '%'
                        OR base.NomeFantasia LIKE '%' + @RazaoSocial + '%'
                    )
                  AND (
                        @Documento = ''
                        OR dbo.fn_NormalizaDocumentoAlfanumerico(base.Documento) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Documento) + '%'
                    )
                  AND (
                        @Email = ''
                        OR base.Email LIKE '%' + @Email + '%'
                    )
                    AND (@PessoaPagadoraId IS NULL OR base.PessoaPagadoraID = @PessoaPagadoraId)";

            // The batch first counts the unfiltered base into @QuantidadeTotal, then the filtered
            // base into @Resultados. It then returns exactly one result set, and that set carries
            // both counts on every row.
            sb.AppendLine("DECLARE @QuantidadeTotal BIGINT;");
            sb.AppendLine("DECLARE @Resultados BIGINT;");
            sb.AppendLine("SELECT @QuantidadeTotal = COUNT_BIG(1)");
            sb.AppendLine(fromClause + ";");
            sb.AppendLine("SELECT @Resultados = COUNT_BIG(1)");
            sb.AppendLine(fromClause);
            sb.AppendLine(filterClause + ";");
            // When nothing matches, the batch still returns one row so the counts reach C#. That
            // row has a NULL PessoaPagadoraID, which the mapping loop skips. Its typed casts line
            // up its columns with those of the ELSE branch.
            sb.AppendLine("IF @Resultados = 0");
            sb.AppendLine("BEGIN");
            sb.AppendLine(@"
                SELECT
                    @QuantidadeTotal AS QuantidadeTotal,
                    @Resultados AS Resultados,
                    CAST(NULL AS BIGINT) AS PessoaPagadoraID,
                    CAST(NULL AS INT) AS EmpresaID,
                    CAST(NULL AS VARCHAR(200)) AS RazaoSocial,
                    CAST(NULL AS VARCHAR(200)) AS NomeFantasia,
                    CAST(NULL AS VARCHAR(30)) AS Documento,
                    CAST(NULL AS VARCHAR(30)) AS IE,
                    CAST(NULL AS VARCHAR(200)) AS Email,
                    CAST(NULL AS VARCHAR(30)) AS Telefone,
                    CAST(0 AS INT) AS QuantidadeEmpresas,
                    CAST(NULL AS VARCHAR(MAX)) AS EmpresaIDsAgrupadas,
                    CAST(0 AS bit) AS PossuiEmpresaVinculada;");
            sb.AppendLine("END");
            sb.AppendLine("ELSE");
            sb.AppendLine("BEGIN");
            // EmpresaIDsAgrupadas is computed here by the same correlated FOR XML query as the
            // search overload, so it runs only for the rows of the page rather than for every
            // filtered payer.
            sb.AppendLine(@"
                SELECT
                    @QuantidadeTotal AS QuantidadeTotal,
                    @Resultados AS Resultados,
                    base.PessoaPagadoraID,
                    base.EmpresaID,
                    base.RazaoSocial,
                    base.NomeFantasia,
                    base.Documento,
                    base.IE,
                    base.Email,
                    base.Telefone,
                    base.QuantidadeEmpresas,
                    COALESCE(
                        STUFF((
                            SELECT ',' + CONVERT(VARCHAR(20), empresaAgrupada.EmpresaID)
                            FROM (
                                SELECT DISTINCT pessoaAgrupada.EmpresaOrigemID AS EmpresaID
                                FROM PessoasAgrupadas paIds WITH (NOLOCK)
                                INNER JOIN Pessoas pessoaAgrupada WITH (NOLOCK)
                                    ON pessoaAgrupada.PessoaID = paIds.PessoaSistemaID
                                WHERE paIds.PessoaPagadoraID = base.PessoaPagadoraID
                                  AND pessoaAgrupada.EmpresaOrigemID IS NOT NULL
                                  AND pessoaAgrupada.EmpresaOrigemID > 0
                            ) empresaAgrupada
                            ORDER BY empresaAgrupada.EmpresaID
                            FOR XML PATH(''), TYPE
                        ).value('.', 'VARCHAR(MAX)'), 1, 1, ''),
                        '') AS EmpresaIDsAgrupadas,
                    base.PossuiEmpresaVinculada");
            sb.AppendLine(fromClause);
            sb.AppendLine(filterClause);
            // OFFSET/FETCH applies paging after sorting; start 20 with length 10 returns rows 21
            // to 30 of the filtered, ordered set. orderColumn and orderDir can only hold the fixed
            // values chosen above.
            sb.AppendLine($"ORDER BY base.{orderColumn} {orderDir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY;");
            sb.AppendLine("END");

            _cn.ComandoSQL.CommandText = sb.ToString();
            // AddWithValue infers each parameter's SQL type from its C# value: the ints become int
            // and the strings become nvarchar.
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", search);
            _cn.ComandoSQL.Parameters.AddWithValue("@RazaoSocial", razaoSocial);
            _cn.ComandoSQL.Parameters.AddWithValue("@Documento", documento);
            _cn.ComandoSQL.Parameters.AddWithValue("@Email", email);
            // This parameter is typed BigInt explicitly so that DBNull still has a type. The ID
            // filter applies only for a value above 0; null, 0 and negative values all disable it.
            _cn.ComandoSQL.Parameters.Add("@PessoaPagadoraId", SqlDbType.BigInt).Value =
                datatable.PessoaPagadoraId is > 0 ? datatable.PessoaPagadoraId.Value : DBNull.Value;

            var error = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref error);

            // On success the batch always returns at least one row, either data rows or the
            // placeholder row.
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                // Every row carries the same counts, so the first row is enough.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>();
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>();

                foreach (DataRow item in dt.Rows)
                {
                    // Skips the placeholder row, so a search with no matches gives an empty list
                    // with recordsTotal still set.
                    if (item["PessoaPagadoraID"] == System.DBNull.Value)
                        continue;

                    retorno.Add(new GroupedPayerSummaryData
                    {
                        PessoaPagadoraID = Convert.ToInt64(item["PessoaPagadoraID"]),
                        EmpresaID = item["EmpresaID"] == System.DBNull.Value ? null : Convert.ToInt32(item["EmpresaID"]),
                        RazaoSocial = item["RazaoSocial"]?.ToString(),
                        NomeFantasia = item["NomeFantasia"]?.ToString(),
                        Documento = item["Documento"]?.ToString(),
                        IE = item["IE"]?.ToString(),
                        Email = item["Email"]?.ToString(),
                        Telefone = item["Telefone"]?.ToString(),
                        QuantidadeEmpresas = item["QuantidadeEmpresas"] == System.DBNull.Value ? 0 : Convert.ToInt32(item["QuantidadeEmpresas"]),
                        EmpresaIDsAgrupadas = item["EmpresaIDsAgrupadas"]?.ToString(),
                        PossuiEmpresaVinculada = item["PossuiEmpresaVinculada"] != System.DBNull.Value && Convert.ToBoolean(item["PossuiEmpresaVinculada"])
                    });
                }
            }
            else
            {
                // Counts are zeroed on failure, so the grid shows no records.
                datatable.recordsTotal = 0;
                datatable.recordsFiltered = 0;
            }

            return retorno;
        }

        /// <summary>
        /// Selectize lookup of grouped payers. Text filters the list, and a value adds the
        /// currently selected payer by UNION so it stays available even when it does not match the
        /// text. The result always has at least one entry.
        /// </summary>
        public List<SelectizeAjaxPostModelBOOutput> SelectGroupedPayersToSelectize(SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO == null) { return new(); }

            var listaRetorno = new List<SelectizeAjaxPostModelBOOutput>();
            var sb = new StringBuilder();

            // Each label part is added only when non-empty, then trimmed. RazaoSocial "ACME",
            // CNPJCPF "123" and an empty IERG give "ACME - CNPJ: 123".
            sb.AppendLine(@"
                    SELECT DISTINCT
                        p.PessoaID,
                        LTRIM(RTRIM(
                            COALESCE(p.RazaoSocial, '')
                            + CASE WHEN COALESCE(p.CNPJCPF, '') <> '' THEN ' - CNPJ: ' + p.CNPJCPF ELSE '' END
                            + CASE WHEN COALESCE(p.IERG, '') <> '' THEN ' - IE: ' + p.IERG ELSE '' END
                        )) AS Cliente
                    FROM Pessoas p WITH (NOLOCK)
                    INNER JOIN PessoasAgrupadas pa WITH (NOLOCK) ON p.PessoaID = pa.PessoaPagadoraID
                    WHERE p.EmpresaID = 1
                      AND p.Pagador = 1");

            // Without non-blank text no filter is appended, so every payer is returned.
            if (!string.IsNullOrWhiteSpace(selectize?.inputText))
            {
                // This block is added only for non-blank text, so each COALESCE(@Text, '') = ''
                // test is false and the block reduces to the OR of the LIKEs. The RazaoSocial + '
                // ' + NomeFantasia branch matches text that spans both names, and it is NULL when
                // either name is NULL.
                sb.AppendLine(@"
                      AND (
                            (COALESCE(@Text, '') = '' OR CONVERT(VARCHAR(20), p.PessoaID) LIKE '%' + @Text + '%')
                         OR (COALESCE(@Text, '') = '' OR p.RazaoSocial LIKE '%' + @Text + '%')
                         OR (COALESCE(@Text, '') = '' OR p.NomeFantasia LIKE '%' + @Text + '%')
                         OR (COALESCE(@Text, '') = '' OR p.RazaoSocial + ' ' + p.NomeFantasia LIKE '%' + @Text + '%')
                         OR (COALESCE(@Text, '') = '' OR dbo.fn_NormalizaDocumentoAlfanumerico(p.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Text) + '%')
                         OR (COALESCE(@Text, '') = '' OR p.IERG LIKE '%' + @Text + '%')
                      )");

                // The text is passed as typed, without trimming.
                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
            }

            if (!string.IsNullOrWhiteSpace(selectize?.inputValue))
            {
                // UNION drops duplicates, so a selected payer that also matched the text appears
                // once. This branch keeps the same payer and company conditions as the first
                // query.
                sb.AppendLine(@"
                    UNION
                    SELECT DISTINCT
                        p.PessoaID,
                        LTRIM(RTRIM(
                            COALESCE(p.RazaoSocial, '')
                            + CASE WHEN COALESCE(p.CNPJCPF, '') <> '' THEN ' - CNPJ: ' + p.CNPJCPF ELSE '' END
                            + CASE WHEN COALESCE(p.IERG, '') <> '' THEN ' - IE: ' + p.IERG ELSE '' END
                        )) AS Cliente
                    FROM Pessoas p WITH (NOLOCK)
                    INNER JOIN PessoasAgrupadas pa WITH (NOLOCK) ON p.PessoaID = pa.PessoaPagadoraID
                    WHERE p.EmpresaID = 1
                      AND p.Pagador = 1
                      AND p.PessoaID = @Value");

                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
            }

            // ORDER BY applies to the whole result, including the UNION part, and sorts by the
            // built label.
            sb.AppendLine("ORDER BY Cliente");

            _cn.ComandoSQL.CommandText = sb.ToString();

            var error = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref error);

            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow item in dt.Rows)
                {
                    listaRetorno.Add(new SelectizeAjaxPostModelBOOutput()
                    {
                        ID = item["PessoaID"] != System.DBNull.Value ? item["PessoaID"].ToString() : string.Empty,
                        Text = item["Cliente"] != System.DBNull.Value ? item["Cliente"].ToString() : string.Empty
                    });
                }
            }

            // An empty list, whether from no matches or from a failed query, becomes one entry
            // with an empty ID and a message text.
            if (listaRetorno.Count == 0)
            {
                listaRetorno.Add(new SelectizeAjaxPostModelBOOutput()
                {
                    ID = string.Empty,
                    Text = "Nenhum pagador agrupador cadastrado!"
                });
            }

            return listaRetorno;
        }

        /// <summary>
        /// Lists people of EmpresaID 1 that can become payers: those not referenced in
        /// PessoasAgrupadas on either side. The items are anonymous objects with contact and
        /// location fields rather than ID/Text pairs.
        /// </summary>
        public List<object> SelectGroupedPayerCandidatesToSelectize(SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO == null) { return new List<object>(); }

            var listaRetorno = new List<object>();
            var sb = new StringBuilder();

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();

            // NOT EXISTS excludes anyone already in any grouping, whether as payer or as grouped
            // person. TipoEmpresaStr holds three spellings in one string. Any TipoEmpresa other
            // than 'J', including NULL, gets the Física text, because a NULL comparison makes IIF
            // take its else branch.
            var baseQuery = @"
                SELECT
                    p.PessoaID,
                    p.Codigo,
                    p.RazaoSocial,
                    p.NomeFantasia,
                    p.CNPJCPF,
                    p.IERG,
                    p.IndicadorIE,
                    p.Email,
                    p.TipoEmpresa,
                    IIF(p.TipoEmpresa = 'J', 'Jurídica, Juridica, PJ', 'Física, Fisica, PF') AS TipoEmpresaStr,
                    m.Nome AS Municipio,
                    p.UF
                FROM Pessoas p WITH (NOLOCK)
                LEFT JOIN Municipios m WITH (NOLOCK) ON p.MunicipioID = m.MunicipioID
                WHERE p.EmpresaID = 1
                  AND NOT EXISTS (
                        SELECT 1
                        FROM PessoasAgrupadas pa WITH (NOLOCK)
                        WHERE pa.PessoaPagadoraID = p.PessoaID
                           OR pa.PessoaSistemaID = p.PessoaID
                  )";

            sb.AppendLine(baseQuery);

            var inputText = selectize?.inputText;
            var inputValue = selectize?.inputValue;

            // The text search covers the ID, Codigo, both names, the document, IE, Email, the
            // municipality name and UF. The LEFT JOIN keeps people without a municipality, though
            // m.Nome cannot match for them.
            if (!string.IsNullOrWhiteSpace(inputText))
            {
                sb.AppendLine(@"
                  AND (
                        CONVERT(VARCHAR(20), p.PessoaID) LIKE '%' + @Text + '%'
                     OR CONVERT(VARCHAR(20), p.Codigo) LIKE '%' + @Text + '%'
                     OR p.RazaoSocial LIKE '%' + @Text + '%'
                     OR p.NomeFantasia LIKE '%' + @Text + '%'
                     OR p.RazaoSocial + ' ' + p.NomeFantasia LIKE '%' + @Text + '%'
                     OR dbo.fn_NormalizaDocumentoAlfanumerico(p.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Text) + '%'
                     OR p.IERG LIKE '%' + @Text + '%'
                     OR p.Email LIKE '%' + @Text + '%'
                     OR m.Nome LIKE '%' + @Text + '%'
                     OR p.UF LIKE '%' + @Text + '%'
                  )");

                _cn.ComandoSQL.Parameters.AddWithValue("@Text", inputText ?? "");
            }

            // The UNION branch repeats the NOT EXISTS check, so a selected value that is already
            // grouped is not returned.
            if (!string.IsNullOrWhiteSpace(inputValue))
            {
                sb.AppendLine(@"
                UNION
                SELECT
                    p.PessoaID,
                    p.Codigo,
                    p.RazaoSocial,
                    p.NomeFantasia,
                    p.CNPJCPF,
                    p.IERG,
                    p.IndicadorIE,
                    p.Email,
                    p.TipoEmpresa,
                    IIF(p.TipoEmpresa = 'J', 'Jurídica, Juridica, PJ', 'Física, Fisica, PF') AS TipoEmpresaStr,
                    m.Nome AS Municipio,
                    p.UF
                FROM Pessoas p WITH (NOLOCK)
                LEFT JOIN Municipios m WITH (NOLOCK) ON p.MunicipioID = m.MunicipioID
                WHERE p.EmpresaID = 1
                  AND p.PessoaID = @Value
                  AND NOT EXISTS (
                        SELECT 1
                        FROM PessoasAgrupadas pa WITH (NOLOCK)
                        WHERE pa.PessoaPagadoraID = p.PessoaID
                           OR pa.PessoaSistemaID = p.PessoaID
                  )");

                _cn.ComandoSQL.Parameters.AddWithValue("@Value", inputValue ?? "");
            }

            // ORDER BY resolves its names against the first SELECT's columns and sorts the
            // combined result.
            sb.AppendLine("ORDER BY RazaoSocial, NomeFantasia");

            _cn.ComandoSQL.CommandText = sb.ToString();

            var error = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref error);

            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow item in dt.Rows)
                {
                    // ToString turns DBNull into an empty string for the text fields.
                    // TipoEmpresaStr and TipoEmpresa are kept as raw column objects, so they may
                    // be DBNull.
                    listaRetorno.Add(new
                    {
                        RazaoSocial = item["RazaoSocial"].ToString(),
                        PessoaID = item["PessoaID"].ToString(),
                        Codigo = item["Codigo"].ToString(),
                        NomeFantasia = item["NomeFantasia"].ToString(),
                        CNPJCPF = item["CNPJCPF"].ToString(),
                        IERG = item["IERG"].ToString(),
                        Email = item["Email"].ToString(),
                        IndicadorIE = item["IndicadorIE"].ToString(),
                        TipoEmpresaStr = item["TipoEmpresaStr"],
                        TipoEmpresa = item["TipoEmpresa"],
                        Municipio = item["Municipio"].ToString(),
                        UF = item["UF"].ToString(),
                    });
                }

                return listaRetorno;
            }

            // When there is no row or the query fails, the list holds only this ID/Text item
            // instead of the candidate fields.
            listaRetorno.Add(new SelectizeAjaxPostModelBOOutput()
            {
                ID = string.Empty,
                Text = "Nenhum pagador disponível!"
            });

            return listaRetorno;
        }
    }
}
