/*
 * Cancellation-reversal queries and data-access methods for NFModelo5565 invoices. They undo
 * pending cancellation requests for a single invoice or a batch, list and acknowledge
 * cancellation-error notices, and route release requests to ExecuteFilteredRelease. Every method
 * works through the shared command object _cn.ComandoSQL, so each call overwrites its text, type
 * and parameters before executing. Batch stop-cancellation paths turn a grid filter, one GUID or a
 * GUID list into a comma-separated string. ExecuteStopCancellation sends that string to a single
 * transactional SQL batch, maps the counts it returns, and writes one summary log when the batch
 * actually executed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.BusinessObject;
using System.Xml.Serialization;
using System.Linq;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565
    {
        public ErrorComando UpdatePararCancelamento(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 classe)
        {
            // Without a user there is no EmpresaID or UserID for the log and the error row, so the
            // method returns a failed ErrorComando with LinhasAfetadas -1 instead.
            if (_userBO != null)
            {
                var notaAtual = SelectByGUID(classe.GUID.Value);
                // The change description is built from the stored row before the UPDATE runs, so
                // it compares the old values with the incoming values.
                var dados = getLogUpdate(notaAtual, classe);
                // A non-positive ID means the invoice could not be resolved, and the method stops
                // before any SQL is sent.
                var notaFiscalId = GetNotaFiscalID(notaAtual, classe);
                if (notaFiscalId <= 0)
                {
                    return GetNotaFiscalNaoEncontradaError(classe.GUID, "Parar cancelamento");
                }

                _cn.ComandoSQL.CommandType = CommandType.Text;
                string excluidoFilter = GetExcluidoInlineFilter();
                // The script has three statements. The header UPDATE only touches rows where
                // Cancelado = 0. It keeps DataInicioParadaUtc only for invoices that are unsent,
                // error-free and not deleted, and nulls it otherwise. The Envio UPDATE clears
                // cancellation data only where Cancelada = 'N'. The INSERT always adds an audit
                // row, even if the first two statements matched nothing.
                string cmd = $@"
						UPDATE NFModelo5565 SET 
						DataInicioParadaUtc = CASE WHEN ISNULL(Enviada, 0) = 0 AND ISNULL(ComErro, 0) = 0 AND ISNULL(Excluido, 0) = 0
                            THEN DataInicioParadaUtc
                            ELSE NULL END,
                        Cancelar = 0, CanceladoID = NULL, MotivoCancelamento = '', DataCancelado = NULL
						WHERE GUID = @GUID{excluidoFilter}
						AND Cancelado = 0
						
						UPDATE NFModelo5565_Envio SET CancelamentoStatus = NULL, CancelamentoMotivo = NULL, 
						CancelamentoProtocolo = NULL, CancelamentoData = NULL, ProtocoloCancelamento = NULL
						WHERE NotaFiscalID = @NotaFiscalID AND Cancelada = 'N'

						INSERT INTO NFModelo5565_Erros (NotaFiscalID, DataErro, Erro, CadastroID) 
						VALUES (@NotaFiscalID, GETDATE(), 'Cancelamento da nota fiscal parado pelo usuário.', @CadastroID)
				";

                _cn.ComandoSQL.CommandText = cmd;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalId));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                // LinhasAfetadas comes from ExecutaComando and reflects the whole script, so the
                // INSERT alone can make it positive.
                var result = _cn.ExecutaComando(false);

                if (result.LinhasAfetadas > 0)
                {
                    // Logging is best effort: any exception from Logs.Insert is swallowed, so a
                    // logging failure never changes the returned result.
                    try
                    {
                        Logs logs = new Logs();
                        var pLogs = new SyriVia.Classes.AcessoDados.Logs();

                        pLogs.EmpresaID = _userBO.EmpresaID.Value;
                        pLogs.CadastroID = _userBO.UserID.Value;
                        pLogs.IDTabela = notaFiscalId;
                        pLogs.Tabela = "NFModelo5565";
                        pLogs.Tela = "Nota Fiscal / Notas Fiscais";
                        pLogs.Log = dados;
                        pLogs.IP = _userBO.IP;

                        logs.Insert(pLogs);
                    }
                    catch { }
                }

                return result;
            }
            else
            {
                return new ErrorComando() { Success = false, LinhasAfetadas = -1, Mensagem = @"Erro ao processar a ação Update. UsuarioBO é NULL." };
            }
        }

        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565> SelectAvisosErroCancelamento()
        {
            if (_userBO == null)
            {
                return new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565>();
            }

            // When the AvisoErroCancelamento column is absent, the query cannot run, and the
            // method returns an empty list instead.
            if (!HasAvisoErroCancelamentoColumn())
            {
                return new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565>();
            }

            // OUTER APPLY adds the newest error message per invoice, ordered by DataErro and then
            // by ID to break ties. Invoices with no error row still appear, with a NULL message.
            // NOLOCK reads may include uncommitted rows.
            var cmd = @"
                SELECT
                    nf.NotaFiscalID,
                    nf.GUID,
                    nf.Numero,
                    nf.Serie,
                    nf.AvisoErroCancelamento,
                    UltimoErro.Erro AS UltimoErroCancelamento
                FROM NFModelo5565 nf WITH (NOLOCK)
                OUTER APPLY (
                    SELECT TOP (1) Err.Erro
                    FROM NFModelo5565_Erros Err WITH (NOLOCK)
                    WHERE Err.NotaFiscalID = nf.NotaFiscalID
                    ORDER BY Err.DataErro DESC, Err.ID DESC
                ) UltimoErro
                WHERE nf.EmpresaID = @EmpresaID
                  " + GetExcluidoFilter("nf") + @"
                  AND ISNULL(nf.AvisoErroCancelamento, 0) = 1
                  AND ISNULL(nf.Cancelado, 0) = 0
                ORDER BY nf.Numero, nf.Serie, nf.NotaFiscalID";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = cmd;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

            ErrorComando objError = new ErrorComando();
            DataTable data = _cn.ExecutaSelect(ref objError);
            var lista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565>();

            // A failed query or a missing table gives an empty list, so callers cannot tell a
            // failure from having no notices.
            if (!objError.Success || data == null)
            {
                return lista;
            }

            foreach (DataRow row in data.Rows)
            {
                lista.Add(new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565()
                {
                    NotaFiscalID = row["NotaFiscalID"].GetValue<long>(),
                    GUID = row["GUID"] == DBNull.Value ? (Guid?)null : (Guid?)row["GUID"],
                    Numero = row["Numero"].GetValue<int>(),
                    Serie = row["Serie"].GetValue<int>(),
                    AvisoErroCancelamento = row["AvisoErroCancelamento"] != DBNull.Value && Convert.ToBoolean(row["AvisoErroCancelamento"]),
                    UltimoErroCancelamento = row["UltimoErroCancelamento"]?.ToString() ?? string.Empty
                });
            }

            return lista;
        }

        /// <summary>
        /// notaFiscalIDs is a comma-separated list of IDs. Tokens that do not convert to BIGINT are
        /// dropped in SQL, so "12,abc,15" clears the notice on invoices 12 and 15 only.
        /// </summary>
        public ErrorComando ConfirmarAvisosErroCancelamento(string notaFiscalIDs)
        {
            if (_userBO == null)
            {
                return new ErrorComando() { Success = false, LinhasAfetadas = -1, Mensagem = @"Erro ao confirmar avisos de cancelamento. UsuarioBO é NULL." };
            }

            // Blank input, or a schema without the notice column, counts as a successful no-op
            // with zero rows and no database call.
            if (string.IsNullOrWhiteSpace(notaFiscalIDs))
            {
                return new ErrorComando() { Success = true, LinhasAfetadas = 0, Mensagem = "" };
            }

            if (!HasAvisoErroCancelamentoColumn())
            {
                return new ErrorComando() { Success = true, LinhasAfetadas = 0, Mensagem = "" };
            }

            var excluidoInlineFilter = GetExcluidoInlineFilter();
            // The EmpresaID condition limits the clear to the current company's invoices, whatever
            // IDs the caller passes.
            var cmd = $@"
                UPDATE NFModelo5565
                   SET AvisoErroCancelamento = 0
                 WHERE EmpresaID = @EmpresaID
                   {excluidoInlineFilter}
                   AND ISNULL(AvisoErroCancelamento, 0) = 1
                   AND NotaFiscalID IN (
                        SELECT TRY_CONVERT(BIGINT, value)
                        FROM STRING_SPLIT(@NotaFiscalIDs, ',')
                        WHERE TRY_CONVERT(BIGINT, value) IS NOT NULL
                   )";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = cmd;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalIDs", notaFiscalIDs));

            return _cn.ExecutaComando(false);
        }

        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            return SelectDataToDatatableCore(datatable, true);
        }

        public FilteredInvoiceReleaseResultBO PreviewFilteredRelease(DataTableAjaxPostModelBO datatable)
        {
            // Preview and execution share ExecuteFilteredRelease, and the boolean chooses between
            // them. A preview gets an empty protocol.
            return ExecuteFilteredRelease(datatable, false, string.Empty);
        }

        public FilteredInvoiceReleaseResultBO ReleaseFiltered(DataTableAjaxPostModelBO datatable, string protocol)
        {
            return ExecuteFilteredRelease(datatable, true, protocol);
        }

        public FilteredInvoiceReleaseResultBO Release(Guid guid, string protocol = null)
        {
            // A synthetic grid request searches the GUID column for the one invoice, and the same
            // GUID is also passed as the exact-match list.
            var datatable = new DataTableAjaxPostModelBO
            {
                start = 0,
                length = 10,
                search = new Search(),
                columns = new List<Column>
                {
                    new Column
                    {
                        data = "GUID",
                        searchable = true,
                        search = new Search { value = guid.ToString("D") }
                    }
                },
                order = new List<Order>()
            };

            // When no protocol is supplied, a new GUID in "N" format (32 hex digits, no hyphens)
            // becomes the protocol.
            return ExecuteFilteredRelease(datatable, true, protocol ?? Guid.NewGuid().ToString("N"), guid.ToString("D"));
        }

        public FilteredInvoiceReleaseResultBO ReleaseSelected(IEnumerable<Guid> guids, string protocol)
        {
            // GUIDs are joined without filtering. An empty or null sequence yields an empty string
            // and is rejected before any query runs.
            string exactGuids = string.Join(",", guids ?? Array.Empty<Guid>());
            if (string.IsNullOrWhiteSpace(exactGuids))
            {
                return new FilteredInvoiceReleaseResultBO { Allowed = false, Message = "Nenhuma nota foi selecionada." };
            }

            // The grid request carries no column filters, so the selection rests on the exact GUID
            // list passed with it.
            var datatable = new DataTableAjaxPostModelBO
            {
                start = 0,
                length = 10,
                search = new Search(),
                columns = new List<Column>(),
                order = new List<Order>()
            };

            return ExecuteFilteredRelease(datatable, true, protocol, exactGuids);
        }

        public FilteredInvoiceStopCancellationResultBO PreviewFilteredStopCancellation(DataTableAjaxPostModelBO datatable)
        {
            // The grid filter is first turned into concrete GUIDs. The stop-cancellation batch
            // then works on that fixed list rather than re-running the filter in SQL.
            var guids = ResolveFilteredGuids(datatable);
            return ExecuteStopCancellation(guids, false, string.Empty, BuildReleaseFilterSummary(datatable, null));
        }

        public FilteredInvoiceStopCancellationResultBO StopCancellationFiltered(DataTableAjaxPostModelBO datatable, string protocol)
        {
            var guids = ResolveFilteredGuids(datatable);
            return ExecuteStopCancellation(guids, true, protocol, BuildReleaseFilterSummary(datatable, null));
        }

        public FilteredInvoiceStopCancellationResultBO StopCancellation(Guid guid, string protocol = null)
        {
            return ExecuteStopCancellation(new[] { guid }, true, protocol ?? Guid.NewGuid().ToString("N"), "Seleção individual.");
        }

        public FilteredInvoiceStopCancellationResultBO StopCancellationForCompany(Guid guid, long empresaId, string protocol = null)
        {
            // This path acts on another company's invoice, so the user's EmpresaID is read before
            // any check.
            if (_userBO == null)
            {
                return new FilteredInvoiceStopCancellationResultBO { Allowed = false, Message = "Usuário não inicializado." };
            }

            long currentEmpresaId = Convert.ToInt64(_userBO.EmpresaID);
            // The target company must be a positive value that fits in an int, because
            // ExecuteStopCancellation sends it as a SqlDbType.Int parameter. The operation also
            // requires the caller's own EmpresaID to equal 1.
            if (empresaId <= 0 || empresaId > int.MaxValue || currentEmpresaId != 1)
            {
                return new FilteredInvoiceStopCancellationResultBO { Allowed = false, Message = "Empresa não autorizada para a operação." };
            }

            return ExecuteStopCancellation(new[] { guid }, true, protocol ?? Guid.NewGuid().ToString("N"), $"Seleção global da empresa {empresaId}.", empresaId);
        }

        public FilteredInvoiceStopCancellationResultBO StopCancellationSelected(IEnumerable<Guid> guids, string protocol)
        {
            return ExecuteStopCancellation(guids, true, protocol, "Seleção explícita de notas.");
        }

        private List<Guid> ResolveFilteredGuids(DataTableAjaxPostModelBO datatable)
        {
            // The request is normalized before the query runs. A null result becomes an empty
            // list. Empty GUIDs are dropped and duplicates removed.
            return (SelectDataToDatatableCore(DataTableRequestPolicy.Normalize(datatable), false) ?? new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565>())
                .Where(nota => nota.GUID.HasValue && nota.GUID.Value != Guid.Empty)
                .Select(nota => nota.GUID.Value)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// With execute false, the batch only classifies the matched invoices and returns counts
        /// without changing anything. With execute true, it stops every eligible invoice in one
        /// transaction. empresaId overrides the user's company for both the SQL filter and the log.
        /// </summary>
        private FilteredInvoiceStopCancellationResultBO ExecuteStopCancellation(IEnumerable<Guid> guids, bool execute, string protocol, string filterSummary, long? empresaId = null)
        {
            if (_userBO == null)
            {
                return new FilteredInvoiceStopCancellationResultBO { Allowed = false, Message = "Usuário não inicializado." };
            }

            // Empty GUIDs and duplicates are removed before joining. If nothing is left, no SQL is
            // sent.
            string exactGuids = string.Join(",", (guids ?? Array.Empty<Guid>()).Where(guid => guid != Guid.Empty).Distinct());
            if (string.IsNullOrWhiteSpace(exactGuids))
            {
                return new FilteredInvoiceStopCancellationResultBO { Allowed = false, Message = "Nenhuma nota foi selecionada." };
            }

            var excluidoFilter = GetExcluidoFilter("NF");
            // The notice flag is reset only when the column exists, so the same batch runs on
            // schemas with or without it.
            var avisoResetSql = HasAvisoErroCancelamentoColumn() ? ", NF.AvisoErroCancelamento = 0" : string.Empty;
            // XACT_ABORT with TRY/CATCH makes any error roll back every change, and THROW
            // re-raises it to the client. UPDLOCK and HOLDLOCK keep the matched invoice and Envio
            // rows locked until commit, so the snapshot in #FilteredStopCancellation does not go
            // stale before the UPDATE. The UPDATE still rechecks every condition. An invoice
            // counts as BaseEligible only when it is sent, flagged Cancelar, not yet cancelled,
            // and has an Envio row with Cancelada = 'N'. Only invoices captured by OUTPUT into
            // @Stopped get their Envio data cleared and an error-log row. Because updated rows
            // always have Enviada = 1, their DataInicioParadaUtc always becomes NULL.
            var cmd = $@"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    SELECT NF.NotaFiscalID,
           CAST(CASE WHEN ISNULL(NF.Enviada, 0) = 1
                           AND ISNULL(NF.Cancelar, 0) = 1
                           AND ISNULL(NF.Cancelado, 0) = 0
                           AND EXISTS (
                               SELECT 1
                                 FROM NFModelo5565_Envio envio WITH (UPDLOCK, HOLDLOCK)
                                WHERE envio.NotaFiscalID = NF.NotaFiscalID
                                  AND envio.Cancelada = 'N'
                           )
                     THEN 1 ELSE 0 END AS bit) AS BaseEligible,
           CAST(CASE WHEN ISNULL(NF.EmProcessamento, 0) = 1
                           OR ISNULL(NF.EmTransmissao, 0) = 1
                     THEN 1 ELSE 0 END AS bit) AS BlockedByProcessing
      INTO #FilteredStopCancellation
      FROM NFModelo5565 NF WITH (UPDLOCK, HOLDLOCK)
     WHERE NF.EmpresaID = @EmpresaID
       {excluidoFilter}
       AND NF.GUID IN (
           SELECT TRY_CONVERT(UNIQUEIDENTIFIER, value)
             FROM STRING_SPLIT(@ExactGUIDs, ',')
            WHERE TRY_CONVERT(UNIQUEIDENTIFIER, value) IS NOT NULL
       );

    DECLARE @Stopped TABLE (NotaFiscalID BIGINT PRIMARY KEY);

    IF @Execute = 1
    BEGIN
        UPDATE NF
           SET NF.DataInicioParadaUtc = CASE WHEN ISNULL(NF.Enviada, 0) = 0 AND ISNULL(NF.ComErro, 0) = 0 AND ISNULL(NF.Excluido, 0) = 0
                   THEN NF.DataInicioParadaUtc
                   ELSE NULL END,
               NF.Cancelar = 0,
               NF.CanceladoID = NULL,
               NF.MotivoCancelamento = '',
               NF.DataCancelado = NULL
               {avisoResetSql}
          OUTPUT INSERTED.NotaFiscalID INTO @Stopped (NotaFiscalID)
          FROM NFModelo5565 NF
          INNER JOIN #FilteredStopCancellation F ON F.NotaFiscalID = NF.NotaFiscalID
         WHERE NF.EmpresaID = @EmpresaID
           {excluidoFilter}
           AND F.BaseEligible = 1
           AND F.BlockedByProcessing = 0
           AND ISNULL(NF.Enviada, 0) = 1
           AND ISNULL(NF.Cancelar, 0) = 1
           AND ISNULL(NF.Cancelado, 0) = 0
           AND ISNULL(NF.EmProcessamento, 0) = 0
           AND ISNULL(NF.EmTransmissao, 0) = 0;

        UPDATE envio
           SET envio.CancelamentoStatus = NULL,
               envio.CancelamentoMotivo = NULL,
               envio.CancelamentoProtocolo = NULL,
               envio.CancelamentoData = NULL,
               envio.ProtocoloCancelamento = NULL
          FROM NFModelo5565_Envio envio
          INNER JOIN @Stopped stopped ON stopped.NotaFiscalID = envio.NotaFiscalID
         WHERE envio.Cancelada = 'N';

        INSERT INTO NFModelo5565_Erros (NotaFiscalID, DataErro, Erro, CadastroID)
        SELECT stopped.NotaFiscalID,
               GETDATE(),
               N'Cancelamento da nota fiscal parado pelo usuário.',
               @CadastroID
          FROM @Stopped stopped;
    END;

    SELECT COUNT_BIG(1) AS MatchedCount,
           SUM(CASE WHEN BaseEligible = 1 AND BlockedByProcessing = 0 THEN CONVERT(BIGINT, 1) ELSE CONVERT(BIGINT, 0) END) AS EligibleCount,
           SUM(CASE WHEN BaseEligible = 1 AND BlockedByProcessing = 1 THEN CONVERT(BIGINT, 1) ELSE CONVERT(BIGINT, 0) END) AS BlockedByProcessingCount,
           (SELECT COUNT_BIG(1) FROM @Stopped) AS StoppedCount
      FROM #FilteredStopCancellation;

    COMMIT TRAN;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK TRAN;
    THROW;
END CATCH;";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = cmd;
            // The company and user IDs are narrowed to int to match the Int parameter types. If
            // EmpresaID is not set or too large, Convert throws before the query runs.
            _cn.ComandoSQL.Parameters.Add("@EmpresaID", SqlDbType.Int).Value = Convert.ToInt32(empresaId ?? Convert.ToInt64(_userBO.EmpresaID));
            _cn.ComandoSQL.Parameters.Add("@CadastroID", SqlDbType.Int).Value = Convert.ToInt32(_userBO.UserID);
            _cn.ComandoSQL.Parameters.Add("@Execute", SqlDbType.Bit).Value = execute;
            // A VarChar size of -1 sends the parameter as varchar(max), so a long GUID list is not
            // truncated.
            _cn.ComandoSQL.Parameters.Add("@ExactGUIDs", SqlDbType.VarChar, -1).Value = exactGuids;

            ErrorComando objError = new ErrorComando();
            DataTable data = _cn.ExecutaSelect(ref objError);
            // A rolled-back batch comes back as a failed ErrorComando and is turned into an
            // exception here, so callers never get partial counts for an execution that failed.
            if (!objError.Success)
            {
                throw new InvalidOperationException("Erro ao desfazer os cancelamentos do Modelo 55: " + objError.Mensagem);
            }

            var result = MapStopCancellationResult(data, protocol);
            if (execute)
            {
                InsertStopCancellationLog(result, "NFModelo5565", filterSummary, empresaId);
            }

            return result;
        }

        /// <summary>
        /// The batch returns a single row of counts. A null or empty table leaves every count at
        /// zero and keeps only the protocol.
        /// </summary>
        private static FilteredInvoiceStopCancellationResultBO MapStopCancellationResult(DataTable data, string protocol)
        {
            var result = new FilteredInvoiceStopCancellationResultBO { Protocol = protocol ?? string.Empty };
            if (data == null || data.Rows.Count == 0)
            {
                return result;
            }

            DataRow row = data.Rows[0];
            result.MatchedCount = row["MatchedCount"].GetValue<long>();
            result.EligibleCount = row["EligibleCount"].GetValue<long>();
            result.BlockedByProcessingCount = row["BlockedByProcessingCount"].GetValue<long>();
            result.StoppedCount = row["StoppedCount"].GetValue<long>();
            // Eligible and blocked counts both require BaseEligible = 1, so the remainder is the
            // number of matched invoices that were never eligible. For example, 10 matched, 6
            // eligible and 3 blocked gives 1 ignored. Math.Max keeps the value at zero or above.
            result.IgnoredCount = Math.Max(0, result.MatchedCount - result.EligibleCount - result.BlockedByProcessingCount);
            return result;
        }

        /// <summary>
        /// One log entry covers the whole batch, so IDTabela is 0 rather than a single invoice ID.
        /// As in UpdatePararCancelamento, any exception is swallowed.
        /// </summary>
        private void InsertStopCancellationLog(FilteredInvoiceStopCancellationResultBO result, string table, string filterSummary, long? empresaId = null)
        {
            try
            {
                Logs logs = new Logs();
                var log = new SyriVia.Classes.AcessoDados.Logs();
                log.EmpresaID = empresaId ?? Convert.ToInt64(_userBO.EmpresaID);
                log.CadastroID = Convert.ToInt32(_userBO.UserID);
                log.IDTabela = 0;
                log.Tabela = table;
                log.Tela = "Nota Fiscal / Desfazer solicitação de cancelamento";
                // The text records the protocol, the filter summary and all four counts, so one
                // batch operation can be traced from its single entry.
                log.Log = $"Solicitação de cancelamento desfeita. Protocolo: {result.Protocol}. Filtros: {filterSummary} Encontradas: {result.MatchedCount}. Alteradas: {result.StoppedCount}. Ignoradas: {result.IgnoredCount}. Bloqueadas por transmissão: {result.BlockedByProcessingCount}.";
                log.IP = _userBO.IP;
                logs.Insert(log);
            }
            catch
            {
            }
        }
    }
}
