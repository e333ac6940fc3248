using System;
using System.IO;
using System.Threading;

namespace Emissor.Infrastructure.Services;

/// <summary>
/// Folders of the emitter: the program's own folder, the persistent data folder (Users.json,
/// Configs.json, Session.dat, the fiscal folders) and its Logs folder. The start calls Initialize
/// (through ConfigManagerService.InitializePersistentData) before anything reads or writes data.
/// </summary>
public static class EmissorDataPaths
{
    /// <summary>Setting that points the data folder elsewhere (an absolute or relative path).</summary>
    public const string DataPathVariable = "SYNCNFE_EMISSOR_DATA";

    private static string? _dataPath;

    public static string ApplicationPath()
    {
        return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Fixes and creates the data folder and returns it: SYNCNFE_EMISSOR_DATA when set, else the
    /// user's local application data folder (SyncNFe), which program updates leave alone, else the
    /// program's folder.
    /// </summary>
    public static string Initialize(string applicationPath)
    {
        string configured = Environment.GetEnvironmentVariable(DataPathVariable);
        string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string path = !string.IsNullOrWhiteSpace(configured)
            ? configured.Trim()
            : !string.IsNullOrWhiteSpace(localData)
                ? Path.Combine(localData, "SyncNFe")
                : applicationPath;

        path = Path.GetFullPath(path);
        Directory.CreateDirectory(path);
        Volatile.Write(ref _dataPath, path);
        return path;
    }

    /// <summary>A read before Initialize gets the folder Initialize would choose.</summary>
    public static string DataPath()
    {
        return Volatile.Read(ref _dataPath) ?? Initialize(ApplicationPath());
    }

    public static string LogsPath()
    {
        string path = Path.Combine(DataPath(), "Logs");
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Best effort: the settings and session stores report their failures here and go on, so
    /// this never throws.
    /// </summary>
    public static void WriteDiagnostic(string message, Exception exception)
    {
        try
        {
            EmissorErrorLogWriter.Write(LogsPath(), message, exception);
        }
        catch
        {
        }
    }
}
