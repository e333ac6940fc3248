/*
 * Finds and prepares the shared folder where PDF work files are written. The root comes from the
 * first source that applies, in this order: a configured absolute path, a published environment
 * folder (Producao, Homologacao or Sandbox) with a System child above the application, a source
 * checkout above the application, or the checkout recorded in assembly metadata. If none applies,
 * resolution throws. EnsureDirectory validates an optional single subfolder name, resolves the
 * root again on every call, creates the folder and proves it can be written, read back and
 * deleted. Configured and published paths must be absolute and must lie outside the Windows system
 * folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;

namespace SyncNFe_PDF
{
    public static class PdfTemporaryStorage
    {
        public static string ResolveRoot()
        {
            // The SyncNFeSourceRoot assembly metadata value is only the last fallback; it is null
            // when no such attribute is present.
            var sourceRoot = typeof(PdfTemporaryStorage).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(value => value.Key == "SyncNFeSourceRoot")?.Value;

            // The configured path is SYNCNFE_PDF_TEMP, the variable the failure messages name;
            // without it, resolution starts with the published-environment probe.
            return ResolveRoot(
                Environment.GetEnvironmentVariable("SYNCNFE_PDF_TEMP") ?? string.Empty,
                AppContext.BaseDirectory,
                sourceRoot);
        }

        /// <summary>
        /// Takes its inputs as arguments so the order of precedence can be exercised with chosen
        /// paths. A configured value wins outright, and if it fails validation the method throws
        /// instead of trying the probes below.
        /// </summary>
        internal static string ResolveRoot(
            string configuredPath,
            string applicationPath,
            string sourceRoot)
        {
            if (!string.IsNullOrWhiteSpace(configuredPath))
            {
                return ValidateAbsolutePath(configuredPath.Trim());
            }

            var current = new DirectoryInfo(Path.GetFullPath(applicationPath));
            // Walks from the application directory itself up to the drive root, and the nearest
            // match wins. For example, an application under ...\Producao\web\bin with a folder
            // ...\Producao\System resolves to ...\Producao\System\temp\PDF.
            for (var probe = current; probe != null; probe = probe.Parent)
            {
                if (IsPublishedEnvironment(probe.Name)
                    && Directory.Exists(Path.Combine(probe.FullName, "System")))
                {
                    return ValidateAbsolutePath(Path.Combine(
                        probe.FullName,
                        "System",
                        "temp",
                        "PDF"));
                }
            }

            // Execução de desenvolvimento a partir do binário gerado em app/PDF/bin/.
            for (var probe = current; probe != null; probe = probe.Parent)
            {
                // This second walk runs only when no published environment matched, so a checkout
                // found under a published folder never takes precedence over that folder.
                if (IsRepository(probe.FullName))
                {
                    // The path is absolute because current came from Path.GetFullPath; the folder
                    // need not exist yet, since EnsureDirectory creates it.
                    return Path.Combine(probe.FullName, "app", "System", "temp", "PDF");
                }
            }

            // The recorded checkout is used only if its project files still exist at that
            // location.
            if (!string.IsNullOrWhiteSpace(sourceRoot) && IsRepository(sourceRoot))
            {
                return ValidateAbsolutePath(Path.Combine(
                    sourceRoot,
                    "app",
                    "System",
                    "temp",
                    "PDF"));
            }

            // The message includes the resolved application folder so the failed search can be
            // traced.
            throw new InvalidOperationException(
                "Não foi possível localizar o System para os temporários de PDF. " +
                "Configure SYNCNFE_PDF_TEMP com um caminho absoluto para a pasta " +
                "central do ambiente. Aplicação: '" + current.FullName + "'.");
        }

        /// <summary>
        /// A null subdirectory means the root itself; otherwise the value must be exactly one
        /// folder name. So "", " ", ".", "..", "a/b", "a\b" and names with invalid file name
        /// characters are rejected before any disk access.
        /// </summary>
        public static string EnsureDirectory(string subdirectory = null)
        {
            if (subdirectory != null &&
                (string.IsNullOrWhiteSpace(subdirectory) ||
                    subdirectory == "." ||
                    subdirectory == ".." ||
                    subdirectory.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    subdirectory.Contains("/") ||
                    subdirectory.Contains("\\")))
            {
                throw new ArgumentException("Informe somente o nome da subpasta de PDF.", nameof(subdirectory));
            }

            // Resolution happens outside the try below, so its InvalidOperationException or
            // ArgumentException reaches the caller unwrapped.
            var root = ResolveRoot();
            var directory = subdirectory == null
                ? root
                : Path.Combine(root, subdirectory);

            try
            {
                // Creating an existing folder is a no-op, so repeated calls are fine.
                Directory.CreateDirectory(directory);

                // Este teste prova que a pasta aceita gravação, leitura e exclusão.
                using (var probe = new FileStream(
                    Path.Combine(directory, ".write-test-" + Guid.NewGuid().ToString("N") + ".tmp"),
                    FileMode.CreateNew,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    1,
                    FileOptions.DeleteOnClose))
                {
                    // Writes one zero byte, rewinds and reads it back. The unique CreateNew name
                    // keeps concurrent callers from colliding, and DeleteOnClose removes the file
                    // on dispose, which exercises delete permission.
                    probe.WriteByte(0);
                    probe.Position = 0;
                    if (probe.ReadByte() != 0) throw new IOException("Não foi possível ler o arquivo de teste.");
                }

                return directory;
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is SecurityException)
            {
                // Only I/O, access and security failures are wrapped; the folder name goes into
                // the message and the original is kept as the inner exception.
                throw new IOException(
                    "Não foi possível preparar a pasta central de PDF '" + directory +
                    "' para leitura, gravação e exclusão: " + exception.Message,
                    exception);
            }
        }

        /// <summary>
        /// All three project files must be present: the solution at the path, and the System and
        /// PDF projects under app.
        /// </summary>
        private static bool IsRepository(string path)
        {
            return File.Exists(Path.Combine(path, "SyncNFeSystem.sln")) &&
                File.Exists(Path.Combine(path, "app", "System", "SyncNFeSystem.csproj")) &&
                File.Exists(Path.Combine(path, "app", "PDF", "SyncNFe_PDF.csproj"));
        }

        /// <summary>
        /// Only these three folder names qualify, compared without regard to case.
        /// </summary>
        private static bool IsPublishedEnvironment(string name)
        {
            return string.Equals(name, "Producao", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "Homologacao", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "Sandbox", StringComparison.OrdinalIgnoreCase);
        }

        private static string ValidateAbsolutePath(string path)
        {
            // net48 has no Path.IsPathFullyQualified: rooted, and neither \x nor C:x (drive- or root-relative).
            if (!Path.IsPathRooted(path) || Path.GetPathRoot(path) == "\\" || Path.GetPathRoot(path).EndsWith(":"))
            {
                // For example, "\temp" has root "\" and "C:temp" has root "C:", so both are
                // rejected, while "C:\temp" is accepted.
                throw new ArgumentException("A pasta central de PDF deve ser um caminho absoluto: '" + path + "'.");
            }

            // GetFullPath resolves ".." segments, so a path such as C:\Windows\Temp\..\System32 is
            // still caught by the check below.
            var full = Path.GetFullPath(path);
            // If no Windows folder is reported, the system-folder check is skipped.
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrWhiteSpace(windows))
            {
                foreach (var segment in new[] { "System32", "SysWOW64", "Sysnative" })
                {
                    var protectedRoot = Path.Combine(windows, segment);
                    // The separator is appended so that a sibling such as System32Extra does not
                    // match, while the folder itself and anything beneath it do.
                    if (string.Equals(full, protectedRoot, StringComparison.OrdinalIgnoreCase) ||
                        full.StartsWith(protectedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ArgumentException(
                            "A pasta central de PDF '" + full + "' está sujeita ao redirecionamento de arquivos do Windows. " +
                            "Configure SYNCNFE_PDF_TEMP fora dessa árvore.");
                    }
                }
            }

            return full;
        }
    }
}
