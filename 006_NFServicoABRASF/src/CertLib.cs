/*
 * Selects a signing certificate from the Windows "My" stores of the local machine and the current
 * user by subject or serial number. All certificates from both stores are gathered, and only
 * matches that have a private key and are valid at the injected current time are kept. The winner
 * is the one expiring latest, then the one issued latest, then the lowest thumbprint. Every other
 * certificate read is disposed. When nothing qualifies it returns null, unless a store could not
 * be read, in which case those read errors are thrown together.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System;
using System.Collections.Generic;

namespace NFServicoABRASF
{
    public class CertLib
    {
        private readonly Func<StoreLocation, X509Certificate2Collection> readStore;
        private readonly Func<DateTime> now;

        /// <summary>
        /// Uses the real certificate stores and the local clock.
        /// </summary>
        public CertLib() : this(ReadStore, () => DateTime.Now)
        {
        }

        /// <summary>
        /// Lets the store reader and the clock be replaced, for example to test selection at a
        /// fixed instant.
        /// </summary>
        internal CertLib(Func<StoreLocation, X509Certificate2Collection> readStore, Func<DateTime> now)
        {
            this.readStore = readStore;
            this.now = now;
        }

        public X509Certificate2 FindCertBySubjectName(string subjectName)
        {
            // A blank subject matches nothing, so the search returns null or throws the store
            // errors.
            return FindCert(c => !string.IsNullOrWhiteSpace(subjectName) && string.Equals(c.Subject, subjectName, StringComparison.OrdinalIgnoreCase));
        }

        public X509Certificate2 FindCertBySerialNumber(string serialNumber)
        {
            return FindCert(c => !string.IsNullOrWhiteSpace(serialNumber) && string.Equals(c.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase));
        }

        private static X509Certificate2Collection ReadStore(StoreLocation location)
        {
            using var store = new X509Store(StoreName.My, location);
            // With OpenExistingOnly a missing store fails instead of being created, and that
            // failure is recorded as a read error.
            store.Open(OpenFlags.OpenExistingOnly);
            return store.Certificates;
        }

        private X509Certificate2 FindCert(Func<X509Certificate2, bool> matches)
        {
            var matchesFound = new List<X509Certificate2>();
            var errors = new List<Exception>();
            X509Certificate2 selected = null;
            try
            {
                foreach (var location in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
                {
                    try
                    {
                        // The whole store is collected before filtering, so every certificate read
                        // is owned here until it is disposed below.
                        matchesFound.AddRange(readStore(location).Cast<X509Certificate2>());
                    }
                    catch (Exception ex) when (ex is CryptographicException or UnauthorizedAccessException or System.Security.SecurityException)
                    {
                        errors.Add(new InvalidOperationException($"Não foi possível ler o repositório de certificados {location}/My.", ex));
                    }
                }

                var instant = now();
                // Validity is checked against a single instant read once, so every certificate is
                // compared at the same moment.
                selected = matchesFound
                    .Where(c => matches(c) && c.HasPrivateKey && c.NotBefore <= instant && c.NotAfter >= instant)
                    .OrderByDescending(c => c.NotAfter)
                    .ThenByDescending(c => c.NotBefore)
                    .ThenBy(c => c.Thumbprint, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
                // Read errors only matter when nothing was selected; one readable store with a
                // valid match is enough.
                if (selected is null && errors.Count > 0)
                    throw new AggregateException("Nenhum certificado válido com chave privada encontrado; houve falha ao ler os repositórios do Windows.", errors);
                return selected;
            }
            finally
            {
                // Runs even when an exception is thrown; only the returned certificate survives,
                // and the caller must dispose it.
                foreach (var certificado in matchesFound.Where(c => !ReferenceEquals(c, selected)))
                    certificado.Dispose();
            }
        }
    }
}
