/*
 * Counts, for the current user's company, how many notes fall into three dashboard states: stopped
 * by the user, failed to send, and a leftover cancellation error. Optional filters are first read
 * from a dynamic request object into typed values. The SQL is then built in a StringBuilder as a
 * Base CTE holding the filters, a BaseComErro CTE that attaches each note's latest error text, and
 * a final SELECT of three conditional sums. Each parameterized filter appended to the SQL gets its
 * matching parameter on the shared command afterwards, so those two conditional blocks must stay
 * in step.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565
    {
        /// <summary>
        /// Returns null when there is no user, throws InvalidOperationException when the query
        /// fails, and otherwise returns a case-insensitive dictionary with the keys Paradas,
        /// ErroNoEnvio and ErroNoCancelamento, all zero when no row comes back.
        /// </summary>
        public Dictionary<string, int> SelectStatusCounters(dynamic datatable)
        {
            if (_userBO == null) return null;

            // A bound left null here is left out of both the SQL text and the parameter list.
            int? numeroNFInicial = null;
            if (datatable.NumeroNFInicial != null && !string.IsNullOrEmpty(datatable.NumeroNFInicial))
            {
                numeroNFInicial = SNExtensions.GetValue<int?>(datatable.NumeroNFInicial, null);
            }
            int? numeroNFFinal = null;
            // End bounds also skip the literal "false" in any letter case, so a request sending
            // "false" as an end value applies no upper limit.
            if (datatable.NumeroNFFinal != null && !string.IsNullOrEmpty(datatable.NumeroNFFinal) && datatable.NumeroNFFinal.ToLower() != "false")
            {
                numeroNFFinal = SNExtensions.GetValue<int?>(datatable.NumeroNFFinal, null);
            }
            DateTime? emissaoInicial = null;
            if (datatable.EmissaoInicial != null && !string.IsNullOrEmpty(datatable.EmissaoInicial))
            {
                emissaoInicial = SNExtensions.GetValue<DateTime?>(datatable.EmissaoInicial, null);
            }
            DateTime? emissaoFinal = null;
            if (datatable.EmissaoFinal != null && !string.IsNullOrEmpty(datatable.EmissaoFinal) && datatable.EmissaoFinal.ToLower() != "false")
            {
                emissaoFinal = SNExtensions.GetValue<DateTime?>(datatable.EmissaoFinal, null);
            }
            // DataIni and DataFim filter on nf.DataCadastro, while the Emissao pair filters on
            // nf.DataEmissao.
            DateTime? dataInicial = null;
            if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni))
            {
                dataInicial = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);
            }
            DateTime? dataFinal = null;
            if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim) && datatable.DataFim.ToLower() != "false")
            {
                dataFinal = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);
            }
            // Pessoa becomes a literal SQL fragment rather than a parameter. "J" requires a
            // normalized document length of 14, and any other non-empty value requires 11, so "F"
            // yields "AND LEN(...) =11". The fragment reads nf_d, so it counts as an extra filter
            // below.
            string cnpjCpf = null; if (datatable.Pessoa != null && !string.IsNullOrEmpty(datatable.Pessoa)) { cnpjCpf = SNExtensions.GetValue<string>(datatable.Pessoa, null); } cnpjCpf = string.IsNullOrEmpty(cnpjCpf) ? cnpjCpf : "AND LEN(dbo.fn_NormalizaDocumentoAlfanumerico(nf_d.CNPJCPF)) =" + (cnpjCpf == "J" ? "14" : "11");
            var cidade_filterIsActive = false; string cidade = null;
            if (datatable.Cidade != null && !string.IsNullOrEmpty(datatable.Cidade)) { cidade = SNExtensions.GetValue<string>(datatable.Cidade, null); }
            // A city filter needs both nf_d and the Municipios join, which are added further down.
            cidade_filterIsActive = !string.IsNullOrEmpty(cidade);

            // Search text is trimmed, and null or empty input becomes "".
            string search = datatable.Search != null ? !string.IsNullOrEmpty(datatable.Search) ? datatable.Search.Trim() ?? "" : "" : "";
            string razao_social = datatable.RazaoSocial != null ? datatable.RazaoSocial.Trim() ?? "" : "";
            string cnpj_cpf = datatable.CNPJCPF != null ? datatable.CNPJCPF.Trim() ?? "" : "";
            string serie = datatable.Serie != null ? datatable.Serie.Trim() ?? "" : "";
            string estado = datatable.Estado != null ? datatable.Estado.Trim() ?? "" : "";
            // True when any filter that reads the nf_d alias is active. Serie is not listed
            // because it reads nf.Serie directly. This flag alone decides whether the Destinatario
            // OUTER APPLY exists, so any new filter on nf_d must also be listed here or the SQL
            // will reference an undefined alias.
            var filtrosExtrasAtivos =
                !string.IsNullOrEmpty(cnpjCpf) ||
                cidade_filterIsActive ||
                !string.IsNullOrWhiteSpace(search) ||
                !string.IsNullOrWhiteSpace(razao_social) ||
                !string.IsNullOrWhiteSpace(cnpj_cpf) ||
                !string.IsNullOrWhiteSpace(estado);

            // Stopped notes are unsent, marked with an error, and have a latest error text
            // matching the user-stop pattern.
            var filtroStatusDashboard = """
                x.Enviada = 0 AND x.ComErro = 1 AND x.UltimoErro LIKE N'Envio da nota fiscal%parado pelo usu%'
                """;
            // Send errors are the complement within unsent errored notes, including those with no
            // error text. Each such note is therefore counted in exactly one of the two totals.
            var filtroErroDashboard = """
                x.Enviada = 0 AND x.ComErro = 1 AND (x.UltimoErro IS NULL OR x.UltimoErro NOT LIKE N'Envio da nota fiscal%parado pelo usu%')
                """;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("WITH Base AS (");
            // Each OUTER APPLY takes the single newest related row, ordered by DataCadastro and
            // then by ID to break ties. Notes without related rows are kept, with null columns.
            sb.AppendLine(
                $"""
                SELECT
                    nf.NotaFiscalID,
                    nf.Enviada,
                    nf.ComErro,
                    nf.Cancelar,
                    nf.Cancelado,
                    nf.MotivoCancelamento,
                    env.CancelamentoStatus,
                    env.CancelamentoMotivo
                FROM NFModelo5565 nf
                {(filtrosExtrasAtivos ?
                    """
                    OUTER APPLY (
                        SELECT TOP (1) D.Razao, D.CNPJCPF, D.UF, D.Codigo_Mun
                        FROM NFModelo5565_Destinatario D
                        WHERE D.NotaFiscalID = nf.NotaFiscalID
                        ORDER BY D.DataCadastro DESC, D.ID DESC
                    ) nf_d
                    """ : string.Empty)}
                OUTER APPLY (
                    SELECT TOP (1) E.CancelamentoStatus, E.CancelamentoMotivo
                    FROM NFModelo5565_Envio E
                    WHERE E.NotaFiscalID = nf.NotaFiscalID
                    ORDER BY E.DataCadastro DESC, E.ID DESC
                ) env
                """
            );
            // Joins municipalities through nf_d, which is present because an active city filter
            // also sets filtrosExtrasAtivos.
            if (cidade_filterIsActive)
                sb.AppendLine("                LEFT JOIN Municipios m ON CONVERT(varchar(20), nf_d.Codigo_Mun) = m.Codigo");

            // Company scoping is the only predicate that is always applied. Every line appended
            // below begins with AND, so it extends this WHERE.
            sb.AppendLine($"""
                WHERE nf.EmpresaID = @EmpresaID
                  {GetExcluidoFilter("nf")}
                """);
            if (!string.IsNullOrEmpty(cnpjCpf)) sb.AppendLine("                  " + cnpjCpf);
            if (cidade_filterIsActive) sb.AppendLine("                  AND CONVERT(VARCHAR(20), m.Codigo) LIKE '%' + @Cidade + '%'");
            if (numeroNFInicial != null) sb.AppendLine("                  AND nf.Numero >= @NumeroNFInicial");
            if (numeroNFFinal != null) sb.AppendLine("                  AND nf.Numero <= @NumeroNFFinal");
            if (emissaoInicial != null) sb.AppendLine("                  AND nf.DataEmissao >= @EmissaoInicial");
            // The end date is truncated to midnight when bound, and one day is added, so a final
            // day D includes every time before midnight of D+1.
            if (emissaoFinal != null) sb.AppendLine("                  AND nf.DataEmissao < DATEADD(DAY, 1, @EmissaoFinal)");
            if (dataInicial != null) sb.AppendLine("                  AND nf.DataCadastro >= @DataInicial");
            if (dataFinal != null) sb.AppendLine("                  AND nf.DataCadastro < DATEADD(DAY, 1, @DataFinal)");

            // The LIKE parameters are wrapped in '%' on both sides, so each match is a substring
            // match.
            if (!string.IsNullOrWhiteSpace(razao_social))
                sb.AppendLine("                  AND nf_d.Razao LIKE '%' + @RazaoSocial + '%'");
            // Both sides are normalized by the same function, so document text typed with or
            // without separators can still match.
            if (!string.IsNullOrWhiteSpace(cnpj_cpf))
                sb.AppendLine("                  AND dbo.fn_NormalizaDocumentoAlfanumerico(nf_d.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJCPF) + '%'");
            if (!string.IsNullOrWhiteSpace(serie))
                sb.AppendLine("                  AND CONVERT(VARCHAR(20), nf.Serie) LIKE '%' + @Serie + '%'");
            if (!string.IsNullOrWhiteSpace(estado))
                sb.AppendLine("                  AND nf_d.UF LIKE '%' + @Estado + '%'");
            if (!string.IsNullOrWhiteSpace(search))
                sb.AppendLine("""
                      AND (
                            nf_d.Razao LIKE '%' + @Search + '%'
                         OR CONVERT(VARCHAR(30), nf.Numero) LIKE '%' + @Search + '%'
                         OR CONVERT(VARCHAR(20), nf.Modelo) LIKE '%' + @Search + '%'
                         OR nf.NaturezaOperacao LIKE '%' + @Search + '%'
                         OR CONVERT(VARCHAR(20), nf.Serie) LIKE '%' + @Search + '%'
                         OR dbo.fn_NormalizaDocumentoAlfanumerico(nf_d.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Search) + '%'
                      )
                    """);

            // The latest error is looked up only for unsent errored notes. Other notes get a null
            // UltimoErro. ISNULL around each SUM turns the NULL of an empty set into 0.
            // ErroNoCancelamento counts notes that are neither cancelled nor pending cancellation
            // yet still carry a cancellation reason, a nonzero cancellation status or a
            // cancellation motive from the latest send.
            sb.AppendLine("""
            ),
            BaseComErro AS (
                SELECT
                    b.NotaFiscalID,
                    b.Enviada,
                    b.ComErro,
                    b.Cancelar,
                    b.Cancelado,
                    b.MotivoCancelamento,
                    b.CancelamentoStatus,
                    b.CancelamentoMotivo,
                    UltimoErro.Erro AS UltimoErro
                FROM Base b
                OUTER APPLY (
                    SELECT TOP (1) Err.Erro
                    FROM NFModelo5565_Erros Err
                    WHERE Err.NotaFiscalID = b.NotaFiscalID
                      AND b.Enviada = 0
                      AND b.ComErro = 1
                    ORDER BY Err.DataErro DESC, Err.ID DESC
                ) UltimoErro
            )
            SELECT
                ISNULL(SUM(CASE WHEN XFILTRO_STATUS THEN 1 ELSE 0 END), 0) AS Paradas,
                ISNULL(SUM(CASE WHEN XFILTRO_ERRO THEN 1 ELSE 0 END), 0) AS ErroNoEnvio,
                ISNULL(SUM(CASE WHEN x.Cancelado = 0
                                      AND x.Cancelar = 0
                                      AND (
                                          NULLIF(LTRIM(RTRIM(ISNULL(x.MotivoCancelamento, ''))), '') IS NOT NULL
                                          OR ISNULL(x.CancelamentoStatus, 0) <> 0
                                          OR NULLIF(LTRIM(RTRIM(ISNULL(x.CancelamentoMotivo, ''))), '') IS NOT NULL
                                      )
                                 THEN 1 ELSE 0 END), 0) AS ErroNoCancelamento
            FROM BaseComErro x
            """);
            // The two conditions sit in a non-interpolated literal as placeholder tokens and are
            // swapped in by text replacement, so the token names must not appear anywhere else in
            // the query.
            _cn.ComandoSQL.CommandText = sb.ToString().Replace("XFILTRO_STATUS", filtroStatusDashboard).Replace("XFILTRO_ERRO", filtroErroDashboard);
            // The command object is shared through _cn, so parameters left over from an earlier
            // query are cleared before this query's set is added.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add("@EmpresaID", SqlDbType.Int).Value = Convert.ToInt32(_userBO.EmpresaID);
            if (cidade_filterIsActive) _cn.ComandoSQL.Parameters.Add("@Cidade", SqlDbType.VarChar, 20).Value = cidade;
            if (numeroNFInicial != null) _cn.ComandoSQL.Parameters.Add("@NumeroNFInicial", SqlDbType.Int).Value = numeroNFInicial.Value;
            if (numeroNFFinal != null) _cn.ComandoSQL.Parameters.Add("@NumeroNFFinal", SqlDbType.Int).Value = numeroNFFinal.Value;
            // Only the date part is bound, so times in the request are dropped and the start
            // bounds begin at midnight.
            if (emissaoInicial != null) _cn.ComandoSQL.Parameters.Add("@EmissaoInicial", SqlDbType.DateTime2).Value = emissaoInicial.Value.Date;
            if (emissaoFinal != null) _cn.ComandoSQL.Parameters.Add("@EmissaoFinal", SqlDbType.DateTime2).Value = emissaoFinal.Value.Date;
            if (dataInicial != null) _cn.ComandoSQL.Parameters.Add("@DataInicial", SqlDbType.DateTime2).Value = dataInicial.Value.Date;
            if (dataFinal != null) _cn.ComandoSQL.Parameters.Add("@DataFinal", SqlDbType.DateTime2).Value = dataFinal.Value.Date;
            if (!string.IsNullOrWhiteSpace(razao_social)) _cn.ComandoSQL.Parameters.Add("@RazaoSocial", SqlDbType.NVarChar, 200).Value = razao_social;
            if (!string.IsNullOrWhiteSpace(cnpj_cpf)) _cn.ComandoSQL.Parameters.Add("@CNPJCPF", SqlDbType.NVarChar, 30).Value = cnpj_cpf;
            if (!string.IsNullOrWhiteSpace(serie)) _cn.ComandoSQL.Parameters.Add("@Serie", SqlDbType.VarChar, 20).Value = serie;
            // The state parameter is limited to two characters, matching a UF code.
            if (!string.IsNullOrWhiteSpace(estado)) _cn.ComandoSQL.Parameters.Add("@Estado", SqlDbType.VarChar, 2).Value = estado;
            if (!string.IsNullOrWhiteSpace(search)) _cn.ComandoSQL.Parameters.Add("@Search", SqlDbType.NVarChar, 200).Value = search;

            var error = new ErrorComando();
            // Failure is reported through the error object passed by ref rather than by an
            // exception.
            var contadoresDataTable = _cn.ExecutaSelect(ref error);

            // A failed query becomes an exception carrying the message from the data layer.
            if (!error.Success)
                throw new InvalidOperationException("Erro ao consultar os contadores de NF Modelo 55: " + error.Mensagem);

            // The query is a single aggregate, so only the first row is read. A DBNull column
            // becomes 0.
            if (error.Success && contadoresDataTable is not null && contadoresDataTable.Rows.Count > 0)
            {
                var row = contadoresDataTable.Rows[0];

                return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Paradas"] = row["Paradas"] == DBNull.Value ? 0 : Convert.ToInt32(row["Paradas"]),
                    ["ErroNoEnvio"] = row["ErroNoEnvio"] == DBNull.Value ? 0 : Convert.ToInt32(row["ErroNoEnvio"]),
                    ["ErroNoCancelamento"] = row["ErroNoCancelamento"] == DBNull.Value ? 0 : Convert.ToInt32(row["ErroNoCancelamento"])
                };
            }

            // A null or empty result still yields all three keys, set to zero.
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["Paradas"] = 0,
                ["ErroNoEnvio"] = 0,
                ["ErroNoCancelamento"] = 0
            };
        }

    }
}
