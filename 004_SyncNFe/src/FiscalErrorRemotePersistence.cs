/*
 * Runs remote writes supplied by the caller that record a preparation error for a fiscal document.
 * Each failure becomes a message instead of propagating. ExecuteAtomic runs one combined write,
 * while Execute runs a state update and then a history insert. The returned result tells the
 * caller which writes were not confirmed.
 */
using System;
using System.Collections.Generic;

namespace SyncNFe
{
    /// <summary>
    /// Succeeded is true only when no operation added a failure message.
    /// </summary>
    internal sealed class FiscalErrorRemotePersistenceResult
    {
        internal FiscalErrorRemotePersistenceResult(IReadOnlyList<string> failures)
        {
            Failures = failures;
        }

        internal IReadOnlyList<string> Failures { get; }
        internal bool Succeeded => Failures.Count == 0;
    }

    internal static class FiscalErrorRemotePersistence
    {
        /// <summary>
        /// Arguments are validated before anything runs, so bad input throws instead of appearing
        /// in Failures.
        /// </summary>
        internal static FiscalErrorRemotePersistenceResult ExecuteAtomic(
            string fiscalDocument,
            long notaFiscalId,
            Func<bool> persistError)
        {
            if (string.IsNullOrWhiteSpace(fiscalDocument))
            {
                throw new ArgumentException(
                    "O documento fiscal deve ser informado.",
                    nameof(fiscalDocument));
            }

            if (notaFiscalId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(notaFiscalId));
            }

            ArgumentNullException.ThrowIfNull(persistError);
            var failures = new List<string>();
            ExecuteOperation(
                failures,
                fiscalDocument,
                notaFiscalId,
                "registrar atomicamente o erro de preparação",
                persistError);
            return new FiscalErrorRemotePersistenceResult(failures.AsReadOnly());
        }

        /// <summary>
        /// The history insert still runs when the state update returns false or throws, so one
        /// result can hold two messages.
        /// </summary>
        internal static FiscalErrorRemotePersistenceResult Execute(
            string fiscalDocument,
            long notaFiscalId,
            Func<bool> updateErrorState,
            Func<bool> insertError)
        {
            if (string.IsNullOrWhiteSpace(fiscalDocument))
            {
                throw new ArgumentException(
                    "O documento fiscal deve ser informado.",
                    nameof(fiscalDocument));
            }

            ArgumentNullException.ThrowIfNull(updateErrorState);
            ArgumentNullException.ThrowIfNull(insertError);

            var failures = new List<string>();
            ExecuteOperation(
                failures,
                fiscalDocument,
                notaFiscalId,
                "atualizar Enviada=false e ComErro=true",
                updateErrorState);
            ExecuteOperation(
                failures,
                fiscalDocument,
                notaFiscalId,
                "inserir o histórico na tabela de erros",
                insertError);

            return new FiscalErrorRemotePersistenceResult(failures.AsReadOnly());
        }

        /// <summary>
        /// A false return and an exception are both recorded, with different wording. For an
        /// exception the innermost exception's message is used, so a wrapped error shows its root
        /// cause.
        /// </summary>
        private static void ExecuteOperation(
            ICollection<string> failures,
            string fiscalDocument,
            long notaFiscalId,
            string operation,
            Func<bool> execute)
        {
            try
            {
                if (!execute())
                {
                    failures.Add(
                        $"O WebService não confirmou a operação de {operation} para {fiscalDocument}. ");
                }
            }
            catch (Exception exception)
            {
                failures.Add(
                    $"Falha ao {operation} para {fiscalDocument}. " +
                    $"Erro: {exception.GetBaseException().Message}");
            }
        }
    }
}
