/*
 * Finds the stored XML of a fiscal document, or of its cancellation event, on disk from the issuer
 * CNPJ and the document key. Resolve and ResolveCancellation normalize both identifiers and build
 * the candidate file names for the model. They first try ResolveFinal's strict xmls/<cnpj>/<name>
 * layout across every search root. Only then do they run FindInRoot's broader legacy search over
 * the same roots, returning the first existing file or null. GetSearchRoots fixes the root order:
 * NFSeNacional storage root, caller-supplied roots, then console folders with their bin outputs,
 * then the content root. Because the first hit wins, this order decides which copy is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SyriVia.Services.XmlFiscal
{
    public static class XmlFiscalPathResolver
    {
        /// <summary>
        /// Combined with Frameworks, this gives 4 × 2 × 2 = 16 build output folders per console in
        /// GetBuildOutputRoots.
        /// </summary>
        private static readonly string[] BuildConfigurations = { "Debug", "Release", "Homologacao", "Sandbox" };
        private static readonly string[] Frameworks = { "net8.0", "netcoreapp3.1" };

        public static string Resolve(
            XmlFiscalModelo modelo,
            string cnpj,
            string chave,
            string contentRootPath = null,
            params string[] additionalRoots)
        {
            var cnpjLimpo = NormalizeIdentifier(modelo, cnpj);
            var chaveLimpa = NormalizeIdentifier(modelo, chave);
            // An identifier that normalizes to empty ends the lookup with null. This happens for
            // null input, a value with no digits, or an NFSe value over 100 characters.
            if (string.IsNullOrWhiteSpace(cnpjLimpo) || string.IsNullOrWhiteSpace(chaveLimpa))
                return null;

            var fileNames = GetFileNames(modelo, chaveLimpa);
            // ResolveFinal normalizes the CNPJ again; normalizing an already normalized value
            // leaves it unchanged.
            var final = ResolveFinal(modelo, cnpjLimpo, fileNames, contentRootPath, additionalRoots);
            if (final != null)
                return final;

            // Fallback pass over the same roots, now with legacy folder layouts and, except for
            // NFSeNacional, a recursive search for xmls folders.
            foreach (var root in GetDownloadSearchRoots(modelo, contentRootPath, additionalRoots))
            {
                var arquivo = FindInRoot(root, cnpjLimpo, fileNames, modelo);
                if (!string.IsNullOrWhiteSpace(arquivo))
                    return arquivo;
            }
            return null;
        }

        public static string ResolveCancellation(
            XmlFiscalModelo modelo,
            string cnpj,
            string chave,
            string contentRootPath = null,
            params string[] additionalRoots)
        {
            var cnpjLimpo = NormalizeIdentifier(modelo, cnpj);
            var chaveLimpa = NormalizeIdentifier(modelo, chave);
            if (string.IsNullOrWhiteSpace(cnpjLimpo) || string.IsNullOrWhiteSpace(chaveLimpa))
                return null;

            // NFSeNacional accepts only the upper-case CANCELAMENTO_ name; other models also try
            // two older naming forms, in this order.
            string[] fileNames = modelo == XmlFiscalModelo.NFSeNacional
                ? new[] { "CANCELAMENTO_" + chaveLimpa + ".xml" }
                : new[]
            {
                "CANCELAMENTO_" + chaveLimpa + ".xml",
                "Cancelamento_" + chaveLimpa + ".xml",
                "NFE_" + chaveLimpa + "_CANCELAMENTO.xml"
            };

            var final = ResolveFinal(modelo, cnpjLimpo, fileNames, contentRootPath, additionalRoots);
            if (final != null)
                return final;

            foreach (var root in GetDownloadSearchRoots(modelo, contentRootPath, additionalRoots))
            {
                var arquivo = FindInRoot(root, cnpjLimpo, fileNames, modelo);
                if (!string.IsNullOrWhiteSpace(arquivo))
                    return arquivo;
            }
            return null;
        }

        public static string ResolveFinal(
            XmlFiscalModelo modelo,
            string cnpj,
            IEnumerable<string> fileNames,
            string contentRootPath = null,
            params string[] additionalRoots)
        {
            var cnpjLimpo = NormalizeIdentifier(modelo, cnpj);
            // Requires exactly 14 characters after normalization. Any other length returns null
            // here and leaves the search to FindInRoot.
            if (cnpjLimpo.Length != 14 || fileNames == null)
                return null;

            // Drops names that contain a directory component, so every probe stays inside the CNPJ
            // folder, and collapses names that differ only in case.
            var names = fileNames
                .Where(n => !string.IsNullOrWhiteSpace(n) && Path.GetFileName(n) == n)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Roots form the outer loop, so a file in an earlier root wins over any name found in
            // a later root.
            foreach (var root in GetDownloadSearchRoots(modelo, contentRootPath, additionalRoots))
            {
                foreach (var name in names)
                {
                    var exact = Path.Combine(root, "xmls", cnpjLimpo, name);
                    if (File.Exists(exact))
                        return exact;

                    // The root may itself be the "xmls" storage folder.
                    if (string.Equals(Path.GetFileName(root), "xmls", StringComparison.OrdinalIgnoreCase))
                    {
                        exact = Path.Combine(root, cnpjLimpo, name);
                        if (File.Exists(exact))
                            return exact;
                    }

                    // NFCom62 files may also sit under an NFCom subfolder of the root.
                    if (modelo == XmlFiscalModelo.NFCom62)
                    {
                        exact = Path.Combine(root, "NFCom", "xmls", cnpjLimpo, name);
                        if (File.Exists(exact))
                            return exact;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns exactly what GetSearchRoots returns.
        /// </summary>
        public static IReadOnlyList<string> GetDownloadSearchRoots(
            XmlFiscalModelo modelo,
            string contentRootPath = null,
            params string[] additionalRoots)
        {
            return GetSearchRoots(modelo, contentRootPath, additionalRoots);
        }

        public static IReadOnlyList<string> GetSearchRoots(
            XmlFiscalModelo modelo,
            string contentRootPath = null,
            params string[] additionalRoots)
        {
            var roots = new List<string>();

            // The NFSeNacional storage root goes first. It is guarded by the same installation
            // lookup on which the storage resolver would otherwise throw.
            if (modelo == XmlFiscalModelo.NFSeNacional && Utils.FindInstallation(contentRootPath, true) != null)
                AddIfNotEmpty(roots, FiscalStorageRootResolver.Resolve(modelo, contentRootPath));

            if (additionalRoots != null)
                foreach (var root in additionalRoots)
                    AddIfNotEmpty(roots, root);

            // An empty content root falls back to the application's base directory. Without a
            // detected installation, neither the console folders nor the content root are added.
            var contentRoot = string.IsNullOrWhiteSpace(contentRootPath) ? AppContext.BaseDirectory : contentRootPath;
            var publishedInstallation = Utils.FindInstallation(contentRoot, true);
            if (publishedInstallation != null)
            {
                AddConsoleRoots(roots, modelo, Path.Combine(publishedInstallation.Root, "Consoles"));
                AddIfNotEmpty(roots, contentRoot);
            }

            // Removes blank entries and paths that NormalizeRoot cannot resolve. The
            // case-insensitive Distinct keeps the first occurrence, so the priority order is
            // preserved.
            return roots
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(NormalizeRoot)
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static string FindInRoot(string root, string cnpjLimpo, IReadOnlyList<string> fileNames, XmlFiscalModelo modelo)
        {
            if (string.IsNullOrWhiteSpace(root) || fileNames == null || fileNames.Count == 0)
                return null;

            // Each file name is tried against every layout before moving to the next name, so name
            // order outranks layout order within a root.
            foreach (var name in fileNames)
            {
                foreach (var candidate in GetDirectCandidates(root, cnpjLimpo, name, modelo))
                    if (File.Exists(candidate))
                        return candidate;
            }

            // The recursive scan below needs an existing directory; the direct probes above simply
            // miss when it is absent.
            if (!Directory.Exists(root))
                return null;

            // NFSeNacional never uses the recursive scan, only its direct candidates.
            if (modelo == XmlFiscalModelo.NFSeNacional)
                return null;

            try
            {
                // Matches folders named xmls at any depth. An exception during enumeration ends
                // the scan, and the method returns null.
                var xmlDirs = Directory.EnumerateDirectories(root, "xmls", SearchOption.AllDirectories);
                foreach (var xmlDir in xmlDirs)
                    foreach (var name in fileNames)
                    {
                        var candidate = Path.Combine(xmlDir, cnpjLimpo, name);
                        if (File.Exists(candidate))
                            return candidate;
                    }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// NFSeNacional gets only the xmls layout, plus the bare CNPJ folder when the root is
        /// itself an xmls folder. Other models also get the legacy layouts below.
        /// </summary>
        private static IEnumerable<string> GetDirectCandidates(string root, string cnpjLimpo, string fileName, XmlFiscalModelo modelo)
        {
            if (modelo == XmlFiscalModelo.NFSeNacional)
            {
                yield return Path.Combine(root, "xmls", cnpjLimpo, fileName);

                // The root may itself be the "xmls" storage folder.
                if (string.Equals(Path.GetFileName(root), "xmls", StringComparison.OrdinalIgnoreCase))
                    yield return Path.Combine(root, cnpjLimpo, fileName);

                yield break;
            }

            yield return Path.Combine(root, "xmls", cnpjLimpo, fileName);

            // Compatibilidade: registros antigos podem apontar para a raiz antiga
            // dos consoles ou para um diretório CNPJ/raiz anterior ao sufixo xmls.
            yield return Path.Combine(root, "guarda", cnpjLimpo, fileName);
            yield return Path.Combine(root, cnpjLimpo, fileName);
            yield return Path.Combine(root, fileName);
            yield return Path.Combine(root, "Temp", "xml", fileName);
            // On a case-insensitive file system this repeats the previous probe.
            yield return Path.Combine(root, "temp", "xml", fileName);

            if (modelo == XmlFiscalModelo.NFCom62)
            {
                yield return Path.Combine(root, "NFCom", "xmls", cnpjLimpo, fileName);
                yield return Path.Combine(root, "NFCom", "guarda", cnpjLimpo, fileName);
                yield return Path.Combine(root, "NFCom", cnpjLimpo, fileName);
            }
        }

        private static void AddConsoleRoots(List<string> roots, XmlFiscalModelo modelo, string consolesPath)
        {
            if (string.IsNullOrWhiteSpace(consolesPath))
                return;

            // The consoles folder's parent name serves as the environment. "app" marks a local
            // layout that uses project names. Any other name goes to the published-name rule; for
            // example, a parent named Homol turns NFe55 into "NFe 55".
            var ambiente = new DirectoryInfo(Path.GetFullPath(consolesPath)).Parent?.Name;
            var consoleDirectoryName = string.Equals(ambiente, "app", StringComparison.OrdinalIgnoreCase)
                ? FiscalStorageRootResolver.GetConsoleProjectName(modelo)
                : FiscalStorageRootResolver.GetPublishedConsoleDirectoryName(modelo, ambiente);
            // The environment-derived name comes first, followed by every known alias for the
            // model.
            var consoleNames = new[] { consoleDirectoryName }.Concat(GetConsoleNames(modelo));

            foreach (var consoleName in consoleNames.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var consoleRoot = Path.GetFullPath(Path.Combine(consolesPath, consoleName));
                AddIfNotEmpty(roots, consoleRoot);
                // Each console contributes its own folder plus 16 bin output folders, all added
                // whether or not they exist.
                foreach (var outputRoot in GetBuildOutputRoots(consoleRoot))
                    AddIfNotEmpty(roots, outputRoot);
            }
        }

        private static IEnumerable<string> GetBuildOutputRoots(string consoleRoot)
        {
            foreach (var configuration in BuildConfigurations)
                foreach (var framework in Frameworks)
                {
                    yield return Path.Combine(consoleRoot, "bin", configuration, framework);
                    yield return Path.Combine(consoleRoot, "bin", configuration, framework, "win-x64");
                }
        }

        /// <summary>
        /// Name order is search priority; for NFCom62, both casings of the NFCom prefix are tried
        /// before the NFe_ form.
        /// </summary>
        private static IReadOnlyList<string> GetFileNames(XmlFiscalModelo modelo, string chave)
        {
            if (modelo == XmlFiscalModelo.NFSeNacional)
                return new[] { "NFSe_" + chave + ".xml" };

            if (modelo == XmlFiscalModelo.NFCom62)
                return new[] { "NFcom_" + chave + ".xml", "NFCom_" + chave + ".xml", "NFe_" + chave + ".xml" };

            return new[] { "NFe_" + chave + ".xml", "procNFe_" + chave + ".xml" };
        }

        /// <summary>
        /// Aliases tried under Consoles for each model, after the environment-derived name.
        /// </summary>
        private static IEnumerable<string> GetConsoleNames(XmlFiscalModelo modelo)
        {
            if (modelo == XmlFiscalModelo.NFSeNacional)
            {
                yield return "NFSeNacional";
                yield return "NFServicoNacional";
                yield return "ConsoleEnvioNFModeloServicoNacional";
                yield break;
            }

            if (modelo == XmlFiscalModelo.NFCom62)
            {
                yield return "NFCom62";
                yield return "ConsoleEnvioNFModelo62";
                yield break;
            }

            yield return "NFe55";
            yield return "ConsoleEnvioNFModelo5565";
        }

        private static void AddIfNotEmpty(List<string> roots, string path)
        {
            if (!string.IsNullOrWhiteSpace(path))
                roots.Add(path);
        }

        private static string NormalizeRoot(string root)
        {
            try
            {
                // Trailing separators are trimmed, so the same folder written with or without a
                // final slash counts once in Distinct. Any exception here returns null, and that
                // root is discarded.
                return Path.GetFullPath(root.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return null;
            }
        }

        private static string OnlyDigits(string value)
        {
            // Null or whitespace gives an empty string. Otherwise every character that
            // char.IsDigit rejects is dropped, and any Unicode decimal digit is kept.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : new string(value.Where(char.IsDigit).ToArray());
        }

        private static string NormalizeIdentifier(XmlFiscalModelo modelo, string value)
        {
            if (modelo != XmlFiscalModelo.NFSeNacional)
                return OnlyDigits(value);

            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // Example: nfse-abc.12 becomes NFSEABC12. Only ASCII letters and digits are kept and
            // upper-cased, and a result over 100 characters becomes empty, which callers treat as
            // missing.
            var normalized = new string(value.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
            return normalized.Length <= 100 ? normalized : string.Empty;
        }
    }
}
