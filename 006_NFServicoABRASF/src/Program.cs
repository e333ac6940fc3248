/*
 * Entry point of the console worker: it parses the arguments, writes a heartbeat file for the
 * chosen command, and runs that command synchronously on top of async code. Each command returns
 * an AbrasfExecutionResult (or a recovery exit code), which ExitCode logs and turns into 0 or 1.
 * Ctrl+C becomes a cancellation token instead of ending the process, so the heartbeat is still
 * completed. CreateMonthlyAuthorizer picks the ABRASF or national standard for the monthly
 * command.
 */
using System.Configuration;
using SyriVia.Services.Fiscal;

namespace NFServicoABRASF
{
    /// <summary>
    /// ConsoleEnvioNFServicoABRASF: parses the command line (NFServicoAbrasfCommandOptions) and runs
    /// the command through the worker. Exit code 0 when everything finished, 1 on a failure,
    /// 2 on a bad command line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            NFServicoAbrasfCommandOptions options;
            try
            {
                // Parse errors surface as ArgumentException and are answered with the message, the
                // help text and exit code 2.
                options = NFServicoAbrasfCommandOptions.Parse(args);
            }
            catch (ArgumentException error)
            {
                Console.Error.WriteLine(error.Message);
                Console.Error.WriteLine(NFServicoAbrasfCommandOptions.GetHelpText());
                return 2;
            }
            // Help is checked only after a successful parse, so a bad command line gives exit code
            // 2 even when help was also asked for.
            if (options.ShowHelp)
            {
                Console.WriteLine(NFServicoAbrasfCommandOptions.GetHelpText());
                return 0;
            }

            using var cancellation = new CancellationTokenSource();
            // Setting e.Cancel keeps the process alive, so the running command sees the cancelled
            // token and Main still reaches heartbeat.Complete.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancellation.Cancel(); };
            // One heartbeat file per command, in the program folder, with messages going to
            // Log.Write.
            using var heartbeat = new FiscalWorkerHeartbeat(Path.Combine(AppContext.BaseDirectory, "heartbeat-" + options.Command + ".json"), options.Command, string.Empty, Log.Write);
            heartbeat.Start();
            FiscalWorkerHeartbeat.Current = heartbeat;
            int exitCode;
            try
            {
                // Blocks until the async command finishes. Main stays synchronous so it can return
                // the exit code directly.
                exitCode = RunAsync(options, cancellation.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Only a cancellation caused by Ctrl+C lands here. An OperationCanceledException
                // without a cancel request falls to the general catch and is logged.
                exitCode = 1;
            }
            catch (Exception error)
            {
                Log.Write($"{DateTime.Now} - {options.Command} encerrado com erro: {error}");
                exitCode = 1;
            }
            // The heartbeat is marked "sucesso" only for exit code 0. Codes 1 and anything else
            // become "falha".
            heartbeat.Complete(exitCode == 0 ? "sucesso" : "falha");
            return exitCode;
        }

        private static async Task<int> RunAsync(NFServicoAbrasfCommandOptions options, CancellationToken ct)
        {
            switch (options.Command)
            {
                case "once-recover-xml":
                    var archive = new AbrasfXmlArchive();
                    var recovery = await new AbrasfXmlRecoveryWorker(archive, new AbrasfRecoveryStore().ReadPageAsync)
                        .RunAsync(new AbrasfRecoveryOptions(options.XmlYear, options.XmlMonth, options.XmlPrestador), ct).ConfigureAwait(false);
                    return recovery.ExitCode;
                case "once-monthly-nfse":
                    // With no competence on the command line, today is used, and the monthly
                    // service moves it to day 1 of the month.
                    var monthly = await new GerarLoteNFServicoABRASF(null, CreateMonthlyAuthorizer())
                        .GerarLoteMensalAsync(options.Competencia ?? DateTime.Today, options.ContaBancariaId, options.Limit, options.Cnpjs).ConfigureAwait(false);
                    // The annual adjustment decision runs after the monthly run whatever that
                    // run's result was, and a skip is only logged.
                    if (options.ShouldRunAnnualAdjustment(DateTime.Now))
                        new FinanceiroAnnualAdjustmentRunner(Log.Write).Execute(AppContext.BaseDirectory);
                    else
                        Log.Write($"{DateTime.Now} - Reajuste anual não executado: {options.GetAnnualAdjustmentSkipReason(DateTime.Now)}.");
                    // The exit code still depends only on the monthly result, not on the
                    // adjustment.
                    return ExitCode(monthly);
                case "once-send":
                    return ExitCode(await new GerarLoteNFServicoABRASF().ProcessarEnviosTelaAsync(ct).ConfigureAwait(false));
                case "once-cancel":
                    return ExitCode(await new GerarLoteNFServicoABRASF().ProcessarCancelamentosTelaAsync(ct).ConfigureAwait(false));
                case "continuous":
                case "service":
                    // Scan errors are logged and the loop keeps going. A cancellation during a
                    // scan is not caught here and reaches Main, which gives exit code 1.
                    while (true)
                    {
                        try
                        {
                            await RunScreenAsync(ct).ConfigureAwait(false);
                        }
                        catch (Exception error) when (!ct.IsCancellationRequested)
                        {
                            Log.Write($"{DateTime.Now} - Varredura ABRASF falhou: {error.Message}");
                        }
                        try
                        {
                            // Cancelling during the 60-second wait is the only way out of the loop
                            // with exit code 0.
                            await Task.Delay(TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            return 0;
                        }
                    }
                default:
                    // An unknown or missing command falls to a single screen scan, as in
                    // once-screen.
                    return ExitCode(await RunScreenAsync(ct).ConfigureAwait(false));
            }
        }

        /// <summary>once-screen: the pending sends, then the pending cancellations.</summary>
        private static async Task<AbrasfExecutionResult> RunScreenAsync(CancellationToken ct)
        {
            // One worker handles both the sends and the cancellations of the same scan.
            var worker = new GerarLoteNFServicoABRASF();
            var sends = await worker.ProcessarEnviosTelaAsync(ct).ConfigureAwait(false);
            var cancellations = await worker.ProcessarCancelamentosTelaAsync(ct).ConfigureAwait(false);
            return AbrasfExecutionResult.Combine(sends, cancellations);
        }

        private static int ExitCode(AbrasfExecutionResult result)
        {
            Log.Write($"{DateTime.Now} - Empresas: {result.Companies}; remessas: {result.Processed}; concluídas: {result.Succeeded}; com falha: {result.Failed}; falha técnica: {(result.TechnicalFailure ? "sim" : "não")}.");
            // Either a technical failure or at least one failed remittance gives 1. For example, 5
            // processed with 1 failed returns 1.
            return result.TechnicalFailure || result.Failed > 0 ? 1 : 0;
        }

        /// <summary>
        /// The monthly run issues NFS-e Nacional instead of ABRASF when the setting NFSeMensalPadrao
        /// (or SYNCNFE_NFSE_MENSAL_PADRAO) is "Nacional". 005 (NFS-e Nacional) references this
        /// project, so this one cannot name its authorizer: it is loaded by name from
        /// NFModeloServicoNacional_lib.dll, which then has to be beside the program.
        /// </summary>
        internal static INfseMonthlyAuthorizer? CreateMonthlyAuthorizer()
        {
            // The environment variable wins whenever it is not blank. An empty or whitespace value
            // falls back to appSettings.
            string? standard = Environment.GetEnvironmentVariable("SYNCNFE_NFSE_MENSAL_PADRAO");
            if (string.IsNullOrWhiteSpace(standard)) standard = ConfigurationManager.AppSettings["NFSeMensalPadrao"];
            // The value is trimmed and compared without regard to case, so " nacional " also
            // selects the national authorizer. Any other value gives null, which means ABRASF.
            if (!string.Equals(standard?.Trim(), "Nacional", StringComparison.OrdinalIgnoreCase))
                return null;
            // throwOnError makes a missing assembly or type throw here instead of returning a null
            // type.
            Type type = Type.GetType("NFModeloServicoNacional_lib.NationalMonthlyAuthorizer, NFModeloServicoNacional_lib", throwOnError: true)!;
            // The authorizer's constructor is called with one null argument.
            return (INfseMonthlyAuthorizer)Activator.CreateInstance(type, new object?[] { null })!;
        }
    }
}
