/*
 * Works out the directory where a fiscal console stores and publishes its notes. For NFe55,
 * NFCom62 and NFSeNacional the root is <installation root>/Consoles/<console folder>. A local
 * installation uses the console project name there, while a published one uses a folder name that
 * also depends on whether the environment is homologation. Any other model uses the application
 * path; in debug builds it uses the nearest ancestor folder named after the console project
 * instead. Utils.FindInstallation supplies the installation's root, locality flag and environment
 * name. The naming helpers are internal, so XmlFiscalPathResolver can rebuild the same folder
 * names.
 */
using System;
using System.IO;

namespace SyriVia.Services.XmlFiscal
{
    public static class FiscalStorageRootResolver
    {
        public static string ResolveConsoleRoot(XmlFiscalModelo modelo, string applicationPath)
        {
            if (!IsConsoleRoot(modelo))
                throw new ArgumentOutOfRangeException(nameof(modelo));

            // Null passes through to the installation lookup; only an empty or whitespace-only
            // path is rejected here.
            if (applicationPath != null && string.IsNullOrWhiteSpace(applicationPath))
                throw new ArgumentException("A pasta da aplicação deve ser informada.", nameof(applicationPath));

            return ResolveConsoleDirectory(modelo, applicationPath);
        }

        internal static string ResolveConsoleDirectory(XmlFiscalModelo modelo, string applicationPath)
        {
            // If no installation is found, this throws rather than falling back to the application
            // path.
            var installation = Utils.FindInstallation(applicationPath, true) ?? throw new InvalidOperationException("Não foi possível determinar a instalação fiscal a partir de '" + applicationPath + "'.");

            return Path.Combine(
                installation.Root,
                "Consoles",
                installation.IsLocal ? GetConsoleProjectName(modelo) : GetPublishedConsoleDirectoryName(modelo, installation.Environment));
        }

        internal static string GetConsoleProjectName(XmlFiscalModelo modelo)
        {
            return (modelo == XmlFiscalModelo.NFSeNacional
                ? "ConsoleEnvioNFModeloServicoNacional"
                : modelo == XmlFiscalModelo.NFCom62
                    ? "ConsoleEnvioNFModelo62"
                    : "ConsoleEnvioNFModelo5565");
        }

        internal static string GetPublishedConsoleDirectoryName(XmlFiscalModelo modelo, string environmentName)
        {
            // Three spellings count as homologation, compared ignoring case. Anything else,
            // including null, is treated as production.
            var homologacao = string.Equals(environmentName, "Homologacao", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(environmentName, "Homologação", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(environmentName, "Homol", StringComparison.OrdinalIgnoreCase);

            // Example: NFCom62 gives NFCom in homologation and NFCom62 otherwise. NFe55 gives "NFe
            // 55", with a space, in homologation and NFe55 otherwise. NFSeNacional is the same in
            // both.
            return modelo == XmlFiscalModelo.NFCom62
                ? (homologacao ? "NFCom" : "NFCom62")
                : (modelo == XmlFiscalModelo.NFSeNacional ? "NFSeNacional" : homologacao ? "NFe 55" : "NFe55");
        }

        /// <summary>
        /// Raiz de busca/publicação das notas emitidas pelo console informado.
        /// Para os modelos de console, é a pasta do console na instalação; para os demais,
        /// o caminho da aplicação.
        /// </summary>
        public static string Resolve(XmlFiscalModelo modelo, string applicationPath = null)
        {
            if (IsConsoleRoot(modelo))
                return ResolveConsoleRoot(modelo, applicationPath);

            var baseline = string.IsNullOrWhiteSpace(applicationPath) ? AppContext.BaseDirectory : applicationPath;
            // Outside debug, the result is simply the full path of the given path or the base
            // directory.
            if (!Utils.Debug) return Path.GetFullPath(baseline);

            try
            {
                // Development only: find the repository console directory if present; otherwise the
                // runtime path.
                for (var directory = new DirectoryInfo(Path.GetFullPath(baseline)); directory != null; directory = directory.Parent)
                    if (IsConsoleProjectDirectory(modelo, directory.Name)) return directory.FullName;
            }
            catch { }
            return Path.GetFullPath(baseline);
        }

        private static bool IsConsoleProjectDirectory(XmlFiscalModelo modelo, string directoryName)
        {
            // Every model other than NFSeNacional and NFCom62 maps to the 5565 console name.
            // Resolve reaches this method only for non-console models, since console models return
            // earlier, so that name is the only one matched in practice.
            var expected = modelo == XmlFiscalModelo.NFSeNacional
                ? "ConsoleEnvioNFModeloServicoNacional"
                : modelo == XmlFiscalModelo.NFCom62
                    ? "ConsoleEnvioNFModelo62"
                    : "ConsoleEnvioNFModelo5565";
            return string.Equals(directoryName, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsConsoleRoot(XmlFiscalModelo modelo)
        {
            // These three models have a console folder as their root; both Resolve and
            // ResolveConsoleRoot branch on this check.
            return modelo == XmlFiscalModelo.NFe55 ||
                modelo == XmlFiscalModelo.NFCom62 ||
                modelo == XmlFiscalModelo.NFSeNacional;
        }
    }
}
