/*
 * Stops one invoice that is still waiting to be sent by marking it as errored, using a single SQL
 * batch guarded by an application lock and row locks, against either the NFModelo5565 or the
 * NFModelo62 tables. ExecuteForCompany lets a company-1 caller act on behalf of another company
 * and then delegates to Execute. Execute validates identifiers, fills the connection's shared
 * command through ConfigureCommand, runs it, and maps the single result row to an
 * InvoiceStopSendingResult. BlockedSql builds the predicate for invoices already in processing or
 * transmission, and that predicate takes precedence over the eligibility flags.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais
{
    /// <summary>Idempotent, row-locked stop operation for invoices waiting to enter submission.</summary>
    public static class InvoiceStopSendingOperation
    {
        public const string BlockedMessage =
            "A nota já está em processamento ou transmissão. Aguarde a conclusão para realizar esta ação.";

        /// <summary>Shared invoice predicate that takes precedence over terminal flags.</summary>
        public static string BlockedSql(string alias, bool model55)
        {
            // The transmission flag is checked only for model 55, so for model 62 this fragment is
            // empty.
            string activeProtocol = model55
                ? " OR ISNULL(" + alias + ".EmTransmissao, 0) = 1" : "";

            // For example, BlockedSql("n", false) tests n.EmProcessamento, or an active
            // NFModelo62_TentativaEnvio row for the same note whose Status is 'Transmitida'. The
            // alias is concatenated into the SQL exactly as given.
            return "(ISNULL(" + alias + ".EmProcessamento, 0) = 1" + activeProtocol + " OR EXISTS (SELECT 1 FROM " + (model55 ? "NFModelo5565" : "NFModelo62") + "_TentativaEnvio AS stopAttempt WHERE stopAttempt.NotaFiscalID = " + alias + ".NotaFiscalID AND stopAttempt.Ativa = 1 AND stopAttempt.Status = 'Transmitida'))";
        }

        internal static InvoiceStopSendingResult ExecuteForCompany(Connection connection, UsuarioBO user, Guid guid, long noteId, long companyId,
            bool model55, bool hasExcludedColumn, string reason)
        {
            // A null user yields null, which is not equal to 1, so it is rejected. The upper bound
            // on companyId prevents overflow in the int cast below.
            if (user?.EmpresaID != 1 || companyId <= 0 || companyId > int.MaxValue)
            {
                return new InvoiceStopSendingResult
                {
                    Status = InvoiceStopSendingStatus.Ineligible,
                    Mensagem = "A operação é restrita ao Menu Sync."
                };
            }

            // A new context is built so the caller's object is not modified; only the company
            // changes, while UserID and IP are carried over.
            UsuarioBO syncContext = new UsuarioBO
            {
                EmpresaID = (int)companyId,
                UserID = user.UserID,
                IP = user.IP
            };

            return Execute(connection, syncContext, guid, noteId, model55, hasExcludedColumn, reason);
        }

        internal static InvoiceStopSendingResult Execute(Connection connection, UsuarioBO user, Guid guid,
            long noteId, bool model55, bool hasExcludedColumn, string reason)
        {
            // Every identifier must be present and positive, and the GUID must be non-empty,
            // because the SQL matches the note on NotaFiscalID, GUID and EmpresaID together.
            if (user == null || user.EmpresaID == null || user.EmpresaID <= 0
                || user.UserID == null || user.UserID <= 0
                || guid == Guid.Empty || noteId <= 0)
            {
                return new InvoiceStopSendingResult
                {
                    Status = InvoiceStopSendingStatus.Ineligible,
                    Mensagem = "Identificadores da nota ou sessão da empresa inválidos."
                };
            }

            SqlCommand command = connection.ComandoSQL;
            // The command is shared with the connection, so leftover parameters from earlier use
            // are removed before new ones are added.
            command.Parameters.Clear();
            try
            {
                ConfigureCommand(command, user.EmpresaID.Value, user.UserID.Value, guid, noteId,
                    model55, hasExcludedColumn, reason);
                ErrorComando erro = new ErrorComando();
                DataTable result = connection.ExecutaSelect(ref erro);
                // The batch always ends with exactly one SELECT row, so any other row count is
                // treated as a failure along with a reported error.
                if (!erro.Success || result == null || result.Rows.Count != 1)
                {
                    return new InvoiceStopSendingResult
                    {
                        Status = InvoiceStopSendingStatus.Failed,
                        Mensagem = "Não foi possível interromper o envio da nota fiscal.",
                        CodigoErroSql = erro.CodigoErroSql
                    };
                }

                // The integer is cast directly to the enum, so the SQL codes 1 (stopped), 2
                // (blocked) and 3 (not found or not eligible) must match its values.
                InvoiceStopSendingStatus status = (InvoiceStopSendingStatus)Convert.ToInt32(result.Rows[0]["StatusOperacao"]);
                return new InvoiceStopSendingResult
                {
                    Status = status,
                    Success = status == InvoiceStopSendingStatus.Stopped,
                    LinhasAfetadas = status == InvoiceStopSendingStatus.Stopped ? 1 : 0,
                    Mensagem = result.Rows[0]["Mensagem"].ToString()
                };
            }
            finally
            {
                // Parameters are cleared even on exceptions so they do not leak into the next use
                // of the shared command.
                command.Parameters.Clear();
            }
        }

        internal static void ConfigureCommand(SqlCommand command, int companyId, int userId, Guid guid,
            long noteId, bool model55, bool hasExcludedColumn, string reason)
        {
            string table = model55 ? "NFModelo5565" : "NFModelo62";
            command.CommandType = CommandType.Text;

            // XACT_ABORT ensures errors roll back the whole transaction. The applock serializes
            // stops for the same model and note for up to 30 seconds, and a negative result throws
            // 51002. UPDLOCK and HOLDLOCK keep the row stable between the check and the update.
            // Setting ComErro = 1 makes a repeated call fail eligibility and return 3, which makes
            // the operation idempotent. DataProcessamentoFim is filled only if processing had
            // started and no end time exists yet.
            command.CommandText = $@"
SET NOCOUNT ON;
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;
    DECLARE @LockResult int, @Resource nvarchar(255) = CONCAT(N'SyncNFe:{(model55 ? "NFe" : "NFCom")}:', @NotaFiscalID);
    EXEC @LockResult = sys.sp_getapplock @Resource = @Resource,
        @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 30000;
    IF @LockResult < 0 THROW 51002, N'APPLOCK_FALHOU', 1;

    DECLARE @Found bit = 0, @Eligible bit = 0, @Blocked bit = 0;
    SELECT @Found = 1,
           @Eligible = CASE WHEN ISNULL(n.Enviada, 0) = 0 AND ISNULL(n.ComErro, 0) = 0
               AND ISNULL(n.Cancelar, 0) = 0 AND ISNULL(n.Cancelado, 0) = 0
               {(hasExcludedColumn ? "AND ISNULL(n.Excluido, 0) = 0" : "")} THEN 1 ELSE 0 END,
           @Blocked = CASE WHEN {BlockedSql("n", model55)} THEN 1 ELSE 0 END
      FROM {table} n WITH (UPDLOCK, HOLDLOCK)
     WHERE n.NotaFiscalID = @NotaFiscalID AND n.GUID = @GUID AND n.EmpresaID = @EmpresaID;

    IF @Found = 0 OR @Blocked = 1 OR @Eligible = 0
    BEGIN
        COMMIT;
        SELECT CASE WHEN @Found = 1 AND @Blocked = 1 THEN 2 ELSE 3 END AS StatusOperacao,
               CASE WHEN @Found = 1 AND @Blocked = 1 THEN @BlockedMessage
                    ELSE N'A nota não está aguardando envio ou não pertence à empresa autenticada.' END AS Mensagem;
        RETURN;
    END;

    UPDATE {table}
       SET ComErro = 1, DataInicioParadaUtc = NULL, EmProcessamento = 0,
           {(model55 ? "EmTransmissao = 0," : "")}
           DataProcessamentoFim = CASE WHEN DataProcessamentoInicio IS NOT NULL
               THEN COALESCE(DataProcessamentoFim, GETDATE()) ELSE DataProcessamentoFim END
     WHERE NotaFiscalID = @NotaFiscalID AND GUID = @GUID AND EmpresaID = @EmpresaID;
    INSERT INTO {table}_Erros (NotaFiscalID, DataErro, Erro, CadastroID)
    VALUES (@NotaFiscalID, GETDATE(), @Reason, @CadastroID);
    COMMIT;
    SELECT 1 AS StatusOperacao, N'Envio da nota fiscal interrompido com sucesso.' AS Mensagem;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK;
    THROW;
END CATCH;";

            command.Parameters.Add(new SqlParameter("@EmpresaID", SqlDbType.Int) { Value = companyId });
            command.Parameters.Add(new SqlParameter("@CadastroID", SqlDbType.Int) { Value = userId });
            command.Parameters.Add(new SqlParameter("@GUID", SqlDbType.UniqueIdentifier) { Value = guid });
            command.Parameters.Add(new SqlParameter("@NotaFiscalID", SqlDbType.BigInt) { Value = noteId });
            // A size of -1 maps to nvarchar(max), so the reason text is not truncated when it is
            // inserted into the error table.
            command.Parameters.Add(new SqlParameter("@Reason", SqlDbType.NVarChar, -1) { Value = reason });
            command.Parameters.Add(new SqlParameter("@BlockedMessage", SqlDbType.NVarChar, 300) { Value = BlockedMessage });
        }
    }
}
