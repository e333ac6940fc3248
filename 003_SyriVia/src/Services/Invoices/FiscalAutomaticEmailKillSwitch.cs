/*
 * Decides whether automatic fiscal e-mail is switched off and, if so, reports the blocked send.
 * TrySuppress consults IsEnabled and builds and logs its audit message only when the switch is on,
 * so callers skip SMTP and outbox work whenever it returns true.
 */
using System;

namespace SyriVia.Services.Invoices
{
    public static class FiscalAutomaticEmailKillSwitch
    {
        public const string EnvironmentVariableName = "SYNCNFE_DISABLE_FISCAL_EMAIL";
        public const string AuditEventName = "FISCAL_EMAIL_AUTO_DESABILITADO";

        /// <summary>
        /// Only the exact value "1" turns the switch on, compared ordinally, so " 1" or "true" do
        /// not. With no reader supplied every lookup yields null and the result is false.
        /// </summary>
        public static bool IsEnabled(Func<string, string> environmentReader = null)
        {
            var reader = environmentReader ?? (_ => null);
            return string.Equals(
                reader(EnvironmentVariableName),
                "1",
                StringComparison.Ordinal);
        }

        public static bool TrySuppress(
            string model,
            int empresaID,
            long notaFiscalID,
            string phase,
            Action<string> auditLog = null,
            Func<string, string> environmentReader = null)
        {
            if (!IsEnabled(environmentReader))
            {
                return false;
            }
            var message = string.Concat(
                $"E-mail fiscal automático bloqueado. evento={AuditEventName}; ",
                $"variavel={EnvironmentVariableName}; valor=1; modelo={model}; ",
                $"empresaID={empresaID}; notaFiscalID={notaFiscalID}; fase={phase}; ",
                "smtp=nao_executado; outbox=nao_executada.");
            // A throwing audit logger is swallowed, so suppression still returns true and the
            // caller still skips the send.
            try
            {
                auditLog?.Invoke(message);
            }
            catch
            {
            }
            return true;
        }
    }
}
