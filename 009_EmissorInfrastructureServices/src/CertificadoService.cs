/*
 * Gets signing certificates and checks whether they can be used. A1 certificates are loaded from a
 * password-protected PFX file and must pass ValidarCertificado. A3 lookups scan the current user's
 * personal store. They keep only certificates that have a private key and have not passed
 * NotAfter, matching either by the CNPJ found in the Subject or by subject name.
 * TryValidarParaEnvio repeats the validity checks and returns a rejection message instead of a
 * bare boolean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Emissor.Core.Interfaces;

namespace Emissor.Infrastructure.Services;
public class CertificadoService : ICertificadoService
{
    public X509Certificate2 CarregarA1(string caminhoPfx, string senha)
    {
        if (!File.Exists(caminhoPfx))
        {
            throw new FileNotFoundException("Arquivo de certificado não encontrado: " + caminhoPfx);
        }

        // PersistKeySet keeps the imported private key after the object is released, Exportable
        // allows exporting it, and MachineKeySet places it in the machine key store instead of the
        // user profile. A wrong password makes this constructor throw.
        var cert = new X509Certificate2(caminhoPfx, senha, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet);
        
        // A certificate that fails the check (no private key, expired, or not yet valid) is
        // rejected here even though the file opened correctly.
        if (!ValidarCertificado(cert))
        {
            throw new InvalidOperationException("Certificado A1 inválido ou expirado.");
        }

        return cert;
    }

    public X509Certificate2? BuscarA3PorCnpj(string cnpj)
    {
        // Only digits are compared, so "12.345.678/0001-95" is matched as "12345678000195" against
        // the digits extracted from each Subject.
        cnpj = Regex.Replace(cnpj, @"\D", ""); // Remove formatação
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            // OpenExistingOnly makes Open fail instead of creating the store when it does not
            // exist.
            store.Open(OpenFlags.OpenExistingOnly);
            foreach (var cert in store.Certificates)
            {
                // Only expiry is tested here, against local time. The first qualifying certificate
                // in store order whose Subject yields the same digits is returned.
                if (cert.HasPrivateKey && cert.NotAfter >= DateTime.Now)
                {
                    if (ObterCnpjDoCertificado(cert) == cnpj)
                    {
                        return cert;
                    }
                }
            }
            return null;
        }
    }

    public X509Certificate2? BuscarA3PorSubject(string subject)
    {
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.OpenExistingOnly);
            // FindBySubjectName matches the text anywhere within the subject name. Because
            // validOnly is false, chain validation is not required, and expiry and private key are
            // filtered in the loop below.
            var certificates = store.Certificates.Find(X509FindType.FindBySubjectName, subject, validOnly: false);
            
            foreach (var cert in certificates)
            {
                if (cert.HasPrivateKey && cert.NotAfter >= DateTime.Now)
                {
                    return cert;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Returns every store certificate with a private key whose NotAfter is not in the past, and
    /// returns an empty list when none qualify.
    /// </summary>
    public List<X509Certificate2> ListarCertificadosA3()
    {
        var list = new List<X509Certificate2>();
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.OpenExistingOnly);
            foreach (var cert in store.Certificates)
            {
                if (cert.HasPrivateKey && cert.NotAfter >= DateTime.Now)
                {
                    list.Add(cert);
                }
            }
            return list;
        }
    }

    /// <summary>
    /// A certificate is accepted only inside its NotBefore–NotAfter window, compared with local
    /// time, and only when it has a private key. Null yields false.
    /// </summary>
    public bool ValidarCertificado(X509Certificate2 certificado)
    {
        if (certificado == null) return false;
        if (!certificado.HasPrivateKey) return false;
        if (certificado.NotAfter < DateTime.Now) return false;
        if (certificado.NotBefore > DateTime.Now) return false;
        return true;
    }

    public bool TryValidarParaEnvio(X509Certificate2? certificado, string cnpjEmpresa, out string mensagemErro)
    {
        // On success the message stays empty. Every failure message starts with the same "S001 -
        // Rejeição" prefix, followed by the specific reason.
        mensagemErro = string.Empty;

        if (certificado == null)
        {
            mensagemErro = "S001 - Rejeição: Certificado não encontrado. Verifique o certificado configurado.";
            return false;
        }

        if (!certificado.HasPrivateKey)
        {
            mensagemErro = "S001 - Rejeição: O certificado configurado não possui uma chave privada acessível.";
            return false;
        }

        // One captured instant is used for both date comparisons, so the two checks agree.
        DateTime agora = DateTime.Now;
        if (certificado.NotAfter < agora)
        {
            mensagemErro = $"S001 - Rejeição: Certificado expirado. O certificado '{certificado.Subject}' expirou em {certificado.NotAfter:dd/MM/yyyy}.";
            return false;
        }

        if (certificado.NotBefore > agora)
        {
            mensagemErro = $"S001 - Rejeição: Certificado ainda não está válido. A validade começa em {certificado.NotBefore:dd/MM/yyyy}.";
            return false;
        }

        return true;
    }

    public string ObterCnpjDoCertificado(X509Certificate2 certificado)
    {
        if (certificado == null || string.IsNullOrWhiteSpace(certificado.Subject))
        {
            return string.Empty;
        }

        // The lookarounds require a run of exactly 14 digits not adjacent to other digits. In
        // "EMPRESA:12345678000195" the run matches, but a 15-digit run or a punctuated
        // "12.345.678/0001-95" does not. The first match is returned.
        var matches = Regex.Matches(certificado.Subject, @"(?<!\d)(?<cnpj>\d{14})(?!\d)");
        foreach (Match match in matches)
        {
            string cnpjMatch = NormalizarCnpj(match.Groups["cnpj"].Value);
            if (cnpjMatch.Length == 14)
            {
                return cnpjMatch;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Null becomes an empty string, and every non-digit character is dropped.
    /// </summary>
    private static string NormalizarCnpj(string cnpj)
    {
        return Regex.Replace(cnpj ?? string.Empty, @"\D", string.Empty);
    }
}
