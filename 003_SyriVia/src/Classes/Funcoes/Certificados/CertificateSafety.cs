/*
 * Validates certificate input: normalizes and checks thumbprints, reads a thumbprint from a
 * certificate file, resolves configured paths against a content root, and removes a machine-store
 * certificate only when its subject's CNPJ matches the expected one. The thumbprint form produced
 * here, uppercase with no whitespace or format characters, is the key the other certificate
 * classes compare and build file names from.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.Funcoes.Certificados
{
    public static class CertificateSafety
    {
        public const string ContentRootEnvironmentVariable =
            "SYNCNFE_SYSTEM_CONTENT_ROOT";

        public static string NormalizeThumbprint(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : Regex.Replace(value, @"[\s\p{Cf}]+", string.Empty)
                    .ToUpperInvariant();
        }

        /// <summary>
        /// Valid means exactly 40 hex digits after normalization, the length of a SHA-1 thumbprint.
        /// </summary>
        public static bool IsValidThumbprint(string value)
        {
            return Regex.IsMatch(NormalizeThumbprint(value), "^[0-9A-F]{40}$");
        }

        /// <summary>
        /// Returns false for a missing file, a wrong password or unreadable content instead of
        /// throwing. EphemeralKeySet keeps the private key in memory only, so reading the file
        /// stores no key material.
        /// </summary>
        public static bool TryReadThumbprint(
            string certificatePath,
            string password,
            out string thumbprint)
        {
            thumbprint = string.Empty;
            if (string.IsNullOrWhiteSpace(certificatePath)
                || !File.Exists(certificatePath))
            {
                return false;
            }

            try
            {
                using var certificate = new X509Certificate2(
                    certificatePath,
                    password ?? string.Empty,
                    X509KeyStorageFlags.EphemeralKeySet);
                thumbprint = NormalizeThumbprint(certificate.Thumbprint);
                return !string.IsNullOrWhiteSpace(thumbprint);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns absolute paths normalized, with no root check. Relative paths are resolved under
        /// the content root and rejected if ".." segments climb out of it. Example: root C:\app
        /// with "..\x.pfx" resolves to C:\x.pfx, which lacks the prefix C:\app\ and throws.
        /// </summary>
        public static string ResolveConfiguredPath(
            string configuredPath,
            string applicationContentRoot)
        {
            if (string.IsNullOrWhiteSpace(configuredPath))
                return string.Empty;
            if (Path.IsPathRooted(configuredPath))
                return Path.GetFullPath(configuredPath);
            if (string.IsNullOrWhiteSpace(applicationContentRoot))
                throw new InvalidOperationException(
                    "A raiz de conteúdo para certificados não está configurada.");

            string root = Path.GetFullPath(applicationContentRoot);
            string combined = Path.GetFullPath(Path.Combine(root, configuredPath));
            // The trailing separator keeps a sibling such as C:\app2 from passing as inside
            // C:\app.
            string rootWithSeparator = root.EndsWith(
                Path.DirectorySeparatorChar.ToString(),
                System.StringComparison.Ordinal)
                    ? root
                    : root + Path.DirectorySeparatorChar;
            if (!combined.StartsWith(
                    rootWithSeparator,
                    System.StringComparison.OrdinalIgnoreCase)
                && !string.Equals(
                    combined,
                    root,
                    System.StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "O caminho relativo do certificado está fora da raiz permitida.");
            }
            return combined;
        }

        /// <summary>
        /// Returns true when the certificate is absent or has been removed, and false when an input
        /// is blank or the subject's CNPJ differs. SingleOrDefault throws if more than one store
        /// entry has the thumbprint.
        /// </summary>
        public static bool RemoveLocalMachineCertificate(
            string thumbprint,
            string expectedCnpj)
        {
            string normalizedThumbprint = NormalizeThumbprint(thumbprint);
            string normalizedCnpj =
                CertificadoA1Installer.NormalizeCnpjAlfanumerico(expectedCnpj);
            if (string.IsNullOrWhiteSpace(normalizedThumbprint)
                || string.IsNullOrWhiteSpace(normalizedCnpj))
                return false;

            using var store = new X509Store(
                StoreName.My,
                StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
            X509Certificate2 certificate = store.Certificates
                .Cast<X509Certificate2>()
                .SingleOrDefault(item =>
                    string.Equals(
                        NormalizeThumbprint(item.Thumbprint),
                        normalizedThumbprint,
                        StringComparison.OrdinalIgnoreCase));
            if (certificate == null)
                return true;

            if (!string.Equals(
                    CertificadoA1Installer.NormalizeCnpjAlfanumerico(
                        ExtractCnpj(certificate.Subject)),
                    normalizedCnpj,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            store.Remove(certificate);
            return true;
        }

        /// <summary>
        /// Finds a 14-character identifier after a colon in the subject: 12 letters or digits, then
        /// 2 digits, not followed by another letter or digit. Example: "CN=X:12345678000195" gives
        /// "12345678000195"; with no match the result is "".
        /// </summary>
        internal static string ExtractCnpj(string subject)
        {
            var match = Regex.Match(
                subject ?? string.Empty,
                @":(?<cnpj>[A-Z0-9]{12}[0-9]{2})(?![A-Z0-9])",
                RegexOptions.IgnoreCase);
            return match.Success ? match.Groups["cnpj"].Value : string.Empty;
        }
    }
}
