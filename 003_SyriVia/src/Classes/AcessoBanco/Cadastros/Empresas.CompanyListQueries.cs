/*
 * Builds parameterised SQL Server batches for company listings and company-related lookups and
 * runs some of them through the shared _cn.ComandoSQL. The list builders collect WHERE predicates,
 * setup statements and parameters on one SqlCommand in step, so every parameter or temp table a
 * predicate names is created before the statement that reads it. Listing batches first write
 * matching ids into a keyed temp table, then set the @FilteredCount output from it and fetch one
 * page. Command objects built on the side have their parameters moved onto the shared command
 * before ExecutaSelect runs, and failure is read from ErrorComando.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.BusinessObject;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text;
using EmpresasDados = SyriVia.Classes.AcessoDados.Cadastros.Empresas;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Empresas
    {
        private static SqlCommand BuildCompanyListCommand(DataTableAjaxPostModelBO table,
            string cancellationRequester, string cancellationExecutor)
        {
            var command = new SqlCommand();
            var setup = new StringBuilder("SET NOCOUNT ON;\n");
            // Finds the column whose data name matches and returns its trimmed search value. A
            // missing column, search or value gives "", which every filter below treats as "no
            // filter".
            string Filter(string column) => table.columns?.FirstOrDefault(c => c.data == column)?.search?.value?.Trim() ?? "";
            void TextParameter(string name, string value)
            {
                // Values up to 4000 characters use NVARCHAR(4000). Longer ones switch to size -1,
                // which is NVARCHAR(MAX), so they are sent without being cut short.
                command.Parameters.Add(name, SqlDbType.NVarChar, value.Length > 4000 ? -1 : 4000).Value = value;
            }
            // Always matches the contact e-mail as a substring. A value containing '@' also gets a
            // setup batch for the named temp table, and companies with an EmpresaID in that table
            // match too. The caller wraps the returned OR expression in parentheses.
            string EmailPredicate(string value, string parameter, string tempTable)
            {
                TextParameter(parameter, value);
                var predicate = "e.EmailContato LIKE '%' + " + parameter + " + '%'";
                if (value.Contains('@'))
                {
                    setup.AppendLine(BuildUserEmailCompanyFilterSetup(tempTable, parameter));
                    predicate += " OR EXISTS (SELECT 1 FROM " + tempTable + " f WHERE f.EmpresaID = e.EmpresaID)";
                }
                return predicate;
            }
            var predicates = new List<string>();
            AddCompanyScopePredicates(predicates, command.Parameters, table.PessoaPagadoraId, table.EmpresaId);
            var cancelada = Filter("Cancelada");
            if (!string.IsNullOrEmpty(cancelada))
            {
                // Accepts a comma list such as "1, 0,1", which trims and de-duplicates to
                // {"1","0"}. Any other token throws ArgumentException. When both states are
                // chosen, no predicate is added because every row qualifies.
                var selected = cancelada.Split(',').Select(s => s.Trim()).Distinct().ToArray();
                if (selected.Any(s => s != "0" && s != "1")) throw new ArgumentException("Situação de empresa inválida.");
                if (selected.Length == 1)
                {
                    predicates.Add("e.Cancelada = @Cancelada");
                    command.Parameters.Add("@Cancelada", SqlDbType.Bit).Value = selected[0] == "1";
                }
            }
            // The raw filter is read twice. The normalised value drives the financial setup and
            // predicate, while the literal "activation-pending" also requires an open activation
            // pendency (Situacao = 0).
            var financialStatus = NormalizeFinancialStatusFilter(Filter("StatusFinanceiroCodigo"));
            if (Filter("StatusFinanceiroCodigo") == "activation-pending")
                predicates.Add("EXISTS(SELECT 1 FROM dbo.EmpresasPendenciasAtivacao pend WHERE pend.EmpresaID=e.EmpresaID AND pend.Situacao=0)");
            setup.AppendLine(BuildFinancialStatusFilterSetup(financialStatus));
            var financialPredicate = BuildFinancialStatusFilter(financialStatus);
            // Predicates are later joined with AND, so the first four characters of the trimmed
            // financial clause are dropped before it is added.
            if (!string.IsNullOrEmpty(financialPredicate)) predicates.Add(financialPredicate.Trim().Substring(4));
            var nome = Filter("RazaoSocial");
            if (nome.Length > 0) { TextParameter("@RazaoSocial", nome); predicates.Add("(e.RazaoSocial LIKE '%' + @RazaoSocial + '%' OR e.NomeFantasia LIKE '%' + @RazaoSocial + '%')"); }
            var cnpj = Filter("CNPJ");
            // The normalised search document is computed once in a variable rather than calling
            // the function for each row's LIKE comparison.
            if (cnpj.Length > 0) { TextParameter("@CNPJ", cnpj); setup.AppendLine("DECLARE @CNPJNormalizado VARCHAR(MAX) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJ);"); predicates.Add(NormalizedListingDocumentSql("e.CNPJ") + " LIKE '%' + @CNPJNormalizado + '%'"); }
            var email = Filter("EmailContato");
            if (email.Length > 0) predicates.Add("(" + EmailPredicate(email, "@EmailContato", "#EmpresasFiltroEmailUsuarioFiltro") + ")");
            var uf = Filter("UF");
            if (uf.Length > 0) { TextParameter("@Estado", uf); predicates.Add("e.UF LIKE '%' + @Estado + '%'"); }
            var municipio = Filter("CodigoMunicipio");
            // The m alias exists in the id-collecting query only when this filter is set, which is
            // why the LEFT JOIN to Municipios is added conditionally below.
            if (municipio.Length > 0) { TextParameter("@Cidade", municipio); predicates.Add("m.Codigo LIKE '%' + @Cidade + '%'"); }
            var inicio = Filter("DataCadastro").GetValue<DateTime?>();
            // The end of the date range comes from the same column's search.regex field, not from
            // its search value.
            var fim = table.columns?.FirstOrDefault(c => c.data == "DataCadastro")?.search?.regex.GetValue<DateTime?>();
            if (inicio.HasValue) { predicates.Add("e.CadastroData >= @DataIni"); command.Parameters.Add("@DataIni", SqlDbType.DateTime2).Value = inicio.Value.Date; }
            // The end date becomes an exclusive bound at midnight of the following day, so a value
            // of 15:00 on some day still includes that whole day. The MaxValue guard keeps
            // AddDays(1) from overflowing past DateTime.MaxValue.
            if (fim.HasValue && fim.Value.Date < DateTime.MaxValue.Date)
            {
                predicates.Add("e.CadastroData < @DataFimExclusiva");
                command.Parameters.Add("@DataFimExclusiva", SqlDbType.DateTime2).Value = fim.Value.Date.AddDays(1);
            }
            var search = table.search?.value?.Trim() ?? "";
            if (search.Length > 0)
            {
                var searchEmail = EmailPredicate(search, "@Search", "#EmpresasFiltroEmailUsuarioSearch");
                // Splits the free search on single spaces into #CompanySearchTokens and drops
                // empty pieces. Because the search was trimmed and is non-empty, at least one
                // token remains.
                setup.AppendLine(
                    @"DECLARE @SearchNormalizado VARCHAR(MAX) = dbo.fn_NormalizaDocumentoAlfanumerico(@Search);
                    SELECT LTRIM(RTRIM(value)) AS Token INTO #CompanySearchTokens
                    FROM STRING_SPLIT(@Search, ' ')
                    WHERE NULLIF(LTRIM(RTRIM(value)), '') IS NOT NULL;");
                // A row matches if the whole search parses as its EmpresaID, if every token
                // appears in RazaoSocial plus NomeFantasia ignoring case and accents ("acme ltda"
                // needs both words), if the normalised CNPJ contains the normalised search, or if
                // the e-mail predicate matches.
                predicates.Add(
                    $@"(TRY_CONVERT(BIGINT, @Search) = e.EmpresaID
                    OR NOT EXISTS (
                        SELECT 1 FROM #CompanySearchTokens t
                        WHERE CONCAT(ISNULL(e.RazaoSocial, ''), ' ', ISNULL(e.NomeFantasia, ''))
                            COLLATE Latin1_General_100_CI_AI
                            NOT LIKE ('%' + t.Token + '%') COLLATE Latin1_General_100_CI_AI)
                    OR {NormalizedListingDocumentSql("e.CNPJ")} LIKE '%' + @SearchNormalizado + '%'
                    OR {searchEmail})");
            }
            // With no predicates the insert takes every company.
            var where = predicates.Count == 0 ? "" : "WHERE " + string.Join("\n AND ", predicates);
            // The primary key on #CompanyListIds keeps one row per company. The count is taken
            // from this table before paging, so @FilteredCount reflects all matches rather than
            // the page.
            setup.AppendLine(
                $@"CREATE TABLE #CompanyListIds (EmpresaID INT NOT NULL PRIMARY KEY);
                INSERT INTO #CompanyListIds (EmpresaID)
                SELECT e.EmpresaID FROM Empresas e WITH (NOLOCK)
                {(municipio.Length > 0 ? "LEFT JOIN Municipios m WITH (NOLOCK) ON m.MunicipioID = e.MunicipioID" : "")}
                {where};
                SELECT @FilteredCount = COUNT_BIG(*) FROM #CompanyListIds;");
            var order = table.order?.FirstOrDefault();
            // An order column index outside the posted columns, or no order at all, falls back to
            // EmpresaID.
            var orderColumn = order != null && order.column >= 0 && order.column < (table.columns?.Count ?? 0)
                ? table.columns[order.column].data : "EmpresaID";
            // Only these fixed expressions reach ORDER BY. Any other column name, including
            // unknown ones from the request, sorts by e.EmpresaID.
            var orderExpression = orderColumn switch
            {
                "RazaoSocial" => "e.RazaoSocial",
                "NomeFantasia" => "e.NomeFantasia",
                "CNPJ" => "e.CNPJ",
                "EmailContato" => "e.EmailContato",
                "Telefone" => "e.Telefone",
                "DataCadastro" or "CadastroData" => "e.CadastroData",
                "Cancelada" => "e.Cancelada",
                "UF" => "e.UF",
                "CodigoMunicipio" => "m.Codigo",
                _ => "e.EmpresaID"
            };
            // Only "asc", in any case, sorts ascending. A missing order or any other text sorts
            // descending.
            var direction = string.Equals(order?.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
            // Adding EmpresaID as a tie-breaker in the same direction makes page boundaries stable
            // on non-unique columns. Sorting by UF ascending gives "ORDER BY e.UF ASC, e.EmpresaID
            // ASC".
            var tie = orderExpression == "e.EmpresaID" ? "" : ", e.EmpresaID " + direction;
            // The final select always joins Municipios, so sorting by m.Codigo works even when the
            // filter above did not add the join. ContratoAssinado is 1 when at least one
            // EmpresasContrato row exists for the company.
            setup.AppendLine($@"SELECT e.EmpresaID, e.RazaoSocial, e.NomeFantasia, e.TipoEmpresa, e.CNPJ,
                e.EmailContato, e.Telefone, e.Celular, e.Cancelada, e.CanceladaData,
                {cancellationRequester}, {cancellationExecutor},
                e.CadastroData, e.UF, m.Codigo AS CodigoMunicipio,
                CAST(CASE WHEN EXISTS (SELECT 1 FROM EmpresasContrato ec WITH (NOLOCK)
                    WHERE ec.EmpresaID = e.EmpresaID) THEN 1 ELSE 0 END AS BIT) AS ContratoAssinado
                FROM #CompanyListIds f
                INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = f.EmpresaID
                LEFT JOIN Municipios m WITH (NOLOCK) ON m.MunicipioID = e.MunicipioID
                ORDER BY {orderExpression} {direction}{tie}
                OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY;");
            // A negative start is clamped to 0, and a length of zero or less becomes a page of 10
            // rows.
            command.Parameters.Add("@Start", SqlDbType.Int).Value = Math.Max(0, table.start);
            command.Parameters.Add("@Length", SqlDbType.Int).Value = table.length > 0 ? table.length : 10;
            command.Parameters.Add("@FilteredCount", SqlDbType.BigInt).Direction = ParameterDirection.Output;
            command.CommandText = setup.ToString();
            return command;
        }

        /// <summary>
        /// Appends scope predicates that are ANDed with the other filters. Null or non-positive ids
        /// add nothing, because a lifted comparison with null is false.
        /// </summary>
        private static void AddCompanyScopePredicates(List<string> predicates, SqlParameterCollection parameters,
            long? pessoaPagadoraId, int? empresaId)
        {
            if (pessoaPagadoraId > 0)
            {
                parameters.Add("@PessoaPagadoraId", SqlDbType.BigInt).Value = pessoaPagadoraId.Value;
                // A payer scope keeps only companies that are not cancelled by date or flag and
                // that are the origin company of some person grouped under that payer.
                predicates.Add(@"e.CanceladaData IS NULL AND ISNULL(e.Cancelada, 0) = 0
                    AND EXISTS (
                        SELECT 1 FROM dbo.PessoasAgrupadas pa
                        INNER JOIN dbo.Pessoas p ON p.PessoaID = pa.PessoaSistemaID
                        WHERE pa.PessoaPagadoraID = @PessoaPagadoraId AND p.EmpresaOrigemID = e.EmpresaID
                    )");
            }
            // When both ids are given, both predicates apply, so the company must also fall within
            // the payer scope.
            if (empresaId > 0)
            {
                parameters.Add("@EmpresaId", SqlDbType.Int).Value = empresaId.Value;
                predicates.Add("e.EmpresaID = @EmpresaId");
            }
        }

        /// <summary>
        /// Returns an empty list unless the user belongs to EmpresaID 1. A null _userBO also yields
        /// an empty list, because null compared with 1 is not equal.
        /// </summary>
        public List<PagadorSemEmpresa> SelectPayersWithoutCompany(string cnpj)
        {
            var result = new List<PagadorSemEmpresa>();
            if (_userBO?.EmpresaID != 1) return result;

            _cn.ComandoSQL.CommandType = CommandType.Text;
            // The shared command keeps parameters from earlier calls, so they are cleared before
            // @CNPJ is added.
            _cn.ComandoSQL.Parameters.Clear();
            // Finds payers of company 1 with no origin company whose normalised document equals
            // @CNPJ, but only while no company record has that normalised CNPJ. Per payer it
            // counts the distinct member companies and those not cancelled by date or flag.
            _cn.ComandoSQL.CommandText = $@"
                SELECT p.PessoaID,
                       COALESCE(NULLIF(p.NomeFantasia, ''), p.RazaoSocial) AS NomePagador,
                       COUNT(DISTINCT e.EmpresaID) AS QuantidadeEmpresas,
                       COUNT(DISTINCT CASE WHEN e.CanceladaData IS NULL AND e.Cancelada = 0 THEN e.EmpresaID END) AS QuantidadeEmpresasAtivas
                FROM dbo.PessoasAgrupadas a
                JOIN dbo.Pessoas p ON p.PessoaID = a.PessoaPagadoraID
                LEFT JOIN dbo.Pessoas membro ON membro.PessoaID = a.PessoaSistemaID
                LEFT JOIN dbo.Empresas e ON e.EmpresaID = membro.EmpresaOrigemID
                WHERE p.EmpresaID = 1 AND p.Pagador = 1
                  AND ISNULL(p.EmpresaOrigemID, 0) = 0
                  AND {NormalizedListingDocumentSql("p.CNPJCPF")} = @CNPJ
                  AND NOT EXISTS (
                      SELECT 1 FROM dbo.Empresas cadastro
                      WHERE {NormalizedListingDocumentSql("cadastro.CNPJ")} = @CNPJ
                  )
                GROUP BY p.PessoaID, p.NomeFantasia, p.RazaoSocial
                ORDER BY p.PessoaID;";
            // The value is compared by equality with normalised documents in a parameter sized 14,
            // so callers pass an already normalised document.
            _cn.ComandoSQL.Parameters.Add("@CNPJ", SqlDbType.VarChar, 14).Value = cnpj;
            var error = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref error);
            if (!error.Success || dt == null) throw new InvalidOperationException("Não foi possível consultar pagadores sem empresa própria.");
            foreach (DataRow row in dt.Rows)
            {
                // The direct casts unbox, so PessoaID must come back as bigint and the counts as
                // int, which is what SQL Server's COUNT returns.
                result.Add(new PagadorSemEmpresa
                {
                    PessoaPagadoraID = (long)row["PessoaID"],
                    NomePagador = row["NomePagador"].ToString(),
                    QuantidadeEmpresas = (int)row["QuantidadeEmpresas"],
                    QuantidadeEmpresasAtivas = (int)row["QuantidadeEmpresasAtivas"]
                });
            }
            return result;
        }

        public DataTable SelectFinancialSummaryForCompanies(IEnumerable<EmpresasDados> companies)
        {
            // Without a user, an empty DataTable is returned without querying.
            if (_userBO == null) return new DataTable();
            using var command = BuildCompanyFinancialSummaryCommand(companies, _userBO.EmpresaID);
            _cn.ComandoSQL.CommandText = command.CommandText;
            // A SqlParameter can belong to only one collection, so each is removed before being
            // added to the shared command. ToArray snapshots the list so the removals don't
            // disturb enumeration.
            foreach (var parameter in command.Parameters.Cast<SqlParameter>().ToArray())
            {
                command.Parameters.Remove(parameter);
                _cn.ComandoSQL.Parameters.Add(parameter);
            }

            var error = new ErrorComando();
            var result = _cn.ExecutaSelect(ref error);
            if (!error.Success)
                throw new InvalidOperationException("Não foi possível consultar o resumo financeiro das empresas.");
            return result;
        }

        private static SqlCommand BuildCompanyFinancialSummaryCommand(IEnumerable<EmpresasDados> companies, int? companyId)
        {
            // Skips nulls, non-positive ids, company 1 and test contacts, and keeps the first
            // entry for each EmpresaID. The document is sent raw, trimmed and normalised on the C#
            // side, with a flag that says whether a lookup by document is allowed.
            var page = (companies ?? Enumerable.Empty<EmpresasDados>())
                .Where(c => c != null && c.EmpresaID > 0 && c.EmpresaID != 1 && !c.TesteContato)
                .GroupBy(c => c.EmpresaID).Select(g => g.First())
                .Select(c => new {
                    c.EmpresaID,
                    DocumentoOriginal = c.CNPJ ?? "",
                    DocumentoBusca = c.CNPJ?.Trim() ?? "",
                    DocumentoNormalizado = Utils.NormalizarDocumentoAlfanumerico(c.CNPJ),
                    PesquisarDocumento = !string.IsNullOrWhiteSpace(c.CNPJ)
                }).ToArray();
            var command = new SqlCommand();
            command.Parameters.Add("@Pagina", System.Data.SqlDbType.NVarChar, -1).Value =
                JsonConvert.SerializeObject(page);
            // A null company id is sent as DBNull. In that case the same-company document pass
            // matches nothing and the later pass loads persons from every company.
            command.Parameters.Add("@EmpresaCadastro", System.Data.SqlDbType.Int).Value = (object)companyId ?? DBNull.Value;
            // Each company is linked to a PessoaID in up to three passes, each only for rows still
            // unmatched. The first pass uses the lowest person whose origin company it is. The
            // second uses persons of @EmpresaCadastro matched by trimmed or C#-normalised
            // document. The third uses all other persons matched by raw or SQL-normalised
            // document, with indexes and a UNION ALL of two equality lookups. MIN inside CROSS
            // APPLY always yields a row, leaving NULL when nothing matches. The final LEFT JOIN
            // returns one row per qualifying open receivable, or a single row with null receivable
            // columns.
            command.CommandText = $@"SET NOCOUNT ON;
                SELECT j.*, CONVERT(VARCHAR(50), dbo.fn_NormalizaDocumentoAlfanumerico(j.DocumentoOriginal)) AS DocumentoGlobal,
                    CAST(NULL AS BIGINT) AS PessoaID
                INTO #CompanyBillingPage
                FROM OPENJSON(@Pagina) WITH (
                    EmpresaID INT, DocumentoOriginal VARCHAR(50), DocumentoBusca VARCHAR(50),
                    DocumentoNormalizado VARCHAR(50), PesquisarDocumento BIT) j;

                UPDATE e SET PessoaID = p.PessoaID
                FROM #CompanyBillingPage e
                CROSS APPLY (SELECT MIN(p.PessoaID) AS PessoaID FROM Pessoas p
                    WHERE p.EmpresaOrigemID = e.EmpresaID) p;

                IF EXISTS (SELECT 1 FROM #CompanyBillingPage WHERE PessoaID IS NULL AND PesquisarDocumento = 1)
                BEGIN
                    -- Materializar impede que a normalização seja refeita por empresa ou por ramo do OR.
                    SELECT p.PessoaID + CONVERT(BIGINT, 0) AS PessoaID, p.EmpresaID, p.CNPJCPF,
                        {NormalizedListingDocumentSql("p.CNPJCPF")} AS Documento
                    INTO #CompanyBillingDocuments
                    FROM Pessoas p WHERE p.EmpresaID = @EmpresaCadastro;

                    UPDATE e SET PessoaID = p.PessoaID
                    FROM #CompanyBillingPage e
                    CROSS APPLY (SELECT MIN(p.PessoaID) AS PessoaID FROM #CompanyBillingDocuments p
                        WHERE p.CNPJCPF = e.DocumentoBusca OR p.Documento = e.DocumentoNormalizado) p
                    WHERE e.PessoaID IS NULL AND e.PesquisarDocumento = 1 AND e.DocumentoNormalizado <> '';

                    IF EXISTS (SELECT 1 FROM #CompanyBillingPage WHERE PessoaID IS NULL AND PesquisarDocumento = 1)
                    BEGIN
                        INSERT INTO #CompanyBillingDocuments (PessoaID, EmpresaID, CNPJCPF, Documento)
                        SELECT p.PessoaID, p.EmpresaID, p.CNPJCPF,
                            {NormalizedListingDocumentSql("p.CNPJCPF")}
                        FROM Pessoas p WHERE @EmpresaCadastro IS NULL OR p.EmpresaID <> @EmpresaCadastro;

                        CREATE INDEX IX_CompanyBillingDocuments_Documento ON #CompanyBillingDocuments (Documento) INCLUDE (PessoaID);
                        CREATE INDEX IX_CompanyBillingDocuments_Original ON #CompanyBillingDocuments (CNPJCPF) INCLUDE (PessoaID);

                        UPDATE e SET PessoaID = p.PessoaID
                        FROM #CompanyBillingPage e
                        CROSS APPLY (SELECT MIN(matches.PessoaID) AS PessoaID FROM (
                            SELECT d.PessoaID FROM #CompanyBillingDocuments d WHERE d.CNPJCPF = e.DocumentoOriginal
                            UNION ALL
                            SELECT d.PessoaID FROM #CompanyBillingDocuments d WHERE d.Documento = e.DocumentoGlobal
                        ) matches) p
                        WHERE e.PessoaID IS NULL AND e.PesquisarDocumento = 1;
                    END
                END;

                SELECT e.EmpresaID, e.PessoaID, cr.ContaReceberID, cr.DataVencimento, cr.Valor, cr.Parcela, cr.Status
                FROM #CompanyBillingPage e
                LEFT JOIN ContasReceber cr WITH (NOLOCK) ON cr.PessoaID = e.PessoaID
                    AND cr.Quitado = 0 AND (cr.Cancelado IS NULL OR cr.Cancelado = 0)
                    AND (cr.Parcela = N'Compra do Sistema' OR cr.Status IN (0, 1) OR cr.Valor = 0);";
            return command;
        }

        /// <summary>
        /// Returns null when there is no user, but an empty list when the query fails. A null table
        /// is replaced by a default request so paging fields can still be written back.
        /// </summary>
        private List<EmpresasDados> SelectInvoiceCompanyList(DataTableAjaxPostModelBO table, int model)
        {
            if (_userBO == null) return null;
            table ??= new DataTableAjaxPostModelBO();

            using var command = BuildInvoiceCompanyListCommand(table, model);
            // The output parameter object is kept before it is moved, because the same instance
            // carries the count after the shared command runs.
            var filteredCount = command.Parameters["@FilteredCount"];
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = command.CommandText;
            foreach (var parameter in command.Parameters.Cast<SqlParameter>().ToArray())
            {
                command.Parameters.Remove(parameter);
                _cn.ComandoSQL.Parameters.Add(parameter);
            }

            var error = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref error);
            // Both totals receive the filtered count from the batch, or 0 on failure.
            table.recordsTotal = table.recordsFiltered = error.Success ? ((DbParameter)filteredCount).Value.GetValue(0L) : 0L;
            var List = new List<EmpresasDados>();
            if (!error.Success || dt == null) return List;
            foreach (DataRow dr in dt.Rows)
            {
                List.Add(new EmpresasDados
                {
                    EmpresaID = Convert.ToInt32(dr["EmpresaID"]),
                    RazaoSocial = dr["RazaoSocial"].ToString(),
                    NomeFantasia = dr["NomeFantasia"].ToString(),
                    CNPJ = dr["CNPJ"].ToString(),
                    IE = dr["IE"].ToString(),
                    NomeMunicipio = dr["Cidade"].ToString(),
                    UF = dr["UF"].ToString(),
                    EmailContato = dr["EmailContato"].ToString(),
                    Telefone = dr["Telefone"].ToString(),
                    Celular = dr["Celular"].ToString(),
                    CEP = dr["Cep"].ToString(),
                    Ibge = dr["Ibge"].ToString(),
                    CodigoMunicipio = model == 62 ? dr["CodigoMunicipio"].ToString() : null,
                    Cancelada = dr["Cancelada"].GetValue(false),
                    CadastroData = dr["CadastroData"].GetValue(DateTime.MinValue),
                    StatusCategory = dr["StatusCategory"].ToString(),
                    StatusDescription = dr["StatusDescription"].ToString()
                });
            }
            return List;
        }
    }
}
