/*
 * Lists the signed-in company's NFModelo5565 records for a grid request and maps each row to a
 * data object. One SQL Server statement chains three CTEs: Filtradas applies the filters and
 * gathers each record's latest recipient, totals and send rows; Contagens counts the unfiltered
 * and the filtered rows; Pagina optionally cuts one ordered page. The final select joins the
 * counts to the page rows, so the counts come back even when the page is empty, and they are
 * written to the request's recordsTotal and recordsFiltered. The method builds its command on the
 * class's shared _cn and reads the company from _userBO.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SyriVia;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565
    {
        private List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565> SelectDataToDatatableCore(
            DataTableAjaxPostModelBO datatable,
            bool paginate)
        {
            // With no user there is no EmpresaID to scope the query, so the method returns null
            // instead of an empty list, and callers must handle both.
            if (_userBO == null)
            {
                return null;
            }

            // Every column search, order and paging value below is read from the normalized
            // request, and the counts are later written to this same reassigned instance.
            datatable = DataTableRequestPolicy.Normalize(datatable);
            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565> listagemDados =
                new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565>();
            string avisoErroCancelamentoIDs = datatable.AvisoErroCancelamentoIDs;
            string status = DataTableRequestPolicy.GetColumnSearch(datatable, "Status");

            // These status fragments are SQL text that use the NF alias, so they only work inside
            // the Filtradas query below. The cancellation fragment also needs the env alias from
            // the send-row OUTER APPLY. It matches records that are neither cancelled nor marked
            // to cancel but have a non-blank trimmed motive, a nonzero status on their latest send
            // row, or a non-blank motive on that row.
            string filtroEspelhoEnvioParado = GetFiltroEnvioParado("NF");
            string filtroEspelhoErroEnvioReal = GetFiltroErroEnvioReal("NF");
            string filtroEnvioCancelamentoReal = @"NF.Cancelado = 0
                AND NF.Cancelar = 0
                AND (
                    NULLIF(LTRIM(RTRIM(ISNULL(NF.MotivoCancelamento, ''))), '') IS NOT NULL
                    OR ISNULL(env.CancelamentoStatus, 0) <> 0
                    OR NULLIF(LTRIM(RTRIM(ISNULL(env.CancelamentoMotivo, ''))), '') IS NOT NULL
                )";
            string filtroStatus = GetListStatusFilter(
                status,
                filtroEspelhoEnvioParado,
                filtroEspelhoErroEnvioReal,
                filtroEnvioCancelamentoReal);
            // GetColumnSearch and GetColumnSearchEnd give the start and end of one column's range.
            // Either end may be null, and it then reaches SQL as DBNull.
            int? numeroInicial = DataTableRequestPolicy.GetColumnSearch(datatable, "Numero").GetValue<int?>();
            int? numeroFinal = DataTableRequestPolicy.GetColumnSearchEnd(datatable, "Numero").GetValue<int?>();
            DateTime? emissaoInicial = DataTableRequestPolicy.GetColumnSearch(datatable, "DataEmissao").GetValue<DateTime?>();
            DateTime? emissaoFinal = DataTableRequestPolicy.GetColumnSearchEnd(datatable, "DataEmissao").GetValue<DateTime?>();
            DateTime? cadastroInicial = DataTableRequestPolicy.GetColumnSearch(datatable, "DataCadastro").GetValue<DateTime?>();
            DateTime? cadastroFinal = DataTableRequestPolicy.GetColumnSearchEnd(datatable, "DataCadastro").GetValue<DateTime?>();
            string tipoEmpresa = DataTableRequestPolicy.GetColumnSearch(datatable, "TipoEmpresa");
            // ORDER BY columns cannot be SQL parameters, so the requested column goes through
            // GetSafeListOrderColumn before it is put into the SQL text.
            string requestedOrderColumn = GetSafeListOrderColumn(DataTableRequestPolicy.GetRequestedOrderColumn(datatable));
            string requestedOrderDirection = DataTableRequestPolicy.GetRequestedOrderDirection(datatable);
            // Adding NotaFiscalID as a tie-breaker makes the order total, so OFFSET paging cannot
            // repeat or skip rows that share a sort value. For example, sorting by F.DataEmissao
            // DESC becomes "F.DataEmissao DESC, F.NotaFiscalID DESC". It is left out when the sort
            // is already by ID.
            string tieBreakOrder = requestedOrderColumn == "F.NotaFiscalID"
                ? string.Empty
                : ", F.NotaFiscalID " + requestedOrderDirection;
            // The outer select reads from Pagina under the alias P, and the order inside a CTE is
            // not kept, so the same sort is rewritten with the P. prefix and applied again.
            // Replace changes every "F." in the string.
            string requestedPageOrderColumn = requestedOrderColumn.Replace("F.", "P.");
            string pageTieBreakOrder = requestedPageOrderColumn == "P.NotaFiscalID"
                ? string.Empty
                : ", P.NotaFiscalID " + requestedOrderDirection;
            // Without paging, the whole filtered set is returned and the @Start and @Length
            // parameters are not added.
            string paginacao = paginate
                ? $@"SELECT F.*
                    FROM Filtradas F
                    ORDER BY {requestedOrderColumn} {requestedOrderDirection}{tieBreakOrder}
                    OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY"
                : @"SELECT F.*
                    FROM Filtradas F";

            // The schema checks decide whether the natop join and its CFOP expressions are used
            // and whether AvisoErroCancelamento is read. The NOLOCK hint is removed from the join
            // text.
            bool hasNatop = HasNatopIdColumn();
            string natopJoin = GetNatopJoinSql(hasNatop).Replace(" WITH (NOLOCK)", string.Empty);
            string cfopSelect = GetCfopSelectSql(hasNatop);
            string cfopSearch = GetCfopSearchSql(hasNatop);
            // When the column does not exist, a constant false bit keeps the result shape the
            // same, so the mapping below always finds the column.
            string avisoErroCancelamentoSelect = HasAvisoErroCancelamentoColumn()
                ? "NF.AvisoErroCancelamento"
                : "CAST(0 AS bit)";

            // Each OUTER APPLY takes one row per invoice, the newest by DataCadastro (or
            // DataErro), then ID, so several child rows never duplicate an invoice.
            // QuantidadeTotal counts all of the company's rows that pass GetExcluidoFilter and
            // ignores the list filters, while Resultados counts Filtradas. LEFT JOIN Pagina ON 1 =
            // 1 returns at least one row, with null P columns when the page is empty.
            _cn.ComandoSQL.CommandText = $@"
                ;WITH Filtradas AS (
                    SELECT NF.NotaFiscalID, NF.GUID, NF.Numero, NF.Serie, NF.Modelo,
                           NF.NaturezaOperacao, {cfopSelect} AS CFOP, NF.TipoAmbiente,
                           NF.DataEmissao, NF.Enviada, NF.ComErro,
                           CAST(CASE WHEN {GetFiltroEnvioParado("NF")} THEN 1 ELSE 0 END AS bit) AS ParadaEnvio,
                           CAST(CASE
                               WHEN ISNULL(NF.EmProcessamento, 0) = 1
                                AND ISNULL(NF.Enviada, 0) = 0
                                AND ISNULL(NF.ComErro, 0) = 0
                                AND ISNULL(NF.Cancelar, 0) = 0
                                AND ISNULL(NF.Cancelado, 0) = 0
                               THEN 1 ELSE 0 END AS bit) AS EmProcessamento,
                           CAST(CASE WHEN {InvoiceStopSendingOperation.BlockedSql("NF", true)} THEN 1 ELSE 0 END AS bit) AS EnvioBloqueadoParaParada,
                           NF.Cancelar, NF.Cancelado, NF.MotivoCancelamento,
                           env.CancelamentoStatus AS EnvioCancelamentoStatus,
                           env.CancelamentoMotivo AS EnvioCancelamentoMotivo,
                           env.CancelamentoProtocolo AS EnvioCancelamentoProtocolo,
                           env.CancelamentoData AS EnvioCancelamentoData,
                           {avisoErroCancelamentoSelect} AS AvisoErroCancelamento,
                           NF.DataCadastro, UC.Nome AS Cadastro,
                           Dest.Razao, Dest.CNPJCPF, Dest.Municipio AS Cidade, Dest.UF AS Estado,
                           ISNULL(Totais.Total_Prod_Serv, 0) AS TotalProdutos,
                           ISNULL(Totais.Total_NF, 0) AS ValorTotal,
                           {GetStatusOrderExpression("NF")} AS StatusOrdenacao
                    FROM NFModelo5565 NF
                    LEFT JOIN Users UC ON UC.UserID = NF.CadastroID
                    OUTER APPLY (
                        SELECT TOP (1) D.Razao, D.CNPJCPF, D.Municipio, D.UF, D.Codigo_Mun
                        FROM NFModelo5565_Destinatario D
                        WHERE D.NotaFiscalID = NF.NotaFiscalID
                        ORDER BY D.DataCadastro DESC, D.ID DESC
                    ) Dest
                    OUTER APPLY (
                        SELECT TOP (1) T.Total_Prod_Serv, T.Total_NF
                        FROM NFModelo5565_Totais T
                        WHERE T.NotaFiscalID = NF.NotaFiscalID
                        ORDER BY T.DataCadastro DESC, T.ID DESC
                    ) Totais
                    OUTER APPLY (
                        SELECT TOP (1) E.CancelamentoStatus, E.CancelamentoMotivo,
                               E.CancelamentoProtocolo, E.CancelamentoData
                        FROM NFModelo5565_Envio E
                        WHERE E.NotaFiscalID = NF.NotaFiscalID
                        ORDER BY E.DataCadastro DESC, E.ID DESC
                    ) env
                    OUTER APPLY (
                        SELECT TOP (1) Err.Erro
                        FROM NFModelo5565_Erros Err
                        WHERE Err.NotaFiscalID = NF.NotaFiscalID
                        ORDER BY Err.DataErro DESC, Err.ID DESC
                    ) UltimoErro
                    {natopJoin}
                    {BuildListFilterWhereSql(filtroStatus, cfopSearch, false)}
                ),
                Contagens AS (
                    SELECT
                        (SELECT COUNT_BIG(1)
                         FROM NFModelo5565 Base
                         WHERE Base.EmpresaID = @EmpresaID {GetExcluidoFilter("Base")}) AS QuantidadeTotal,
                        COUNT_BIG(1) AS Resultados
                    FROM Filtradas
                ),
                Pagina AS (
                    {paginacao}
                )
                SELECT C.QuantidadeTotal, C.Resultados, P.*
                FROM Contagens C
                LEFT JOIN Pagina P ON 1 = 1
                ORDER BY {requestedPageOrderColumn} {requestedOrderDirection}{pageTieBreakOrder};";
            // @EmpresaID is read by the total count in Contagens. The request start and length are
            // sent as @Start and @Length only when paging.
            _cn.ComandoSQL.Parameters.Add("@EmpresaID", SqlDbType.Int).Value = Convert.ToInt32(_userBO.EmpresaID);
            if (paginate)
            {
                _cn.ComandoSQL.Parameters.Add("@Start", SqlDbType.Int).Value = datatable.start;
                _cn.ComandoSQL.Parameters.Add("@Length", SqlDbType.Int).Value = datatable.length;
            }

            // Every filter parameter is added even when it is empty. The nullable values become
            // DBNull so the WHERE text can test them.
            _cn.ComandoSQL.Parameters.Add("@AvisoErroCancelamentoIDs", SqlDbType.VarChar, -1).Value = avisoErroCancelamentoIDs;
            _cn.ComandoSQL.Parameters.Add("@NumeroInicial", SqlDbType.Int).Value = (object)numeroInicial ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@NumeroFinal", SqlDbType.Int).Value = (object)numeroFinal ?? DBNull.Value;
            // Dates are cut to midnight and each end date is moved to the next day's midnight. A
            // final date D therefore becomes D+1 00:00, and a strict less-than test matches every
            // time on D.
            _cn.ComandoSQL.Parameters.Add("@EmissaoInicial", SqlDbType.DateTime2).Value =
                (object)emissaoInicial?.Date ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@EmissaoFinalExclusiva", SqlDbType.DateTime2).Value =
                (object)emissaoFinal?.Date.AddDays(1) ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@CadastroInicial", SqlDbType.DateTime2).Value =
                (object)cadastroInicial?.Date ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@CadastroFinalExclusiva", SqlDbType.DateTime2).Value =
                (object)cadastroFinal?.Date.AddDays(1) ?? DBNull.Value;
            // The global search text and the per-column texts are passed as they come from the
            // request, with size limits from the declared lengths.
            _cn.ComandoSQL.Parameters.Add("@Search", SqlDbType.NVarChar, 200).Value = datatable.search.value;
            _cn.ComandoSQL.Parameters.Add("@RazaoSocial", SqlDbType.NVarChar, 200).Value = DataTableRequestPolicy.GetColumnSearch(datatable, "Razao");
            _cn.ComandoSQL.Parameters.Add("@CNPJCPF", SqlDbType.NVarChar, 30).Value = DataTableRequestPolicy.GetColumnSearch(datatable, "CNPJCPF");
            _cn.ComandoSQL.Parameters.Add("@Serie", SqlDbType.VarChar, 20).Value = DataTableRequestPolicy.GetColumnSearch(datatable, "Serie");
            _cn.ComandoSQL.Parameters.Add("@Estado", SqlDbType.VarChar, 2).Value = DataTableRequestPolicy.GetColumnSearch(datatable, "Estado");
            _cn.ComandoSQL.Parameters.Add("@Cidade", SqlDbType.VarChar, 20).Value = DataTableRequestPolicy.GetColumnSearch(datatable, "Cidade");
            _cn.ComandoSQL.Parameters.Add("@TipoEmpresa", SqlDbType.Char, 1).Value = tipoEmpresa;

            var erro = new SyriVia.ErrorComando();
            // ExecutaSelect reports failure through erro instead of throwing.
            var dt = _cn.ExecutaSelect(ref erro);

            // A failed query throws with the database message, so callers never mistake a failure
            // for an empty list.
            if (!erro.Success)
                throw new InvalidOperationException($"Erro ao consultar a listagem de NF Modelo 55: {erro.Mensagem}");

            // Every row repeats the two counts, so they are read from the first row, even when
            // that row is only the empty-page placeholder.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>();
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>();

                foreach (DataRow dr in dt.Rows)
                {
                    // A null NotaFiscalID marks the LEFT JOIN placeholder row for an empty page.
                    // That row sets the counts but adds no item.
                    if (dr["NotaFiscalID"] != DBNull.Value)
                    {
                        var notaFiscal = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565
                        {
                            NotaFiscalID = Convert.ToInt64(dr["NotaFiscalID"]),
                            GUID = (Guid)dr["GUID"],
                            Modelo = Convert.ToInt32(dr["Modelo"]),
                            Serie = Convert.ToInt32(dr["Serie"]),
                            Numero = Convert.ToInt32(dr["Numero"]),
                            NaturezaOperacao = dr["NaturezaOperacao"].ToString(),
                            CFOP = dr["CFOP"].ToString(),
                            TipoAmbiente = Convert.ToInt32(dr["TipoAmbiente"]),
                            DataEmissao = Convert.ToDateTime(dr["DataEmissao"]),
                            Enviada = Convert.ToBoolean(dr["Enviada"]),
                            ComErro = Convert.ToBoolean(dr["ComErro"])
                        };
                        notaFiscal.ParadaEnvio = dr["ParadaEnvio"] != DBNull.Value && Convert.ToBoolean(dr["ParadaEnvio"]);
                        notaFiscal.EmProcessamento = dr["EmProcessamento"] != DBNull.Value && Convert.ToBoolean(dr["EmProcessamento"]);
                        // These two columns are converted without a DBNull check, while Cancelado
                        // maps to a nullable bool and keeps null.
                        notaFiscal.EnvioBloqueadoParaParada = Convert.ToBoolean(dr["EnvioBloqueadoParaParada"]);
                        notaFiscal.Cancelar = Convert.ToBoolean(dr["Cancelar"]);
                        notaFiscal.Cancelado = dr["Cancelado"] != DBNull.Value ? Convert.ToBoolean(dr["Cancelado"]) : (bool?)null;
                        // ToString on a DBNull value gives an empty string, so missing text
                        // columns become "" and not null.
                        notaFiscal.MotivoCancelamento = dr["MotivoCancelamento"].ToString();
                        notaFiscal.EnvioCancelamentoStatus = dr["EnvioCancelamentoStatus"] != DBNull.Value
                            ? Convert.ToInt32(dr["EnvioCancelamentoStatus"])
                            : (int?)null;
                        notaFiscal.EnvioCancelamentoMotivo = dr["EnvioCancelamentoMotivo"].ToString();
                        notaFiscal.EnvioCancelamentoProtocolo = dr["EnvioCancelamentoProtocolo"].ToString();
                        notaFiscal.EnvioCancelamentoData = dr["EnvioCancelamentoData"] != DBNull.Value
                            ? Convert.ToDateTime(dr["EnvioCancelamentoData"])
                            : (DateTime?)null;
                        notaFiscal.AvisoErroCancelamento = dr["AvisoErroCancelamento"] != DBNull.Value && Convert.ToBoolean(dr["AvisoErroCancelamento"]);
                        notaFiscal.DataCadastro = Convert.ToDateTime(dr["DataCadastro"]);
                        notaFiscal.Cadastro = dr["Cadastro"].ToString();
                        notaFiscal.RazaoSocial = dr["Razao"].ToString();
                        notaFiscal.CNPJCPF = dr["CNPJCPF"].ToString();
                        notaFiscal.Cidade = dr["Cidade"].ToString();
                        notaFiscal.Estado = dr["Estado"].ToString();
                        // The SQL already wraps these totals in ISNULL, and the check here maps
                        // any remaining DBNull to zero.
                        notaFiscal.TotalProdutos = dr["TotalProdutos"] == DBNull.Value
                            ? 0m
                            : Convert.ToDecimal(dr["TotalProdutos"]);
                        notaFiscal.ValorTotal = dr["ValorTotal"] == DBNull.Value
                            ? 0m
                            : Convert.ToDecimal(dr["ValorTotal"]);
                        // The document is stripped of dots, dashes and slashes, and more than 11
                        // digits means "J", otherwise "F". For example, 12.345.678/0001-90 leaves
                        // 14 digits and gives J, 123.456.789-09 leaves 11 and gives F, and an
                        // empty value gives F.
                        notaFiscal.TipoEmpresa = notaFiscal.CNPJCPF.Replace(".", "").Replace("-", "").Replace("/", "").Length > 11 ? "J" : "F";
                        listagemDados.Add(notaFiscal);
                    }
                }
            }

            // Returns an empty list when the query returns no rows or only the placeholder row.
            return listagemDados;
        }
}
}
