/*
 * Lists a company's overdue and due-today receivables (each matched to a billet), settles a
 * receivable, and reads a person's receivable history and years. SelectInadimplentesSync builds
 * one SQL batch from three static helpers: BuildInadimplentesBaseSql,
 * BuildInadimplentesBilletCandidateSql and ResolveInadimplentesOrderBy. The batch fills a
 * temporary table, computes totals and returns one summary row followed by the data rows. Every
 * method reuses the shared command in _cn by setting its text and parameters and then running it,
 * so calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using SyriVia.Classes.AcessoDados.Financeiro;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.Financeiro
{
    public partial class ContasReceber
    {
        /// <summary>
        /// Returns a summary row's totals plus the page of overdue receivables that pass the
        /// optional filters. A SQL error or an empty result raises InvalidOperationException rather
        /// than returning an empty result.
        /// </summary>
        public InadimplentesQueryResult SelectInadimplentesSync(InadimplentesQuery query)
        {
            // A null query runs with the defaults of a new InadimplentesQuery.
            query ??= new InadimplentesQuery();
            // A negative start offset is clamped to 0 so the paging window cannot begin before the
            // first row.
            var inicio = Math.Max(0, query.Inicio);
            // A zero or negative page size falls back to 25 rows.
            var tamanho = query.Tamanho <= 0 ? 25 : query.Tamanho;
            // The sort column passes through a fixed mapping rather than being placed in the SQL
            // as given, so an unknown column name sorts by NomeSacado.
            var orderBy = ResolveInadimplentesOrderBy(query.ColunaOrdenacao, query.OrdenacaoDescendente);
            // A PessoaID of null, 0 or a negative value means no person filter.
            var usarPessoaFiltro = query.PessoaID.HasValue && query.PessoaID.Value > 0;
            // The person predicate goes into the base table query, so RecordsTotal counts only
            // that person's rows; the same condition is also appended to the outer filters below.
            var filtroPessoaSql = usarPessoaFiltro
                ? @"
                  AND c.PessoaID = @PessoaID"
                : string.Empty;
            // Seeding with "1 = 1" lets every filter start with " AND " and keeps the WHERE clause
            // valid when no filter is set.
            var filtrosExternosSql = new StringBuilder("1 = 1");

            _cn.ComandoSQL.CommandType = CommandType.Text;
            // The command object is shared by every method in this class, so parameters left from
            // an earlier call are removed first.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", ResolveEmpresaID()));
            // Only the date part is sent, so receivables due on the reference day itself fall
            // outside the base query's "< @DataReferencia" test.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataReferencia", query.DataReferencia.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Inicio", inicio));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tamanho", tamanho));
            // When false, the final query returns every filtered row and ignores @Inicio and
            // @Tamanho.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AplicarPaginacao", query.AplicarPaginacao));
            if (usarPessoaFiltro)
            {
                filtrosExternosSql.Append(" AND PessoaID = @PessoaID");
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", query.PessoaID.Value));
            }

            AppendInadimplentesLikeFilter(filtrosExternosSql, _cn.ComandoSQL.Parameters, "NomeSacado", "@RazaoSocial", query.RazaoSocial);

            if (!string.IsNullOrWhiteSpace(query.CNPJ))
            {
                // Punctuation and spaces are removed from the stored CNPJ so that it compares as
                // digits only, whatever its formatting.
                filtrosExternosSql.Append(" AND REPLACE(REPLACE(REPLACE(REPLACE(ISNULL(CNPJ, N''), N'.', N''), N'/', N''), N'-', N''), N' ', N'') LIKE @CNPJ");
                // Only the digits of the input are kept, so "12.345/6" becomes "%123456%". Input
                // with no digits yields "%%", which matches every row.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", "%" + new string(query.CNPJ.Where(char.IsDigit).ToArray()) + "%"));
            }

            AppendInadimplentesLikeFilter(filtrosExternosSql, _cn.ComandoSQL.Parameters, "NossoNumero", "@NossoNumero", query.NossoNumero);

            if (!string.IsNullOrWhiteSpace(query.FormaPagamento))
            {
                filtrosExternosSql.Append(" AND FormaPagamento = @FormaPagamento");
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FormaPagamento", query.FormaPagamento.Trim()));
            }

            if (!string.IsNullOrWhiteSpace(query.OrigemCobranca))
            {
                // The expected form is "ContaBancaria:<id>" or "Gateway:<id>". Splitting into at
                // most two parts leaves "Gateway:3:x" as ["Gateway", "3:x"], which then fails to
                // parse.
                var origemPartes = query.OrigemCobranca.Trim().Split(':', 2);
                if (origemPartes.Length == 2 && int.TryParse(origemPartes[1], out var origemId) && origemId > 0)
                {
                    if (origemPartes[0].Equals("ContaBancaria", StringComparison.OrdinalIgnoreCase))
                    {
                        // A bank account match also requires that no gateway is set, matching the
                        // base query, where a gateway takes precedence when labelling
                        // OrigemCobranca.
                        filtrosExternosSql.Append(" AND ContaBancariaID = @OrigemContaBancariaID AND GatewayPagamentoID IS NULL");
                        _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OrigemContaBancariaID", origemId));
                    }
                    else if (origemPartes[0].Equals("Gateway", StringComparison.OrdinalIgnoreCase))
                    {
                        filtrosExternosSql.Append(" AND GatewayPagamentoID = @OrigemGatewayPagamentoID");
                        _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OrigemGatewayPagamentoID", origemId));
                    }
                    else
                    {
                        // An unknown prefix adds an always-false condition, so the result is empty
                        // instead of unfiltered.
                        filtrosExternosSql.Append(" AND 1 = 0");
                    }
                }
                else
                {
                    // A value without a positive numeric id also empties the result rather than
                    // being ignored.
                    filtrosExternosSql.Append(" AND 1 = 0");
                }
            }

            if (query.DataInicial.HasValue)
            {
                filtrosExternosSql.Append(" AND DataVencimentoRealDate >= @DataInicial");
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataInicial", query.DataInicial.Value.Date));
            }

            if (query.DataFinal.HasValue)
            {
                // Comparing against the next day's start includes receivables due at any time on
                // the final date.
                filtrosExternosSql.Append(" AND DataVencimentoRealDate < DATEADD(DAY, 1, @DataFinal)");
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataFinal", query.DataFinal.Value.Date));
            }

            if (!string.IsNullOrWhiteSpace(query.Pesquisa))
            {
                // Free-text search matches one concatenated string that holds values formatted as
                // they are displayed: amounts as pt-BR currency and dates as dd/mm/yyyy (style
                // 103). Typing a value the way it appears on screen therefore finds it.
                filtrosExternosSql.Append(@" AND CONCAT(
                    ISNULL(CNPJ, N''), N' ', ISNULL(NomeSacado, N''), N' ', EmpresaID, N' ', PessoaID, N' ',
                    ISNULL(NossoNumero, N''), N' ', FORMAT(ISNULL(ValorDocumento, 0), N'C2', N'pt-BR'), N' ',
                    ISNULL(CONVERT(varchar(10), BoletoDataVencimento, 103), N''), N' ',
                    FORMAT(ISNULL(ValorReal, 0), N'C2', N'pt-BR'), N' ',
                    CONVERT(varchar(10), DataVencimentoRealDate, 103), N' ', FormaPagamento, N' ', ISNULL(OrigemCobranca, N'')
                ) LIKE @Pesquisa");
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Pesquisa", "%" + query.Pesquisa.Trim() + "%"));
            }

            // RecordsTotal counts the base table before the outer filters, while RecordsFiltered
            // and ValorTotal use them. The first SELECT of the UNION is a single summary row whose
            // CASTs set the column types. Sorting by __LinhaDados places that row first. Example:
            // @Inicio = 50 and @Tamanho = 25 return NumeroLinha 51 through 75.
            _cn.ComandoSQL.CommandText = $@"
                SET NOCOUNT ON;

                {BuildInadimplentesBaseSql(filtroPessoaSql)}

                DECLARE @RecordsTotal bigint = (SELECT COUNT_BIG(1) FROM #InadimplentesBase);
                DECLARE @RecordsFiltered bigint = (SELECT COUNT_BIG(1) FROM #InadimplentesBase WHERE {filtrosExternosSql});
                DECLARE @ValorTotal decimal(18, 2) = ISNULL((SELECT SUM(CAST(ValorReal AS decimal(18, 2))) FROM #InadimplentesBase WHERE {filtrosExternosSql}), 0);

                ;WITH Filtrados AS
                (
                    SELECT *
                    FROM #InadimplentesBase
                    WHERE {filtrosExternosSql}
                ),
                Ordenados AS
                (
                    SELECT ROW_NUMBER() OVER (ORDER BY {orderBy}) AS NumeroLinha, *
                    FROM Filtrados
                )
                SELECT CAST(0 AS bit) AS __LinhaDados,
                       @RecordsTotal AS RecordsTotal,
                       @RecordsFiltered AS RecordsFiltered,
                       @ValorTotal AS ValorTotalEmAberto,
                       CAST(0 AS bigint) AS NumeroLinha,
                       CAST(NULL AS int) AS ContaReceberID,
                       CAST(NULL AS bigint) AS EmpresaID,
                       CAST(NULL AS bigint) AS PessoaID,
                       CAST(NULL AS uniqueidentifier) AS PessoaGUID,
                       CAST(NULL AS nvarchar(100)) AS CNPJ,
                       CAST(NULL AS nvarchar(500)) AS NomeSacado,
                       CAST(NULL AS nvarchar(100)) AS Telefone,
                       CAST(NULL AS nvarchar(100)) AS Celular,
                       CAST(NULL AS bigint) AS BoletoID,
                       CAST(NULL AS int) AS ContaBancariaID,
                       CAST(NULL AS int) AS GatewayPagamentoID,
                       CAST(NULL AS nvarchar(100)) AS NossoNumero,
                       CAST(NULL AS money) AS ValorDocumento,
                       CAST(NULL AS varchar(10)) AS VencimentoDoBoleto,
                       CAST(NULL AS uniqueidentifier) AS BoletoGUID,
                       CAST(NULL AS nvarchar(max)) AS LinkBoleto,
                       CAST(NULL AS nvarchar(max)) AS LinhaDigitavel,
                       CAST(NULL AS money) AS ValorReal,
                       CAST(NULL AS varchar(10)) AS DataVencimentoReal,
                       CAST(NULL AS nvarchar(10)) AS RespostaDeContato,
                       CAST(NULL AS nvarchar(10)) AS EstadoSacado,
                       CAST(NULL AS nvarchar(500)) AS CidadeSacado,
                       CAST(NULL AS int) AS FormaPagamentoCodigo,
                       CAST(NULL AS nvarchar(100)) AS FormaPagamento,
                       CAST(NULL AS nvarchar(500)) AS OrigemCobranca
                UNION ALL
                SELECT CAST(1 AS bit), @RecordsTotal, @RecordsFiltered, @ValorTotal, NumeroLinha,
                       ContaReceberID, EmpresaID, PessoaID, PessoaGUID, CNPJ, NomeSacado, Telefone, Celular,
                       BoletoID, ContaBancariaID, GatewayPagamentoID, NossoNumero, ValorDocumento, CONVERT(varchar(10), BoletoDataVencimento, 103),
                       BoletoGUID, LinkBoleto, LinhaDigitavel, ValorReal,
                       CONVERT(varchar(10), DataVencimentoRealDate, 103), N'', EstadoSacado, CidadeSacado,
                       FormaPagamentoCodigo, FormaPagamento, OrigemCobranca
                FROM Ordenados
                WHERE @AplicarPaginacao = 0
                   OR (NumeroLinha > @Inicio AND NumeroLinha <= @Inicio + @Tamanho)
                ORDER BY __LinhaDados, NumeroLinha;";

            var errorComando = new ErrorComando();
            var dataTable = _cn.ExecutaSelect(ref errorComando);
            // The summary row is always produced, so zero rows means the batch did not complete.
            if (!errorComando.Success || dataTable == null || dataTable.Rows.Count == 0)
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(errorComando.Mensagem)
                    ? "Não foi possível consultar os inadimplentes."
                    : errorComando.Mensagem);
            }

            // After the ORDER BY in the batch, the first row is the summary row that holds the
            // totals.
            var first = dataTable.Rows[0];
            var result = new InadimplentesQueryResult
            {
                RecordsTotal = Convert.ToInt64(first["RecordsTotal"]),
                RecordsFiltered = Convert.ToInt64(first["RecordsFiltered"]),
                ValorTotalEmAberto = Convert.ToDecimal(first["ValorTotalEmAberto"]),
                Rows = dataTable.Clone()
            };

            foreach (DataRow row in dataTable.Rows)
            {
                // Only rows flagged as data are copied. This drops the summary row, whose flag is
                // 0.
                if (row["__LinhaDados"] != DBNull.Value && Convert.ToBoolean(row["__LinhaDados"]))
                {
                    result.Rows.ImportRow(row);
                }
            }

            return result;
        }

        internal static string BuildInadimplentesBaseSql(string pessoaBasePredicate = "")
        {
            // A nonzero EmpresaOrigemID on the person replaces the receivable's company; NULLIF
            // turns 0 into "not set". The four OUTER APPLY candidates are tried in order: direct
            // link, document number, origin receivable, then same company, person, due day and
            // value within 0.01. Each later candidate runs only when the earlier ones found
            // nothing. At most one candidate yields a row, so the COALESCE columns all come from
            // the same billet.
            return $@"
                SELECT c.ContaReceberID,
                       COALESCE(NULLIF(p.EmpresaOrigemID, 0), c.EmpresaID) AS EmpresaID,
                       c.PessoaID,
                       p.GUID AS PessoaGUID,
                       p.CNPJCPF AS CNPJ,
                       p.RazaoSocial AS NomeSacado,
                       p.Telefone,
                       p.Celular,
                       p.Email,
                       c.NumeroLancamento,
                       COALESCE(bDireto.BoletoID, bDocumento.BoletoID, bOrigem.BoletoID, bHistorico.BoletoID) AS BoletoID,
                       COALESCE(bDireto.ContaBancariaID, bDocumento.ContaBancariaID, bOrigem.ContaBancariaID, bHistorico.ContaBancariaID) AS ContaBancariaID,
                       COALESCE(bDireto.GatewayPagamentoID, bDocumento.GatewayPagamentoID, bOrigem.GatewayPagamentoID, bHistorico.GatewayPagamentoID) AS GatewayPagamentoID,
                       COALESCE(bDireto.NossoNumero, bDocumento.NossoNumero, bOrigem.NossoNumero, bHistorico.NossoNumero) AS NossoNumero,
                       CAST(COALESCE(bDireto.ValorDocumento, bDocumento.ValorDocumento, bOrigem.ValorDocumento, bHistorico.ValorDocumento) AS money) AS ValorDocumento,
                       COALESCE(bDireto.DataVencimento, bDocumento.DataVencimento, bOrigem.DataVencimento, bHistorico.DataVencimento) AS BoletoDataVencimento,
                       COALESCE(bDireto.BoletoGUID, bDocumento.BoletoGUID, bOrigem.BoletoGUID, bHistorico.BoletoGUID) AS BoletoGUID,
                       COALESCE(bDireto.LinkBoleto, bDocumento.LinkBoleto, bOrigem.LinkBoleto, bHistorico.LinkBoleto) AS LinkBoleto,
                       COALESCE(bDireto.LinhaDigitavel, bDocumento.LinhaDigitavel, bOrigem.LinhaDigitavel, bHistorico.LinhaDigitavel) AS LinhaDigitavel,
                       CAST(c.Valor AS money) AS ValorReal,
                       c.DataVencimento AS DataVencimentoRealDate,
                       p.UF AS EstadoSacado,
                       m.Nome AS CidadeSacado,
                       c.FormaPagamento AS FormaPagamentoCodigo,
                       CASE c.FormaPagamento
                           WHEN 1 THEN N'BOLETO'
                           WHEN 2 THEN N'CARTÃO DE CRÉDITO / PAGSEGURO'
                           WHEN 5 THEN N'CARTÃO DE CRÉDITO / ASAAS'
                           ELSE N'PAGAMENTO ONLINE'
                       END AS FormaPagamento,
                       CASE
                           WHEN COALESCE(bDireto.BoletoID, bDocumento.BoletoID, bOrigem.BoletoID, bHistorico.BoletoID) IS NULL THEN N''
                           WHEN COALESCE(bDireto.GatewayPagamentoID, bDocumento.GatewayPagamentoID, bOrigem.GatewayPagamentoID, bHistorico.GatewayPagamentoID) IS NOT NULL
                                AND gp.GatewayPagamentoID IS NOT NULL
                               THEN CONCAT(N'Gateway - ', gp.NomeGateway)
                           WHEN COALESCE(bDireto.ContaBancariaID, bDocumento.ContaBancariaID, bOrigem.ContaBancariaID, bHistorico.ContaBancariaID) IS NOT NULL
                                AND cb.ContaBancariaID IS NOT NULL
                               THEN CONCAT(N'Banco - ', banco.Codigo, N' ', banco.Nome, N' - ', carteira.Descricao)
                           ELSE N'Não identificado'
                       END AS OrigemCobranca
                INTO #InadimplentesBase
                FROM ContasReceber c WITH (NOLOCK)
                INNER JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = c.PessoaID
                LEFT JOIN Municipios m WITH (NOLOCK) ON m.MunicipioID = p.MunicipioID
                OUTER APPLY ({BuildInadimplentesBilletCandidateSql("b.ContaReceberID = c.ContaReceberID")}) bDireto
                OUTER APPLY ({BuildInadimplentesBilletCandidateSql("NULLIF(LTRIM(RTRIM(b.NumeroDocumento)), N'') IS NOT NULL AND b.NumeroDocumento = c.NumeroLancamento", "bDireto.BoletoID IS NULL")}) bDocumento
                OUTER APPLY ({BuildInadimplentesBilletCandidateSql("c.ContaOrigemID IS NOT NULL AND b.ContaReceberID = c.ContaOrigemID", "bDireto.BoletoID IS NULL AND bDocumento.BoletoID IS NULL")}) bOrigem
                OUTER APPLY ({BuildInadimplentesBilletCandidateSql(@"b.EmpresaID = c.EmpresaID
                              AND b.PessoaID = c.PessoaID
                              AND b.DataVencimento >= CONVERT(date, c.DataVencimento)
                              AND b.DataVencimento < DATEADD(DAY, 1, CONVERT(date, c.DataVencimento))
                               AND ABS(CAST(ISNULL(b.ValorDocumento, 0) AS decimal(18, 2)) - CAST(c.Valor AS decimal(18, 2))) < 0.01", "bDireto.BoletoID IS NULL AND bDocumento.BoletoID IS NULL AND bOrigem.BoletoID IS NULL")}) bHistorico
                LEFT JOIN GatewayPagamentos gp WITH (NOLOCK)
                  ON gp.GatewayPagamentoID = COALESCE(bDireto.GatewayPagamentoID, bDocumento.GatewayPagamentoID, bOrigem.GatewayPagamentoID, bHistorico.GatewayPagamentoID)
                LEFT JOIN ContasBancarias cb WITH (NOLOCK)
                  ON cb.ContaBancariaID = COALESCE(bDireto.ContaBancariaID, bDocumento.ContaBancariaID, bOrigem.ContaBancariaID, bHistorico.ContaBancariaID)
                LEFT JOIN Bancos banco WITH (NOLOCK) ON banco.BancoID = cb.BancoID
                LEFT JOIN BoletosCarteiras carteira WITH (NOLOCK) ON carteira.CarteiraID = cb.CarteiraID
                WHERE c.EmpresaID = @EmpresaID
                  AND c.DataVencimento < @DataReferencia
                  AND c.Status = 0
                  AND ISNULL(c.Quitado, 0) = 0
                  AND ISNULL(c.Cancelado, 0) = 0
                  AND (c.Parcela IS NULL OR c.Parcela <> N'Compra do Sistema')
                  AND c.Valor > 0{pessoaBasePredicate};";
        }

        /// <summary>
        /// Appends a trimmed "contains" LIKE filter and its parameter. A null or whitespace-only
        /// value adds nothing. The column and parameter names are placed in the SQL as given, so
        /// callers pass fixed names.
        /// </summary>
        private static void AppendInadimplentesLikeFilter(StringBuilder filters, SqlParameterCollection parameters, string column, string parameterName, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            filters.Append(" AND ISNULL(" + column + ", N'') LIKE " + parameterName);
            parameters.Add(new SqlParameter(parameterName, "%" + value.Trim() + "%"));
        }

        /// <summary>
        /// Builds a correlated subquery that returns the newest non-cancelled billet (Cancelado 0
        /// or NULL) matching the predicate. A prerequisite, when given, is ANDed on; the base query
        /// uses it to skip a candidate once an earlier one found a billet.
        /// </summary>
        private static string BuildInadimplentesBilletCandidateSql(string predicate, string? prerequisite = null)
        {
            var prerequisiteSql = string.IsNullOrWhiteSpace(prerequisite)
                ? string.Empty
                : " AND " + prerequisite;

            return $@"
                SELECT TOP 1 b.BoletoID,
                       b.NossoNumero,
                       b.ValorDocumento,
                       b.DataVencimento,
                       b.GUID AS BoletoGUID,
                       b.Link AS LinkBoleto,
                       b.LinhaDigitavel,
                       b.ContaBancariaID,
                       b.GatewayPagamentoID
                FROM Boletos b WITH (NOLOCK)
                WHERE (b.Cancelado = 0 OR b.Cancelado IS NULL)
                  AND {predicate}{prerequisiteSql}
                ORDER BY b.BoletoID DESC";
        }

        /// <summary>
        /// The chosen column comes first, followed by fixed tie-breakers that end in
        /// ContaReceberID. These give equal values a repeatable order so that pages do not overlap
        /// or skip rows. Example: ("ValorReal", true) gives "ISNULL(ValorReal, 0) DESC,
        /// ISNULL(NomeSacado, N'') ASC, ...". A null or unknown column sorts by NomeSacado.
        /// </summary>
        internal static string ResolveInadimplentesOrderBy(string? column, bool descending)
        {
            var direction = descending ? "DESC" : "ASC";
            var mapped = column switch
            {
                "CNPJ" => "ISNULL(CNPJ, N'')",
                "NossoNumero" => "ISNULL(NossoNumero, N'')",
                "ValorDocumento" => "ISNULL(ValorDocumento, 0)",
                "VencimentoDoBoleto" => "BoletoDataVencimento",
                "ValorReal" => "ISNULL(ValorReal, 0)",
                "DataVencimentoReal" => "DataVencimentoRealDate",
                "FormaPagamento" => "ISNULL(FormaPagamento, N'')",
                _ => "ISNULL(NomeSacado, N'')"
            };
            return mapped + " " + direction + ", ISNULL(NomeSacado, N'') ASC, ISNULL(CNPJ, N'') ASC, PessoaID ASC, DataVencimentoRealDate ASC, ContaReceberID ASC";
        }

        public DataTable? SelectByDataVencimentosHojeSync(DateTime dataReferencia)
        {
            // Passing false selects receivables due exactly on the reference date rather than
            // before it.
            return SelectCobrancasDiariasSync(dataReferencia, false);
        }

        /// <summary>
        /// With somenteVencidas true, selects receivables due before the reference date; with
        /// false, those due on it. The open-receivable conditions are the same as in
        /// BuildInadimplentesBaseSql. The result is returned as the DataTable from ExecutaSelect.
        /// </summary>
        private DataTable? SelectCobrancasDiariasSync(DateTime dataReferencia, bool somenteVencidas)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            // One OUTER APPLY tests all four billet matches with OR. Its ORDER BY ranks a direct
            // link first, then document number, then origin receivable, then the value-and-date
            // match, and the newest BoletoID breaks ties within a rank. This gives the same
            // priority as the base table query.
            _cn.ComandoSQL.CommandText = @"
                SELECT c.ContaReceberID,
                       COALESCE(NULLIF(p.EmpresaOrigemID, 0), c.EmpresaID) AS EmpresaID,
                       c.PessoaID,
                       p.CNPJCPF AS CNPJ,
                       p.RazaoSocial AS NomeSacado,
                       p.Telefone,
                       p.Celular,
                       bb.BoletoID,
                       bb.NossoNumero,
                       CAST(bb.ValorDocumento AS money) AS ValorDocumento,
                       CONVERT(varchar(10), bb.DataVencimento, 103) AS VencimentoDoBoleto,
                       bb.BoletoGUID,
                       bb.LinkBoleto,
                       bb.LinhaDigitavel,
                       CAST(c.Valor AS money) AS ValorReal,
                       CONVERT(varchar(10), c.DataVencimento, 103) AS DataVencimentoReal,
                       '' AS RespostaDeContato,
                       p.UF AS EstadoSacado,
                       m.Nome AS CidadeSacado,
                       c.FormaPagamento AS FormaPagamentoCodigo,
                       CASE c.FormaPagamento
                           WHEN 1 THEN N'BOLETO'
                           WHEN 2 THEN N'CARTÃO DE CRÉDITO / PAGSEGURO'
                           WHEN 5 THEN N'CARTÃO DE CRÉDITO / ASAAS'
                           ELSE N'PAGAMENTO ONLINE'
                       END AS FormaPagamento
                FROM ContasReceber c WITH (NOLOCK)
                INNER JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = c.PessoaID
                LEFT JOIN Municipios m WITH (NOLOCK) ON m.MunicipioID = p.MunicipioID
                OUTER APPLY
                (
                    SELECT TOP 1
                        b.BoletoID,
                        b.NossoNumero,
                        b.ValorDocumento,
                        b.DataVencimento,
                        b.GUID AS BoletoGUID,
                        b.Link AS LinkBoleto,
                        b.LinhaDigitavel
                    FROM Boletos b WITH (NOLOCK)
                    WHERE (b.Cancelado = 0 OR b.Cancelado IS NULL)
                      AND (
                          b.ContaReceberID = c.ContaReceberID
                          OR (c.ContaOrigemID IS NOT NULL AND b.ContaReceberID = c.ContaOrigemID)
                          OR (NULLIF(LTRIM(RTRIM(b.NumeroDocumento)), '') IS NOT NULL AND b.NumeroDocumento = c.NumeroLancamento)
                          OR (
                              b.EmpresaID = c.EmpresaID
                              AND b.PessoaID = c.PessoaID
                              AND CAST(b.DataVencimento AS DATE) = CAST(c.DataVencimento AS DATE)
                              AND ABS(CAST(ISNULL(b.ValorDocumento, 0) AS decimal(18, 2)) - CAST(c.Valor AS decimal(18, 2))) < 0.01
                          )
                      )
                    ORDER BY CASE
                        WHEN b.ContaReceberID = c.ContaReceberID THEN 0
                        WHEN NULLIF(LTRIM(RTRIM(b.NumeroDocumento)), '') IS NOT NULL AND b.NumeroDocumento = c.NumeroLancamento THEN 1
                        WHEN c.ContaOrigemID IS NOT NULL AND b.ContaReceberID = c.ContaOrigemID THEN 2
                        ELSE 3
                    END,
                    b.BoletoID DESC
                ) bb
                WHERE c.EmpresaID = @EmpresaID
                  AND (
                        (@SomenteVencidas = 1 AND CAST(c.DataVencimento AS DATE) < @DataReferencia)
                     OR (@SomenteVencidas = 0 AND CAST(c.DataVencimento AS DATE) = @DataReferencia)
                  )
                  AND c.Status = 0
                  AND ISNULL(c.Quitado, 0) = 0
                  AND ISNULL(c.Cancelado, 0) = 0
                  AND (c.Parcela IS NULL OR c.Parcela <> N'Compra do Sistema')
                  AND c.Valor > 0
                ORDER BY p.RazaoSocial, c.DataVencimento";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", ResolveEmpresaID()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataReferencia", dataReferencia.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SomenteVencidas", somenteVencidas));

            var errorComando = new ErrorComando();
            return _cn.ExecutaSelect(ref errorComando);
        }

        /// <summary>
        /// Marks one receivable as settled and clears its cancellation fields. The "Quitado = 0"
        /// condition makes a call on an already settled row change nothing. The received amount is
        /// the given value when positive, otherwise the row's Valor when positive, otherwise 0.
        /// Example: 0 passed with Valor 120.50 stores 120.50.
        /// </summary>
        public ErrorComando UpdateQuitadoRetorno(int contaReceberId, int quitadoId, DateTime dataQuitado, decimal valorRecebidoRetorno)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                UPDATE ContasReceber
                SET Status = 1,
                    Quitado = 1,
                    QuitadoID = @QuitadoID,
                    DataQuitado = @DataQuitado,
                    ValorRecebidoRetorno = CASE
                        WHEN @ValorRecebidoRetorno > 0 THEN @ValorRecebidoRetorno
                        WHEN Valor > 0 THEN Valor
                        ELSE 0
                    END,
                    Cancelado = 0,
                    CanceladoID = NULL,
                    DataCancelado = NULL
                WHERE ContaReceberID = @ContaReceberID
                  AND Quitado = 0";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", contaReceberId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QuitadoID", quitadoId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataQuitado", dataQuitado));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorRecebidoRetorno", valorRecebidoRetorno));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Loads a person's receivables due in the given year, newest due date first. The IDs are
        /// read first and each is then loaded through SelectByID, one further call per row. Rows
        /// that SelectByID returns as null are skipped. A failed query gives an empty list.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Financeiro.ContasReceber> SelectHistoryByPessoaIDAndYear(long pessoaId, int year)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                SELECT ContaReceberID
                FROM ContasReceber WITH (NOLOCK)
                WHERE PessoaID = @PessoaID
                  AND YEAR(DataVencimento) = @Year
                ORDER BY DataVencimento DESC, ContaReceberID DESC";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Year", year));

            var errorComando = new ErrorComando();
            var dataTable = _cn.ExecutaSelect(ref errorComando);

            var lista = new List<SyriVia.Classes.AcessoDados.Financeiro.ContasReceber>();
            if (errorComando.Success && dataTable != null && dataTable.Rows.Count > 0)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    // The ID is parsed from its text form, and a row whose value does not parse is
                    // skipped.
                    if (int.TryParse(row["ContaReceberID"].ToString(), out var id))
                    {
                        var contaReceber = SelectByID(id);
                        if (contaReceber != null)
                        {
                            lista.Add(contaReceber);
                        }
                    }
                }
            }

            return lista;
        }

        /// <summary>
        /// Returns the distinct due-date years of a person's receivables, newest first, or an empty
        /// list when the query fails or finds nothing.
        /// </summary>
        public List<int> SelectAvailableYearsByPessoaID(long pessoaId)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                SELECT DISTINCT YEAR(DataVencimento) AS Ano
                FROM ContasReceber WITH (NOLOCK)
                WHERE PessoaID = @PessoaID
                ORDER BY Ano DESC";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));

            var errorComando = new ErrorComando();
            var dataTable = _cn.ExecutaSelect(ref errorComando);

            var anos = new List<int>();
            if (errorComando.Success && dataTable != null && dataTable.Rows.Count > 0)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    if (int.TryParse(row["Ano"].ToString(), out var ano))
                    {
                        anos.Add(ano);
                    }
                }
            }

            return anos;
        }
    }
}
