/*
 * Builds and runs the SQL behind a dashboard. Per company, it returns invoice counts, amounts,
 * daily and monthly series and latest-invoice lists for three invoice tables: model 55/65, model
 * 62 and imported 21/22. It also returns company-wide sales and receivables figures for an
 * administrative view. Every public method writes its SQL text and parameters into the one command
 * held by _cn and returns the DataTable from ExecutaSelect, passing the ref ErrorComando through.
 * Shared fragments (status predicates, the model 62 value expression and the plan/API OUTER APPLY
 * builders) are spliced into several queries by interpolation, so editing one changes every query
 * that embeds it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.Home
{
    /// <summary>
    /// Holds one Connection and reuses its command for every query. Because of that, each method
    /// overwrites CommandText and clears Parameters before adding its own. A new method must do the
    /// same, or it runs with text or parameters left over from the previous call.
    /// </summary>
    public class Dashboard
    {
        /// <summary>
        /// A note counts as sent when Enviada is 1, it is not canceled and it has no cancellation
        /// reason. ComErro is not checked here. These predicates refer to alias n, so any query
        /// embedding them must alias its invoice table as n.
        /// </summary>
        private const string SentStatusSql = "n.Enviada = 1 AND ISNULL(n.Cancelado, 0) = 0 AND (n.MotivoCancelamento IS NULL OR n.MotivoCancelamento = '')";
        /// <summary>
        /// A note counts as pending when it is unsent, has no error flag, is not canceled and has
        /// no cancellation reason. A NULL Enviada satisfies neither this nor the sent predicate,
        /// because both compare it directly.
        /// </summary>
        private const string PendingStatusSql = "n.Enviada = 0 AND ISNULL(n.ComErro, 0) = 0 AND ISNULL(n.Cancelado, 0) = 0 AND (n.MotivoCancelamento IS NULL OR n.MotivoCancelamento = '')";
        /// <summary>
        /// Canceled depends only on the Cancelado flag, with NULL read as 0. A canceled note can
        /// therefore also match the sent or pending predicates when its other flags fit them.
        /// </summary>
        private const string CanceledStatusSql = "ISNULL(n.Cancelado, 0) = 1";
        /// <summary>
        /// Rejected covers two cases, both non-canceled. The first is an unsent note with the error
        /// flag set. The second is a note with a non-blank cancellation reason whose Cancelar flag
        /// is 0 and that is not a clean send. A row can match none of the four buckets. For
        /// example, an unsent, error-free note with a reason and Cancelar = 1 fails all of them.
        /// </summary>
        private const string RejectedStatusSql = @"ISNULL(n.Cancelado, 0) = 0 AND (
            (n.Enviada = 0 AND ISNULL(n.ComErro, 0) = 1)
            OR (ISNULL(n.Cancelar, 0) = 0 AND ISNULL(n.MotivoCancelamento, '') <> '' AND NOT (n.Enviada = 1 AND ISNULL(n.ComErro, 0) = 0))
        )";
        /// <summary>
        /// Valor da NF 62: soma dos itens mais a diferença entre Total_NF e Total_Prod_Serv ou, caso não existam itens, o Total_NF do cabeçalho.
        /// </summary>
        private const string Modelo62TotalValueSql = @"
            ISNULL(
                CASE
                    WHEN totaisItens.QuantidadeItens > 0 THEN
                        totaisItens.TotalProdutos
                        + (ISNULL(t.Total_NF, 0) - ISNULL(t.Total_Prod_Serv, 0))
                    ELSE t.Total_NF
                END,
                0
            )";
        /// <summary>
        /// Per-note item totals for model 62, joined with OUTER APPLY so notes without items still
        /// appear. For such notes QuantidadeItens is 0 and TotalProdutos is NULL, which is what
        /// makes Modelo62TotalValueSql fall back to Total_NF. Each item value is rounded to 2
        /// decimals before summing, so the total matches the sum of the displayed item amounts. The
        /// fragment correlates on n.NotaFiscalID and names its result totaisItens.
        /// </summary>
        private const string Modelo62ItemsApplySql = @"
            OUTER APPLY (
                SELECT
                    COUNT_BIG(1) AS QuantidadeItens,
                    SUM(ROUND(ISNULL(i.ValorTotal, 0), 2)) AS TotalProdutos
                FROM NFModelo62_Itens i WITH (NOLOCK)
                WHERE i.NotaFiscalID = n.NotaFiscalID
            ) totaisItens";

        /// <summary>
        /// The single connection wrapper whose ComandoSQL and ExecutaSelect every query uses. Each
        /// Dashboard instance owns its own.
        /// </summary>
        readonly Connection _cn;
        public Dashboard()
        {
            // A new Connection is made per Dashboard, so two instances never share a command
            // object.
            _cn = new Connection();
        }

        /// <summary>
        /// Doubles every single quote so that SQL text can be placed inside an N'...' literal for
        /// dynamic SQL. For example, 'NF2122' becomes ''NF2122''. A null input becomes an empty
        /// string instead of throwing.
        /// </summary>
        private static string EscapeSqlLiteral(string sql) => (sql ?? string.Empty).Replace("'", "''");

        /// <summary>
        /// Returns an OUTER APPLY named planos that collapses all EmpresasPlanos rows of the
        /// company given by empresaAlias into one row. empresaAlias must be the alias of the outer
        /// Empresas table.
        /// </summary>
        private static string GetEmpresasPlanosApplySql(string empresaAlias)
        {
            // Each plan family is recognized either by its trimmed, upper-cased TipoPlano text or
            // by its PlanoID. Tem is 1 if any row matches, Quantidade takes the largest quantity
            // and Valor sums the values. For example, two NFE55 rows with quantities 100 and 500
            // and values 50 and 80 give TemPlano55 1, QuantidadePlano55 500 and ValorPlano55 130.
            // ValorTotalPlanos sums every plan row, including rows that match no family. A company
            // with no plan rows yields all NULLs, which callers wrap in ISNULL.
            return $@"
                OUTER APPLY (
                    SELECT
                        MAX(CASE WHEN (UPPER(LTRIM(RTRIM(ISNULL(ep.TipoPlano, '')))) = 'NF2122' OR ep.PlanoID = 1) THEN 1 ELSE 0 END) AS TemPlano2122,
                        MAX(CASE WHEN (UPPER(LTRIM(RTRIM(ISNULL(ep.TipoPlano, '')))) = 'NF2122' OR ep.PlanoID = 1) THEN ISNULL(ep.Quantidade, 0) ELSE 0 END) AS QuantidadePlano2122,
                        SUM(CASE WHEN (UPPER(LTRIM(RTRIM(ISNULL(ep.TipoPlano, '')))) = 'NF2122' OR ep.PlanoID = 1) THEN ISNULL(ep.Valor, 0) ELSE 0 END) AS ValorPlano2122,
                        MAX(CASE WHEN (UPPER(LTRIM(RTRIM(ISNULL(ep.TipoPlano, '')))) IN ('NFE55', 'NFE5565') OR ep.PlanoID = 2) THEN 1 ELSE 0 END) AS TemPlano55,
                        MAX(CASE WHEN (UPPER(LTRIM(RTRIM(ISNULL(ep.TipoPlano, '')))) IN ('NFE55', 'NFE5565') OR ep.PlanoID = 2) THEN ISNULL(ep.Quantidade, 0) ELSE 0 END) AS QuantidadePlano55,
                        SUM(CASE WHEN (UPPER(LTRIM(RTRIM(ISNULL(ep.TipoPlano, '')))) IN ('NFE55', 'NFE5565') OR ep.PlanoID = 2) THEN ISNULL(ep.Valor, 0) ELSE 0 END) AS ValorPlano55,
                        MAX(CASE WHEN (UPPER(LTRIM(RTRIM(ISNULL(ep.TipoPlano, '')))) = 'NFE62' OR ep.PlanoID = 3) THEN 1 ELSE 0 END) AS TemPlano62,
                        MAX(CASE WHEN (UPPER(LTRIM(RTRIM(ISNULL(ep.TipoPlano, '')))) = 'NFE62' OR ep.PlanoID = 3) THEN ISNULL(ep.Quantidade, 0) ELSE 0 END) AS QuantidadePlano62,
                        SUM(CASE WHEN (UPPER(LTRIM(RTRIM(ISNULL(ep.TipoPlano, '')))) = 'NFE62' OR ep.PlanoID = 3) THEN ISNULL(ep.Valor, 0) ELSE 0 END) AS ValorPlano62,
                        MAX(CASE WHEN (UPPER(LTRIM(RTRIM(ISNULL(ep.TipoPlano, '')))) = 'NFFATURA' OR ep.PlanoID = 4) THEN 1 ELSE 0 END) AS TemPlanoNotaFatura,
                        MAX(CASE WHEN (UPPER(LTRIM(RTRIM(ISNULL(ep.TipoPlano, '')))) = 'NFFATURA' OR ep.PlanoID = 4) THEN ISNULL(ep.Quantidade, 0) ELSE 0 END) AS QuantidadePlanoNotaFatura,
                        SUM(CASE WHEN (UPPER(LTRIM(RTRIM(ISNULL(ep.TipoPlano, '')))) = 'NFFATURA' OR ep.PlanoID = 4) THEN ISNULL(ep.Valor, 0) ELSE 0 END) AS ValorPlanoNotaFatura,
                        SUM(ISNULL(ep.Valor, 0)) AS ValorTotalPlanos
                    FROM EmpresasPlanos ep WITH (NOLOCK)
                    WHERE ep.EmpresaID = {empresaAlias}.EmpresaID
                ) planos";
        }

        /// <summary>
        /// Returns an OUTER APPLY named apis with the company's active API subscriptions: whether
        /// any exist, their summed value and a comma-separated list of their names. As with the
        /// plans builder, empresaAlias must be the outer Empresas alias.
        /// </summary>
        private static string GetEmpresasPlanosApisApplySql(string empresaAlias)
        {
            // The name list is built with FOR XML PATH. TYPE together with .value() turns the XML
            // back into plain text, so characters such as & are not returned as entities. STUFF
            // then removes the first two characters, the leading ", ", so ", A, B" becomes "A, B".
            // Blank names are skipped, and DISTINCT drops repeated names. No ORDER BY is given, so
            // the order of the names is not fixed.
            return $@"
                OUTER APPLY (
                    SELECT
                        MAX(CASE WHEN ea.Ativo = 1 THEN 1 ELSE 0 END) AS TemApi,
                        SUM(CASE WHEN ea.Ativo = 1 THEN ISNULL(ea.Valor, 0) ELSE 0 END) AS ValorTotalApis,
                        STUFF((
                            SELECT DISTINCT ', ' + LTRIM(RTRIM(ISNULL(pa2.Nome, '')))
                            FROM EmpresasPlanosAPIs ea2 WITH (NOLOCK)
                            INNER JOIN PlanosAPIs pa2 WITH (NOLOCK) ON pa2.PlanoAPIID = ea2.PlanoAPIID
                            WHERE ea2.EmpresaID = {empresaAlias}.EmpresaID
                              AND ea2.Ativo = 1
                              AND LTRIM(RTRIM(ISNULL(pa2.Nome, ''))) <> ''
                            FOR XML PATH(''), TYPE
                        ).value('.', 'NVARCHAR(MAX)'), 1, 2, '') AS DescricaoApis
                    FROM EmpresasPlanosAPIs ea WITH (NOLOCK)
                    WHERE ea.EmpresaID = {empresaAlias}.EmpresaID
                ) apis";
        }

        /// <summary>
        /// Returns one row with two counts and two flags. The counts are notes with TipoAmbiente 1
        /// in each of models 55 and 62. TemProducao is 1 if either table has a TipoAmbiente 1 note,
        /// and TemHomologacao is 1 if either has a TipoAmbiente 2 note. A NULL TipoAmbiente is read
        /// as 0, so such notes count toward nothing.
        /// </summary>
        public DataTable SelectAmbiente55e62Flags(long empresaId, ref ErrorComando retorno)
        {
            // EXISTS stops at the first matching row, so the two flags do not need full counts.
            // The counts are still computed separately for production.
            _cn.ComandoSQL.CommandText = @"
                SELECT
                    (
                        SELECT COUNT(1) FROM NFModelo5565 n WITH (NOLOCK)
                        WHERE n.EmpresaID = @EmpresaID AND ISNULL(n.TipoAmbiente, 0) = 1
                    ) AS QuantidadeProducao55,
                    (
                        SELECT COUNT(1) FROM NFModelo62 n WITH (NOLOCK)
                        WHERE n.EmpresaID = @EmpresaID AND ISNULL(n.TipoAmbiente, 0) = 1
                    ) AS QuantidadeProducao62,
                    CASE WHEN EXISTS (
                        SELECT 1 FROM NFModelo5565 n WITH (NOLOCK)
                        WHERE n.EmpresaID = @EmpresaID AND ISNULL(n.TipoAmbiente, 0) = 1
                    ) OR EXISTS (
                        SELECT 1 FROM NFModelo62 n WITH (NOLOCK)
                        WHERE n.EmpresaID = @EmpresaID AND ISNULL(n.TipoAmbiente, 0) = 1
                    ) THEN 1 ELSE 0 END AS TemProducao,
                    CASE WHEN EXISTS (
                        SELECT 1 FROM NFModelo5565 n WITH (NOLOCK)
                        WHERE n.EmpresaID = @EmpresaID AND ISNULL(n.TipoAmbiente, 0) = 2
                    ) OR EXISTS (
                        SELECT 1 FROM NFModelo62 n WITH (NOLOCK)
                        WHERE n.EmpresaID = @EmpresaID AND ISNULL(n.TipoAmbiente, 0) = 2
                    ) THEN 1 ELSE 0 END AS TemHomologacao";

            // Clearing comes first because the shared command still holds the previous query's
            // parameters.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Lists the distinct emission years of model 55/65 notes for the company, skipping notes
        /// without DataEmissao. There is no ORDER BY, so callers that need sorted years must sort
        /// them.
        /// </summary>
        public DataTable SelectYearsModelo55(long empresaId, int? tipoAmbiente, ref ErrorComando retorno)
        {
            _cn.ComandoSQL.CommandText = @"
                SELECT DISTINCT YEAR(n.DataEmissao) AS Ano
                FROM NFModelo5565 n WITH (NOLOCK)
                WHERE n.EmpresaID = @EmpresaID AND n.DataEmissao IS NOT NULL
                AND (@TipoAmbiente IS NULL OR n.TipoAmbiente = @TipoAmbiente)";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            // A null tipoAmbiente becomes DBNull. That makes "@TipoAmbiente IS NULL" true and
            // disables the environment filter. Any other value keeps only notes whose TipoAmbiente
            // equals it, which leaves out notes with NULL TipoAmbiente.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", (object)tipoAmbiente ?? DBNull.Value));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Same as SelectYearsModelo55 but reads NFModelo62. Both take the same optional
        /// environment filter.
        /// </summary>
        public DataTable SelectYearsModelo62(long empresaId, int? tipoAmbiente, ref ErrorComando retorno)
        {
            _cn.ComandoSQL.CommandText = @"
                SELECT DISTINCT YEAR(n.DataEmissao) AS Ano
                FROM NFModelo62 n WITH (NOLOCK)
                WHERE n.EmpresaID = @EmpresaID AND n.DataEmissao IS NOT NULL
                AND (@TipoAmbiente IS NULL OR n.TipoAmbiente = @TipoAmbiente)";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", (object)tipoAmbiente ?? DBNull.Value));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Years for imported 21/22 notes. This table is queried without an environment filter and
        /// without a table alias.
        /// </summary>
        public DataTable SelectYearsModelo2122(long empresaId, ref ErrorComando retorno)
        {
            _cn.ComandoSQL.CommandText = @"
                SELECT DISTINCT YEAR(DataEmissao) AS Ano
                FROM NFModelo2122_Importada WITH (NOLOCK)
                WHERE EmpresaID = @EmpresaID AND DataEmissao IS NOT NULL";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Returns one row per requested model that has at least one note for the company, with
        /// Modelo set to '55', '62' or '21/22'. The result therefore has zero to three rows. Dates
        /// and environment are not considered.
        /// </summary>
        public DataTable SelectExistingInvoiceModels(long empresaId, bool include55, bool include62, bool include2122, ref ErrorComando retorno)
        {
            System.Collections.Generic.List<string> selects = new System.Collections.Generic.List<string>();

            if (include55)
            {
                selects.Add(@"
                    SELECT '55' AS Modelo
                    WHERE EXISTS (
                        SELECT 1
                        FROM NFModelo5565 n WITH (NOLOCK)
                        WHERE n.EmpresaID = @EmpresaID
                    )");
            }

            if (include62)
            {
                selects.Add(@"
                    SELECT '62' AS Modelo
                    WHERE EXISTS (
                        SELECT 1
                        FROM NFModelo62 n WITH (NOLOCK)
                        WHERE n.EmpresaID = @EmpresaID
                    )");
            }

            if (include2122)
            {
                selects.Add(@"
                    SELECT '21/22' AS Modelo
                    WHERE EXISTS (
                        SELECT 1
                        FROM NFModelo2122_Importada WITH (NOLOCK)
                        WHERE EmpresaID = @EmpresaID
                    )");
            }

            // With no model requested, an empty DataTable with no columns is returned and the
            // database is not queried.
            if (selects.Count == 0)
            {
                return new DataTable();
            }

            // Joining with UNION ALL between pieces also works for a single piece, which then runs
            // as a plain SELECT.
            _cn.ComandoSQL.CommandText = string.Join(Environment.NewLine + "UNION ALL" + Environment.NewLine, selects);

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Returns a single row with counts and Total_NF sums for the four status buckets of model
        /// 55/65 notes issued between start and end, with both days included. If no note matches,
        /// every column is NULL rather than 0, because SUM over no rows returns NULL.
        /// </summary>
        public DataTable SelectCardMetricsModelo55(long empresaId, DateTime start, DateTime end, int? tipoAmbiente, ref ErrorComando retorno)
        {
            // The column is cast to datetime2 and compared against [@Start, @End + 1 day). This
            // keeps notes stamped at any time of the end day. For example, with start and end both
            // the 10th of a month, the query takes notes from the 10th at 00:00 up to, but not
            // including, the 11th at 00:00. A note without a totals row still counts, with amount
            // 0.
            _cn.ComandoSQL.CommandText = $@"
                SELECT
                    SUM(CASE WHEN {SentStatusSql} THEN 1 ELSE 0 END) AS Sent,
                    SUM(CASE WHEN {PendingStatusSql} THEN 1 ELSE 0 END) AS Pending,
                    SUM(CASE WHEN {CanceledStatusSql} THEN 1 ELSE 0 END) AS Canceled,
                    SUM(CASE WHEN {RejectedStatusSql} THEN 1 ELSE 0 END) AS Rejected,
                    SUM(CASE WHEN {SentStatusSql} THEN ISNULL(t.Total_NF, 0) ELSE 0 END) AS SentAmount,
                    SUM(CASE WHEN {PendingStatusSql} THEN ISNULL(t.Total_NF, 0) ELSE 0 END) AS PendingAmount,
                    SUM(CASE WHEN {CanceledStatusSql} THEN ISNULL(t.Total_NF, 0) ELSE 0 END) AS CanceledAmount,
                    SUM(CASE WHEN {RejectedStatusSql} THEN ISNULL(t.Total_NF, 0) ELSE 0 END) AS RejectedAmount
                FROM NFModelo5565 n WITH (NOLOCK)
                LEFT JOIN NFModelo5565_Totais t WITH (NOLOCK) ON t.NotaFiscalID = n.NotaFiscalID
                WHERE n.EmpresaID = @EmpresaID
                AND CAST(n.DataEmissao AS datetime2) >= @Start
                AND CAST(n.DataEmissao AS datetime2) < DATEADD(DAY, 1, @End)
                AND (@TipoAmbiente IS NULL OR n.TipoAmbiente = @TipoAmbiente)";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            // Only the date part is sent, so any time-of-day in start or end has no effect on the
            // range.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", (object)tipoAmbiente ?? DBNull.Value));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Same counts and buckets as the model 55 method, but the amounts use the model 62 value
        /// expression. That expression needs both the t join and the totaisItens apply.
        /// </summary>
        public DataTable SelectCardMetricsModelo62(long empresaId, DateTime start, DateTime end, int? tipoAmbiente, ref ErrorComando retorno)
        {
            // For each note, the value is its item total plus the difference between the header's
            // Total_NF and Total_Prod_Serv. For example, items summing to 100.00, Total_NF 110 and
            // Total_Prod_Serv 100 give 100 + (110 − 100) = 110. A note with no items falls back to
            // Total_NF.
            _cn.ComandoSQL.CommandText = $@"
                SELECT
                    SUM(CASE WHEN {SentStatusSql} THEN 1 ELSE 0 END) AS Sent,
                    SUM(CASE WHEN {PendingStatusSql} THEN 1 ELSE 0 END) AS Pending,
                    SUM(CASE WHEN {CanceledStatusSql} THEN 1 ELSE 0 END) AS Canceled,
                    SUM(CASE WHEN {RejectedStatusSql} THEN 1 ELSE 0 END) AS Rejected,
                    SUM(CASE WHEN {SentStatusSql} THEN {Modelo62TotalValueSql} ELSE 0 END) AS SentAmount,
                    SUM(CASE WHEN {PendingStatusSql} THEN {Modelo62TotalValueSql} ELSE 0 END) AS PendingAmount,
                    SUM(CASE WHEN {CanceledStatusSql} THEN {Modelo62TotalValueSql} ELSE 0 END) AS CanceledAmount,
                    SUM(CASE WHEN {RejectedStatusSql} THEN {Modelo62TotalValueSql} ELSE 0 END) AS RejectedAmount
                FROM NFModelo62 n WITH (NOLOCK)
                LEFT JOIN NFModelo62_Totais t WITH (NOLOCK) ON t.NotaFiscalID = n.NotaFiscalID
                {Modelo62ItemsApplySql}
                WHERE n.EmpresaID = @EmpresaID
                AND CAST(n.DataEmissao AS datetime2) >= @Start
                AND CAST(n.DataEmissao AS datetime2) < DATEADD(DAY, 1, @End)
                AND (@TipoAmbiente IS NULL OR n.TipoAmbiente = @TipoAmbiente)";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", (object)tipoAmbiente ?? DBNull.Value));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Imported 21/22 notes have only two states here: not canceled, reported as Sent, and
        /// canceled. There are no Pending or Rejected columns, so callers that read those for other
        /// models must not expect them in this result.
        /// </summary>
        public DataTable SelectCardMetricsModelo2122(long empresaId, DateTime start, DateTime end, ref ErrorComando retorno)
        {
            // Each note's amount is the sum of quantity times unit price over its items, with NULL
            // factors read as 0. For example, items of 2 × 15 and 1 × 40 give 70. A note with no
            // items contributes 0 to the amount but still 1 to the count.
            _cn.ComandoSQL.CommandText = @"
                SELECT
                    SUM(CASE WHEN ISNULL(n.Cancelado, 0) = 0 THEN 1 ELSE 0 END) AS Sent,
                    SUM(CASE WHEN ISNULL(n.Cancelado, 0) = 1 THEN 1 ELSE 0 END) AS Canceled,
                    SUM(CASE WHEN ISNULL(n.Cancelado, 0) = 0 THEN ISNULL(totaisItens.TotalNota, 0) ELSE 0 END) AS SentAmount,
                    SUM(CASE WHEN ISNULL(n.Cancelado, 0) = 1 THEN ISNULL(totaisItens.TotalNota, 0) ELSE 0 END) AS CanceledAmount
                FROM NFModelo2122_Importada n WITH (NOLOCK)
                OUTER APPLY (
                    SELECT SUM(ISNULL(nf_i.QtdeContratada, 0) * ISNULL(nf_i.ValorUnit, 0)) AS TotalNota
                    FROM NFModelo2122_Importada_Itens nf_i WITH (NOLOCK)
                    WHERE nf_i.NotaFiscalID = n.NotaFiscalID
                ) totaisItens
                WHERE n.EmpresaID = @EmpresaID
                AND CAST(n.DataEmissao AS datetime2) >= @Start
                AND CAST(n.DataEmissao AS datetime2) < DATEADD(DAY, 1, @End)";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end.Date));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Counts model 55/65 notes per day of the month. Only notes in the given year and month
        /// and inside the start–end range are kept, so a range that spans two months yields only
        /// the days in that month. Days without notes are absent rather than returned as 0, and
        /// rows are not ordered.
        /// </summary>
        public DataTable SelectIssuedByDayModelo55(long empresaId, int year, int month, DateTime start, DateTime end, int? tipoAmbiente, ref ErrorComando retorno)
        {
            _cn.ComandoSQL.CommandText = @"
                SELECT DAY(n.DataEmissao) AS Dia, COUNT(*) AS Total
                FROM NFModelo5565 n WITH (NOLOCK)
                WHERE n.EmpresaID = @EmpresaID AND YEAR(n.DataEmissao) = @Year AND MONTH(n.DataEmissao) = @Month
                AND CAST(n.DataEmissao AS datetime2) >= @Start 
                AND CAST(n.DataEmissao AS datetime2) < DATEADD(DAY, 1, @End)
                AND (@TipoAmbiente IS NULL OR n.TipoAmbiente = @TipoAmbiente)
                GROUP BY DAY(n.DataEmissao)";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Year", year));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Month", month));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", (object)tipoAmbiente ?? DBNull.Value));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Same daily series as the model 55 method, for NFModelo62. Filtering and omission of
        /// empty days are the same.
        /// </summary>
        public DataTable SelectIssuedByDayModelo62(long empresaId, int year, int month, DateTime start, DateTime end, int? tipoAmbiente, ref ErrorComando retorno)
        {
            _cn.ComandoSQL.CommandText = @"
                SELECT DAY(n.DataEmissao) AS Dia, COUNT(*) AS Total
                FROM NFModelo62 n WITH (NOLOCK)
                WHERE n.EmpresaID = @EmpresaID AND YEAR(n.DataEmissao) = @Year AND MONTH(n.DataEmissao) = @Month
                AND CAST(n.DataEmissao AS datetime2) >= @Start 
                AND CAST(n.DataEmissao AS datetime2) < DATEADD(DAY, 1, @End)
                AND (@TipoAmbiente IS NULL OR n.TipoAmbiente = @TipoAmbiente)
                GROUP BY DAY(n.DataEmissao)";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Year", year));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Month", month));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", (object)tipoAmbiente ?? DBNull.Value));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Daily series for imported 21/22 notes. No environment filter is applied, and notes
        /// without DataEmissao drop out because YEAR and MONTH of NULL match nothing.
        /// </summary>
        public DataTable SelectIssuedByDayModelo2122(long empresaId, int year, int month, DateTime start, DateTime end, ref ErrorComando retorno)
        {
            _cn.ComandoSQL.CommandText = @"
                SELECT DAY(DataEmissao) AS Dia, COUNT(*) AS Total
                FROM NFModelo2122_Importada WITH (NOLOCK)
                WHERE EmpresaID = @EmpresaID AND YEAR(DataEmissao) = @Year AND MONTH(DataEmissao) = @Month
                AND CAST(DataEmissao AS datetime2) >= @Start 
                AND CAST(DataEmissao AS datetime2) < DATEADD(DAY, 1, @End)
                GROUP BY DAY(DataEmissao)";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Year", year));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Month", month));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end.Date));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Counts model 55/65 notes per month number (Periodo, 1 to 12) within the given year,
        /// limited to the start–end range. Months without notes are left out.
        /// </summary>
        public DataTable SelectIssuedByMonthModelo55(long empresaId, int year, DateTime start, DateTime end, int? tipoAmbiente, ref ErrorComando retorno)
        {
            _cn.ComandoSQL.CommandText = @"
                SELECT MONTH(n.DataEmissao) AS Periodo, COUNT(*) AS Total
                FROM NFModelo5565 n WITH (NOLOCK)
                WHERE n.EmpresaID = @EmpresaID AND YEAR(n.DataEmissao) = @Year
                AND CAST(n.DataEmissao AS datetime2) >= @Start 
                AND CAST(n.DataEmissao AS datetime2) < DATEADD(DAY, 1, @End)
                AND (@TipoAmbiente IS NULL OR n.TipoAmbiente = @TipoAmbiente)
                GROUP BY MONTH(n.DataEmissao)";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Year", year));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", (object)tipoAmbiente ?? DBNull.Value));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Monthly series for model 62, with the same year and range limits as the model 55
        /// version.
        /// </summary>
        public DataTable SelectIssuedByMonthModelo62(long empresaId, int year, DateTime start, DateTime end, int? tipoAmbiente, ref ErrorComando retorno)
        {
            _cn.ComandoSQL.CommandText = @"
                SELECT MONTH(n.DataEmissao) AS Periodo, COUNT(*) AS Total
                FROM NFModelo62 n WITH (NOLOCK)
                WHERE n.EmpresaID = @EmpresaID AND YEAR(n.DataEmissao) = @Year
                AND CAST(n.DataEmissao AS datetime2) >= @Start 
                AND CAST(n.DataEmissao AS datetime2) < DATEADD(DAY, 1, @End)
                AND (@TipoAmbiente IS NULL OR n.TipoAmbiente = @TipoAmbiente)
                GROUP BY MONTH(n.DataEmissao)";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Year", year));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", (object)tipoAmbiente ?? DBNull.Value));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Monthly series for imported 21/22 notes, with no environment filter.
        /// </summary>
        public DataTable SelectIssuedByMonthModelo2122(long empresaId, int year, DateTime start, DateTime end, ref ErrorComando retorno)
        {
            _cn.ComandoSQL.CommandText = @"
                SELECT MONTH(DataEmissao) AS Periodo, COUNT(*) AS Total
                FROM NFModelo2122_Importada WITH (NOLOCK)
                WHERE EmpresaID = @EmpresaID AND YEAR(DataEmissao) = @Year
                AND CAST(DataEmissao AS datetime2) >= @Start 
                AND CAST(DataEmissao AS datetime2) < DATEADD(DAY, 1, @End)
                GROUP BY MONTH(DataEmissao)";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Year", year));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end.Date));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Total model 55/65 notes in the range. Unlike the SUM-based card metrics, COUNT(*)
        /// returns 0 rather than NULL when nothing matches.
        /// </summary>
        public DataTable SelectTypeTotalsModelo55(long empresaId, DateTime start, DateTime end, int? tipoAmbiente, ref ErrorComando retorno)
        {
            _cn.ComandoSQL.CommandText = @"
                SELECT COUNT(*) AS Total
                FROM NFModelo5565 n WITH (NOLOCK)
                WHERE n.EmpresaID = @EmpresaID
                AND CAST(n.DataEmissao AS datetime2) >= @Start 
                AND CAST(n.DataEmissao AS datetime2) < DATEADD(DAY, 1, @End)
                AND (@TipoAmbiente IS NULL OR n.TipoAmbiente = @TipoAmbiente)";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", (object)tipoAmbiente ?? DBNull.Value));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Total model 62 notes in the range, optionally limited to one environment.
        /// </summary>
        public DataTable SelectTypeTotalsModelo62(long empresaId, DateTime start, DateTime end, int? tipoAmbiente, ref ErrorComando retorno)
        {
            _cn.ComandoSQL.CommandText = @"
                SELECT COUNT(*) AS Total
                FROM NFModelo62 n WITH (NOLOCK)
                WHERE n.EmpresaID = @EmpresaID
                AND CAST(n.DataEmissao AS datetime2) >= @Start 
                AND CAST(n.DataEmissao AS datetime2) < DATEADD(DAY, 1, @End)
                AND (@TipoAmbiente IS NULL OR n.TipoAmbiente = @TipoAmbiente)";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", (object)tipoAmbiente ?? DBNull.Value));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Total imported 21/22 notes in the range. Notes without DataEmissao never satisfy the
        /// range.
        /// </summary>
        public DataTable SelectTypeTotalsModelo2122(long empresaId, DateTime start, DateTime end, ref ErrorComando retorno)
        {
            _cn.ComandoSQL.CommandText = @"
                SELECT COUNT(*) AS Total
                FROM NFModelo2122_Importada WITH (NOLOCK)
                WHERE EmpresaID = @EmpresaID 
                AND CAST(DataEmissao AS datetime2) >= @Start 
                AND CAST(DataEmissao AS datetime2) < DATEADD(DAY, 1, @End)";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end.Date));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Counts distinct active people registered under the company. The count has no date limit
        /// and does not depend on any invoice table.
        /// </summary>
        public DataTable SelectTotalClients(long empresaId, ref ErrorComando retorno)
        {
            _cn.ComandoSQL.CommandText = @"
                SELECT COUNT(DISTINCT PessoaID) AS Total
                FROM Pessoas WITH (NOLOCK)
                WHERE EmpresaID = @EmpresaID AND Ativo = 1";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Counts how many distinct recipient documents appear on the company's notes in the range,
        /// across the requested models. A document found in more than one model counts once. Each
        /// document is passed through dbo.fn_FiltraNumeros before comparison, so differently
        /// formatted forms of the same document can merge into one. The 21/22 part reads CNPJCPF
        /// from the note itself and is not filtered by environment.
        /// </summary>
        public DataTable SelectClientsWithInvoices(long empresaId, DateTime start, DateTime end, bool include55, bool include62, bool include2122, int? tipoAmbiente, ref ErrorComando retorno)
        {
            StringBuilder queryUsages = new StringBuilder();

            if (include55)
            {
                queryUsages.AppendLine(@"
                    SELECT dbo.fn_FiltraNumeros(ISNULL(d.CNPJCPF, '')) AS Documento
                    FROM NFModelo5565 n WITH (NOLOCK)
                    INNER JOIN NFModelo5565_Destinatario d WITH (NOLOCK) ON d.NotaFiscalID = n.NotaFiscalID
                    WHERE n.EmpresaID = @EmpresaID
                    AND CAST(n.DataEmissao AS datetime2) >= @Start 
                    AND CAST(n.DataEmissao AS datetime2) < DATEADD(DAY, 1, @End)
                    AND ISNULL(d.CNPJCPF, '') <> ''
                    AND (@TipoAmbiente IS NULL OR n.TipoAmbiente = @TipoAmbiente)");
            }

            if (include62)
            {
                // UNION ALL is written only when an earlier piece exists. This way the first
                // appended piece never starts with a dangling operator.
                if (queryUsages.Length > 0) queryUsages.AppendLine("UNION ALL");
                queryUsages.AppendLine(@"
                    SELECT dbo.fn_FiltraNumeros(ISNULL(d.CNPJCPF, '')) AS Documento
                    FROM NFModelo62 n WITH (NOLOCK)
                    INNER JOIN NFModelo62_Destinatario d WITH (NOLOCK) ON d.NotaFiscalID = n.NotaFiscalID
                    WHERE n.EmpresaID = @EmpresaID 
                    AND CAST(n.DataEmissao AS datetime2) >= @Start 
                    AND CAST(n.DataEmissao AS datetime2) < DATEADD(DAY, 1, @End)
                    AND ISNULL(d.CNPJCPF, '') <> ''
                    AND (@TipoAmbiente IS NULL OR n.TipoAmbiente = @TipoAmbiente)");
            }

            if (include2122)
            {
                if (queryUsages.Length > 0) queryUsages.AppendLine("UNION ALL");
                queryUsages.AppendLine(@"
                    SELECT dbo.fn_FiltraNumeros(ISNULL(CNPJCPF, '')) AS Documento
                    FROM NFModelo2122_Importada n WITH (NOLOCK)
                    WHERE n.EmpresaID = @EmpresaID AND ISNULL(n.CNPJCPF, '') <> ''
                    AND CAST(DataEmissao AS datetime2) >= @Start 
                    AND CAST(DataEmissao AS datetime2) < DATEADD(DAY, 1, @End)");
            }

            // With no model requested, the builder is empty, and an empty DataTable is returned
            // without a query.
            if (queryUsages.Length == 0)
            {
                return new DataTable();
            }

            // The outer filter drops documents that come out empty after dbo.fn_FiltraNumeros.
            // COUNT(DISTINCT) then removes repeats across all pieces, because UNION ALL itself
            // keeps duplicates.
            string query = $@"
        
                SELECT COUNT(DISTINCT Documento) AS ClientesComNotas
                FROM (
                    {queryUsages.ToString()}
                ) AS CombinedResults
                WHERE ISNULL(Documento, '') <> ''
            ";

            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", (object)tipoAmbiente ?? DBNull.Value));

            return _cn.ExecutaSelect(ref retorno);
        }

        public DataTable SelectLatestInvoices(long empresaId, DateTime start, DateTime end, bool include55, bool include62, bool include2122, int? tipoAmbiente, ref ErrorComando retorno)
        {
            System.Collections.Generic.List<string> unions = new System.Collections.Generic.List<string>();

            if (include55)
            {
                // The status CASE is checked top-down, so a canceled note is labeled Cancelada
                // even if it was sent. A note that is neither canceled, cleanly sent nor flagged
                // with an error is labeled Pendente. These labels do not use the four status
                // predicates above, so a note's label here can differ from the card bucket it is
                // counted in.
                unions.Add(@"
                SELECT Numero, Data, Destinatario, Modelo, Valor, Status
                FROM (
                    SELECT TOP (@PerModelLimit)
                        CAST(n.Numero AS VARCHAR(30)) AS Numero,
                        n.DataEmissao AS Data,
                        ISNULL(d.Razao, '') AS Destinatario,
                        '55' AS Modelo,
                        ISNULL(t.Total_NF, 0) AS Valor,
                        CASE
                            WHEN ISNULL(n.Cancelado, 0) = 1 THEN 'Cancelada'
                            WHEN n.Enviada = 1 AND ISNULL(n.ComErro, 0) = 0 THEN 'Enviada'
                            WHEN ISNULL(n.ComErro, 0) = 1 THEN 'Rejeitada'
                            ELSE 'Pendente'
                        END AS Status
                    FROM NFModelo5565 n WITH (NOLOCK)
                    LEFT JOIN NFModelo5565_Destinatario d WITH (NOLOCK) ON d.NotaFiscalID = n.NotaFiscalID
                    LEFT JOIN NFModelo5565_Totais t WITH (NOLOCK) ON t.NotaFiscalID = n.NotaFiscalID
                    WHERE n.EmpresaID = @EmpresaID
                    AND CAST(n.DataEmissao AS datetime2) >= @Start
                    AND CAST(n.DataEmissao AS datetime2) < DATEADD(DAY, 1, @End)
                    AND (@TipoAmbiente IS NULL OR n.TipoAmbiente = @TipoAmbiente)
                    ORDER BY n.DataEmissao DESC, n.Numero DESC
                ) nf55");
            }

            if (include62)
            {
                unions.Add(@"
                SELECT Numero, Data, Destinatario, Modelo, Valor, Status
                FROM (
                    SELECT TOP (@PerModelLimit)
                        CAST(n.NumeroNF AS VARCHAR(30)) AS Numero,
                        n.DataEmissao AS Data,
                        ISNULL(d.Razao, '') AS Destinatario,
                        '62' AS Modelo,
                        ISNULL(t.Total_NF, 0) AS Valor,
                        CASE
                            WHEN ISNULL(n.Cancelado, 0) = 1 THEN 'Cancelada'
                            WHEN n.Enviada = 1 AND ISNULL(n.ComErro, 0) = 0 THEN 'Enviada'
                            WHEN ISNULL(n.ComErro, 0) = 1 THEN 'Rejeitada'
                            ELSE 'Pendente'
                        END AS Status
                    FROM NFModelo62 n WITH (NOLOCK)
                    LEFT JOIN NFModelo62_Destinatario d WITH (NOLOCK) ON d.NotaFiscalID = n.NotaFiscalID
                    LEFT JOIN NFModelo62_Totais t WITH (NOLOCK) ON t.NotaFiscalID = n.NotaFiscalID
                    WHERE n.EmpresaID = @EmpresaID
                    AND CAST(n.DataEmissao AS datetime2) >= @Start
                    AND CAST(n.DataEmissao AS datetime2) < DATEADD(DAY, 1, @End)
                    AND (@TipoAmbiente IS NULL OR n.TipoAmbiente = @TipoAmbiente)
                    ORDER BY n.DataEmissao DESC, n.NumeroNF DESC
                ) nf62");
            }

            // For imported notes, the date falls back to DataCadastro when DataEmissao is NULL, in
            // the columns, the range filter and the ordering alike. The status is only Cancelada
            // or Enviada. Valor has no ISNULL, so a note without items returns NULL.
            if (include2122)
            {
                unions.Add(@"
                SELECT Numero, Data, Destinatario, Modelo, Valor, Status
                FROM (
                    SELECT TOP (@PerModelLimit)
                        ISNULL(n.Numero, '') AS Numero,
                        ISNULL(n.DataEmissao, n.DataCadastro) AS Data,
                        ISNULL(n.RazaoSocial, '') AS Destinatario,
                        '21/22' AS Modelo,
                        (Select SUM(nf_i.QtdeContratada * nf_i.ValorUnit) from NFModelo2122_Importada_Itens nf_i where nf_i.NotaFiscalID = n.NotaFiscalID) AS Valor,
                        CASE
                            WHEN ISNULL(n.Cancelado, 0) = 1 THEN 'Cancelada'
                            ELSE 'Enviada'
                        END AS Status
                    FROM NFModelo2122_Importada n WITH (NOLOCK)
                    WHERE n.EmpresaID = @EmpresaID
                    AND CAST(ISNULL(n.DataEmissao, n.DataCadastro) AS datetime2) >= @Start
                    AND CAST(ISNULL(n.DataEmissao, n.DataCadastro) AS datetime2) < DATEADD(DAY, 1, @End)
                    ORDER BY ISNULL(n.DataEmissao, n.DataCadastro) DESC,
                             ISNULL(n.Numero, '') DESC
                ) nf2122");
            }

            if (unions.Count == 0)
            {
                return new DataTable();
            }

            // Each piece selects the same six columns in the same order, which UNION ALL requires.
            string unionedQuery = string.Join(Environment.NewLine + "UNION ALL" + Environment.NewLine, unions);

            // Numero is text in the combined result, so ties on Data and Modelo compare numbers as
            // strings; for example "9" sorts above "10". Modelo DESC orders ties as '62', then
            // '55', then '21/22'.
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 10 Numero, Data, Destinatario, Modelo, Valor, Status
                FROM (
                    " + unionedQuery + @"
                ) Latest
                ORDER BY Data DESC, Modelo DESC, Numero DESC";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            // This per-model cap goes through a parameter because TOP (@PerModelLimit) accepts a
            // variable. Raising the outer TOP 10 above 30 would require raising this value as
            // well.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PerModelLimit", 30));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", (object)tipoAmbiente ?? DBNull.Value));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Lists the companies registered in a given month, each with its plans, APIs, total plan
        /// value and a payment status. Company 1 and companies flagged as TesteContato are
        /// excluded.
        /// </summary>
        public DataTable SelectAdminSalesRows(int year, int month, ref ErrorComando retorno)
        {
            // Any out-of-range year or month, such as month 0 or 13, is replaced with the current
            // month from the application server's clock.
            if (year <= 0 || month <= 0 || month > 12)
            {
                DateTime now = DateTime.Now;
                year = now.Year;
                month = now.Month;
            }

            // The month window runs from the first day of the month up to, but not including, the
            // first day of the next month. Indice numbers the rows in reverse, so the newest row
            // gets the total count and the oldest gets 1. For example, with 5 rows the newest gets
            // 5 − 1 + 1 = 5 and the oldest 5 − 5 + 1 = 1.
            _cn.ComandoSQL.CommandText = $@"
                DECLARE @InicioMes DATE = DATEFROMPARTS(@Ano, @Mes, 1);
                DECLARE @FimMes DATE = DATEADD(MONTH, 1, @InicioMes);

                SELECT
                    COUNT(1) OVER () - ROW_NUMBER() OVER (ORDER BY e.CadastroData DESC, e.EmpresaID DESC) + 1 AS Indice,
                    e.EmpresaID,
                    e.CNPJ,
                    e.RazaoSocial AS Cliente,
                    e.NomeFantasia,
                    e.CadastroData AS DataCriacao,
                    ISNULL(e.Cancelada, 0) AS VendaCancelada,
                    e.Vendedor,
                    ISNULL(planos.TemPlano2122, 0) AS TemPlano2122,
                    ISNULL(planos.QuantidadePlano2122, 0) AS QuantidadePlano2122,
                    ISNULL(planos.ValorPlano2122, 0) AS ValorPlano2122,
                    ISNULL(planos.TemPlano55, 0) AS TemPlano55,
                    ISNULL(planos.QuantidadePlano55, 0) AS QuantidadePlano55,
                    ISNULL(planos.ValorPlano55, 0) AS ValorPlano55,
                    ISNULL(planos.TemPlano62, 0) AS TemPlano62,
                    ISNULL(planos.QuantidadePlano62, 0) AS QuantidadePlano62,
                    ISNULL(planos.ValorPlano62, 0) AS ValorPlano62,
                    ISNULL(planos.TemPlanoNotaFatura, 0) AS TemPlanoNotaFatura,
                    ISNULL(planos.QuantidadePlanoNotaFatura, 0) AS QuantidadePlanoNotaFatura,
                    ISNULL(planos.ValorPlanoNotaFatura, 0) AS ValorPlanoNotaFatura,
                    ISNULL(apis.TemApi, 0) AS TemApi,
                    ISNULL(apis.DescricaoApis, '') AS DescricaoApis,
                    ISNULL(apis.ValorTotalApis, 0) AS ValorTotalApis,
                    ISNULL(planos.ValorTotalPlanos, 0) + ISNULL(apis.ValorTotalApis, 0) AS ValorPlano,
                    CASE
                        WHEN fp.PrimeiraParcelaPaga = 1 THEN 'Pago'
                        ELSE 'Em aberto'
                    END AS Status
                FROM Empresas e WITH (NOLOCK)
                {GetEmpresasPlanosApplySql("e")}
                {GetEmpresasPlanosApisApplySql("e")}
                OUTER APPLY (
                    SELECT TOP 1 p.PessoaID
                    FROM Pessoas p WITH (NOLOCK)
                    WHERE p.EmpresaID = 1
                      AND p.EmpresaOrigemID = e.EmpresaID
                    ORDER BY p.PessoaID
                ) p
                OUTER APPLY (
                    SELECT TOP 1 1 AS PrimeiraParcelaPaga
                    FROM ContasReceber cr WITH (NOLOCK)
                    WHERE cr.EmpresaID = 1
                      AND cr.PessoaID = p.PessoaID
                      AND cr.Parcela = 'Compra do Sistema'
                      AND cr.Status = 1
                      AND cr.Quitado = 1
                    ORDER BY cr.DataVencimento
                ) fp
                WHERE e.EmpresaID <> 1
                  AND ISNULL(e.TesteContato, 0) = 0
                  AND e.CadastroData >= @InicioMes
                  AND e.CadastroData < @FimMes
                ORDER BY e.CadastroData DESC, e.EmpresaID DESC";

            // Only @Ano and @Mes are sent; the month boundaries are derived inside the batch.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", year));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", month));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Returns one row of monthly totals over the same set of companies as
        /// SelectAdminSalesRows, with the same fallback for an invalid month. Paid and open counts
        /// only include non-canceled companies. For example, 4 companies with 1 canceled and 2 paid
        /// give TotalVendas 4, TotalCanceladas 1, TotalPagas 2 and TotalAbertas 1.
        /// </summary>
        public DataTable SelectAdminSalesTotals(int year, int month, ref ErrorComando retorno)
        {
            if (year <= 0 || month <= 0 || month > 12)
            {
                DateTime now = DateTime.Now;
                year = now.Year;
                month = now.Month;
            }

            // Each company's value is its total plan value plus its active API value. Cancellation
            // is read from the e.Cancelada flag. Paid means the fp apply found a settled 'Compra
            // do Sistema' receivable for the company's first linked person under company 1. Open
            // means no such receivable was found. The outer ISNULL calls return 0 when no company
            // is in the month.
            _cn.ComandoSQL.CommandText = $@"
                DECLARE @InicioMes DATE = DATEFROMPARTS(@Ano, @Mes, 1);
                DECLARE @FimMes DATE = DATEADD(MONTH, 1, @InicioMes);

                SELECT
                    COUNT(*) AS TotalVendas,
                    ISNULL(SUM(CASE WHEN ISNULL(e.Cancelada, 0) = 1 THEN 1 ELSE 0 END), 0) AS TotalCanceladas,
                    ISNULL(SUM(CASE
                        WHEN ISNULL(e.Cancelada, 0) = 1 THEN
                            ISNULL(planos.ValorTotalPlanos, 0) +
                            ISNULL(apis.ValorTotalApis, 0)
                        ELSE 0
                    END), 0) AS TotalValorCanceladas,
                    ISNULL(SUM(CASE
                        WHEN ISNULL(e.Cancelada, 0) = 0 THEN
                            ISNULL(planos.ValorTotalPlanos, 0) +
                            ISNULL(apis.ValorTotalApis, 0)
                        ELSE 0
                    END), 0) AS TotalVendido,
                    ISNULL(SUM(CASE WHEN ISNULL(e.Cancelada, 0) = 0 AND fp.PrimeiraParcelaPaga = 1 THEN 1 ELSE 0 END), 0) AS TotalPagas,
                    ISNULL(SUM(CASE WHEN ISNULL(e.Cancelada, 0) = 0 AND fp.PrimeiraParcelaPaga IS NULL THEN 1 ELSE 0 END), 0) AS TotalAbertas,
                    ISNULL(SUM(CASE
                        WHEN ISNULL(e.Cancelada, 0) = 0 AND fp.PrimeiraParcelaPaga = 1 THEN
                            ISNULL(planos.ValorTotalPlanos, 0) +
                            ISNULL(apis.ValorTotalApis, 0)
                        ELSE 0
                    END), 0) AS TotalValorPago
                FROM Empresas e WITH (NOLOCK)
                {GetEmpresasPlanosApplySql("e")}
                {GetEmpresasPlanosApisApplySql("e")}
                OUTER APPLY (
                    SELECT TOP 1 p.PessoaID
                    FROM Pessoas p WITH (NOLOCK)
                    WHERE p.EmpresaID = 1
                      AND p.EmpresaOrigemID = e.EmpresaID
                    ORDER BY p.PessoaID
                ) p
                OUTER APPLY (
                    SELECT TOP 1 1 AS PrimeiraParcelaPaga
                    FROM ContasReceber cr WITH (NOLOCK)
                    WHERE cr.EmpresaID = 1
                      AND cr.PessoaID = p.PessoaID
                      AND cr.Parcela = 'Compra do Sistema'
                      AND cr.Status = 1
                      AND cr.Quitado = 1
                    ORDER BY cr.DataVencimento
                ) fp
                WHERE e.EmpresaID <> 1
                  AND ISNULL(e.TesteContato, 0) = 0
                  AND e.CadastroData >= @InicioMes
                  AND e.CadastroData < @FimMes";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", year));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", month));

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Returns one row of overall and current-month sales figures, reactivations, money
        /// received this month and overdue receivables. The current month is taken from the
        /// database server's GETDATE, not from the application clock the other admin methods use.
        /// Cancellation here is decided by whether CanceladaData is set, not by the Cancelada flag.
        /// </summary>
        public DataTable SelectAdminSalesSummary(ref ErrorComando retorno)
        {
            // Company values are computed once into #EmpresasValores, and every sub-select then
            // reads that table instead of repeating the plan and API applies. The table is dropped
            // first in case an earlier run in the same session left it behind. The CNPJ filter
            // excludes one fixed registry number from every figure.
            _cn.ComandoSQL.CommandText = $@"
                DECLARE @InicioMes DATE = DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1);
                DECLARE @FimMes DATE = DATEADD(MONTH, 1, @InicioMes);
                DECLARE @TotalReativadasMesAtual INT = 0;
                DECLARE @TotalValorReativadasMesAtual DECIMAL(18,4) = 0;

                IF OBJECT_ID('tempdb..#EmpresasValores') IS NOT NULL
                    DROP TABLE #EmpresasValores;

                SELECT
                    e.EmpresaID,
                    e.CadastroData,
                    e.CanceladaData,
                    ISNULL(planos.ValorTotalPlanos, 0) + ISNULL(apis.ValorTotalApis, 0) AS ValorPlano
                INTO #EmpresasValores
                FROM Empresas e WITH (NOLOCK)
                {GetEmpresasPlanosApplySql("e")}
                {GetEmpresasPlanosApisApplySql("e")}
                WHERE e.EmpresaID <> 1
                  AND ISNULL(e.TesteContato, 0) = 0
                  AND e.CNPJ <> '12.345.678/0001-90';

                IF COL_LENGTH('Empresas', 'DataUltimaReativacao') IS NOT NULL
                BEGIN
                    DECLARE @sql NVARCHAR(MAX) = N'
                        SELECT
                            @OutQtd = ISNULL(COUNT(1), 0),
                            @OutValor = ISNULL(SUM(ISNULL(planos.ValorTotalPlanos, 0) + ISNULL(apis.ValorTotalApis, 0)), 0)
                        FROM Empresas e WITH (NOLOCK)
                        {EscapeSqlLiteral(GetEmpresasPlanosApplySql("e"))}
                        {EscapeSqlLiteral(GetEmpresasPlanosApisApplySql("e"))}
                        WHERE e.DataUltimaReativacao >= @InicioMes
                          AND e.DataUltimaReativacao < @FimMes
                          AND e.EmpresaID <> 1
                          AND ISNULL(e.TesteContato, 0) = 0
                          AND e.CNPJ <> ''12.345.678/0001-90''';

                    EXEC sp_executesql
                        @sql,
                        N'@InicioMes DATE, @FimMes DATE, @OutQtd INT OUTPUT, @OutValor DECIMAL(18,4) OUTPUT',
                        @InicioMes = @InicioMes,
                        @FimMes = @FimMes,
                        @OutQtd = @TotalReativadasMesAtual OUTPUT,
                        @OutValor = @TotalValorReativadasMesAtual OUTPUT;
                END;

                SELECT
                    (SELECT ISNULL(COUNT(1), 0)
                     FROM #EmpresasValores
                     WHERE CanceladaData IS NULL) AS TotalVendasGeral,
                    (SELECT ISNULL(SUM(ValorPlano), 0)
                     FROM #EmpresasValores
                     WHERE CanceladaData IS NULL) AS TotalValorGeral,
                    (SELECT ISNULL(COUNT(1), 0)
                     FROM #EmpresasValores
                     WHERE CanceladaData IS NOT NULL) AS TotalCanceladasGeral,
                    (SELECT ISNULL(SUM(ValorPlano), 0)
                     FROM #EmpresasValores
                     WHERE CanceladaData IS NOT NULL) AS TotalValorCanceladasGeral,
                    (SELECT ISNULL(COUNT(1), 0)
                     FROM #EmpresasValores
                     WHERE CadastroData >= @InicioMes
                       AND CadastroData < @FimMes
                       AND CanceladaData IS NULL) AS TotalVendasMesAtual,
                    (SELECT ISNULL(SUM(ValorPlano), 0)
                     FROM #EmpresasValores
                     WHERE CadastroData >= @InicioMes
                       AND CadastroData < @FimMes
                       AND CanceladaData IS NULL) AS TotalValorMesAtual,
                    (SELECT ISNULL(COUNT(1), 0)
                     FROM #EmpresasValores
                     WHERE CadastroData >= @InicioMes
                       AND CadastroData < @FimMes
                       AND CanceladaData >= @InicioMes
                       AND CanceladaData < @FimMes) AS TotalCanceladasMesAtual,
                    (SELECT ISNULL(SUM(ValorPlano), 0)
                     FROM #EmpresasValores
                     WHERE CadastroData >= @InicioMes
                       AND CadastroData < @FimMes
                       AND CanceladaData >= @InicioMes
                       AND CanceladaData < @FimMes) AS TotalValorCanceladasMesAtual,
                    (SELECT ISNULL(COUNT(1), 0)
                     FROM #EmpresasValores
                     WHERE CanceladaData >= @InicioMes
                       AND CanceladaData < @FimMes) AS TotalCanceladasMesAtualPorDataCancelamento,
                    (SELECT ISNULL(SUM(ValorPlano), 0)
                     FROM #EmpresasValores
                     WHERE CanceladaData >= @InicioMes
                       AND CanceladaData < @FimMes) AS TotalValorCanceladasMesAtualPorDataCancelamento,
                    @TotalReativadasMesAtual AS TotalReativadasMesAtual,
                    @TotalValorReativadasMesAtual AS TotalValorReativadasMesAtual,
                    (SELECT ISNULL(SUM(cr.Valor), 0)
                     FROM ContasReceber cr WITH (NOLOCK)
                     WHERE cr.EmpresaID = 1
                       AND cr.Status = 1
                       AND cr.Quitado = 1
                       AND cr.DataQuitado >= @InicioMes
                       AND cr.DataQuitado < @FimMes) AS TotalRecebidoMesAtual,
                    (SELECT ISNULL(COUNT(*), 0)
                     FROM ContasReceber cr WITH (NOLOCK)
                     WHERE cr.EmpresaID = 1
                       AND cr.Status = 1
                       AND cr.Quitado = 1
                       AND cr.DataQuitado >= @InicioMes
                       AND cr.DataQuitado < @FimMes) AS TotalRecebidosMesAtualQtd,
                    (SELECT ISNULL(COUNT(1), 0)
                     FROM ContasReceber c WITH (NOLOCK)
                     INNER JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = c.PessoaID
                     LEFT JOIN Municipios m WITH (NOLOCK) ON m.MunicipioID = p.MunicipioID
                     LEFT JOIN Boletos bb WITH (NOLOCK) ON c.ContaReceberID = bb.ContaReceberID
                     WHERE CAST(c.DataVencimento AS DATE) < CAST(GETDATE() AS DATE)
                       AND c.Status = 0
                       AND c.Parcela <> 'Compra do Sistema'
                       AND c.Valor > 0) AS TotalInadimplentesQtd,
                    (SELECT ISNULL(SUM(c.Valor), 0)
                     FROM ContasReceber c WITH (NOLOCK)
                     INNER JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = c.PessoaID
                     LEFT JOIN Municipios m WITH (NOLOCK) ON m.MunicipioID = p.MunicipioID
                     LEFT JOIN Boletos bb WITH (NOLOCK) ON c.ContaReceberID = bb.ContaReceberID
                     WHERE CAST(c.DataVencimento AS DATE) < CAST(GETDATE() AS DATE)
                       AND c.Status = 0
                       AND c.Parcela <> 'Compra do Sistema'
                       AND c.Valor > 0) AS TotalInadimplentesValor";

            // No parameters are added, but Clear is still needed so the previous call's parameters
            // are not sent with this batch.
            _cn.ComandoSQL.Parameters.Clear();

            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Returns the total value of the company's clean-sent model 55/65 and 62 notes and its
        /// non-canceled imported 21/22 notes in [start, end). Unlike the other range methods, start
        /// and end are used exactly as given, with time of day included, and no extra day is added.
        /// A range covering a whole month therefore ends at the first instant of the next month.
        /// </summary>
        public DataTable SelectTotalNotasMes(long empresaId, DateTime start, DateTime end, int? tipoAmbiente, ref ErrorComando retorno)
        {
            // The status flags are compared directly, so a NULL in Enviada, Cancelado, Cancelar or
            // ComErro excludes the note. This filter is stricter than SentStatusSql because it
            // also requires ComErro = 0 and Cancelar = 0. The model 62 value uses the same rule as
            // Modelo62TotalValueSql, written inline. The 21/22 part groups by note so each note
            // yields one summed row, including 0 for notes without items. If nothing matches, the
            // outer SUM returns NULL.
            _cn.ComandoSQL.CommandText = @"
        SELECT 
            SUM(Valor) AS Valor
        FROM (
            -- Modelo 55
            SELECT 
                ISNULL(t.Total_NF, 0) AS Valor
            FROM NFModelo5565 n WITH (NOLOCK)
            LEFT JOIN NFModelo5565_Totais t WITH (NOLOCK) ON t.NotaFiscalID = n.NotaFiscalID
            WHERE n.EmpresaID = @EmpresaID
              AND n.DataEmissao >= @Start AND n.DataEmissao < @End
              AND n.Enviada = 1 AND n.Cancelado = 0
              AND n.Cancelar = 0 AND n.ComErro = 0 AND (n.MotivoCancelamento IS NULL OR n.MotivoCancelamento = '')
              AND (@TipoAmbiente IS NULL OR n.TipoAmbiente = @TipoAmbiente)

            UNION ALL

            -- Modelo 62
            SELECT 
                ISNULL(
                    CASE
                        WHEN totaisItens.QuantidadeItens > 0 THEN
                            totaisItens.TotalProdutos
                            + (ISNULL(t.Total_NF, 0) - ISNULL(t.Total_Prod_Serv, 0))
                        ELSE t.Total_NF
                    END,
                    0
                ) AS Valor
            FROM NFModelo62 n WITH (NOLOCK)
            LEFT JOIN NFModelo62_Totais t WITH (NOLOCK) ON t.NotaFiscalID = n.NotaFiscalID
            OUTER APPLY (
                SELECT
                    COUNT_BIG(1) AS QuantidadeItens,
                    SUM(ROUND(ISNULL(i.ValorTotal, 0), 2)) AS TotalProdutos
                FROM NFModelo62_Itens i WITH (NOLOCK)
                WHERE i.NotaFiscalID = n.NotaFiscalID
            ) totaisItens
            WHERE n.EmpresaID = @EmpresaID
              AND n.DataEmissao >= @Start AND n.DataEmissao < @End
              AND n.Enviada = 1 AND n.Cancelado = 0
              AND n.Cancelar = 0 AND n.ComErro = 0 AND (n.MotivoCancelamento IS NULL OR n.MotivoCancelamento = '')
              AND (@TipoAmbiente IS NULL OR n.TipoAmbiente = @TipoAmbiente)

            UNION ALL

            -- Modelo 21/22
            SELECT 
                ISNULL(SUM(nf_i.QtdeContratada * nf_i.ValorUnit), 0) AS Valor
            FROM NFModelo2122_Importada n WITH (NOLOCK)
            LEFT JOIN NFModelo2122_Importada_Itens nf_i WITH (NOLOCK) ON nf_i.NotaFiscalID = n.NotaFiscalID
            WHERE n.EmpresaID = @EmpresaID
              AND ISNULL(n.DataEmissao, n.DataCadastro) >= @Start
              AND ISNULL(n.DataEmissao, n.DataCadastro) < @End
              AND n.Cancelado = 0
            GROUP BY n.NotaFiscalID
        ) TodasNotas";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            // These are passed without .Date, so any time component in start or end becomes part
            // of the bounds.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", (object)tipoAmbiente ?? DBNull.Value));

            return _cn.ExecutaSelect(ref retorno);
        }
    }
}
