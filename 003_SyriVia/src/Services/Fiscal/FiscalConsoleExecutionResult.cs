/*
 * Outcome of running an external process: whether it started and finished, its exit code, captured
 * stdout and stderr, and error text.
 */
using System;

namespace SyriVia.Services.Fiscal
{
    public sealed class FiscalConsoleExecutionResult
    {
        public bool Started { get; set; }
        public bool Completed { get; set; }
        public int? ExitCode { get; set; }
        /// <summary>
        /// True only for a completed run with exit code 0 whose stdout contains "Outra instancia"
        /// in any case; a null ExitCode makes it false.
        /// </summary>
        public bool OutraInstanciaEmExecucao => Completed && ExitCode == 0
            && !string.IsNullOrEmpty(Stdout)
            && Stdout.IndexOf("Outra instancia", StringComparison.OrdinalIgnoreCase) >= 0;
        public string Stdout { get; set; } = string.Empty;
        public string Stderr { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
    }
}
