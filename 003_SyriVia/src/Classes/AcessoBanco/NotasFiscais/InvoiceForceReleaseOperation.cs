/*
 * Moves one stuck model 55 or model 62 invoice from processing back to the send queue inside a
 * single locked transaction, and reads status snapshots for a batch of invoices. ProcessingSql and
 * BlockingReasonSql produce SQL fragments. The blocking-reason CASE yields an empty string when
 * release is allowed and otherwise a message. ExecuteForCompany checks the session and
 * identifiers, runs the batch built by ConfigureCommand, and maps its single
 * StatusOperacao/Mensagem row into an InvoiceForceReleaseResult. InvoiceStatusSnapshotQuery turns
 * a list of IDs into bigint parameters and returns one InvoiceStatusSnapshotBO per row found.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SyriVia.BusinessObject;
using SyriVia.Services.Fiscal;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais
{
	/// <summary>
	/// Adds the operation's outcome to the ErrorComando fields. ExecuteForCompany sets Success only
	/// when Status is Released.
	/// </summary>
	public sealed class InvoiceForceReleaseResult : ErrorComando
	{
		public InvoiceForceReleaseStatus Status { get; set; }
	}

	/// <summary>
	/// Atômic support operation for returning one invoice from
	/// EmProcessamento back to the normal transmission queue. It must not mark the
	/// invoice as rejected, stopped, warned or permanently error.
	/// </summary>
	public static class InvoiceForceReleaseOperation
	{
		/// <summary>
		/// For example, ProcessingSql("n", true) gives "(ISNULL(n.EmProcessamento, 0) = 1 OR
		/// ISNULL(n.EmTransmissao, 0) = 1)", and false drops the EmTransmissao test. The
		/// parentheses always balance, so the fragment can follow NOT.
		/// </summary>
		public static string ProcessingSql(string alias, bool model55)
			=> "(ISNULL(" + alias + ".EmProcessamento, 0) = 1" +
				(model55 ? " OR ISNULL(" + alias + ".EmTransmissao, 0) = 1)" : ")");

		/// <summary>
		/// The CASE branches are tested in order and the first match gives the message. The order
		/// is: environment eligibility, then model and sent/cancel flags, then whether the note is
		/// still processing, then approval or cancellation evidence in _Envio, then pending
		/// attempts in _TentativaEnvio. alias must name a table in scope of the outer query.
		/// </summary>
		public static string BlockingReasonSql(string alias, bool model55, bool locked = false)
		{
			var evidenceTable = model55 ? "NFModelo5565" : "NFModelo62";
			// When locked is true, UPDLOCK and HOLDLOCK on the subqueries keep the rows they read
			// stable until the transaction that updates the invoice ends.
			var lockHint = locked ? "WITH (UPDLOCK, HOLDLOCK)" : "";
			return @"CASE
                WHEN NOT " + FiscalEnvironmentPolicy.SqlEligibility(alias + ".EmpresaID", alias + ".TipoAmbiente", FiscalEnvironmentPolicy.IsLocked(false)) + @"
                    THEN N'" + "O ambiente fiscal está fixo em Homologação para esta empresa ou aplicação." + @"'
                WHEN ISNULL(" + alias + @".Modelo, 0) <> " + (model55 ? "55" : "62") + @"
                    OR ISNULL(" + alias + @".Enviada, 0) = 1
                    OR ISNULL(" + alias + @".Cancelar, 0) = 1 OR ISNULL(" + alias + @".Cancelado, 0) = 1
                    " + (model55 ? "OR ISNULL(" + alias + ".Excluido, 0) = 1" : "") + @"
                    THEN N'A nota não está elegível para forçar a liberação.'
                WHEN NOT " + ProcessingSql(alias, model55) + @"
                    THEN N'A nota não está mais presa em processamento. Atualize a listagem.'
                WHEN EXISTS (SELECT 1 FROM " + evidenceTable + @"_Envio AS forceEnv " + lockHint + @"
                    WHERE forceEnv.NotaFiscalID = " + alias + @".NotaFiscalID
                      AND (UPPER(ISNULL(forceEnv.Aprovada, 'N')) = 'S'
                        OR ISNULL(forceEnv.StatusProtocolo, 0) IN (100, 101, 103, 105, 110, 150, 301, 302)
                        OR NULLIF(LTRIM(RTRIM(forceEnv.NumeroProtocolo)), '') IS NOT NULL
                        OR NULLIF(LTRIM(RTRIM(forceEnv.ProtocoloAprovacao)), '') IS NOT NULL
                        OR UPPER(ISNULL(forceEnv.Cancelada, 'N')) = 'S'
                        OR ISNULL(forceEnv.CancelamentoStatus, 0) <> 0
                        OR NULLIF(LTRIM(RTRIM(forceEnv.CancelamentoProtocolo)), '') IS NOT NULL
                        OR NULLIF(LTRIM(RTRIM(forceEnv.ProtocoloCancelamento)), '') IS NOT NULL))
                    THEN N'A nota possui evidência fiscal e não pode ter a liberação forçada.'
                WHEN EXISTS (SELECT 1 FROM " + evidenceTable + @"_TentativaEnvio AS forceAttempt " + lockHint + @"
                    WHERE forceAttempt.NotaFiscalID = " + alias + @".NotaFiscalID
                      AND (forceAttempt.Status IN ('Transmitida', 'FinalizacaoPendente', 'ReenvioProgramado', 'ReenvioConcluido')
                        OR (forceAttempt.Ativa = 1 AND forceAttempt.Status <> 'Gerada')
                        OR (forceAttempt.Status IN ('Gerada', 'ErroManual')
                            AND forceAttempt.DataUltimaTentativa IS NOT NULL
                            AND ISNULL(forceAttempt.StatusProtocolo, 0) = 0)
                        OR ISNULL(forceAttempt.StatusProtocolo, 0) IN (100, 101, 103, 105, 110, 150, 301, 302)
                        OR NULLIF(LTRIM(RTRIM(forceAttempt.NumeroProtocolo)), '') IS NOT NULL))
                    THEN N'Existe transmissão ou finalização fiscal pendente. Consulte o resultado antes de liberar.'
                ELSE N'' END";
		}

		/// <summary>
		/// Only a session with EmpresaID 1 and a positive UserID passes. companyId must fit in int
		/// for the cast below, the GUID must not be empty and noteId must be positive. Otherwise
		/// the result is Ineligible and the database is never touched.
		/// </summary>
		internal static InvoiceForceReleaseResult ExecuteForCompany(Connection connection, UsuarioBO user, Guid guid, long noteId, long companyId, bool model55)
		{
			if (user == null || (user.EmpresaID ?? 0) != 1 || !user.UserID.HasValue || user.UserID.Value <= 0 ||
				companyId <= 0 || companyId > int.MaxValue || guid == Guid.Empty || noteId <= 0)
			{
				return new InvoiceForceReleaseResult { Status = InvoiceForceReleaseStatus.Ineligible, Mensagem = "A operação exige uma sessão do suporte e identificadores válidos da nota." };
			}

			var command = connection.ComandoSQL;
			// Parameters are cleared before use and again in finally, so names left from earlier
			// use of this shared command cannot collide and nothing is left behind.
			command.Parameters.Clear();
			try
			{
				ConfigureCommand(command, (int)companyId, user.UserID.Value, guid, noteId, model55, user.IP);
				var erroSelect = new ErrorComando();
				DataTable dt = connection.ExecutaSelect(ref erroSelect);
				// Exactly one row is expected. An error, a null table or any other row count gives
				// Failed, with the SQL error code copied over.
				if (!erroSelect.Success || dt == null || dt.Rows.Count != 1)
				{
					return new InvoiceForceReleaseResult
					{
						Status = InvoiceForceReleaseStatus.Failed,
						Mensagem = "Não foi possível confirmar a liberação. Atualize a listagem antes de tentar novamente.",
						CodigoErroSql = erroSelect.CodigoErroSql
					};
				}
				// The batch returns 1 for a release, 2 for a blocking reason and 3 when the note
				// is not found. These numbers are cast straight to the enum.
				InvoiceForceReleaseStatus status = (InvoiceForceReleaseStatus)Convert.ToInt32(dt.Rows[0]["StatusOperacao"]);
				return new InvoiceForceReleaseResult
				{
					Status = status,
					Success = status == InvoiceForceReleaseStatus.Released,
					LinhasAfetadas = status == InvoiceForceReleaseStatus.Released ? 1 : 0,
					Mensagem = dt.Rows[0]["Mensagem"].ToString()
				};
			}
			finally
			{
				command.Parameters.Clear();
			}
		}

		internal static void ConfigureCommand(SqlCommand command, int companyId, int userId, Guid guid, long noteId, bool model55, string ip = null)
		{
			var evidenceTable = model55 ? "NFModelo5565" : "NFModelo62";
			command.CommandType = CommandType.Text;
			command.CommandText = @"
SET NOCOUNT ON;
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;
    DECLARE @LockResult int, @Resource nvarchar(255) = CONCAT(N'SyncNFe:" + (model55 ? "NFe" : "NFCom") + @":', @NotaFiscalID);
    EXEC @LockResult = sys.sp_getapplock @Resource = @Resource,
        @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 30000;
    IF @LockResult < 0 THROW 51002, N'APPLOCK_FALHOU', 1;

    DECLARE @Found bit = 0, @BlockingReason nvarchar(500);
    SELECT @Found = 1, @BlockingReason = " + BlockingReasonSql("n", model55, locked: true) + @"
      FROM " + evidenceTable + @" AS n WITH (UPDLOCK, HOLDLOCK)
     WHERE n.NotaFiscalID = @NotaFiscalID AND n.GUID = @GUID AND n.EmpresaID = @EmpresaID;
    IF @Found = 0 OR NULLIF(@BlockingReason, N'') IS NOT NULL
    BEGIN
        COMMIT;
        SELECT CASE WHEN @Found = 0 THEN 3 ELSE 2 END AS StatusOperacao,
               CASE WHEN @Found = 0 THEN N'Nota não encontrada para a empresa informada.'
                    ELSE @BlockingReason END AS Mensagem;
        RETURN;
    END;

    UPDATE " + evidenceTable + @"_TentativaEnvio
       SET Status = 'ErroManual', Ativa = 0, DataErro = GETDATE(), Motivo = @Reason
     WHERE NotaFiscalID = @NotaFiscalID AND Ativa = 1 AND Status = 'Gerada';
    UPDATE " + evidenceTable + @"
       SET Enviada = 0, ComErro = 0, EmProcessamento = 0, DataInicioParadaUtc = SYSUTCDATETIME(),
           " + (model55 ? "EmTransmissao = 0," : "") + @"
           DataProcessamentoInicio = NULL, DataProcessamentoFim = NULL
     WHERE NotaFiscalID = @NotaFiscalID AND GUID = @GUID AND EmpresaID = @EmpresaID;
    INSERT INTO dbo.Logs (EmpresaID, Tabela, IDTabela, Log, CadastroID, Tela, IP)
    VALUES (@EmpresaID, @Tabela, @NotaFiscalID, @Reason, @CadastroID,
        N'Menu Sync / Notas Paradas " + (model55 ? "55" : "62") + @"', @IP);
    COMMIT;
    SELECT 1 AS StatusOperacao, N'Nota liberada para envio com sucesso.' AS Mensagem;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK;
    THROW;
END CATCH;";

			// @Reason serves as both the attempt's Motivo and the log text, @Tabela records which
			// table was changed, and a null IP is stored as an empty string.
			command.Parameters.Add(new SqlParameter("@EmpresaID", SqlDbType.Int) { Value = companyId });
			command.Parameters.Add(new SqlParameter("@CadastroID", SqlDbType.Int) { Value = userId });
			command.Parameters.Add(new SqlParameter("@GUID", SqlDbType.UniqueIdentifier) { Value = guid });
			command.Parameters.Add(new SqlParameter("@NotaFiscalID", SqlDbType.BigInt) { Value = noteId });
			command.Parameters.Add(new SqlParameter("@Reason", SqlDbType.NVarChar, 1000) { Value = "Envio da nota fiscal liberado pelo suporte. Trava de processamento removida para nova tentativa de envio." });
			command.Parameters.Add(new SqlParameter("@Tabela", SqlDbType.NVarChar, 100) { Value = evidenceTable });
			command.Parameters.Add(new SqlParameter("@IP", SqlDbType.NVarChar, 35) { Value = ip ?? string.Empty });
		}
	}

	/// <summary>
	/// stoppedExpression and excludedFilter are SQL text from the caller and are placed into the
	/// query as given.
	/// </summary>
	internal static class InvoiceStatusSnapshotQuery
	{
		internal static System.Collections.Generic.List<BusinessObject.InvoiceStatusSnapshotBO> Execute(
			BusinessObject.UsuarioBO user,
			System.Collections.Generic.IReadOnlyCollection<long> ids,
			bool model55,
			string stoppedExpression,
			string excludedFilter,
			bool hasWarningColumn)
		{
			// If the validated ID list is empty, no query runs and an empty list is returned. A
			// session without a positive EmpresaID throws before that.
			var validIds = BusinessObject.InvoiceStatusSnapshotBO.ValidateIds(ids);
			if (user == null || !user.EmpresaID.HasValue || user.EmpresaID.Value <= 0)
				throw new InvalidOperationException("Sessão da empresa inválida.");
			if (validIds.Length == 0)
				return new System.Collections.Generic.List<BusinessObject.InvoiceStatusSnapshotBO>();

			var connection = new Connection();
			ConfigureCommand(connection.ComandoSQL, user.EmpresaID.Value, validIds, model55, stoppedExpression, excludedFilter, hasWarningColumn);
			var error = new ErrorComando();
			var table = connection.ExecutaSelect(ref error);
			// A failed or null select throws instead of returning a partial list. Each row is
			// mapped through InvoiceStatusSnapshotBO.From.
			if (!error.Success || table == null)
				throw new InvalidOperationException("Não foi possível consultar os status das notas fiscais.");
			return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<System.Data.DataRow>(table.Rows), BusinessObject.InvoiceStatusSnapshotBO.From));
		}

		internal static void ConfigureCommand(
			System.Data.SqlClient.SqlCommand command,
			int companyId,
			long[] validIds,
			bool model55,
			string stoppedExpression,
			string excludedFilter,
			bool hasWarningColumn)
		{
			command.CommandTimeout = 15;
			command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", companyId));
			// Each ID gets its own bigint parameter named by its position, so the IN list stays
			// parameterized. For example, IDs 7 and 9 produce "@id0,@id1".
			var identifiers = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(validIds, (id, index) =>
			{
				var parameter = "@id" + index;
				command.Parameters.Add(new System.Data.SqlClient.SqlParameter(parameter, SqlDbType.BigInt) { Value = id });
				return parameter;
			}));
			var table = model55 ? "NFModelo5565" : "NFModelo62";
			// For model 55, EmProcessamento reads as 1 only while the flag is set and the note is
			// not sent, not in error and not cancelling or cancelled. Model 62 reports the raw
			// flag.
			var model55EffectiveProcessing = model55
				? "CASE WHEN ISNULL(NF.EmProcessamento, 0) = 1 AND ISNULL(NF.Enviada, 0) = 0 AND ISNULL(NF.ComErro, 0) = 0 AND ISNULL(NF.Cancelar, 0) = 0 AND ISNULL(NF.Cancelado, 0) = 0 THEN 1 ELSE 0 END"
				: "ISNULL(NF.EmProcessamento, 0)";
			// The env apply takes the newest _Envio row by DataCadastro, then ID, and yields NULL
			// cancellation columns when there is none. Without the warning column, a constant 0
			// bit fills AvisoErroCancelamento.
			command.CommandText = $@"
SELECT NF.NotaFiscalID, NF.GUID, NF.Enviada, NF.ComErro, NF.Cancelar, NF.Cancelado,
       NF.MotivoCancelamento, {model55EffectiveProcessing} AS EmProcessamento,
       CASE WHEN {InvoiceStopSendingOperation.BlockedSql("NF", model55)} THEN 1 ELSE 0 END AS EnvioBloqueadoParaParada,
       CASE WHEN {stoppedExpression} THEN 1 ELSE 0 END AS ParadaEnvio,
       env.CancelamentoStatus AS EnvioCancelamentoStatus,
       env.CancelamentoMotivo AS EnvioCancelamentoMotivo,
       env.CancelamentoProtocolo AS EnvioCancelamentoProtocolo,
       env.CancelamentoData AS EnvioCancelamentoData,
       {(hasWarningColumn ? "NF.AvisoErroCancelamento" : "CAST(0 AS bit)")} AS AvisoErroCancelamento
FROM {table} NF
OUTER APPLY (
    SELECT TOP (1) E.CancelamentoStatus, E.CancelamentoMotivo, E.CancelamentoProtocolo, E.CancelamentoData
    FROM {table}_Envio E
    WHERE E.NotaFiscalID = NF.NotaFiscalID
    ORDER BY E.DataCadastro DESC, E.ID DESC
) env
OUTER APPLY (
    SELECT TOP (1) Err.Erro
    FROM {table}_Erros Err
    WHERE Err.NotaFiscalID = NF.NotaFiscalID AND NF.Enviada = 0 AND NF.ComErro = 1
    ORDER BY Err.DataErro DESC, Err.ID DESC
) UltimoErro
WHERE NF.EmpresaID = @EmpresaID AND NF.NotaFiscalID IN ({string.Join(",", identifiers)})
{excludedFilter};";
		}
	}

	/// <summary>
	/// Adds the stop-sending outcome status to the ErrorComando fields.
	/// </summary>
	public sealed class InvoiceStopSendingResult : ErrorComando
	{
		public InvoiceStopSendingStatus Status { get; set; }
	}
}
