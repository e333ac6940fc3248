/*
 * Lists one company's RPS remittance records for a server-side data table. It filters, sorts and
 * optionally pages them, counts them, and turns each row into a data object. A single SQL Server
 * batch chains three CTEs: Filtradas applies every filter, Contagens counts records, and Pagina
 * picks the requested slice. The final SELECT attaches the counts to every page row and sums each
 * record's item values. The query runs on the shared _cn command and is scoped by
 * _userBO.EmpresaID. The two counts are written back onto the normalized request object so the
 * caller can return them to the table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco.Financeiro;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;
using SyriVia.Classes.AcessoDados.Financeiro;
namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFServico
{
    public partial class NFSeCampinas_RPSRemessa
    {
        private List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa> SelectDataToDatatableCore(DataTableAjaxPostModelBO datatable, bool paginate)
        {
            // Without a user there is no EmpresaID to scope the query, so callers must handle a
            // null result separately from an empty list.
            if (this._userBO == null)
                return null;
            // The parameter is reassigned, so start, length and search.value below are read from
            // the returned instance, and recordsTotal and recordsFiltered are written to it.
            datatable = DataTableRequestPolicy.Normalize(datatable);

            var retorno = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa>();

            // Only the fixed SQL fragments below are put into the query text, never the search
            // value itself. Any value not listed, including empty, leaves wStatus empty and
            // applies no status restriction.
            var statusParam = DataTableRequestPolicy.GetColumnSearch(datatable, "Status");
            var wStatus = string.Empty;

            switch (statusParam)
            {
                case "cancelados":
                    wStatus = "AND REM.Cancelada = 1";
                    break;
                case "enviadas":
                    // Sent records count here only while they have no pending or finished
                    // cancellation and no error flag.
                    wStatus = "AND REM.Enviada = 1 AND REM.Cancelada = 0 AND REM.Cancelar = 0 AND REM.ComErro = 0";
                    break;
                case "naoenviadas":
                    wStatus = "AND REM.Enviada = 0 AND REM.ComErro = 0";
                    break;
                case "comerrocancelamento":
                    // A failed cancellation is a record that is neither cancelled nor awaiting
                    // cancellation but still has a reason text. NULLIF makes an empty reason count
                    // as missing, so '' does not match.
                    wStatus = "AND REM.Cancelada = 0 AND REM.Cancelar = 0 AND NULLIF(REM.CanceladaMotivo, '') IS NOT NULL";
                    break;
                case "comerronoenvio":
                    wStatus = "AND REM.Enviada = 0 AND REM.ComErro = 1";
                    break;
                case "aguardandocancelamento":
                    wStatus = "AND REM.Cancelar = 1 AND REM.Cancelada = 0";
                    break;
            }

            // Each Get/GetEnd pair forms an inclusive range on one column. A null bound turns into
            // DBNull below, and the SQL's "@X IS NULL OR" test then leaves that side of the range
            // open.
            var numeroNFe = DataTableRequestPolicy.GetColumnSearch(datatable, "NumeroNFe").GetValue<int?>();
            var numeroNFeFim = DataTableRequestPolicy.GetColumnSearchEnd(datatable, "NumeroNFe").GetValue<int?>();
            var numeroRPS = DataTableRequestPolicy.GetColumnSearch(datatable, "NumeroRPS").GetValue<int?>();
            var numeroRPSFim = DataTableRequestPolicy.GetColumnSearchEnd(datatable, "NumeroRPS").GetValue<int?>();
            var dataEmissao = DataTableRequestPolicy.GetColumnSearch(datatable, "DataEmissaoRPS").GetValue<DateTime?>();
            var dataEmissaoFim = DataTableRequestPolicy.GetColumnSearchEnd(datatable, "DataEmissaoRPS").GetValue<DateTime?>();
            var tipoEmpresa = DataTableRequestPolicy.GetColumnSearch(datatable, "TipoEmpresa");
            // The order column and direction are written into the SQL text itself, not passed as
            // parameters. The column comes from GetSafeListOrderColumn and carries an F. prefix,
            // or is TotalOrdem.Total for sorting by the item sum.
            var orderColumn = GetSafeListOrderColumn(DataTableRequestPolicy.GetRequestedOrderColumn(datatable));
            var orderDir = DataTableRequestPolicy.GetRequestedOrderDirection(datatable);
            // Sorting by total must happen inside Pagina, before OFFSET, so that pages are cut by
            // total. The OUTER APPLY below computes that per-record item sum for each filtered
            // row, and a record without items sums to NULL.
            var ordenaPorSomaItens = orderColumn == "TotalOrdem.Total";
            var joinTotalOrdenacao = ordenaPorSomaItens
                ? @"OUTER APPLY (
                        SELECT SUM(ISNULL(Item.ValorTotal, 0)) AS Total
                        FROM NFSeCampinas_RPSRemessa_Itens Item
                        WHERE Item.NFSeCampinas_RPSRemessaID = F.NFSeCampinas_RPSRemessaID
                    ) TotalOrdem"
                : string.Empty;
            // The outer SELECT reads the page through alias P, so every F. in the column is
            // rewritten; for example, F.NumeroRPS becomes P.NumeroRPS. When sorting by total, the
            // outer query orders by its own recomputed Totais.ValorTotal instead.
            var orderClause = ordenaPorSomaItens ? "Totais.ValorTotal" : orderColumn.Replace("F.", "P.");
            // Adding the ID as a tie-breaker keeps the order deterministic, so OFFSET pages
            // neither repeat nor skip rows that share a sort value. It is left out when the ID is
            // already the sort column, because SQL Server rejects a column listed twice in ORDER
            // BY. The tie-breaker uses the same direction as the main sort.
            var tieBreakColumn = orderColumn == "F.NFSeCampinas_RPSRemessaID" ? string.Empty : ", F.NFSeCampinas_RPSRemessaID " + orderDir;
            var outerTieBreakColumn = orderClause == "P.NFSeCampinas_RPSRemessaID" ? string.Empty : ", P.NFSeCampinas_RPSRemessaID " + orderDir;
            var paginationSql = paginate
                ? $@"SELECT F.*
                    FROM Filtradas F
                    {joinTotalOrdenacao}
                    ORDER BY {orderColumn} {orderDir}{tieBreakColumn}
                    OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY"
                : @"SELECT F.*
                    FROM Filtradas F";
            // NumeroNFe comes from the newest return (latest DataCadastro, then highest ID) and is
            // 0 when there is none. The municipality matches CidadeTomador by Codigo or CodSIAFI
            // and prefers a Codigo match, then the lowest MunicipioID. TipoEmpresa is 'F' for an
            // 11-character normalized document and 'J' otherwise. StatusOrdenacao takes the first
            // CASE branch that matches. QuantidadeTotal counts every record of the company and
            // ignores the filters. The LEFT JOIN ON 1 = 1 keeps one counts row even when the page
            // is empty.
            _cn.ComandoSQL.CommandText = $@"
                ;WITH Filtradas AS (
                    SELECT REM.NFSeCampinas_RPSRemessaID, REM.GUID, REM.NumeroRPS,
                           ISNULL(RET.NumeroNFe, 0) AS NumeroNFe,
                           REM.CPFCNPJTomador, REM.RazaoSocialTomador,
                           Municipio.MunicipioID,
                           COALESCE(NULLIF(Municipio.Nome, N''), NULLIF(REM.CidadeTomadorDescricao, N''), N'') AS CidadeTomadorDescricao,
                           ISNULL(Municipio.UFSigla, '') AS UF,
                           CASE LEN(dbo.fn_NormalizaDocumentoAlfanumerico(REM.CPFCNPJTomador))
                               WHEN 11 THEN 'F' ELSE 'J' END AS TipoEmpresa,
                           REM.DescricaoRPS, REM.Enviada, REM.ComErro, REM.PadraoEmissao,
                           CAST(CASE WHEN {GetFiltroEnvioParado("REM")} THEN 1 ELSE 0 END AS bit) AS ParadaEnvio,
                           REM.Cancelar, REM.Cancelada, REM.CanceladaMotivo,
                           REM.DataCadastro, REM.DataEmissaoRPS, REM.TipoAmbiente,
                           UC.Nome AS Cadastro,
                           CASE
                               WHEN REM.Cancelada = 1 THEN 'Cancelada'
                               WHEN REM.Cancelar = 1 AND REM.Cancelada = 0 THEN 'Aguardando cancelamento'
                               WHEN REM.Cancelada = 0 AND REM.Cancelar = 0 AND NULLIF(REM.CanceladaMotivo, '') IS NOT NULL THEN 'Erro cancelamento'
                               WHEN {GetFiltroEnvioParado("REM")} THEN 'Envio parado'
                               WHEN REM.Enviada = 0 AND REM.ComErro = 1 THEN 'Erro no envio'
                               WHEN REM.Enviada = 1 THEN 'Enviada'
                               ELSE 'Aguardando envio'
                           END AS StatusOrdenacao
                    FROM NFSeCampinas_RPSRemessa REM
                    INNER JOIN Users UC ON UC.UserID = REM.CadastroID
                    OUTER APPLY (
                        SELECT TOP (1) RETORNO.NumeroNFe
                        FROM NFSeCampinas_RPSRetorno RETORNO
                        WHERE RETORNO.NFSeCampinas_RPSRemessaID = REM.NFSeCampinas_RPSRemessaID
                        ORDER BY RETORNO.DataCadastro DESC, RETORNO.NFSeCampinas_RPSRetornoID DESC
                    ) RET
                    OUTER APPLY (
                        SELECT TOP (1) ERR.Descricao
                        FROM NFSeCampinas_RPSRemessaErrosRetorno ERR
                        WHERE ERR.NFSeCampinas_RPSRemessaID = REM.NFSeCampinas_RPSRemessaID
                        ORDER BY ERR.DataCadastro DESC, ERR.NFSeCampinas_RPSRemessaErrosRetornoID DESC
                    ) UltimoErro
                    OUTER APPLY (
                        SELECT TOP (1) M.MunicipioID, M.Nome, M.UFSigla
                        FROM Municipios M
                        WHERE TRY_CONVERT(BIGINT, M.Codigo) = REM.CidadeTomador
                           OR TRY_CONVERT(BIGINT, M.CodSIAFI) = REM.CidadeTomador
                        ORDER BY CASE WHEN TRY_CONVERT(BIGINT, M.Codigo) = REM.CidadeTomador THEN 0 ELSE 1 END,
                                 M.MunicipioID
                    ) Municipio
                    WHERE REM.EmpresaID = @EmpresaID
                      {wStatus}
                      AND (@NumeroNFeInicial IS NULL OR ISNULL(RET.NumeroNFe, 0) >= @NumeroNFeInicial)
                      AND (@NumeroNFeFinal IS NULL OR ISNULL(RET.NumeroNFe, 0) <= @NumeroNFeFinal)
                      AND (@NumeroRpsInicial IS NULL OR ISNULL(REM.NumeroRPS, 0) >= @NumeroRpsInicial)
                      AND (@NumeroRpsFinal IS NULL OR ISNULL(REM.NumeroRPS, 0) <= @NumeroRpsFinal)
                      AND (@EmissaoInicial IS NULL OR REM.DataEmissaoRPS >= @EmissaoInicial)
                      AND (@EmissaoFinalExclusiva IS NULL OR REM.DataEmissaoRPS < @EmissaoFinalExclusiva)
                      AND (@Estado = '' OR EXISTS (
                            SELECT 1 FROM Municipios M
                            WHERE (TRY_CONVERT(BIGINT, M.Codigo) = REM.CidadeTomador
                                OR TRY_CONVERT(BIGINT, M.CodSIAFI) = REM.CidadeTomador)
                              AND M.UFSigla = @Estado
                      ))
                      AND (@Cidade = '' OR EXISTS (
                            SELECT 1 FROM Municipios M
                            WHERE (TRY_CONVERT(BIGINT, M.Codigo) = REM.CidadeTomador
                                OR TRY_CONVERT(BIGINT, M.CodSIAFI) = REM.CidadeTomador)
                              AND CONVERT(VARCHAR(20), M.Codigo) = @Cidade
                      ))
                      AND (@TipoEmpresa = '' OR LEN(dbo.fn_NormalizaDocumentoAlfanumerico(REM.CPFCNPJTomador)) =
                           CASE WHEN @TipoEmpresa = 'J' THEN 14 ELSE 11 END)
                      AND (@RazaoSocialTomador = '' OR REM.RazaoSocialTomador LIKE '%' + @RazaoSocialTomador + '%')
                      AND (@CPFCNPJTomador = '' OR dbo.fn_NormalizaDocumentoAlfanumerico(REM.CPFCNPJTomador) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@CPFCNPJTomador) + '%')
                      AND (@Search = ''
                           OR REM.RazaoSocialTomador LIKE '%' + @Search + '%'
                           OR CONVERT(VARCHAR(30), RET.NumeroNFe) LIKE '%' + @Search + '%'
                           OR CONVERT(VARCHAR(30), REM.NumeroRPS) LIKE '%' + @Search + '%'
                           OR dbo.fn_NormalizaDocumentoAlfanumerico(REM.CPFCNPJTomador) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Search) + '%')
                ),
                Contagens AS (
                    SELECT
                        (SELECT COUNT_BIG(1) FROM NFSeCampinas_RPSRemessa WHERE EmpresaID = @EmpresaID) AS QuantidadeTotal,
                        COUNT_BIG(1) AS Resultados
                    FROM Filtradas
                ),
                Pagina AS (
                    {paginationSql}
                )
                SELECT C.QuantidadeTotal, C.Resultados,
                       P.NFSeCampinas_RPSRemessaID, P.GUID, P.NumeroRPS, P.NumeroNFe,
                       P.CPFCNPJTomador, P.RazaoSocialTomador, P.MunicipioID,
                       P.CidadeTomadorDescricao, P.UF, P.TipoEmpresa,
                       P.DescricaoRPS, P.Enviada, P.ComErro, P.ParadaEnvio, P.Cancelar,
                       P.Cancelada, P.CanceladaMotivo, P.DataCadastro, P.DataEmissaoRPS,
                       P.TipoAmbiente, P.PadraoEmissao, Totais.ValorTotal, Totais.ValorTotal AS TotalServico, P.Cadastro
                FROM Contagens C
                LEFT JOIN Pagina P ON 1 = 1
                OUTER APPLY (
                    SELECT SUM(ISNULL(Item.ValorTotal, 0)) AS ValorTotal
                    FROM NFSeCampinas_RPSRemessa_Itens Item
                    WHERE Item.NFSeCampinas_RPSRemessaID = P.NFSeCampinas_RPSRemessaID
                ) Totais
                ORDER BY {orderClause} {orderDir}{outerTieBreakColumn};";
            // The company ID is the only filter always applied, both in Filtradas and in the
            // unfiltered QuantidadeTotal count.
            _cn.ComandoSQL.Parameters.Add("@EmpresaID", SqlDbType.Int).Value = Convert.ToInt32(this._userBO.EmpresaID);
            if (paginate)
            {
                _cn.ComandoSQL.Parameters.Add("@Start", SqlDbType.Int).Value = datatable.start;
                _cn.ComandoSQL.Parameters.Add("@Length", SqlDbType.Int).Value = datatable.length;
            }
            _cn.ComandoSQL.Parameters.Add("@NumeroNFeInicial", SqlDbType.Int).Value = (object?)numeroNFe ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@NumeroNFeFinal", SqlDbType.Int).Value = (object?)numeroNFeFim ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@NumeroRpsInicial", SqlDbType.Int).Value = (object?)numeroRPS ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@NumeroRpsFinal", SqlDbType.Int).Value = (object?)numeroRPSFim ?? DBNull.Value;
            // The start is cut to midnight, and the end becomes midnight of the following day used
            // as an exclusive bound. For example, an end of day 10 at 15:00 becomes day 11 at
            // 00:00, so every emission on day 10 is included.
            _cn.ComandoSQL.Parameters.Add("@EmissaoInicial", SqlDbType.DateTime2).Value = (object?)dataEmissao?.Date ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@EmissaoFinalExclusiva", SqlDbType.DateTime2).Value = (object?)dataEmissaoFim?.Date.AddDays(1) ?? DBNull.Value;
            // In the SQL, an empty @Search disables the free-text match. Otherwise it matches on
            // the company name, the NFe number, the RPS number or the normalized document.
            _cn.ComandoSQL.Parameters.Add("@Search", SqlDbType.NVarChar, 200).Value = datatable.search.value;
            _cn.ComandoSQL.Parameters.Add("@RazaoSocialTomador", SqlDbType.NVarChar, 200).Value = DataTableRequestPolicy.GetColumnSearch(datatable, "RazaoSocialTomador");
            _cn.ComandoSQL.Parameters.Add("@CPFCNPJTomador", SqlDbType.NVarChar, 30).Value = DataTableRequestPolicy.GetColumnSearch(datatable, "CPFCNPJTomador");
            // For these text filters the SQL treats '' as "no filter". The value from the
            // MunicipioID column is compared with Municipios.Codigo converted to text.
            _cn.ComandoSQL.Parameters.Add("@Estado", SqlDbType.VarChar, 2).Value = DataTableRequestPolicy.GetColumnSearch(datatable, "Estado");
            _cn.ComandoSQL.Parameters.Add("@Cidade", SqlDbType.VarChar, 20).Value = DataTableRequestPolicy.GetColumnSearch(datatable, "MunicipioID");
            // 'J' requires a 14-character normalized document, and any other non-empty value
            // requires 11.
            _cn.ComandoSQL.Parameters.Add("@TipoEmpresa", SqlDbType.Char, 1).Value = tipoEmpresa;

            var errorComando = new ErrorComando();
            // A failed query is raised as an exception carrying the command's message, rather than
            // returned as an empty list.
            DataTable dt = _cn.ExecutaSelect(ref errorComando);
            if (!errorComando.Success)
            {
                throw new InvalidOperationException("Erro ao consultar a listagem de Nota de Serviço: " + errorComando.Mensagem);
            }
            if (errorComando.Success && dt != null && dt.Rows.Count > 0)
            {
                // Every row carries the same two counts, so the first row is enough. Because of
                // the LEFT JOIN, that row exists even when the page is empty, so the totals are
                // still set.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>();
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>();

                foreach (DataRow dr in dt.Rows)
                {
                    // A null ID marks the placeholder counts row produced for an empty page, and
                    // it yields no object.
                    if (dr["NFSeCampinas_RPSRemessaID"] != DBNull.Value)
                    {
                        SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa
                        {
                            NFSeCampinas_RPSRemessaID = Convert.ToInt64(dr["NFSeCampinas_RPSRemessaID"]),
                            PadraoEmissao = dr.Table.Columns.Contains("PadraoEmissao") ? dr["PadraoEmissao"].ToString() : "ABRASF",
                            GUID = (Guid)dr["GUID"],
                            NumeroRPS = Convert.ToInt64(dr["NumeroRPS"]),
                            NumeroNFe = Convert.ToInt64(dr["NumeroNFe"]),
                            CPFCNPJTomador = dr["CPFCNPJTomador"].ToString(),
                            RazaoSocialTomador = dr["RazaoSocialTomador"].ToString(),
                            MunicipioID = dr["MunicipioID"] == DBNull.Value ? 0 : Convert.ToInt32(dr["MunicipioID"]),
                            CidadeTomadorDescricao = dr["CidadeTomadorDescricao"].ToString(),
                            UF = dr["UF"].ToString(),
                            TipoEmpresa = dr["TipoEmpresa"].ToString(),
                            DescricaoRPS = dr["DescricaoRPS"].ToString(),
                            Enviada = Convert.ToBoolean(dr["Enviada"]),
                            ComErro = Convert.ToBoolean(dr["ComErro"]),
                            ParadaEnvio = dr["ParadaEnvio"] != DBNull.Value && Convert.ToBoolean(dr["ParadaEnvio"]),
                            Cancelar = Convert.ToBoolean(dr["Cancelar"]),
                            Cancelada = Convert.ToBoolean(dr["Cancelada"]),
                            CanceladaMotivo = dr["CanceladaMotivo"].ToString(),
                            DataCadastro = Convert.ToDateTime(dr["DataCadastro"]),
                            DataEmissaoRPS = Convert.ToDateTime(dr["DataEmissaoRPS"]),
                            TipoAmbiente = Convert.ToInt32(dr["TipoAmbiente"]),
                            ValorTotal = (dr["ValorTotal"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["ValorTotal"])).ToString("C", new System.Globalization.CultureInfo("pt-BR")),
                            TotalServico = (dr["TotalServico"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["TotalServico"])).ToString("C", new System.Globalization.CultureInfo("pt-BR")),
                            Cadastro = dr["Cadastro"].ToString()
                        };

                        retorno.Add(obj);
                    }
                }
            }

            // The list holds only the rows of the requested page, or every filtered row when
            // paginate is false, in the order the SQL returned them.
            return retorno;
        }
    }
}
