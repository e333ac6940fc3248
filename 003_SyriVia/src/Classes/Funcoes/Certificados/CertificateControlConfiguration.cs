/*
 * Resolves the absolute folder that holds the certificate control files. A configured
 * RaizCertificados path takes precedence and must be fully qualified. Otherwise a
 * "ControleCertificados" subfolder of the storage root resolved by Utils is used. Initialize
 * applies this to the current environment name.
 */
using System;
using System.IO;

namespace SyriVia.Classes.Funcoes.Certificados
{
    public static class CertificateControlConfiguration
    {
        public static string ResolveRoot(string environment, string applicationContentRoot = null, string configuredStorageRoot = null, Func<string, string> environmentReader = null, string localSystemRoot = null)
        {
            var configured = Utils.Configuracoes.Infraestrutura.RaizCertificados;
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return Absolute(configured);
            }
            return Path.Combine(Utils.ResolveCertificateStorageRoot(applicationContentRoot, configuredStorageRoot, environment, null, localSystemRoot), "ControleCertificados");
        }

        public static string Initialize(string applicationContentRoot = null, string configuredStorageRoot = null)
        {
            return ResolveRoot(Utils.NomeAmbiente, applicationContentRoot, configuredStorageRoot, null, null);
        }

        private static string Absolute(string path)
        {
            // A relative configured path throws instead of resolving against the current
            // directory; GetFullPath then normalizes segments such as "..".
            if (!Path.IsPathFullyQualified(path))
            {
                throw new InvalidOperationException("O diretório de controle dos certificados precisa ter um caminho absoluto.");
            }
            return Path.GetFullPath(path);
        }
    }
}
