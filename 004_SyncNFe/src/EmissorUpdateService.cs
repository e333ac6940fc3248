/*
 * Checks for and applies application updates at startup through Velopack. The update returns
 * ContinuarInicializacao without checking when auto-update is off, when the feed URL is blank,
 * when the program runs from a bin/debug or bin/release folder, or when it is not a Velopack
 * install. An update that was already downloaded is applied at once. Otherwise the update is
 * checked for, downloaded and applied, each step bounded by a timeout, and the program restarts
 * with arguments from StartupLoginGate. Progress goes to an optional IProgress, log lines go to
 * emissor-update.log, and any exception is returned as a Falha result.
 */
using System.IO;
using System.Text;
using Velopack;
using Velopack.Locators;

namespace SyncNFe;

internal static class EmissorUpdateService
{
    /// <summary>
    /// Used when the configured timeout is zero or negative.
    /// </summary>
    private const int DefaultTimeoutSegundos = 120;

    public static Task<EmissorUpdateResult> VerificarEAplicarAtualizacaoAutomaticaAsync(
        StartupLoginGate startupGate,
        string[] restartArgs,
        IProgress<EmissorUpdateProgress>? progresso = null)
    {
        // A null restart argument array is replaced with an empty one before the core runs.
        return VerificarEAplicarAtualizacaoAutomaticaCoreAsync(
            startupGate,
            restartArgs ?? Array.Empty<string>(),
            progresso);
    }

    private static async Task<EmissorUpdateResult> VerificarEAplicarAtualizacaoAutomaticaCoreAsync(
        StartupLoginGate startupGate,
        string[] restartArgs,
        IProgress<EmissorUpdateProgress>? progresso)
    {
        if (!Utils.AtualizacaoAutomatica)
        {
            return EmissorUpdateResult.ContinuarInicializacao;
        }

        var feedUrl = (Utils.URL_Atualizacao ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(feedUrl))
        {
            return EmissorUpdateResult.ContinuarInicializacao;
        }

        if (EstaRodandoEmPastaDeBuildLocal(AppContext.BaseDirectory))
        {
            return EmissorUpdateResult.ContinuarInicializacao;
        }

        try
        {
            var manager = new UpdateManager(feedUrl);
            if (!manager.IsInstalled)
            {
                return EmissorUpdateResult.ContinuarInicializacao;
            }

            // An update downloaded in an earlier run but not yet applied takes priority over a new
            // check. The ReinicioDisparado result tells the caller not to continue startup.
            var updatePendente = manager.UpdatePendingRestart;
            if (updatePendente != null)
            {
                RegistrarLog($"Aplicando atualização pendente {updatePendente.Version}.");
                progresso?.Report(EmissorUpdateProgress.Aplicando(updatePendente.Version.ToString()));
                manager.ApplyUpdatesAndRestart(updatePendente, startupGate.PrepareRestartArguments(restartArgs));
                return EmissorUpdateResult.ReinicioDisparado;
            }

            // The same timeout bounds the check and the download separately, so the whole flow can
            // take roughly twice as long.
            var timeout = ObterTimeout();

            progresso?.Report(EmissorUpdateProgress.Verificando());
            var atualizacao = await ChecarAtualizacaoComTimeoutAsync(manager, timeout).ConfigureAwait(false);
            if (atualizacao == null)
            {
                return EmissorUpdateResult.ContinuarInicializacao;
            }

            RegistrarLog($"Baixando atualização {atualizacao.TargetFullRelease.Version}.");
            progresso?.Report(EmissorUpdateProgress.Baixando(atualizacao.TargetFullRelease.Version.ToString(), 0));
            // When the token fires, the download is cancelled. The resulting cancellation
            // exception is caught below and returned as Falha.
            using var downloadTimeout = new CancellationTokenSource(timeout);
            await manager.DownloadUpdatesAsync(
                atualizacao,
                percentual => progresso?.Report(
                    EmissorUpdateProgress.Baixando(atualizacao.TargetFullRelease.Version.ToString(), percentual)),
                downloadTimeout.Token).ConfigureAwait(false);

            RegistrarLog($"Aplicando atualização {atualizacao.TargetFullRelease.Version}.");
            progresso?.Report(EmissorUpdateProgress.Aplicando(atualizacao.TargetFullRelease.Version.ToString()));
            manager.ApplyUpdatesAndRestart(atualizacao.TargetFullRelease, startupGate.PrepareRestartArguments(restartArgs));

            return EmissorUpdateResult.ReinicioDisparado;
        }
        catch (Exception ex)
        {
            RegistrarLog("Falha ao verificar ou aplicar atualização automática.", ex);
            return EmissorUpdateResult.Falha(ex.Message);
        }
    }

    private static async Task<UpdateInfo?> ChecarAtualizacaoComTimeoutAsync(UpdateManager manager, TimeSpan timeout)
    {
        var checkTask = manager.CheckForUpdatesAsync();
        var timeoutTask = Task.Delay(timeout);
        // Races the check against a delay. The check itself is not cancelled when the delay wins,
        // and keeps running.
        var ganhador = await Task.WhenAny(checkTask, timeoutTask).ConfigureAwait(false);
        if (ganhador == checkTask)
        {
            return await checkTask.ConfigureAwait(false);
        }

        // Observes any later fault of the abandoned check, so its exception is not left
        // unobserved.
        _ = checkTask.ContinueWith(t => t.Exception, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        // With the default of 120 seconds, the message reads "Tempo limite de 120s".
        throw new TimeoutException($"Tempo limite de {timeout.TotalSeconds:N0}s excedido ao verificar atualização.");
    }

    private static TimeSpan ObterTimeout()
    {
        var segundos = Utils.AtualizacaoTimeoutSegundos > 0
            ? Utils.AtualizacaoTimeoutSegundos
            : DefaultTimeoutSegundos;

        return TimeSpan.FromSeconds(segundos);
    }

    private static bool EstaRodandoEmPastaDeBuildLocal(string baseDirectory)
    {
        // Both separator kinds are trimmed from the end and the path is lowercased. For example,
        // "…\bin\Debug\net8.0\" matches "\bin\debug\". A path that ends exactly in "\bin\Debug"
        // does not match, because its trailing separator is gone.
        var caminhoNormalizado = Path.GetFullPath(baseDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToLowerInvariant();

        return caminhoNormalizado.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}debug{Path.DirectorySeparatorChar}") ||
               caminhoNormalizado.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}release{Path.DirectorySeparatorChar}");
    }

    private static void RegistrarLog(string mensagem, Exception? exception = null)
    {
        // Any failure while writing the log is swallowed, so logging can never break the update
        // flow.
        try
        {
            var caminho = Path.Combine(global::Emissor.Infrastructure.Services.ConfigManagerService.LogsPath(), "emissor-update.log");
            var texto = new StringBuilder()
                .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
                .Append(" - ")
                .AppendLine(mensagem);

            if (exception != null)
            {
                texto.AppendLine(exception.ToString());
            }

            global::SyriVia.Services.Logging.ResilientFileLogWriter.Append(caminho, texto.ToString());
        }
        catch
        {
        }
    }
}

/// <summary>
/// Percentual has a value only in the Baixando state; Verificando and Aplicando report null.
/// </summary>
internal sealed record EmissorUpdateProgress(
    EmissorUpdateState State,
    string Version,
    int? Percentual)
{
    public static EmissorUpdateProgress Verificando()
    {
        return new EmissorUpdateProgress(EmissorUpdateState.Verificando, string.Empty, null);
    }

    public static EmissorUpdateProgress Baixando(string version, int percentual)
    {
        return new EmissorUpdateProgress(EmissorUpdateState.Baixando, version, Math.Clamp(percentual, 0, 100));
    }

    public static EmissorUpdateProgress Aplicando(string version)
    {
        return new EmissorUpdateProgress(EmissorUpdateState.Aplicando, version, null);
    }
}

/// <summary>
/// Three outcomes: continue startup (true, false), restart started (false, true), or failure
/// (false, false) with a message that is never null.
/// </summary>
internal sealed record EmissorUpdateResult(
    bool PodeContinuar,
    bool ReinicioIniciado,
    string Erro)
{
    public static EmissorUpdateResult ContinuarInicializacao { get; } = new(true, false, string.Empty);

    public static EmissorUpdateResult ReinicioDisparado { get; } = new(false, true, string.Empty);

    public static EmissorUpdateResult Falha(string erro)
    {
        return new EmissorUpdateResult(false, false, erro ?? string.Empty);
    }
}
