/*
 * Looks up a certificate in the local machine's personal ("My") store, matching either the full
 * Subject string or the SerialNumber string, and returns the first match or null. The store is
 * opened with OpenExistingOnly, so a missing store raises an error instead of being created.
 */
using System.Security.Cryptography.X509Certificates;

namespace NFModelo5565_lib
{
    public partial class CertLib
    {
        public X509Certificate2? FindCertBySubjectName(string subjectName)
        {
            X509Store store = new X509Store("My", StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);
            foreach (X509Certificate2 cert in store.Certificates)
            {
                // Exact, case-sensitive comparison of the whole distinguished name, so the caller
                // must pass the Subject text exactly as the certificate reports it.
                if (cert.Subject == subjectName)
                { 
                    store.Close();
                    return cert;
                   
                }
            }
            store.Close();
            return null;
        }
        public X509Certificate2? FindCertBySerialNumber(string serialNumber)
        {
            X509Store store = new X509Store("My", StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);
            foreach (X509Certificate2 cert in store.Certificates)
            {
                if (cert.SerialNumber == serialNumber)
                {
                    store.Close();
                    return cert;
                }
            }
            store.Close();
            return null;
        }


    }
}
