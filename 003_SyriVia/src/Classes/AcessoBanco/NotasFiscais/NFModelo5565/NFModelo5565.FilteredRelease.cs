/*
 * Releases Model 55 notes (table NFModelo5565) that are stuck with a send error so they can be
 * sent again, for the user's company and the grid's current filters. ExecuteFilteredRelease builds
 * one SQL batch that snapshots the filtered notes into a temp table with eligibility flags. In
 * preview mode the batch only counts them; in execute mode it takes a per-company app lock and, in
 * a transaction, clears Enviada and ComErro on the rows that still qualify.
 * MapFilteredReleaseResult reads the single summary row, and after an execute run
 * InsertFilteredReleaseLog writes an audit entry using the text from BuildReleaseFilterSummary.
 * The shared command _cn is reset on every call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using SyriVia.Classes;
using SyriVia.Classes.AcessoDados;
using SyriVia.BusinessObject;
using System.Data.SqlClient;
using SyriVia.Services.Fiscal;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565
    {
        private FilteredInvoiceReleaseResultBO ExecuteFilteredRelease(DataTableAjaxPostModelBO datatable, bool execute, string protocol, string exactGuids = null)
        {
            // Returns a refused result instead of throwing, because EmpresaID, UserID and IP from
            // _userBO are needed for the parameters and the log.
            if (_userBO == null)
            {
                return new FilteredInvoiceReleaseResultBO { Allowed = false, Message = "Usuário não inicializado." };
            }

            // The request is normalized first, so every column search read below sees the same
            // request.
            datatable = DataTableRequestPolicy.Normalize(datatable);
            string statusFilter = DataTableRequestPolicy.GetColumnSearch(datatable, "Status");
            // 'N' + "F" is char-plus-string concatenation, which gives "NF", the alias of the main
            // table in the batch.
            string stoppedSendingFilter = GetFiltroEnvioParado('N' + "F");
            string realSendErrorFilter = GetFiltroErroEnvioReal('N' + "F");
            // Holds back a note that is not cancelled or queued to cancel but still has a
            // cancellation reason, or whose latest send record has a nonzero cancellation status
            // or a reason. It refers to env, so it only works inside the query that defines that
            // OUTER APPLY.
            string cancellationHoldFilter = @"NF.Cancelado = 0
                AND NF.Cancelar = 0
                AND (
                    NULLIF(LTRIM(RTRIM(ISNULL(NF.MotivoCancelamento, ''))), '') IS NOT NULL
                    OR ISNULL(env.CancelamentoStatus, 0) <> 0
                    OR NULLIF(LTRIM(RTRIM(ISNULL(env.CancelamentoMotivo, ''))), '') IS NOT NULL
                )";
            // The grid's Status search is combined with the three fragments to form the list
            // filter used in the WHERE clause.
            string listStatusFilter = GetListStatusFilter(statusFilter, stoppedSendingFilter, realSendErrorFilter, cancellationHoldFilter);
            // Each range comes from one column: GetColumnSearch gives the start and
            // GetColumnSearchEnd gives the end, and either may be null.
            int? numberStart = DataTableRequestPolicy.GetColumnSearch(datatable, "Numero").GetValue<int?>();
            int? numberEnd = DataTableRequestPolicy.GetColumnSearchEnd(datatable, "Numero").GetValue<int?>();
            DateTime? emissionStart = DataTableRequestPolicy.GetColumnSearch(datatable, "DataEmissao").GetValue<DateTime?>();
            DateTime? emissionEnd = DataTableRequestPolicy.GetColumnSearchEnd(datatable, "DataEmissao").GetValue<DateTime?>();
            DateTime? registrationStart = DataTableRequestPolicy.GetColumnSearch(datatable, "DataCadastro").GetValue<DateTime?>();
            DateTime? registrationEnd = DataTableRequestPolicy.GetColumnSearchEnd(datatable, "DataCadastro").GetValue<DateTime?>();
            string typeCompany = DataTableRequestPolicy.GetColumnSearch(datatable, "TipoEmpresa");
            bool hasNatOperationId = HasNatopIdColumn();
            // The NOLOCK hint is removed from the join text, so that join reads at the session's
            // normal isolation.
            string natopJoin = GetNatopJoinSql(hasNatOperationId).Replace(" WITH (NOLOCK)", string.Empty);
            string cfopSearch = GetCfopSearchSql(hasNatOperationId);
            // A note qualifies if the environment policy allows it, it is unsent and flagged with
            // an error, it is neither cancelled nor queued to cancel, it is not in a cancellation
            // hold, and it is either stopped or has a real send error.
            string eligibilitySql =
                $@"
                {FiscalEnvironmentPolicy.SqlEligibility("NF.EmpresaID", "NF.TipoAmbiente", FiscalEnvironmentPolicy.IsLocked(false))}
                AND ISNULL(NF.Enviada, 0) = 0
                AND ISNULL(NF.ComErro, 0) = 1
                AND ISNULL(NF.Cancelar, 0) = 0
                AND ISNULL(NF.Cancelado, 0) = 0
                AND NOT ({cancellationHoldFilter})
                AND ({stoppedSendingFilter} OR {realSendErrorFilter})";

            // Despite the name this is SELECT INTO #FilteredRelease, with one row per note that
            // passes the list filters. Each OUTER APPLY keeps notes that have no matching child
            // row and picks the latest recipient, send record or error, with ID breaking ties.
            // Both flags are fixed here, before any lock or transaction.
            string matchedCte =
                $@"
    SELECT NF.NotaFiscalID,
           CAST(CASE WHEN {eligibilitySql} THEN 1 ELSE 0 END AS bit) AS BaseEligible,
           CAST(CASE WHEN ISNULL(NF.EmProcessamento, 0) = 1 OR ISNULL(NF.EmTransmissao, 0) = 1 THEN 1 ELSE 0 END AS bit) AS BlockedByProcessing
      INTO #FilteredRelease
      FROM NFModelo5565 NF
      LEFT JOIN Users UC ON UC.UserID = NF.CadastroID
      OUTER APPLY (
          SELECT TOP (1) D.Razao, D.CNPJCPF, D.UF, D.Codigo_Mun
            FROM NFModelo5565_Destinatario D
           WHERE D.NotaFiscalID = NF.NotaFiscalID
           ORDER BY D.DataCadastro DESC, D.ID DESC
      ) Dest
      OUTER APPLY (
          SELECT TOP (1) E.CancelamentoStatus, E.CancelamentoMotivo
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
      {BuildListFilterWhereSql(listStatusFilter, cfopSearch, true)};";

            // COALESCE turns the NULL that SUM returns on an empty temp table into 0. The Allowed
            // and Message columns match the shape of the lock-refusal row, so one mapper reads
            // both.
            string summarySelect = @"
    SELECT COUNT_BIG(1) AS MatchedCount,
           COALESCE(SUM(CASE WHEN BaseEligible = 1 AND BlockedByProcessing = 0 THEN CONVERT(BIGINT, 1) ELSE CONVERT(BIGINT, 0) END), 0) AS EligibleCount,
           COALESCE(SUM(CASE WHEN BaseEligible = 1 AND BlockedByProcessing = 1 THEN CONVERT(BIGINT, 1) ELSE CONVERT(BIGINT, 0) END), 0) AS BlockedByProcessingCount,
           (SELECT COUNT_BIG(1) FROM @Released) AS ReleasedCount,
           CAST(1 AS bit) AS Allowed,
           CAST(N'' AS nvarchar(300)) AS Message
      FROM #FilteredRelease;";

            string sql;
            // Preview declares @Released empty only so the summary's subquery compiles, so
            // ReleasedCount is always 0 here.
            if (!execute)
            {
                sql = $@"
SET NOCOUNT ON;
{matchedCte}

DECLARE @Released TABLE (NotaFiscalID BIGINT PRIMARY KEY);
{summarySelect}";
            }
            else
            {
                // With @LockTimeout 0, a second release for the same company fails at once and
                // returns a refusal row. The lock is owned by the session, so it is released in
                // both the success and CATCH paths. The UPDATE checks the flags again on the live
                // rows under UPDLOCK. A note that began processing after the snapshot is skipped,
                // so ReleasedCount can be lower than EligibleCount.
                sql = $@"
SET NOCOUNT ON;
SET XACT_ABORT ON;

DECLARE @AppLockResource nvarchar(255) = CONCAT(N'SyncNFe:ReleaseFiltered:55:', @EmpresaID);
DECLARE @AppLockResult int;
DECLARE @ReleaseAppLockResult int;

EXEC @AppLockResult = sys.sp_getapplock
    @Resource = @AppLockResource,
    @LockMode = 'Exclusive',
    @LockOwner = 'Session',
    @LockTimeout = 0;

IF @AppLockResult < 0
BEGIN
    SELECT CAST(0 AS bigint) AS MatchedCount,
           CAST(0 AS bigint) AS EligibleCount,
           CAST(0 AS bigint) AS BlockedByProcessingCount,
           CAST(0 AS bigint) AS ReleasedCount,
           CAST(0 AS bit) AS Allowed,
           CAST(N'Já existe uma liberação de notas em andamento para esta empresa. Aguarde a conclusão e tente novamente.' AS nvarchar(300)) AS Message;
    RETURN;
END;

BEGIN TRY
    {matchedCte}

    CREATE UNIQUE CLUSTERED INDEX IX_FilteredRelease_NotaFiscalID
        ON #FilteredRelease (NotaFiscalID);

    DECLARE @Released TABLE (NotaFiscalID BIGINT PRIMARY KEY);

    BEGIN TRAN;

    -- Compatível com Serializable; revalida os indicadores sob bloqueio de escrita.
    UPDATE NF WITH (UPDLOCK, ROWLOCK)
       SET NF.DataInicioParadaUtc = CASE WHEN ISNULL(NF.Excluido, 0) = 0
               THEN CASE WHEN ISNULL(NF.Enviada, 0) = 0 AND ISNULL(NF.ComErro, 0) = 0 AND ISNULL(NF.Excluido, 0) = 0
                   THEN NF.DataInicioParadaUtc ELSE SYSUTCDATETIME() END
               ELSE NULL END,
           NF.Enviada = 0,
           NF.ComErro = 0
      OUTPUT INSERTED.NotaFiscalID INTO @Released (NotaFiscalID)
      FROM NFModelo5565 NF
      INNER JOIN #FilteredRelease F ON F.NotaFiscalID = NF.NotaFiscalID
     WHERE NF.EmpresaID = @EmpresaID
       {GetExcluidoFilter("NF")}
       AND F.BaseEligible = 1
       AND F.BlockedByProcessing = 0
       AND {FiscalEnvironmentPolicy.SqlEligibility("NF.EmpresaID", "NF.TipoAmbiente", FiscalEnvironmentPolicy.IsLocked(false))}
       AND ISNULL(NF.Enviada, 0) = 0
       AND ISNULL(NF.ComErro, 0) = 1
       AND ISNULL(NF.Cancelar, 0) = 0
       AND ISNULL(NF.Cancelado, 0) = 0
       AND ISNULL(NF.EmTransmissao, 0) = 0
       AND ISNULL(NF.EmProcessamento, 0) = 0;

    COMMIT TRAN;

    EXEC @ReleaseAppLockResult = sys.sp_releaseapplock
        @Resource = @AppLockResource,
        @LockOwner = 'Session';

    {summarySelect}
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK TRAN;

    EXEC @ReleaseAppLockResult = sys.sp_releaseapplock
        @Resource = @AppLockResource,
        @LockOwner = 'Session';

    THROW;
END CATCH;";
            }

            // The command object is reused across calls, so parameters left from an earlier query
            // must be cleared.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = sql;

            // EmpresaID scopes both the app lock resource name and the UPDATE.
            _cn.ComandoSQL.Parameters.Add("@EmpresaID", SqlDbType.Int).Value = Convert.ToInt32(_userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.Add("@ExactGUIDs", SqlDbType.VarChar, -1).Value = exactGuids ?? string.Empty;
            _cn.ComandoSQL.Parameters.Add("@AvisoErroCancelamentoIDs", SqlDbType.VarChar, -1).Value = datatable.AvisoErroCancelamentoIDs;
            // Missing range bounds are sent as DBNull instead of a default number or date.
            _cn.ComandoSQL.Parameters.Add("@NumeroInicial", SqlDbType.Int).Value = (object)numberStart ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@NumeroFinal", SqlDbType.Int).Value = (object)numberEnd ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@EmissaoInicial", SqlDbType.DateTime2).Value = (object)emissionStart?.Date ?? DBNull.Value;
            // The end date moves to midnight of the next day as an exclusive bound. An end day D
            // becomes D+1 at 00:00, so every time on D falls inside the range.
            _cn.ComandoSQL.Parameters.Add("@EmissaoFinalExclusiva", SqlDbType.DateTime2).Value = (object)emissionEnd?.Date.AddDays(1) ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@CadastroInicial", SqlDbType.DateTime2).Value = (object)registrationStart?.Date ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@CadastroFinalExclusiva", SqlDbType.DateTime2).Value = (object)registrationEnd?.Date.AddDays(1) ?? DBNull.Value;
            _cn.ComandoSQL.Parameters.Add("@Search", SqlDbType.NVarChar, 200).Value = datatable.search.value;
            _cn.ComandoSQL.Parameters.Add("@RazaoSocial", SqlDbType.NVarChar, 200).Value = DataTableRequestPolicy.GetColumnSearch(datatable, "Razao");
            _cn.ComandoSQL.Parameters.Add("@CNPJCPF", SqlDbType.NVarChar, 30).Value = DataTableRequestPolicy.GetColumnSearch(datatable, "CNPJCPF");
            _cn.ComandoSQL.Parameters.Add("@Serie", SqlDbType.VarChar, 20).Value = DataTableRequestPolicy.GetColumnSearch(datatable, "Serie");
            _cn.ComandoSQL.Parameters.Add("@Estado", SqlDbType.VarChar, 2).Value = DataTableRequestPolicy.GetColumnSearch(datatable, "Estado");
            _cn.ComandoSQL.Parameters.Add("@Cidade", SqlDbType.VarChar, 20).Value = DataTableRequestPolicy.GetColumnSearch(datatable, "Cidade");
            _cn.ComandoSQL.Parameters.Add("@TipoEmpresa", SqlDbType.Char, 1).Value = typeCompany;

            var ret = new ErrorComando();
            // ExecutaSelect reports failure through ret instead of throwing, so the failure is
            // turned into an exception here.
            var tabelaRetorno = _cn.ExecutaSelect(ref ret);
            if (!ret.Success)
            {
                throw new InvalidOperationException("Erro ao liberar as notas filtradas do Modelo 55: " + ret.Mensagem);
            }

            var result = MapFilteredReleaseResult(tabelaRetorno, protocol);
            // The log is written for every execute run, including one refused by the app lock,
            // where all counts are zero.
            if (execute)
            {
                InsertFilteredReleaseLog(result, "NFModelo5565", BuildReleaseFilterSummary(datatable, exactGuids));
            }

            return result;
        }

        /// <summary>
        /// An empty or missing table gives a result that carries only the protocol. Allowed and
        /// Message are read only when those columns exist.
        /// </summary>
        private static FilteredInvoiceReleaseResultBO MapFilteredReleaseResult(DataTable data, string protocol)
        {
            var result = new FilteredInvoiceReleaseResultBO { Protocol = protocol ?? string.Empty };
            if (data == null || data.Rows.Count == 0)
            {
                return result;
            }

            var row = data.Rows[0];
            result.MatchedCount = row["MatchedCount"].GetValue(0L);
            result.EligibleCount = row["EligibleCount"].GetValue(0L);
            result.BlockedByProcessingCount = row["BlockedByProcessingCount"].GetValue(0L);
            result.ReleasedCount = row["ReleasedCount"].GetValue(0L);
            // Notes that matched the filters but failed eligibility. For example, 10 matched, 6
            // eligible and 2 blocked gives 2 ignored; Math.Max keeps the value from going
            // negative.
            result.IgnoredCount = Math.Max(0L, result.MatchedCount - result.EligibleCount - result.BlockedByProcessingCount);

            if (row.Table.Columns.Contains("Allowed"))
            {
                result.Allowed = row["Allowed"].GetValue(true);
            }

            if (row.Table.Columns.Contains("Message"))
            {
                result.Message = row["Message"].GetValue(string.Empty);
            }

            return result;
        }

        /// <summary>
        /// Builds readable text for the audit log from the global search, each column search that
        /// is not blank, and the number of explicit selections.
        /// </summary>
        private static string BuildReleaseFilterSummary(DataTableAjaxPostModelBO datatable, string exactGuids)
        {
            var parts = new StringBuilder();
            string globalSearch = datatable?.search?.value;
            if (!string.IsNullOrWhiteSpace(globalSearch))
            {
                parts.Append("Pesquisa geral: ").Append(globalSearch.Trim()).Append("; ");
            }

            foreach (var column in datatable?.columns ?? new List<Column>())
            {
                if (!string.IsNullOrWhiteSpace(column?.search?.value))
                {
                    // The label falls back from data to name to "Filtro".
                    parts.Append(column.data ?? column.name ?? "Filtro")
                         .Append(": ")
                         .Append(column.search.value.Trim())
                         .Append("; ");
                }
            }

            if (!string.IsNullOrWhiteSpace(exactGuids))
            {
                // The count is the number of comma-separated pieces, so "a,b,c" counts as 3.
                parts.Append("Seleção explícita: ").Append(exactGuids.Split(',').Length).Append(" nota(s); ");
            }

            // Trim removes the space left after the last "; ", and an empty summary becomes a
            // fixed message.
            var summary = parts.ToString().Trim();
            return summary.Length > 0 ? summary : "Sem filtros adicionais.";
        }

        /// <summary>
        /// Writes one log entry with IDTabela 0 that holds the protocol, filter summary and all
        /// counts. Any exception from building or inserting the entry is swallowed.
        /// </summary>
        private void InsertFilteredReleaseLog(FilteredInvoiceReleaseResultBO result, string table, string filterSummary)
        {
            try
            {
                Logs logs = new Logs(null);
                Classes.AcessoDados.Logs logInformation = new Classes.AcessoDados.Logs
                {
                    EmpresaID = Convert.ToInt64(_userBO.EmpresaID),
                    CadastroID = Convert.ToInt32(_userBO.UserID),
                    IDTabela = 0,
                    Tabela = table,
                    Tela = "Nota Fiscal / Liberação de envio",
                    Log =
                        $"Liberação de envio. Protocolo: {result.Protocol}. Filtros: {filterSummary} Encontradas: {result.MatchedCount}. " +
                        $"Liberadas: {result.ReleasedCount}. Ignoradas: {result.IgnoredCount}. Bloqueadas por processamento: {result.BlockedByProcessingCount}.",
                    IP = _userBO.IP
                };

                logs.Insert(logInformation);
            }
            catch
            {
                // A liberação operacional não deve falhar por indisponibilidade da trilha de log.
            }
        }

    }
}
