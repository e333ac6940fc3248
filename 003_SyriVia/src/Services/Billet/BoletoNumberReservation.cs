/*
 * Serialises boleto number allocation per company and bank account. Execute opens a serializable
 * shared transaction, takes an exclusive application lock on that pair, and runs the caller's
 * persist delegate inside it. Next must be called from within that delegate, because it needs the
 * shared command of that open transaction to read the stored numbers and compute the following
 * one.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace SyriVia.Services.Billet
{
    internal static class BoletoNumberReservation
    {
        /// <summary>
        /// The lock is owned by the transaction, so it is held until commit or rollback; any
        /// negative sp_getapplock result, such as a timeout after 15 seconds, becomes error 51000.
        /// </summary>
        internal const string LockSql = @"
DECLARE @result int;
EXEC @result = sys.sp_getapplock @Resource = @Resource, @LockMode = 'Exclusive',
    @LockOwner = 'Transaction', @LockTimeout = 15000;
IF @result < 0 THROW 51000, N'Outra emissão está reservando a numeração desta conta bancária. Tente novamente.', 1;";

        internal static T Execute<T>(int empresaId, int contaBancariaId, Func<T> persist)
        {
            // The reservation must own its transaction, so finding a current shared command aborts
            // before any lock is taken.
            if (Connection.TryCreateCurrentSharedCommand(false, out SqlCommand probe))
            {
                probe.Dispose();
                throw new InvalidOperationException(
                    "A emissão bancária não pode participar de uma transação externa à reserva do boleto.");
            }

            using Connection.SharedConnectionScope scope = Connection.BeginSharedSerializableTransactionScope();
            using (SqlCommand lockCommand = scope.CreateCommand())
            {
                lockCommand.CommandText = LockSql;
                // 20 seconds is longer than the 15-second lock timeout, so a busy lock is reported
                // by the SQL THROW rather than by a client timeout.
                lockCommand.CommandTimeout = 20;
                lockCommand.Parameters.Add("@Resource", SqlDbType.NVarChar, 255)
                    .Value = $"SyncNFe:BoletoNumber:{empresaId}:{contaBancariaId}";
                lockCommand.ExecuteNonQuery();
            }

            // If persist throws, Complete is skipped and the scope is disposed without being
            // completed.
            T result = persist();
            scope.Complete();
            return result;
        }

        internal static string Next(
            int empresaId,
            int contaBancariaId,
            string initial,
            bool bradesco,
            long minimum = 0)
        {
            if (!Connection.TryCreateCurrentSharedCommand(true, out SqlCommand command))
            {
                throw new InvalidOperationException(
                    "O cálculo da numeração exige a transação de reserva do boleto.");
            }

            using var _ = command;
            command.CommandTimeout = 30;
            BoletoNumberSummary summary = BoletoNumberSequence.ReadSummary(
                command, empresaId, contaBancariaId, bradesco);
            return BoletoNumberSequence.Next(
                summary, BoletoNumberSequence.InitialNumber(initial), bradesco, minimum).ToString();
        }
    }
}
