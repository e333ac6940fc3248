using System.Diagnostics;

namespace SyncNFe;

/// <summary>
/// Opens a folder or an address with the system's own program (file manager, browser). Never
/// throws: a failure comes back in error, for the caller to log and show.
/// </summary>
internal static class ShellPathLauncher
{
    internal static bool TryOpenDirectory(string? path, out Exception? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            error = new DirectoryNotFoundException($"A pasta '{path ?? string.Empty}' não existe.");
            return false;
        }

        return TryStart(Path.GetFullPath(path), out error);
    }

    internal static bool TryOpenUrl(string? url, out Exception? error)
    {
        error = null;
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            error = new ArgumentException($"Endereço inválido: '{url ?? string.Empty}'.", nameof(url));
            return false;
        }

        return TryStart(uri.AbsoluteUri, out error);
    }

    private static bool TryStart(string target, out Exception? error)
    {
        error = null;
        try
        {
            // Off Windows the shell does not open folders or addresses: the desktop's opener does.
            using var process = Process.Start(Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new ProcessStartInfo(target) { UseShellExecute = true }
                : new ProcessStartInfo("xdg-open", $"\"{target}\"") { UseShellExecute = false });
            return true;
        }
        catch (Exception ex)
        {
            error = ex;
            return false;
        }
    }
}
