using System;
using System.IO;

namespace SyriVia.Classes.Funcoes.Certificados
{
    /// <summary>Política canônica de localização do armazenamento privado de certificados.
    /// Reaproveita exclusivamente Utils.ResolveCertificateStorageRoot e Utils.ResolveCertificateSystemRoot;
    /// nunca define uma terceira lógica de ambiente.</summary>
    public static class CertificatePrivateStorage
    {
        public const string StorageRootEnvironmentVariable = "SYNCNFE_CERTIFICATE_STORAGE_ROOT";

        public static string GetStorageRoot(string applicationContentRoot, string? configuredStorageRoot = null)
            => Utils.ResolveCertificateStorageRoot(applicationContentRoot, configuredStorageRoot);

        public static string GetCertificatesDirectory(string applicationContentRoot, string? configuredStorageRoot = null)
            => Path.Combine(GetStorageRoot(applicationContentRoot, configuredStorageRoot), "Certificados");

        public static string GetCopiesDirectory(string applicationContentRoot, string? configuredStorageRoot = null)
            => Path.Combine(GetStorageRoot(applicationContentRoot, configuredStorageRoot), "CertificadosCopia");

        /// <summary>Resolve o caminho configurado para uso de leitura/abertura de certificado.
        /// Aceita o caminho lógico canônico ~/FilesPrivate/Configuracoes/Certificados/&lt;nome&gt;;
        /// caminhos absolutos ou relativos devem permanecer dentro da área privada. Só aceita
        /// arquivos .pfx ou .p12.</summary>
        public static string ResolvePrivateCertificatePath(string configuredPath, string applicationContentRoot, string? configuredStorageRoot = null)
        {
            // Empty or whitespace input means no certificate is configured; callers get an empty
            // string instead of an exception.
            if (string.IsNullOrWhiteSpace(configuredPath))
                return string.Empty;

            var storageRoot = GetStorageRoot(applicationContentRoot, configuredStorageRoot);
            // Only the canonical ~/FilesPrivate/Configuracoes/Certificados/<name> form yields a
            // logical path; it is rebased onto the storage root as Certificados/<name>.
            var logicalPath = GetLogicalPrivateCertificatePath(configuredPath);
            var resolved = logicalPath is not null
                ? Path.GetFullPath(Path.Combine(storageRoot, logicalPath)) // formato canônico
                : Path.IsPathRooted(configuredPath)
                    ? Path.GetFullPath(configuredPath)
                    : Path.GetFullPath(Path.Combine(storageRoot, configuredPath));

            // GetFullPath has already collapsed any ".." segments, so this prefix check rejects
            // paths like "../x.pfx" that climb out of the storage root.
            EnsureWithinRoot(resolved, storageRoot);

            // Caminhos lógicos no formato canônico devem cair na área reservada de certificados.
            if (logicalPath is not null)
                EnsureWithinRoot(resolved, Path.Combine(storageRoot, "Certificados"));

            // The extension is checked after resolution, so "a.pfx/../b.txt" is judged by its
            // final ".txt".
            var extension = Path.GetExtension(resolved);
            if (!string.Equals(extension, ".pfx", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(extension, ".p12", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("A extensão do certificado configurado não é permitida.");
            }

            return resolved;
        }

        /// <summary>Resolve um caminho existente para leitura ou substituição. Caminhos fora de Files/ são resolvidos
        /// pela área privada; caminhos sob Files/ (ou absolutos fora da área privada) devem ficar em
        /// Files/Configuracoes/Certificados do sistema canônico.</summary>
        public static string ResolveExistingPathForReplacement(string configuredPath, string applicationContentRoot, string? configuredStorageRoot = null)
        {
            if (string.IsNullOrWhiteSpace(configuredPath))
                return string.Empty;

            // Backslashes are turned into forward slashes first, so "~\Files\x.pfx" and
            // "~/Files/x.pfx" take the same branch.
            var normalized = configuredPath.Replace('\\', '/');
            if (normalized.StartsWith("~/", StringComparison.Ordinal))
                normalized = normalized[2..];
            if (normalized.StartsWith("/Files/", StringComparison.OrdinalIgnoreCase)) normalized = normalized.TrimStart('/');

            // Only paths under Files/ or absolute paths can reach the system-root rules below; any
            // other form must pass the private-storage checks or fail.
            if (!normalized.StartsWith("Files/", StringComparison.OrdinalIgnoreCase))
            {
                // Caminhos fora de Files/ vivem dentro do storage raiz configurado:
                // resolver pelo contrato canônico do armazenamento privado.
                try
                {
                    // A relative path that fails here is rethrown, because the filter only catches
                    // fully qualified paths; the system-root fallback never sees it.
                    return ResolvePrivateCertificatePath(configuredPath, applicationContentRoot, configuredStorageRoot);
                }
                catch (InvalidOperationException) when (Path.IsPathFullyQualified(configuredPath))
                {
                    // Caminho físico absoluto fora do storage raiz: seguem regras próprias mais abaixo.
                }
            }

            var systemRoot = Utils.ResolveCertificateSystemRoot(Utils.NomeAmbiente, applicationContentRoot);
            // An absolute path is kept as it is rather than joined to the system root; the
            // allowedRoot check below still confines it.
            var resolved = Path.IsPathFullyQualified(normalized)
                ? Path.GetFullPath(normalized)
                : Path.GetFullPath(Path.Combine(systemRoot, normalized));
            var extension = Path.GetExtension(resolved);
            if (!string.Equals(extension, ".pfx", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(extension, ".p12", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A extensão do certificado configurado não é permitida.");
            // Unlike the private storage, this area is always Files/Configuracoes/Certificados
            // under the system root for the current environment name.
            var allowedRoot = Path.Combine(systemRoot, "Files", "Configuracoes", "Certificados");
            EnsureWithinRoot(resolved, allowedRoot);
            return resolved;
        }

        /// <summary>Alias de compatibilidade para substituição de certificado.</summary>
        public static string ResolveMaintenancePath(string configuredPath, string applicationContentRoot)
            => ResolveExistingPathForReplacement(configuredPath, applicationContentRoot);

        /// <summary>Aceita o formato canônico ~/FilesPrivate/Configuracoes/Certificados/&lt;nome&gt;.
        /// Devolve o caminho lógico sob o storage raiz correspondente, ou null para os demais formatos.</summary>
        private static string? GetLogicalPrivateCertificatePath(string configuredPath)
        {
            var normalized = configuredPath.Replace('\\', '/');
            if (normalized.StartsWith("~/", StringComparison.Ordinal))
                normalized = normalized[2..];
            else if (normalized.StartsWith("/", StringComparison.Ordinal))
                normalized = normalized[1..];

            if (!normalized.StartsWith("FilesPrivate/Configuracoes/Certificados/", StringComparison.OrdinalIgnoreCase))
                return null;

            // The "Certificados/<name>" tail is kept, so the caller joins it directly onto the
            // storage root.
            return normalized["FilesPrivate/Configuracoes/".Length..];
        }

        private static void EnsureWithinRoot(string candidate, string root)
        {
            // A trailing separator is added so a sibling such as "Certificados2" does not pass as
            // being inside "Certificados".
            var expectedRoot = root.EndsWith(Path.DirectorySeparatorChar)
                ? root
                : root + Path.DirectorySeparatorChar;
            // The comparison ignores case on every platform, so on a case-sensitive file system a
            // path differing only in case from the root is still accepted.
            if (!candidate.StartsWith(expectedRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("O certificado configurado está fora da área privada permitida.");
        }
    }
}
