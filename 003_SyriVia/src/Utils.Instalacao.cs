using System;
using System.IO;

namespace SyriVia
{
    public static partial class Utils
    {
        /// <summary>
        /// Where the system is installed: a published environment folder (Producao, Homologacao
        /// or Sandbox holding System and Consoles), or, in development, the repository's app
        /// folder (beside SyncNFeSystem.sln).
        /// </summary>
        public sealed class Instalacao
        {
            public string Root { get; set; }
            public bool IsLocal { get; set; }
            /// <summary>The environment folder's name; for a repository, NomeAmbiente.</summary>
            public string Environment { get; set; }
        }

        /// <summary>
        /// Walks up from the path to the first published environment folder that holds System;
        /// when permitirRepositorio is set, a repository checkout is also accepted. Null when the
        /// path lies in neither.
        /// </summary>
        public static Instalacao FindInstallation(string caminho, bool permitirRepositorio)
        {
            var inicio = string.IsNullOrWhiteSpace(caminho) ? AppContext.BaseDirectory : caminho;
            for (var pasta = new DirectoryInfo(Path.GetFullPath(inicio)); pasta != null; pasta = pasta.Parent)
            {
                if (IsAmbientePublicado(pasta.Name) && Directory.Exists(Path.Combine(pasta.FullName, "System")))
                    return new Instalacao { Root = pasta.FullName, IsLocal = false, Environment = pasta.Name };
                if (permitirRepositorio && File.Exists(Path.Combine(pasta.FullName, "SyncNFeSystem.sln")))
                    return new Instalacao { Root = Path.Combine(pasta.FullName, "app"), IsLocal = true, Environment = NomeAmbiente };
            }
            return null;
        }

        private static bool IsAmbientePublicado(string nome)
        {
            return string.Equals(nome, "Producao", StringComparison.OrdinalIgnoreCase)
                || string.Equals(nome, "Homologacao", StringComparison.OrdinalIgnoreCase)
                || string.Equals(nome, "Sandbox", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The installation's System folder (the web system's content root); outside an installation, the path itself.</summary>
        public static string ResolveSystemContentRoot(string caminhoAplicacao = null)
        {
            var inicio = string.IsNullOrWhiteSpace(caminhoAplicacao) ? AppContext.BaseDirectory : caminhoAplicacao;
            var instalacao = FindInstallation(inicio, true);
            return instalacao != null ? Path.Combine(instalacao.Root, "System") : Path.GetFullPath(inicio);
        }

        /// <summary>Work folder of the fiscal backups, beside (never inside) the System folder.</summary>
        public static string ResolveBackupFiscalWorkRoot(string caminhoAplicacao = null)
        {
            var inicio = string.IsNullOrWhiteSpace(caminhoAplicacao) ? AppContext.BaseDirectory : caminhoAplicacao;
            var instalacao = FindInstallation(inicio, true)
                ?? throw new InvalidOperationException("Não foi possível determinar a instalação a partir de '" + inicio + "'.");
            return Path.Combine(instalacao.Root, "BackupFiscal");
        }

        /// <summary>
        /// System folder of the given environment: in a published installation, the sibling
        /// environment folder's System; in a repository, its System; outside an installation,
        /// the content root itself.
        /// </summary>
        public static string ResolveCertificateSystemRoot(string ambiente, string applicationContentRoot)
        {
            var inicio = string.IsNullOrWhiteSpace(applicationContentRoot) ? AppContext.BaseDirectory : applicationContentRoot;
            var instalacao = FindInstallation(inicio, true);
            if (instalacao == null) return Path.GetFullPath(inicio);
            if (!instalacao.IsLocal && IsAmbientePublicado(ambiente ?? string.Empty)
                && !string.Equals(ambiente, instalacao.Environment, StringComparison.OrdinalIgnoreCase))
            {
                return Path.Combine(Path.GetDirectoryName(instalacao.Root), ambiente, "System");
            }
            return Path.Combine(instalacao.Root, "System");
        }

        /// <summary>
        /// Root of the private certificate storage, in this order: the configured root, the
        /// SYNCNFE_CERTIFICATE_STORAGE_ROOT variable, then FilesPrivate/Configuracoes under the
        /// system root (localSystemRoot, or the environment's System folder). A configured root
        /// must be absolute.
        /// </summary>
        public static string ResolveCertificateStorageRoot(string applicationContentRoot, string configuredStorageRoot = null, string environment = null, Func<string, string> environmentReader = null, string localSystemRoot = null)
        {
            var configurado = !string.IsNullOrWhiteSpace(configuredStorageRoot)
                ? configuredStorageRoot
                : (environmentReader ?? System.Environment.GetEnvironmentVariable)("SYNCNFE_CERTIFICATE_STORAGE_ROOT");
            if (!string.IsNullOrWhiteSpace(configurado))
            {
                if (!Path.IsPathFullyQualified(configurado.Trim()))
                    throw new InvalidOperationException("O armazenamento privado de certificados precisa ter um caminho absoluto.");
                return Path.GetFullPath(configurado.Trim());
            }

            var sistema = !string.IsNullOrWhiteSpace(localSystemRoot)
                ? localSystemRoot
                : ResolveCertificateSystemRoot(environment ?? NomeAmbiente, applicationContentRoot);
            return Path.GetFullPath(Path.Combine(sistema, "FilesPrivate", "Configuracoes"));
        }
    }
}
