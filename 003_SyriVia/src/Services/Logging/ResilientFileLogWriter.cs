/*
 * Appends text to a log file with cross-process locking, retries and a fallback file. Append
 * resolves the path and calls AppendOnce up to five times, sleeping with exponential backoff and
 * jitter after retryable I/O or access errors. If every attempt fails or the path cannot be
 * resolved, it writes once to a fallback path, either supplied or derived beside the original.
 * Problems go to standard error and are returned in a ResilientLogWriteResult rather than thrown.
 * AppendOnce serializes writers through a named mutex derived from the path.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SyriVia.Services.Logging;

/// <summary>
/// Success means only that Path is set. After a fallback write, Path is the fallback file and
/// Failure still holds the primary error.
/// </summary>
public sealed class ResilientLogWriteResult
{
    internal ResilientLogWriteResult(string? path, bool usedFallback, Exception? failure)
    {
        Path = path;
        UsedFallback = usedFallback;
        Failure = failure;
    }

    public string? Path { get; }
    public bool UsedFallback { get; }
    public Exception? Failure { get; }
    public bool Succeeded => !string.IsNullOrWhiteSpace(Path);
}

public static class ResilientFileLogWriter
{
    /// <summary>
    /// Total attempts on the primary file, counting the first.
    /// </summary>
    private const int MaxFileWriteAttempts = 5;
    /// <summary>
    /// A timeout becomes an IOException, which counts as retryable.
    /// </summary>
    private static readonly TimeSpan MutexWaitTimeout = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// A BOM would insert marker bytes into the middle of an appended file.
    /// </summary>
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);

    public static ResilientLogWriteResult Append(string filePath, string content) => Append(filePath, content, null);

    public static ResilientLogWriteResult Append(string filePath, string content, string? fallbackFilePath)
    {
        string? fullPath = null;
        Exception? failure = null;
        try
        {
            fullPath = Path.GetFullPath(filePath);
            for (var attempt = 1; attempt <= MaxFileWriteAttempts; attempt++)
            {
                try
                {
                    AppendOnce(fullPath, content ?? string.Empty);
                    return new ResilientLogWriteResult(fullPath, false, null);
                }
                catch (Exception exception) when (IsRetryable(exception))
                {
                    // A non-retryable exception ends the attempts and reaches the outer catch.
                    // Otherwise the last retryable error is kept for the result.
                    failure = exception;
                    // There is no sleep after the final attempt.
                    if (attempt < MaxFileWriteAttempts) Thread.Sleep(GetRetryDelay(attempt));
                }
            }
        }
        catch (Exception exception) { failure = exception; }

        // If GetFullPath failed, fullPath is null and the raw path is used to derive the fallback
        // name. A supplied fallback that cannot be resolved yields null and skips to the final
        // failure.
        var fallback = string.IsNullOrWhiteSpace(fallbackFilePath) ? TryBuildFallbackPath(fullPath ?? filePath) : TryGetFullPath(fallbackFilePath);
        if (!string.IsNullOrWhiteSpace(fallback))
        {
            try
            {
                AppendOnce(fallback, content ?? string.Empty);
                // The switch to the fallback file is reported even though the write succeeded.
                WriteEmergency($"Falha ao gravar o log principal '{fullPath ?? filePath}'. " +
                               $"Foi utilizado o arquivo alternativo '{fallback}'.", failure);
                return new ResilientLogWriteResult(fallback, true, failure);
            }
            catch (Exception fallbackException)
            {
                WriteEmergency($"Falha ao gravar o log principal '{fullPath ?? filePath}' e o alternativo '{fallback}'.",
                    new AggregateException(failure ?? new IOException("Falha desconhecida no arquivo principal."), fallbackException));
                return new ResilientLogWriteResult(null, false, fallbackException);
            }
        }

        WriteEmergency($"Falha ao determinar um arquivo de log para '{filePath}'.", failure);
        return new ResilientLogWriteResult(null, false, failure);
    }

    public static ResilientLogWriteResult AppendLine(string filePath, string content) => Append(filePath, (content ?? string.Empty) + Environment.NewLine);

    public static ResilientLogWriteResult AppendLine(string filePath, string content, string? fallbackFilePath)
        => Append(filePath, (content ?? string.Empty) + Environment.NewLine, fallbackFilePath);

    internal static string BuildMutexName(string filePath)
    {
        // Upper-casing the full path gives differently cased spellings of one file the same lock.
        var normalized = Path.GetFullPath(filePath).ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        // The first 16 hash bytes become 32 hex characters, and the Local\ prefix scopes the mutex
        // to the current session.
        return "Local\\ValbeVo_ResilientLog_" + Convert.ToHexString(hash.AsSpan(0, 16));
    }

    private static void AppendOnce(string filePath, string content)
    {
        var directory = Path.GetDirectoryName(filePath);
        // A root path has no directory name and is rejected.
        if (string.IsNullOrWhiteSpace(directory)) throw new DirectoryNotFoundException($"O diretório do log '{filePath}' não foi identificado.");
        Directory.CreateDirectory(directory);

        using var mutex = new Mutex(false, BuildMutexName(filePath));
        var acquired = false;
        try
        {
            try { acquired = mutex.WaitOne(MutexWaitTimeout); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) throw new IOException($"Tempo limite excedido aguardando acesso ao log '{filePath}'.");

            // FileShare.ReadWrite lets other handles keep the file open during the append.
            using var stream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            using var writer = new StreamWriter(stream, Utf8WithoutBom);
            writer.Write(content);
            writer.Flush();
        }
        finally
        {
            if (acquired)
            {
                // Release errors are swallowed so they cannot hide the outcome of the write.
                try { mutex.ReleaseMutex(); }
                catch { }
            }
        }
    }

    private static bool IsRetryable(Exception exception) => exception is IOException || exception is UnauthorizedAccessException;
    /// <summary>
    /// The delay is 50·2^(attempt−1) ms plus 0 to 75 ms of jitter: attempt 1 waits 50 to 125 ms,
    /// attempt 4 waits 400 to 475 ms.
    /// </summary>
    private static TimeSpan GetRetryDelay(int attempt) => TimeSpan.FromMilliseconds((50 * (1 << (attempt - 1))) + Random.Shared.Next(0, 76));

    private static string? TryBuildFallbackPath(string filePath)
    {
        try
        {
            var full = Path.GetFullPath(filePath);
            var directory = Path.GetDirectoryName(full);
            var extension = Path.GetExtension(full);
            var name = Path.GetFileNameWithoutExtension(full);
            // app.log becomes app_fallback_<yyyyMMdd>_<process id>.log in the same folder, so each
            // process and day writes its own file.
            return Path.Combine(directory!, $"{name}_fallback_{DateTime.Today:yyyyMMdd}_{Environment.ProcessId}{extension}");
        }
        catch { return null; }
    }
    private static string? TryGetFullPath(string filePath) { try { return Path.GetFullPath(filePath); } catch { return null; } }

    private static void WriteEmergency(string message, Exception? exception)
    {
        // Console failures are ignored so that reporting never throws.
        try { Console.Error.WriteLine($"{DateTime.Now:O} - {message}" + (exception == null ? string.Empty : " Erro: " + exception.GetBaseException().Message)); }
        catch { }
    }
}
