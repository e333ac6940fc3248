/*
 * Finds an X509 certificate in the personal ("My") store of the local machine, optionally
 * preferring one set in the Infraestrutura settings. The finders without the LocalMachine suffix
 * first call TryLoadOverrideCertificado, which either loads a configured file (with an optional
 * password) or looks up a configured thumbprint. They search by subject or serial number only when
 * that returns null, while the suffixed finders search directly. Every search runs through
 * FindCert, which returns the first match or null.
 */
using System.Security.Cryptography.X509Certificates;
using static SyriVia.Utils.Configuracoes;

namespace SyriVia.Classes.Funcoes.CertLib
{
    public class GetCertificado
    {
        /// <summary>
        /// The whole Subject string is compared ignoring case, so "CN=A, O=B" does not match
        /// "CN=A". A blank subjectName matches nothing, which gives null unless an override
        /// applies.
        /// </summary>
        public X509Certificate2 FindCertBySubjectName(string subjectName)
        {
            X509Certificate2 overrideCert = TryLoadOverrideCertificado();
            if (overrideCert != null)            
                return overrideCert;            

            return FindCert(c =>
                !string.IsNullOrWhiteSpace(subjectName) &&
                string.Equals(c.Subject, subjectName, System.StringComparison.OrdinalIgnoreCase));
        }

        public X509Certificate2 FindCertBySubjectNameLocalMachine(string subjectName)
        {
            return FindCert(c =>
                !string.IsNullOrWhiteSpace(subjectName) &&
                string.Equals(c.Subject, subjectName, System.StringComparison.OrdinalIgnoreCase),
                StoreLocation.LocalMachine);
        }

        public X509Certificate2 FindCertBySerialNumber(string serialNumber)
        {
            X509Certificate2 overrideCert = TryLoadOverrideCertificado();
            if (overrideCert != null)            
                return overrideCert;            

            return FindCert(c =>
                !string.IsNullOrWhiteSpace(serialNumber) &&
                string.Equals(c.SerialNumber, serialNumber, System.StringComparison.OrdinalIgnoreCase));
        }

        public X509Certificate2 FindCertBySerialNumberLocalMachine(string serialNumber)
        {
            return FindCert(c =>
                !string.IsNullOrWhiteSpace(serialNumber) &&
                string.Equals(c.SerialNumber, serialNumber, System.StringComparison.OrdinalIgnoreCase),
                StoreLocation.LocalMachine);
        }

        private static X509Certificate2 TryLoadOverrideCertificado()
        {
            string caminho = Infraestrutura.CaminhoCertificado;
            string senha = Infraestrutura.SenhaCertificado;
            string certThumbprint = Normalize(Infraestrutura.ThumbprintCertificado);
            
            // A configured path wins over any thumbprint lookup. A failed load, such as a wrong
            // password, is not caught here and reaches the caller.
            if (!string.IsNullOrWhiteSpace(caminho))
            {
                X509Certificate2 certificado = string.IsNullOrWhiteSpace(senha) ? new X509Certificate2(caminho) : new X509Certificate2(caminho, senha);

                // If a thumbprint is also configured, the file must carry it. On a mismatch null
                // is returned, so callers fall back to their own store search.
                if (!CertificadoEhCompativel(certificado, certThumbprint))
                    return null;

                return certificado;
            }

            if (string.IsNullOrWhiteSpace(certThumbprint))
            {
                return null;
            }

            // Both sides are normalized, so a configured "ab cd 12" matches "ABCD12" in the store.
            return FindCert(c => string.Equals(Normalize(c.Thumbprint), certThumbprint, System.StringComparison.OrdinalIgnoreCase));
        }

        private static X509Certificate2 FindCert(System.Func<X509Certificate2, bool> predicate)
        {
            return FindCert(predicate, StoreLocation.LocalMachine);
        }

        /// <summary>
        /// Locations are tried in argument order and the first match wins. A store that cannot be
        /// opened is skipped, and if nothing matches the result is null.
        /// </summary>
        private static X509Certificate2 FindCert(System.Func<X509Certificate2, bool> predicate, params StoreLocation[] locations)
        {
            foreach (var location in locations)
            {
                using (var store = new X509Store(StoreName.My, location))
                {
                    try
                    {
                        store.Open(OpenFlags.OpenExistingOnly);
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (var cert in store.Certificates)
                    {
                        if (predicate(cert))
                            return cert;
                    }
                }
            }

            return null;
        }

        private static bool CertificadoEhCompativel(X509Certificate2 cert, string thumbprint)
        {
            if (cert == null)
                return false;

            if (string.IsNullOrWhiteSpace(thumbprint))
                return true;

            return string.Equals(Normalize(cert.Thumbprint), thumbprint, System.StringComparison.OrdinalIgnoreCase);
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Replace(" ", string.Empty).Trim();
        }
    }
}
