/*
 * Decides when a failed Bradesco registration may be retried with the next nosso número, and
 * builds the user messages for that loop. A result counts as a duplicate only when it failed, was
 * not created at the bank, and its trimmed error code is 69. CanRetry adds the cap of 20 completed
 * retries, and TryGetNextNossoNumero supplies the incremented number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyriVia.Models.Billet;

namespace SyriVia.Services.Billet
{
    internal static class BradescoDuplicateBoletoRecoveryPolicy
    {
        internal const string DuplicateTitleErrorCode = "69";
        internal const int MaxAutomaticRetries = 20;
        private const long MaxNossoNumero = 99_999_999_999;

        internal static bool CanRetry(BoletoGenerationResult result, int completedRetryCount)
        {
            return result is
            {
                Success: false,
                ExternalCreationState: BoletoExternalCreationState.NotCreated,
            } && string.Equals(result.ExternalErrorCode?.Trim(), DuplicateTitleErrorCode, StringComparison.Ordinal)
                && completedRetryCount < MaxAutomaticRetries;
        }

        internal static bool IsDuplicateTitleError(BoletoGenerationResult result)
        {
            return result is
            {
                Success: false,
                ExternalCreationState: BoletoExternalCreationState.NotCreated,
            } && string.Equals(result.ExternalErrorCode?.Trim(), DuplicateTitleErrorCode, StringComparison.Ordinal);
        }

        internal static bool TryGetNextNossoNumero(string currentNossoNumero, out string nextNossoNumero)
        {
            nextNossoNumero = string.Empty;
            string digits = Utils.FiltraNumeros(currentNossoNumero ?? string.Empty);
            // Rejecting values at or above eleven nines keeps the incremented number within 11
            // digits; unparsable input returns false with an empty output. Leading zeros are
            // dropped, so "00000000123" becomes "124".
            if (!long.TryParse(digits, out long current) || current < 0 || current >= MaxNossoNumero)
            {
                return false;
            }

            nextNossoNumero = (current + 1).ToString();
            return true;
        }

        internal static string BuildSuccessMessage(
            string acceptedNossoNumero,
            IReadOnlyCollection<string> ignoredNossoNumeros)
        {
            // Blank entries are skipped here and in FormatIgnoredNumbers, so the singular or
            // plural label matches the numbers listed.
            int ignoredCount = ignoredNossoNumeros?.Count(item => !string.IsNullOrWhiteSpace(item)) ?? 0;
            string duplicateLabel = ignoredCount == 1
                ? "já cadastrado no Bradesco"
                : "já cadastrados no Bradesco";
            return $"Boleto gerado com o número {acceptedNossoNumero} após ignorar " +
                $"{FormatIgnoredNumbers(ignoredNossoNumeros)}, {duplicateLabel}.";
        }

        internal static string BuildLimitExceededMessage(
            string firstNossoNumero,
            string lastNossoNumero,
            int attemptCount,
            string lastBankMessage)
        {
            // A blank bank message is replaced by fixed text, so the message never ends with an
            // empty value.
            string bankMessage = string.IsNullOrWhiteSpace(lastBankMessage)
                ? "retorno não informado"
                : lastBankMessage.Trim();
            return $"Limite de {MaxAutomaticRetries} novas tentativas atingido após {attemptCount} chamadas ao Bradesco, " +
                $"do nosso número {firstNossoNumero} ao {lastNossoNumero}. Último retorno: {bankMessage}";
        }

        private static string FormatIgnoredNumbers(IReadOnlyCollection<string> ignoredNossoNumeros)
        {
            List<string> ignored = (ignoredNossoNumeros ?? Array.Empty<string>())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .ToList();
            // Two or more numbers are shown as a range from the first to the last in collection
            // order, so the caller's ordering decides the ends. An empty or null list yields a
            // generic phrase.
            return ignored.Count switch
            {
                1 => $"o número {ignored[0]}",
                > 1 => $"os números de {ignored[0]} a {ignored[^1]}",
                _ => "o número anterior",
            };
        }
    }
}
