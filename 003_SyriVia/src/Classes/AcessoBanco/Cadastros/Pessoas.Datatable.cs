/*
 * Builds and runs paged, filtered SQL Server queries for a server-side data grid request, turning
 * the result rows into a list of people records or a list of new-sale records. Both methods read
 * per-column search values from the request model and build one shared FROM/WHERE fragment. Unless
 * the request already carries recordsTotal, they put a count declaration in front of that
 * fragment, then append a SELECT, the fragment again, and an ORDER BY with OFFSET/FETCH. They bind
 * parameters on the shared command _cn.ComandoSQL and execute it. On success they write the total
 * and filtered counts back into the same request model, so a later page request that passes
 * recordsTotal back skips the count query.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    /// <summary>
    /// Classe em especial para o menu de Sync
    /// </summary>
    public partial class Pessoas
    {
        /// <summary>
        /// Faz a consulta de todos os itens e retorna em uma lista
        /// </summary>
        /// <param name="datatable"></param>
        /// <returns></returns>
        public List<SyriVia.Classes.AcessoDados.Cadastros.Pessoas> SelectDataToDatatable(SyriVia.BusinessObject.DataTableAjaxPostModelBO datatable)
        {
            // Without a loaded user there is no EmpresaID to scope the query, so null is returned
            // instead of a list; callers must handle both null and an empty list.
            if (_userBO == null)
            {
                return null;
            }
            List<SyriVia.Classes.AcessoDados.Cadastros.Pessoas> lstPessoas = new List<SyriVia.Classes.AcessoDados.Cadastros.Pessoas>();
            StringBuilder sb;
            sb = new StringBuilder();
            string Ativo = "";
            // The Ativo search value is split on commas and trimmed, and only pieces that parse as
            // int are kept, so "1, x ,0" becomes "1,0". This list is written straight into the SQL
            // text, while the other text filters are bound as parameters.
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                {
                    Ativo = string.Join(",", (datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue<string>("") ?? "").Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
                }
            }
            // If no integer piece survived, the clause is dropped entirely rather than producing
            // an empty "IN ()".
            Ativo = string.IsNullOrEmpty(Ativo) ? "" : " AND p.Ativo in (" + Ativo + ")";
            // The DataCadastro column carries a date range: search.value holds the start date and
            // search.regex is reused to hold the end date.
            DateTime? DataInicio = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                    {
                        DataInicio = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue<DateTime?>();
                    }
                }
            }
            DateTime? DataFim = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex))
                    {
                        // The text "false" in regex means no end date was sent, so DataFim stays
                        // null.
                        if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                        {
                            DataFim = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue<DateTime?>();
                        }
                    }
                }
            }
            // The fragment is used by both the count query and the paged select, so both apply the
            // same filters. Dates are written in as yyyy-MM-dd literals and compared against the
            // date part only, so an end date includes that whole day. Each text filter is skipped
            // when its parameter is NULL or ''. Because the C# side binds "" for missing values,
            // the '' test is the one that applies. @Search matches id, code, either name, their
            // concatenation, the document or the email.
            string txtSQL = $@"       FROM Pessoas p WITH (NOLOCK) 
                            INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = p.CadastroID
							LEFT JOIN Paises pa WITH (NOLOCK) ON pa.PaisID = p.PaisID
							LEFT JOIN Municipios m WITH (NOLOCK) ON m.MunicipioID = p.MunicipioID
                                WHERE p.EmpresaID = @EmpresaID
                                {(DataInicio != null ? "AND CAST(p.DataCadastro AS DATE) >= '" + DataInicio?.ToString("yyyy-MM-dd") + "'" : "")}
                                {(DataFim != null ? "AND CAST(p.DataCadastro AS DATE) <= '" + DataFim?.ToString("yyyy-MM-dd") + "'" : "")}
                                {Ativo}
                                AND (@Codigo IS NULL OR @Codigo = ''
                                    OR CONVERT(VARCHAR(20), p.PessoaID) LIKE '%' + @Codigo + '%'
                                    OR CONVERT(VARCHAR(20), p.Codigo) LIKE '%' + @Codigo + '%')
                                AND (@RazaoSocial IS NULL OR @RazaoSocial = '' OR p.RazaoSocial LIKE '%' + @RazaoSocial + '%' OR p.NomeFantasia LIKE '%' + @RazaoSocial + '%')
                                AND (@CNPJCPF IS NULL OR @CNPJCPF = '' OR dbo.fn_NormalizaDocumentoAlfanumerico(p.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJCPF) + '%')
                                AND (@Email IS NULL OR @Email = '' OR p.Email LIKE '%' + @Email + '%')
								AND (@Estado IS NULL OR @Estado = '' OR p.UF LIKE '%' + @Estado + '%')
								AND (@Cidade IS NULL OR @Cidade = '' OR m.Codigo LIKE '%' + @Cidade + '%')
                                AND (@Search = '' 
                                    OR CONVERT(VARCHAR(20), p.PessoaID) LIKE '%' + @Search + '%'
                                    OR CONVERT(VARCHAR(20), p.Codigo) LIKE '%' + @Search + '%'
                                    OR p.RazaoSocial LIKE '%' + @Search + '%' 
                                    OR p.NomeFantasia LIKE '%' + @Search + '%' 
                                    OR p.RazaoSocial + '' + p.NomeFantasia LIKE '%' + @Search + '%'
                                    OR dbo.fn_NormalizaDocumentoAlfanumerico(p.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Search) + '%'
                                    OR p.Email LIKE '%' + @Search + '%'
                                )
                                ";
            // A recordsTotal of 0 means the count is not known yet, so it is computed into
            // @QuantidadeTotal under the same WHERE. On later pages the number the caller passed
            // back is written into the SELECT as a literal.
            if (datatable.recordsTotal == 0)
            {
                sb.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sb.AppendLine(txtSQL + "); ");
            }
            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every returned row carries
            // the full filtered count, not the page size. For example, 250 matches with length 10
            // return 10 rows, each with Resultados = 250.
            sb.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal, 
                COUNT_BIG(1) OVER() AS Resultados, 
                p.PessoaID, p.GUID, p.Codigo, p.RazaoSocial, p.NomeFantasia, p.TipoEmpresa, p.CNPJCPF, p.Email, p.Telefone, p.Celular, p.Whatsapp, p.Fax, p.Ativo,
                p.UF, m.Codigo AS CodigoMunicipio, p.DataCadastro, uc.Nome AS Cadastro 
                ");
            sb.AppendLine(txtSQL);
            // Only the first sort entry is honoured. Its column index points into
            // datatable.columns, and that column's data name becomes the ORDER BY column.
            if (datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                var columnOrder = datatable.columns[order.column];
                string _ColumnTable = columnOrder.data;
                // Sorting by GUID is redirected to p.PessoaID.
                if (columnOrder.data == "GUID")
                {
                    _ColumnTable = "p.PessoaID";
                }
                // The column name is spliced into the SQL. Anything not shaped like an identifier
                // or a dotted name, such as "Razao Social" or an empty value, falls back to ORDER
                // BY 1, the first selected column.
                if (!Regex.IsMatch(_ColumnTable ?? "", @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
                {
                    _ColumnTable = "1";
                }
                // The comparison ignores case, and any direction other than "asc" produces DESC.
                string direction = order.dir.ToUpper() == "ASC" ? "ASC" : "DESC";
                sb.AppendLine($"ORDER BY {_ColumnTable} {direction} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // SQL Server requires an ORDER BY before OFFSET/FETCH, so a default ordering is
                // emitted when the request has no sort entry.
                sb.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            // The text and every parameter go onto the shared command held by _cn, which
            // ExecutaSelect then runs.
            _cn.ComandoSQL.CommandText = sb.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // @Search is always bound as a string, empty when absent, because the SQL only tests
            // @Search = '' and never tests for NULL.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : (string.IsNullOrEmpty(datatable.search.value) ? "" : datatable.search.value.Trim() ?? ""));
            // The request must contain columns named PessoaID, RazaoSocial, CNPJCPF, Email, UF and
            // CodigoMunicipio, each with a non-null search object, because these lookups are
            // dereferenced directly. The PessoaID value binds @Codigo, which matches both PessoaID
            // and Codigo. UF binds @Estado, and CodigoMunicipio binds @Cidade, which is matched
            // against m.Codigo.
            _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", datatable.columns.Find(x => x.data == "PessoaID").search.value == null ? "" : datatable.columns.Find(x => x.data == "PessoaID").search.value.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@RazaoSocial", datatable.columns.Find(x => x.data == "RazaoSocial").search.value == null ? "" : datatable.columns.Find(x => x.data == "RazaoSocial").search.value.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@CNPJCPF", datatable.columns.Find(x => x.data == "CNPJCPF").search.value == null ? "" : datatable.columns.Find(x => x.data == "CNPJCPF").search.value.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Email", datatable.columns.Find(x => x.data == "Email").search.value == null ? "" : datatable.columns.Find(x => x.data == "Email").search.value.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Estado", datatable.columns.Find(x => x.data == "UF").search.value == null ? "" : datatable.columns.Find(x => x.data == "UF").search.value.Trim() ?? "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Cidade", datatable.columns.Find(x => x.data == "CodigoMunicipio").search.value == null ? "" : datatable.columns.Find(x => x.data == "CodigoMunicipio").search.value.Trim() ?? "");
            ErrorComando err = new ErrorComando();
            // Failure is reported through err. When it fails, or when no rows come back, an empty
            // list is returned and the counts in datatable keep their previous values.
            var dt = _cn.ExecutaSelect(ref err);
            if (err.Success)
            {
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        foreach (System.Data.DataRow dr in dt.Rows)
                        {
                            SyriVia.Classes.AcessoDados.Cadastros.Pessoas pessoa = new Classes.AcessoDados.Cadastros.Pessoas();
                            pessoa.PessoaID = long.Parse(dr["PessoaID"].ToString());
                            pessoa.GUID = (Guid?)dr["GUID"];
                            // A NULL Codigo becomes 0 instead of failing the conversion.
                            pessoa.Codigo = dr["Codigo"] == DBNull.Value ? 0 : Convert.ToInt32(dr["Codigo"]);
                            pessoa.RazaoSocial = dr["RazaoSocial"].ToString();
                            pessoa.NomeFantasia = dr["NomeFantasia"].ToString();
                            pessoa.TipoEmpresa = Convert.ToChar(dr["TipoEmpresa"]);
                            pessoa.CNPJCPF = dr["CNPJCPF"].ToString();
                            pessoa.Email = dr["Email"].ToString();
                            pessoa.Telefone = dr["Telefone"].ToString();
                            pessoa.Celular = dr["Celular"].ToString();
                            // Whatsapp is read only when the result has that column, and is left
                            // null otherwise.
                            pessoa.Whatsapp = dr.Table.Columns.Contains("Whatsapp") ? dr["Whatsapp"].ToString() : null;
                            pessoa.Fax = dr["Fax"].ToString();
                            pessoa.Ativo = (bool)dr["Ativo"];
                            pessoa.UF = dr["UF"].ToString();
                            pessoa.CodigoMunicipio = dr["CodigoMunicipio"].ToString();
                            pessoa.DataCadastro = (DateTime)dr["DataCadastro"];
                            pessoa.Cadastro = dr["Cadastro"].ToString();
                            lstPessoas.Add(pessoa);
                        }
                        // Every row carries the same two counts, so reading them from the first
                        // row is enough. Writing them back lets the caller return recordsTotal on
                        // the next page request.
                        datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>();
                        datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>();
                    }
                }
            }
            return lstPessoas;
        }

        /// <summary>
        /// Faz a consulta de todos os itens e retorna em uma lista - Para Novas Vendas do Sync
        /// </summary>
        /// <param name="datatable">DataTable Ajax POST Model</param>
        /// <returns>Lista de novas vendas com informações necessárias</returns>
        public List<SyriVia.Classes.AcessoDados.MenuSync.NovasVendas> SelectDataTableNewSales(
            SyriVia.BusinessObject.DataTableAjaxPostModelBO datatable)
        {
            // As in the people query, no loaded user means null instead of a list.
            if (_userBO == null)
            {
                return null;
            }

            List<SyriVia.Classes.AcessoDados.MenuSync.NovasVendas> lstNovasVendas = 
                new List<SyriVia.Classes.AcessoDados.MenuSync.NovasVendas>();
            StringBuilder sb = new StringBuilder();

            // Extrai parâmetros de busca
            string searchName = "";
            // RazaoSocial takes priority over NomeContato, but a filled Vendedor value replaces
            // either one. All three feed the single @Nome parameter, which is matched against
            // RazaoSocial, NomeFantasia, NomeContato and e.Vendedor.
            bool buscaPorRazaoSocial = false;
            if (datatable.columns.Find(x => x.data == "RazaoSocial") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "RazaoSocial").search.value))
                {
                    searchName = datatable.columns.Find(x => x.data == "RazaoSocial").search.value.Trim();
                    buscaPorRazaoSocial = true;
                }
            }

            if (!buscaPorRazaoSocial && datatable.columns.Find(x => x.data == "NomeContato") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "NomeContato").search.value))
                {
                    searchName = datatable.columns.Find(x => x.data == "NomeContato").search.value.Trim();
                }
            }

            if (datatable.columns.Find(x => x.data == "Vendedor") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Vendedor").search.value))
                {
                    searchName = datatable.columns.Find(x => x.data == "Vendedor").search.value.Trim();
                }
            }

            string searchCNPJ = "";
            if (datatable.columns.Find(x => x.data == "CNPJCPF") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "CNPJCPF").search.value))
                {
                    searchCNPJ = datatable.columns.Find(x => x.data == "CNPJCPF").search.value.Trim();
                }
            }

            // Status 2 selects companies that have a pending activation row with Situacao = 0. Any
            // other integer is cast to bit and compared with the ConcluirFinanceiro expression, so
            // 0 stays 0 and any nonzero value, for example 1 or 5, becomes 1.
            int? searchStatus = null;
            if (datatable.columns.Find(x => x.data == "Status") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Status").search.value))
                {
                    searchStatus = datatable.columns.Find(x => x.data == "Status").search.value.GetValue<int?>();
                }
            }

            // Same range convention as the people query: value holds the start date, and regex
            // holds the end date unless it is "false".
            DateTime? DataInicio = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                    {
                        DataInicio = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue<DateTime?>();
                    }
                }
            }

            DateTime? DataFim = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
            {
                if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex))
                    {
                        if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                        {
                            DataFim = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue<DateTime?>();
                        }
                    }
                }
            }

            // The expression yields 1 only when ConcluirFinanceiro is 1 and
            // CobrancaEmpresaContratante, with NULL read as 1, is 2 or 3. For example,
            // ConcluirFinanceiro 1 with a NULL billing value yields 0. The same expression is used
            // in both the filter and the selected column, so the two agree.
            string concluirFinanceiroExpression = @"CAST(CASE WHEN p.ConcluirFinanceiro = 1 AND ISNULL(p.CobrancaEmpresaContratante, 1) IN (2, 3) THEN 1 ELSE 0 END AS bit)";

            // People are joined to their originating company through EmpresaOrigemID, and rows are
            // scoped to the user's EmpresaID. Here the dates are bound as @DataInicial/@DataFinal,
            // and @Nome/@CNPJ use NULL to mean no filter. For @Search, a numeric value matches
            // EmpresaID exactly. Otherwise the value is split on spaces, and every non-blank token
            // must appear in the company's combined names, ignoring case and accents; for example
            // "joao silva" matches "Silva & João Ltda".
            string txtSQL = $@"
                FROM Pessoas p WITH (NOLOCK)
                INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = p.EmpresaOrigemID
                WHERE p.EmpresaID = @EmpresaID 
                  AND p.EmpresaOrigemID <> ' '
                  {(searchStatus == 2 ? " AND EXISTS(SELECT 1 FROM dbo.EmpresasPendenciasAtivacao pend WHERE pend.EmpresaID=e.EmpresaID AND pend.Situacao=0)" : searchStatus == null ? "" : $" AND ({concluirFinanceiroExpression} = CAST({searchStatus.Value} AS bit))")}
                  {(DataInicio == null ? "" : " AND CAST(p.DataCadastro AS DATE) >= CAST(@DataInicial AS DATE)")}
                  {(DataFim == null ? "" : " AND CAST(p.DataCadastro AS DATE) <= CAST(@DataFinal AS DATE)")}
                  AND (@Nome IS NULL OR (p.RazaoSocial LIKE '%' + @Nome + '%' OR p.NomeFantasia LIKE '%' + @Nome + '%'
                        OR p.NomeContato LIKE '%' + @Nome + '%' OR e.Vendedor LIKE '%' + @Nome + '%'))
                  AND (@CNPJ IS NULL OR dbo.fn_NormalizaDocumentoAlfanumerico(p.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJ) + '%')
                  AND (@Search = '' 
                    OR TRY_CONVERT(BIGINT, @Search) = e.EmpresaID
                    OR NOT EXISTS (
                        SELECT 1
                        FROM STRING_SPLIT(@Search, ' ') AS SearchToken
                        WHERE NULLIF(LTRIM(RTRIM(SearchToken.value)), '') IS NOT NULL
                          AND CONCAT(ISNULL(e.RazaoSocial, ''), ' ', ISNULL(e.NomeFantasia, '')) COLLATE Latin1_General_100_CI_AI
                              NOT LIKE ('%' + LTRIM(RTRIM(SearchToken.value)) + '%') COLLATE Latin1_General_100_CI_AI
                    )
                    OR dbo.fn_NormalizaDocumentoAlfanumerico(p.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Search) + '%'
                    OR p.Email LIKE '%' + @Search + '%'
                )
            ";

            // The count uses the same fragment, so on the first page QuantidadeTotal equals
            // Resultados.
            if (datatable.recordsTotal == 0)
            {
                sb.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sb.AppendLine(txtSQL + "); ");
            }

            // PrimeiraParcela is 'Paga' when at least one ContasReceber row with Parcela 'Compra
            // do Sistema', Quitado = 1, Status = 1 and EmpresaID = 1 exists for the person, and
            // empty otherwise.
            sb.AppendLine($@"
                SELECT 
                    {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                    COUNT_BIG(1) OVER() AS Resultados,
                    e.EmpresaID, p.PessoaID, p.GUID, p.RazaoSocial, p.NomeFantasia, p.CNPJCPF, p.Telefone, p.Celular,
                    p.DataCadastro, p.NomeContato, e.Vendedor, {concluirFinanceiroExpression} AS ConcluirFinanceiro,
                    CASE 
                        WHEN (SELECT COUNT(*) FROM ContasReceber 
                              WHERE Parcela = 'Compra do Sistema' AND Quitado = 1 AND Status = 1 AND EmpresaID = 1 AND PessoaID = p.PessoaID) >= 1 
                        THEN 'Paga' 
                        ELSE '' 
                    END AS PrimeiraParcela
            ");
            sb.AppendLine(txtSQL);

            // Ordenação
            if (datatable.order.Count > 0)
            {
                // Sorting follows the same rules as the people query: only the first entry counts,
                // GUID maps to p.PessoaID, and names not shaped like identifiers fall back to
                // column 1.
                var order = datatable.order[0];
                var columnOrder = datatable.columns[order.column];
                string _ColumnTable = columnOrder.data;
                if (columnOrder.data == "GUID")
                {
                    _ColumnTable = "p.PessoaID";
                }
                if (!Regex.IsMatch(_ColumnTable ?? "", @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
                {
                    _ColumnTable = "1";
                }
                string direction = order.dir.ToUpper() == "ASC" ? "ASC" : "DESC";
                sb.AppendLine($"ORDER BY {_ColumnTable} {direction} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                sb.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            // Preenche parâmetros
            _cn.ComandoSQL.CommandText = sb.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // @Search is bound as an empty string when absent, and the SQL treats '' as no global
            // filter.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null ? 
                (string.IsNullOrEmpty(datatable.search.value) ? "" : datatable.search.value.Trim()) : "");
            // Unlike the people query, empty name and document filters are bound as DBNull,
            // because this SQL tests @Nome IS NULL and @CNPJ IS NULL.
            _cn.ComandoSQL.Parameters.AddWithValue("@Nome", (object?)(string.IsNullOrEmpty(searchName) ? DBNull.Value : searchName) ?? DBNull.Value);
            _cn.ComandoSQL.Parameters.AddWithValue("@CNPJ", (object?)(string.IsNullOrEmpty(searchCNPJ) ? DBNull.Value : searchCNPJ) ?? DBNull.Value);

            // These parameters are added only when their matching clauses were emitted into
            // txtSQL, so the two conditions must stay in step. A clause without its parameter
            // would reference an undeclared variable.
            if (DataInicio.HasValue)
            {
                _cn.ComandoSQL.Parameters.AddWithValue("@DataInicial", DataInicio.Value.Date);
            }
            if (DataFim.HasValue)
            {
                _cn.ComandoSQL.Parameters.AddWithValue("@DataFinal", DataFim.Value.Date);
            }

            ErrorComando err = new ErrorComando();
            // On failure, or when no rows come back, an empty list is returned and the counts in
            // datatable keep their previous values.
            var dt = _cn.ExecutaSelect(ref err);
            
            if (err.Success)
            {
                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        foreach (System.Data.DataRow dr in dt.Rows)
                        {
                            SyriVia.Classes.AcessoDados.MenuSync.NovasVendas novaVenda = new Classes.AcessoDados.MenuSync.NovasVendas();
                            // EmpresaID goes through Convert.ToInt32, but PessoaID is unboxed
                            // directly, so that column must come back as bigint.
                            novaVenda.EmpresaID = Convert.ToInt32(dr["EmpresaID"]);
                            novaVenda.PessoaID = (long)dr["PessoaID"];
                            novaVenda.GUID = (Guid?)dr["GUID"];
                            novaVenda.RazaoSocial = dr["RazaoSocial"].ToString();
                            novaVenda.NomeFantasia = dr["NomeFantasia"].ToString();
                            novaVenda.CNPJCPF = dr["CNPJCPF"].ToString();
                            novaVenda.Telefone = dr["Telefone"].ToString();
                            novaVenda.Celular = dr["Celular"].ToString();
                            novaVenda.DataCadastro = (DateTime)dr["DataCadastro"];
                            novaVenda.NomeContato = dr["NomeContato"].ToString();
                            novaVenda.Vendedor = dr["Vendedor"].ToString();
                            novaVenda.ConcluirFinanceiro = (bool)dr["ConcluirFinanceiro"];
                            novaVenda.Ativo = true; // Sempre true para novas vendas
                            novaVenda.PrimeiraParcela = dr["PrimeiraParcela"].ToString();
                            lstNovasVendas.Add(novaVenda);
                        }
                        // The counts are read from the first row, since every row carries them,
                        // and stored for the caller's next page request.
                        datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>();
                        datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>();
                    }
                }
            }
            return lstNovasVendas;
        }
    }
}
