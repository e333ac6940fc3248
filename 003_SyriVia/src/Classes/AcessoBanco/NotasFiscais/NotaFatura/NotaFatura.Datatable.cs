/*
 * Builds and runs one SQL Server query that backs a server-side DataTables listing of NotaFatura
 * records for the logged-in user's company, then maps the result rows to models. Column filters,
 * the global search, ordering and paging are read from the request through DataTableRequestPolicy
 * and sent either as SQL parameters or as pre-checked fragments spliced into the query text. The
 * query chains CTEs: Filtradas applies the filters, Contagens counts, Pagina picks the page, and
 * the final select adds each note's item total and one item description. Both counts are written
 * back onto the request object for the grid, and the method relies on _userBO and _cn being set
 * beforehand.
 */
using SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura;
using SyriVia.BusinessObject;
using System.Data;
using NotaFaturaModel = SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NotaFatura
{
    public partial class NotaFatura
    {
        private List<NotaFaturaModel> SelectDataToDatatableCore(DataTableAjaxPostModelBO datatable, bool paginate)
        {
            // A missing user gives null here, while a query that matches nothing gives an empty
            // list.
            if (_userBO == null) return null;

            // All later reads, and the recordsTotal/recordsFiltered writes at the end, use the
            // object Normalize returns.
            datatable = DataTableRequestPolicy.Normalize(datatable);

            var lst = new List<NotaFaturaModel>();

            int? cancelado = null;
            // Only "0" or "1" switches this filter on; text such as "2" or "abc" leaves it null,
            // and the SQL clause is then skipped.
            if (int.TryParse(DataTableRequestPolicy.GetColumnSearch(datatable, "Cancelado"), out var canceladoValue)
                && (canceladoValue == 0 || canceladoValue == 1))
            {
                cancelado = canceladoValue;
            }

            // Range filters read their start and end separately, so either bound may be set alone;
            // a null bound is sent as DBNull and its SQL clause drops out.
            int? numeroNFIni = DataTableRequestPolicy.GetColumnSearch(datatable, "NumeroNF").GetValue<int?>();
            int? numeroNFFim = DataTableRequestPolicy.GetColumnSearchEnd(datatable, "NumeroNF").GetValue<int?>();
            DateTime? dataEmissaoIni = DataTableRequestPolicy.GetColumnSearch(datatable, "DataEmissao").GetValue<DateTime?>();
            DateTime? dataEmissaoFim = DataTableRequestPolicy.GetColumnSearchEnd(datatable, "DataEmissao").GetValue<DateTime?>();
            DateTime? dataPrestacaoIni = DataTableRequestPolicy.GetColumnSearch(datatable, "DataPrestacao").GetValue<DateTime?>();
            DateTime? dataPrestacaoFim = DataTableRequestPolicy.GetColumnSearchEnd(datatable, "DataPrestacao").GetValue<DateTime?>();
            DateTime? dataCadastroIni = DataTableRequestPolicy.GetColumnSearch(datatable, "DataCadastro").GetValue<DateTime?>();
            DateTime? dataCadastroFim = DataTableRequestPolicy.GetColumnSearchEnd(datatable, "DataCadastro").GetValue<DateTime?>();
            // The SQL treats "J" as a 14-character normalized document and any other non-empty
            // value as 11 characters; an empty value disables the filter.
            string tipoEmpresa = DataTableRequestPolicy.GetColumnSearch(datatable, "TipoEmpresa");
            string descricaoServico = DataTableRequestPolicy.GetColumnSearch(datatable, "DescricaoServico");

            // The order column goes through GetSafeListOrderColumn before being spliced into the
            // SQL text, because column names cannot be parameters.
            var orderColumn = GetSafeListOrderColumn(DataTableRequestPolicy.GetRequestedOrderColumn(datatable));
            var orderDirection = DataTableRequestPolicy.GetRequestedOrderDirection(datatable);

            // Filtradas has no total column, so sorting by total needs its own OUTER APPLY inside
            // Pagina; the sum is computed there for paging and again in the final select for
            // output.
            var orderByTotal = orderColumn == "TotalOrdem.TotalOrdenacao";
            var joinOrdenacaoTotal = orderByTotal
                ? @"OUTER APPLY (
                        SELECT SUM(ISNULL(Item.Quantidade, 0) * ISNULL(Item.ValorUnit, 0)) AS TotalOrdenacao
                        FROM NotaFatura_Itens Item
                        WHERE Item.NotaFaturaID = F.NotaFaturaID
                    ) TotalOrdem"
                : string.Empty;
            // The final select reads the page through alias P, so "F." prefixes become "P.", e.g.
            // "F.NumeroNF" becomes "P.NumeroNF"; a total sort uses the Totais.Total column
            // instead.
            var safeOrderColumn = orderByTotal ? "Totais.Total" : orderColumn.Replace("F.", "P.");
            // NotaFaturaID breaks ties, so rows with equal sort keys keep a fixed order and OFFSET
            // pages neither repeat nor skip them; it is left out when the sort column already is
            // the ID.
            var orderTieBreakerFiltradas = orderColumn == "F.NotaFaturaID" ? string.Empty : $", F.NotaFaturaID {orderDirection}";
            var orderTieBreakerFinal = safeOrderColumn == "P.NotaFaturaID" ? string.Empty : $", P.NotaFaturaID {orderDirection}";
            var paginacaoPagina = paginate
                ? $@"SELECT F.*
                    FROM Filtradas F
                    {joinOrdenacaoTotal}
                    ORDER BY {orderColumn} {orderDirection}{orderTieBreakerFiltradas}
                    OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY"
                : @"SELECT F.*
                    FROM Filtradas F";

            // An empty string on any text parameter turns its filter off. Contagens always yields
            // exactly one row and the LEFT JOIN ON 1 = 1 keeps it even when the page is empty, so
            // the counts still arrive with null page columns. QuantidadeTotal counts all of the
            // company's notes regardless of filters; Resultados counts only the filtered ones.
            _cn.ComandoSQL.CommandText = $@"
                ;WITH Filtradas AS (
                    SELECT NF.NotaFaturaID, NF.GUID, NF.NumeroNF, NF.DataEmissao, NF.DataPrestacao,
                           NF.RazaoSocial, NF.CNPJCPF, NF.TipoEmpresa, NF.MunicipioID, NF.Municipio,
                           NF.UF, NF.Cancelado, NF.DataCadastro, UC.Nome AS Cadastro
                    FROM NotaFatura NF
                    INNER JOIN Users UC ON UC.UserID = NF.CadastroID
                    WHERE NF.EmpresaID = @EmpresaID
                      AND (@Cancelado IS NULL OR NF.Cancelado = @Cancelado)
                      AND (@NumeroInicial IS NULL OR NF.NumeroNF >= @NumeroInicial)
                      AND (@NumeroFinal IS NULL OR NF.NumeroNF <= @NumeroFinal)
                      AND (@RazaoSocial = '' OR NF.RazaoSocial LIKE '%' + @RazaoSocial + '%')
                      AND (@CNPJCPF = '' OR dbo.fn_NormalizaDocumentoAlfanumerico(NF.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJCPF) + '%')
                      AND (@EmissaoInicial IS NULL OR NF.DataEmissao >= @EmissaoInicial)
                      AND (@EmissaoFinalExclusiva IS NULL OR NF.DataEmissao < @EmissaoFinalExclusiva)
                      AND (@PrestacaoInicial IS NULL OR NF.DataPrestacao >= @PrestacaoInicial)
                      AND (@PrestacaoFinalExclusiva IS NULL OR NF.DataPrestacao < @PrestacaoFinalExclusiva)
                      AND (@CadastroInicial IS NULL OR NF.DataCadastro >= @CadastroInicial)
                      AND (@CadastroFinalExclusiva IS NULL OR NF.DataCadastro < @CadastroFinalExclusiva)
                      AND (@UF = '' OR NF.UF = @UF)
                      AND (@TipoEmpresa = '' OR LEN(dbo.fn_NormalizaDocumentoAlfanumerico(NF.CNPJCPF)) =
                           CASE WHEN @TipoEmpresa = 'J' THEN 14 ELSE 11 END)
                      AND (@Municipio = '' OR EXISTS (
                            SELECT 1
                            FROM Municipios M
                            WHERE M.UFSigla = NF.UF
                              AND M.MunicipioID = NF.MunicipioID
                              AND CONVERT(VARCHAR(20), M.Codigo) = @Municipio
                      ))
                      AND (@Descricao = '' OR EXISTS (
                            SELECT 1
                            FROM NotaFatura_Itens Item
                            WHERE Item.NotaFaturaID = NF.NotaFaturaID
                              AND Item.Descricao LIKE '%' + @Descricao + '%'
                      ))
                      AND (@Search = ''
                           OR NF.RazaoSocial LIKE '%' + @Search + '%'
                           OR NF.NomeFantasia LIKE '%' + @Search + '%'
                           OR CONVERT(VARCHAR(30), NF.NumeroNF) LIKE '%' + @Search + '%'
                           OR dbo.fn_NormalizaDocumentoAlfanumerico(NF.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Search) + '%')
                ),
                Contagens AS (
                    SELECT
                        (SELECT COUNT_BIG(1) FROM NotaFatura WHERE EmpresaID = @EmpresaID) AS QuantidadeTotal,
                        COUNT_BIG(1) AS Resultados
                    FROM Filtradas
                ),
                Pagina AS (
                    {paginacaoPagina}
                )
                SELECT C.QuantidadeTotal, C.Resultados,
                       P.NotaFaturaID, P.GUID, P.NumeroNF, P.DataEmissao, P.DataPrestacao,
                       P.RazaoSocial, P.CNPJCPF, P.TipoEmpresa, P.MunicipioID, P.Municipio,
                       P.UF, P.Cancelado, P.DataCadastro, P.Cadastro,
                       Totais.Total, DescricaoItem.Descricao
                FROM Contagens C
                LEFT JOIN Pagina P ON 1 = 1
                OUTER APPLY (
                    SELECT SUM(ISNULL(Item.Quantidade, 0) * ISNULL(Item.ValorUnit, 0)) AS Total
                    FROM NotaFatura_Itens Item
                    WHERE Item.NotaFaturaID = P.NotaFaturaID
                ) Totais
                OUTER APPLY (
                    SELECT TOP (1) Item.Descricao
                    FROM NotaFatura_Itens Item
                    WHERE Item.NotaFaturaID = P.NotaFaturaID
                      AND (@Descricao = '' OR Item.Descricao LIKE '%' + @Descricao + '%')
                    ORDER BY Item.NotaFaturaItemID
                ) DescricaoItem
                ORDER BY {safeOrderColumn} {orderDirection}{orderTieBreakerFinal};";

            // Both the filtered set and the total count are limited to this company.
            _cn.ComandoSQL.Parameters.Add("@EmpresaID", SqlDbType.Int).Value = Convert.ToInt32(_userBO.EmpresaID);
            if (paginate)
            {
                // These two are added only when paging, since only the paged SQL references them.
                _cn.ComandoSQL.Parameters.Add("@Start", SqlDbType.Int).Value = datatable.start;
                _cn.ComandoSQL.Parameters.Add("@Length", SqlDbType.Int).Value = datatable.length;
            }

            _cn.ComandoSQL.Parameters.Add("@Cancelado", SqlDbType.Int).Value = (object?)cancelado ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@NumeroInicial", SqlDbType.Int).Value = (object?)numeroNFIni ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@NumeroFinal", SqlDbType.Int).Value = (object?)numeroNFFim ?? DBNull.Value;
            // Start dates are cut to midnight so the whole first day matches.
            _cn.ComandoSQL.Parameters.Add("@EmissaoInicial", SqlDbType.DateTime2).Value = (object?)dataEmissaoIni?.Date ?? DBNull.Value;
            // An end date keeps its day and moves to the next midnight, used with "<": an end of
            // day D at 14:30 becomes D+1 at 00:00, so every time on day D matches.
            _cn.ComandoSQL.Parameters.Add("@EmissaoFinalExclusiva", SqlDbType.DateTime2).Value = (object?)dataEmissaoFim?.Date.AddDays(1) ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@PrestacaoInicial", SqlDbType.DateTime2).Value = (object?)dataPrestacaoIni?.Date ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@PrestacaoFinalExclusiva", SqlDbType.DateTime2).Value = (object?)dataPrestacaoFim?.Date.AddDays(1) ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@CadastroInicial", SqlDbType.DateTime2).Value = (object?)dataCadastroIni?.Date ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@CadastroFinalExclusiva", SqlDbType.DateTime2).Value = (object?)dataCadastroFim?.Date.AddDays(1) ?? DBNull.Value;
            // The global search is matched against company name, trade name, note number and the
            // normalized document.
            _cn.ComandoSQL.Parameters.Add("@Search", SqlDbType.NVarChar, 200).Value = datatable.search.value;
            _cn.ComandoSQL.Parameters.Add("@RazaoSocial", SqlDbType.NVarChar, 200).Value = DataTableRequestPolicy.GetColumnSearch(datatable, "RazaoSocial");
            _cn.ComandoSQL.Parameters.Add("@CNPJCPF", SqlDbType.NVarChar, 30).Value = DataTableRequestPolicy.GetColumnSearch(datatable, "CNPJCPF");
            _cn.ComandoSQL.Parameters.Add("@UF", SqlDbType.VarChar, 2).Value = DataTableRequestPolicy.GetColumnSearch(datatable, "UF");
            // The value from the "MunicipioID" column search is compared in SQL with
            // Municipios.Codigo converted to text, matched on both UF and MunicipioID.
            _cn.ComandoSQL.Parameters.Add("@Municipio", SqlDbType.VarChar, 20).Value = DataTableRequestPolicy.GetColumnSearch(datatable, "MunicipioID");
            _cn.ComandoSQL.Parameters.Add("@TipoEmpresa", SqlDbType.Char, 1).Value = tipoEmpresa;
            _cn.ComandoSQL.Parameters.Add("@Descricao", SqlDbType.NVarChar, 200).Value = descricaoServico;

            var error = new ErrorComando();
            // Failures come back through the error object instead of an exception.
            var dataTable = _cn.ExecutaSelect(ref error);
            if (!error.Success)
            {
                // A failed query stops the listing with an exception carrying the driver's
                // message, not an empty grid.
                throw new InvalidOperationException("Erro ao consultar a listagem de Nota Fatura: " + error.Mensagem);
            }

            if (error.Success && dataTable != null && dataTable.Rows.Count > 0)
            {
                // Every row repeats the counts from Contagens, so the first row is enough,
                // including the placeholder row of an empty page.
                datatable.recordsTotal = dataTable.Rows[0]["QuantidadeTotal"].GetValue<long>();
                datatable.recordsFiltered = dataTable.Rows[0]["Resultados"].GetValue<long>();

                foreach (DataRow dr in dataTable.Rows)
                {
                    // A null ID marks the placeholder row from the LEFT JOIN when the page has no
                    // notes; skipping it leaves an empty list with the counts still set.
                    if (dr["NotaFaturaID"] != DBNull.Value)
                    {
                        // Nullable columns get defaults: GUID stays null, MunicipioID becomes 0,
                        // Cancelado false, and Total 0 when a note has no items, since SUM over no
                        // rows yields NULL. DescricaoServico is the matching item with the lowest
                        // NotaFaturaItemID.
                        var obj = new NotaFaturaModel
                        {
                            NotaFaturaID = Convert.ToInt64(dr["NotaFaturaID"]),
                            GUID = dr["GUID"] != DBNull.Value ? (Guid)dr["GUID"] : null,
                            NumeroNF = Convert.ToInt32(dr["NumeroNF"]),
                            DataEmissao = Convert.ToDateTime(dr["DataEmissao"]),
                            DataPrestacao = Convert.ToDateTime(dr["DataPrestacao"]),
                            RazaoSocial = dr["RazaoSocial"].ToString(),
                            CNPJCPF = dr["CNPJCPF"].ToString(),
                            TipoEmpresa = dr["TipoEmpresa"].ToString(),
                            MunicipioID = dr["MunicipioID"] == DBNull.Value ? 0 : Convert.ToInt32(dr["MunicipioID"]),
                            Municipio = dr["Municipio"].ToString(),
                            UF = dr["UF"].ToString(),
                            Cancelado = dr["Cancelado"] != DBNull.Value && Convert.ToBoolean(dr["Cancelado"]),
                            DataCadastro = Convert.ToDateTime(dr["DataCadastro"]),
                            Cadastro = dr["Cadastro"].ToString(),
                            Total = dr["Total"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["Total"]),
                            DescricaoServico = dr["Descricao"].ToString()
                        };
                        lst.Add(obj);
                    }
                }
            }

            // Row order follows the final ORDER BY of the query.
            return lst;
        }
    }
}
