/*
 * Picks a certificate with a private key, valid at local time now, whose Subject equals the
 * argument ignoring case. It searches the personal stores of the current user and the local
 * machine, skipping stores that cannot be opened. The match with the latest NotAfter wins, and a
 * blank subject returns null.
 */
using System.Security.Cryptography.X509Certificates;

namespace NFModeloServicoNacional_lib;

public static class NfseCertificateResolver
{
    public static X509Certificate2 FindValidBySubject(string subject)
    {
        if (string.IsNullOrWhiteSpace(subject)) return null;
        var now = DateTime.Now;
        var result = new List<X509Certificate2>();
        foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        using (var store = new X509Store(StoreName.My, location))
        {
            try { store.Open(OpenFlags.OpenExistingOnly); }
            catch { continue; }
            result.AddRange(store.Certificates.Cast<X509Certificate2>().Where(certificate => certificate.HasPrivateKey && certificate.NotBefore <= now && certificate.NotAfter >= now && string.Equals(certificate.Subject, subject, StringComparison.OrdinalIgnoreCase)));
        }
        return result.OrderByDescending(certificate => certificate.NotAfter).FirstOrDefault();
    }
}
