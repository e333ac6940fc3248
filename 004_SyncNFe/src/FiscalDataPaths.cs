/*
 * Computes the local folder layout for fiscal data: one root per fiscal model under the data path,
 * sub-roots for retry attempts and pending authorizations, a pending folder isolated per API
 * environment and company, and four per-company folders. The path methods only build strings.
 * EnsureCompanyDirectories and EnsureXmlDirectory are the only members that touch the disk, so a
 * caller first gets a FiscalCompanyPaths from CompanyPaths and then creates its folders.
 */
using System.Security.Cryptography;
using System.Text;
using System;
using System.IO;
using System.Linq;

namespace SyncNFe
{
    /// <summary>
    /// The four per-company folders built by CompanyPaths, each ending in the CNPJ digits under the
    /// same model root.
    /// </summary>
    internal sealed record FiscalCompanyPaths(string Temp, string Guarda, string Portal, string Xmls);

    internal static class FiscalDataPaths
    {
        internal const string NFe55DirectoryName = "NFe55";
        internal const string NFCom62DirectoryName = "NFCom62";
        internal const string NfseNacionalDirectoryName = "NFSeNacional";

        /// <summary>
        /// Models 55 and 65 share the NFe55 folder. The model is checked before dataPath, so an
        /// unknown model throws ArgumentOutOfRangeException even when dataPath is null.
        /// Path.GetFullPath resolves a relative dataPath against the current directory.
        /// </summary>
        internal static string ModelRoot(string dataPath, int model)
        {
            string directory = model switch
            {
                55 => NFe55DirectoryName,
                62 => NFCom62DirectoryName,
                65 => NFe55DirectoryName,
                _ => throw new ArgumentOutOfRangeException(nameof(model), model, "Modelo fiscal sem pasta local configurada.")
            };

            return Path.Combine(Path.GetFullPath(
                dataPath ?? throw new ArgumentNullException(nameof(dataPath))), directory);
        }

        /// <summary>
        /// Text form of the numeric overload, matched case-insensitively against "NFe", "NFCom" and
        /// the NFSe folder name. A null or unknown tipo throws ArgumentException.
        /// </summary>
        internal static string ModelRoot(string dataPath, string tipo)
        {
            string directory;
            if (string.Equals(tipo, "NFe", StringComparison.OrdinalIgnoreCase)) directory = NFe55DirectoryName;
            else if (string.Equals(tipo, "NFCom", StringComparison.OrdinalIgnoreCase)) directory = NFCom62DirectoryName;
            else if (string.Equals(tipo, NfseNacionalDirectoryName, StringComparison.OrdinalIgnoreCase)) directory = NfseNacionalDirectoryName;
            else throw new ArgumentException("Tipo fiscal sem pasta local configurada.", nameof(tipo));
            return Path.Combine(Path.GetFullPath(
                dataPath ?? throw new ArgumentNullException(nameof(dataPath))), directory);
        }

        internal static string TentativasRoot(string dataPath, int model)
        {
            return Path.Combine(ModelRoot(dataPath, model), "tentativas");
        }

        internal static string PendenciasRoot(string dataPath, string tipo)
        {
            return Path.Combine(ModelRoot(dataPath, tipo), "pendencias-autorizacao");
        }

        /// <summary>
        /// Turns the API base address into a 32-character folder name, so pending items from
        /// different environments never share a folder. Only scheme, host, port and path are kept,
        /// trailing slashes are trimmed and the text is upper-cased. Two addresses that differ only
        /// in a trailing slash, path letter case or query therefore give the same scope. The name
        /// is the first 32 uppercase hex digits of the SHA-256 of the UTF-8 text.
        /// </summary>
        internal static string PendenciasEnvironmentScope(string apiBaseAddress)
        {
            if (!Uri.TryCreate(apiBaseAddress?.Trim(), UriKind.Absolute, out var apiUri))
            {
                throw new ArgumentException(
                    "A URL da API e obrigatoria para isolar as pendencias fiscais.",
                    nameof(apiBaseAddress));
            }

            string normalized = apiUri.GetComponents(
                    UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path,
                    UriFormat.SafeUnescaped)
                .TrimEnd('/')
                .ToUpperInvariant();
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
            return Convert.ToHexString(hash).Substring(0, 32);
        }

        internal static string PendenciasScopedRoot(
            string dataPath,
            string tipo,
            string apiBaseAddress,
            int empresaID,
            string cnpj)
        {
            // The CNPJ must have exactly 14 digits once formatting is stripped. For example,
            // empresaID 7 with "12.345.678/0001-90" ends in the folder
            // escopos/<scope>/7-12345678000190.
            if (empresaID <= 0) throw new ArgumentOutOfRangeException(nameof(empresaID));
            string document = new string((cnpj ?? string.Empty).Where(char.IsDigit).ToArray());
            if (document.Length != 14)
            {
                throw new ArgumentException("CNPJ invalido para isolar as pendencias fiscais.", nameof(cnpj));
            }

            string environment = PendenciasEnvironmentScope(apiBaseAddress);
            return Path.Combine(
                PendenciasRoot(dataPath, tipo),
                "escopos",
                environment,
                $"{empresaID}-{document}");
        }

        /// <summary>
        /// Any CNPJ with at least one digit is accepted here, unlike the 14 digits
        /// PendenciasScopedRoot requires.
        /// </summary>
        internal static FiscalCompanyPaths CompanyPaths(string dataPath, int model, string cnpj)
        {
            string document = new string((cnpj ?? string.Empty).Where(char.IsDigit).ToArray());
            if (document.Length == 0)
            {
                throw new ArgumentException("CNPJ obrigatório para configurar as pastas locais.", nameof(cnpj));
            }

            string modelRoot = ModelRoot(dataPath, model);
            return new FiscalCompanyPaths(
                Path.Combine(modelRoot, "temp", document),
                Path.Combine(modelRoot, "guarda", document),
                Path.Combine(modelRoot, "portal", document),
                Path.Combine(modelRoot, "xmls", document));
        }

        /// <summary>
        /// Directory.CreateDirectory also creates missing parents and does nothing for folders that
        /// already exist, so repeated calls are harmless.
        /// </summary>
        internal static void EnsureCompanyDirectories(FiscalCompanyPaths paths)
        {
            ArgumentNullException.ThrowIfNull(paths, nameof(paths));
            Directory.CreateDirectory(paths.Temp);
            Directory.CreateDirectory(paths.Guarda);
            Directory.CreateDirectory(paths.Portal);
            Directory.CreateDirectory(paths.Xmls);
        }

        internal static void EnsureXmlDirectory(FiscalCompanyPaths paths)
        {
            ArgumentNullException.ThrowIfNull(paths, nameof(paths));
            Directory.CreateDirectory(paths.Xmls);
        }
    }
}
