/*
 * Runs a separate finance console with a fixed argument and reports the outcome as an exit code.
 * The console is found in a Financeiro folder next to the given base directory. Execute resolves
 * the path, checks that it exists, builds the start information and waits for the process, writing
 * a log line at each stage. File lookup and process launch are injectable delegates that default
 * to File.Exists and the blocking RunProcess.
 */
using System.Diagnostics;

public sealed class FinanceiroAnnualAdjustmentRunner
{
    internal const string ExecutableName = "ConsoleFinanceiro.exe";
    internal const string Arguments = "once-reajuste-anual";

    private readonly Func<string, bool> _fileExists;
    private readonly Func<ProcessStartInfo, int> _runProcess;
    private readonly Action<string> _writeLog;

    public FinanceiroAnnualAdjustmentRunner(
        Action<string> writeLog,
        Func<string, bool>? fileExists = null,
        Func<ProcessStartInfo, int>? runProcess = null)
    {
        _writeLog = writeLog ?? throw new ArgumentNullException(nameof(writeLog));
        _fileExists = fileExists ?? File.Exists;
        _runProcess = runProcess ?? RunProcess;
    }

    /// <summary>
    /// Returns the child's exit code when it is non-zero and 0 on success. It returns 1 when any
    /// step throws, such as a missing executable or a process that could not start. A child that
    /// itself exits with 1 therefore looks the same to the caller.
    /// </summary>
    public int Execute(string abrasfBaseDirectory)
    {
        try
        {
            var executablePath = ResolveExecutablePath(abrasfBaseDirectory);
            if (!_fileExists(executablePath))
            {
                throw new FileNotFoundException("Console Financeiro V2 não encontrado para executar o reajuste anual.", executablePath);
            }

            var startInfo = CreateStartInfo(executablePath);
            _writeLog($"{DateTime.Now} - Iniciando reajuste anual após o término do faturamento mensal NFS-e: {executablePath} {Arguments}.");

            var exitCode = _runProcess(startInfo);
            if (exitCode != 0)
            {
                _writeLog($"{DateTime.Now} - Console Financeiro V2 encerrou o reajuste anual com código {exitCode}.");
                return exitCode;
            }

            _writeLog($"{DateTime.Now} - Reajuste anual pós-faturamento NFS-e finalizado com sucesso.");
            return 0;
        }
        catch (Exception ex)
        {
            _writeLog($"{DateTime.Now} - Não foi possível executar o reajuste anual pós-faturamento NFS-e: {ex.Message} - {ex.StackTrace}");
            return 1;
        }
    }

    private static int RunProcess(ProcessStartInfo startInfo)
    {
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("O processo do Console Financeiro V2 não foi iniciado.");
        // Blocks the caller until the finance console ends.
        process.WaitForExit();
        return process.ExitCode;
    }

    public static string ResolveExecutablePath(string abrasfBaseDirectory)
    {
        if (string.IsNullOrWhiteSpace(abrasfBaseDirectory))
        {
            throw new ArgumentException("A pasta base do console ABRASF deve ser informada.", nameof(abrasfBaseDirectory));
        }

        // Goes up one level from the base directory; for a base of C:\Apps\Abrasf this yields
        // C:\Apps\Financeiro\ConsoleFinanceiro.exe.
        return Path.GetFullPath(Path.Combine(
            abrasfBaseDirectory,
            "..",
            "Financeiro",
            ExecutableName));
    }

    public static ProcessStartInfo CreateStartInfo(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            throw new ArgumentException("O caminho do Console Financeiro deve ser informado.", nameof(executablePath));
        }

        var workingDirectory = Path.GetDirectoryName(executablePath);
        if (string.IsNullOrWhiteSpace(workingDirectory))
        {
            throw new InvalidOperationException("Não foi possível determinar a pasta de trabalho do Console Financeiro V2.");
        }

        // The working directory is the executable's own folder, so relative paths inside the
        // finance console resolve there. Shell execution is off so the process starts directly
        // without a new window.
        return new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = Arguments,
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true
        };
    }
}
