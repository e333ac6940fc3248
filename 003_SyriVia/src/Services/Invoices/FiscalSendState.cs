/*
 * Checks in the database, just before a fiscal note is transmitted, whether the note may be sent,
 * and throws FiscalSendUnavailableException when it may not. Models 55 and 62 run a locked T-SQL
 * script built by ConfigureStartCommand, which also marks the send attempt as transmitted. Model
 * 65 uses a plain read of the note's status flags. The exception's StoppedWithError tells callers
 * whether the note was halted with an error, as opposed to being already sent, cancelled or
 * missing.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace SyriVia.Services.Invoices
{
    public sealed class FiscalSendUnavailableException : InvalidOperationException
    {
        public bool StoppedWithError { get; }

        /// <summary>
        /// Callers pass true only when the row exists with the error flag set and the sent flag
        /// clear.
        /// </summary>
        public FiscalSendUnavailableException(bool stopped)
            : base("O estado atual da nota não permite iniciar outra transmissão.")
        {
            StoppedWithError = stopped;
        }
    }

    /// <summary>
    /// Centralizes the persisted-state guard for retrying a fiscal text.
    /// A fresh connection is opened for every check so no retry can reuse
    /// state cached from an older connection or StatusEnvio row.
    /// </summary>
    public static class FiscalSendState
    {
        public const string StoppedMessage =
            "Envio da nota fiscal interrompido/parado pelo usuário. Caso a nota esteja correta, ela pode ser liberada novamente para envio.";

        public static void EnsureCanSend(int model, int companyId, long noteId, long tentativaEnvioId = 0)
        {
            // Models other than 55, 62 and 65 are rejected before any connection is opened.
            var table = model == 62 ? "NFModelo62" : model == 55 || model == 65 ? "NFModelo5565" : throw new ArgumentOutOfRangeException(nameof(model));

            using var connection = new SqlConnection(Connection.ResolveEffectiveConnectionString());
            connection.Open();
            using var command = connection.CreateCommand();

            if (model == 55 || model == 62)
            {
                ConfigureStartCommand(command, model, companyId, noteId, tentativaEnvioId);
                // The script returns 0 when sending may proceed, 1 when the note stopped with an
                // error and was not sent, and 2 for every other refusal. SQL errors, including a
                // failed lock, surface as exceptions from this call.
                var outcome = Convert.ToInt32(command.ExecuteScalar());
                if (outcome != 0)
                {
                    throw new FiscalSendUnavailableException(outcome == 1);
                }
                return;
            }

            command.CommandText = $@"SELECT Enviada, ComErro, Cancelado, Cancelar FROM {table}
                WHERE EmpresaID = @EmpresaID AND NotaFiscalID = @NotaFiscalID" +
                (model == 62 ? "" : " AND ISNULL(Excluido, 0) = 0");
            command.Parameters.Add("@EmpresaID", SqlDbType.Int).Value = companyId;
            command.Parameters.Add("@NotaFiscalID", SqlDbType.BigInt).Value = noteId;
            using var reader = command.ExecuteReader();
            // A NULL column counts as false.
            bool Flag(int index) => !reader.IsDBNull(index) && Convert.ToBoolean(reader.GetValue(index));
            // A missing or deleted row refuses the send without the stopped flag.
            if (!reader.Read())
            {
                throw new FiscalSendUnavailableException(stopped: false);
            }
            var sent = Flag(0);
            var error = Flag(1);
            if (sent || error || Flag(2) || Flag(3))
            {
                // A note that is both sent and in error is reported as not stopped.
                throw new FiscalSendUnavailableException(stopped: error && !sent);
            }
        }

        internal static void ConfigureStartCommand(SqlCommand command, int model, int companyId, long noteId, long tentativaEnvioId)
        {
            switch (model)
            {
                case 55:
                case 62:
                    // The note row is read with UPDLOCK and HOLDLOCK so its flags cannot change
                    // between the check and the attempt update. Besides the sent, error and cancel
                    // flags, the note is blocked unless EmProcessamento is set, and model 55 also
                    // requires EmTransmissao and rejects Excluido.
                    var table = model == 55 ? "NFModelo5565" : "NFModelo62";
                    // The per-note application lock is owned by the transaction, so it is released
                    // at COMMIT or ROLLBACK and serializes concurrent starts for the same note. A
                    // wait over 30 seconds or any other lock failure raises error 51002. Only an
                    // active attempt of this note in Gerada or Transmitida status is marked
                    // Transmitida. Unless exactly one row changes, the transaction rolls back and
                    // 2 is returned.
                    command.CommandText = $@"
SET NOCOUNT ON;
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;
    DECLARE @LockResult int, @Resource nvarchar(255) = CONCAT(N'SyncNFe:{(model == 55 ? "NFe" : "NFCom")}:', @NotaFiscalID);
    EXEC @LockResult = sys.sp_getapplock @Resource = @Resource,
        @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 30000;
    IF @LockResult < 0 THROW 51002, N'APPLOCK_FALHOU', 1;
    DECLARE @Found bit = 0, @Sent bit, @Error bit, @Blocked bit;
    SELECT @Found = 1, @Sent = ISNULL(Enviada, 0), @Error = ISNULL(ComErro, 0),
           @Blocked = CASE WHEN ISNULL(Cancelado, 0) = 1 OR ISNULL(Cancelar, 0) = 1
               OR ISNULL(EmProcessamento, 0) = 0
               {(model == 55 ? "OR ISNULL(Excluido, 0) = 1 OR ISNULL(EmTransmissao, 0) = 0" : "")}
               THEN 1 ELSE 0 END
      FROM {table} WITH (UPDLOCK, HOLDLOCK)
     WHERE EmpresaID = @EmpresaID AND NotaFiscalID = @NotaFiscalID AND Modelo = @Modelo;
    IF @Found = 0 OR @Sent = 1 OR @Error = 1 OR @Blocked = 1
    BEGIN
        COMMIT;
        SELECT CASE WHEN @Found = 1 AND @Error = 1 AND @Sent = 0 THEN 1 ELSE 2 END;
        RETURN;
    END;
    UPDATE {table}_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
       SET Status = 'Transmitida', DataUltimaTentativa = GETDATE()
     WHERE ID = @TentativaEnvioID AND NotaFiscalID = @NotaFiscalID AND EmpresaID = @EmpresaID
       AND Ativa = 1 AND Status IN ('Gerada', 'Transmitida');
    IF @@ROWCOUNT <> 1
    BEGIN
        ROLLBACK;
        SELECT 2;
        RETURN;
    END;
    COMMIT;
    SELECT 0;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK;
    THROW;
END CATCH;";
                    command.Parameters.Add("@EmpresaID", SqlDbType.Int).Value = companyId;
                    command.Parameters.Add("@NotaFiscalID", SqlDbType.BigInt).Value = noteId;
                    command.Parameters.Add("@Modelo", SqlDbType.Int).Value = model;
                    command.Parameters.Add("@TentativaEnvioID", SqlDbType.BigInt).Value = tentativaEnvioId;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(model));
            }
        }
    }
}
