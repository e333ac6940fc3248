/*
 * Builds a throwaway self-signed certificate with the openssl command line in a per-instance temp
 * folder, then points the certificate lookup at it through environment variables and checks what
 * two lookup methods return. The constructor runs openssl twice in order: first a key and a PEM
 * certificate, then a password-protected PFX bundling both. The test opens that PFX to learn the
 * expected thumbprint. The variables are process-wide, so they are cleared in finally, and the
 * class shares a collection with other tests that read them.
 */
using System;
using System.Diagnostics;
using System.IO;
using SyriVia.Classes.Funcoes.CertLib;
using Xunit;

namespace Program.Tests.SyriVia.Funcoes;

/// <summary>
/// The signing-certificate lookup 007 uses: a certificate file configured in the settings
/// (here through the SYRIVIA__Infraestrutura__* variables) wins over the store search, and a
/// configured thumbprint that does not match it sends the lookup back to the store. The
/// certificate is made here with openssl, never a real one.
/// </summary>
[Collection("SyriVia settings")]
public class CertificateLookupTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "syrivia-cert-" + Guid.NewGuid().ToString("N"));

    public CertificateLookupTests()
    {
        Directory.CreateDirectory(_folder);
        // Order matters: the next command reads a.key and a.pem, which are written here into the
        // working directory that OpenSsl sets.
        OpenSsl("req -x509 -newkey rsa:2048 -nodes -keyout a.key -out a.pem -days 30 -subj \"/CN=EMPRESA TESTE LTDA:12345678000195\"");
        // This password must match the one given to X509Certificate2 and to SenhaCertificado.
        OpenSsl("pkcs12 -export -inkey a.key -in a.pem -passout pass:1234 -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out a.pfx");
    }

    [Fact]
    public void Configured_certificate_file_wins_unless_its_thumbprint_differs()
    {
        string pfx = Path.Combine(_folder, "a.pfx");
        string thumbprint;
        using (var certificado = new System.Security.Cryptography.X509Certificates.X509Certificate2(pfx, "1234"))
            thumbprint = certificado.Thumbprint;

        try
        {
            Environment.SetEnvironmentVariable("SYRIVIA__Infraestrutura__CaminhoCertificado", pfx);
            Environment.SetEnvironmentVariable("SYRIVIA__Infraestrutura__SenhaCertificado", "1234");
            // The thumbprint is given in lower case with a space inserted and still matches, so
            // the comparison ignores spaces and case.
            Environment.SetEnvironmentVariable("SYRIVIA__Infraestrutura__ThumbprintCertificado", thumbprint.Insert(4, " ").ToLowerInvariant());

            // The subject asked for does not match the certificate, yet the configured file comes
            // back with its private key.
            var encontrado = new GetCertificado().FindCertBySubjectName("CN=outro");
            Assert.NotNull(encontrado);
            Assert.Equal(thumbprint, encontrado.Thumbprint);
            Assert.True(encontrado.HasPrivateKey);

            // Forty As is a well-formed thumbprint that does not match, so the file is set aside
            // and the store search by serial finds nothing.
            Environment.SetEnvironmentVariable("SYRIVIA__Infraestrutura__ThumbprintCertificado", new string('A', 40));
            Assert.Null(new GetCertificado().FindCertBySerialNumber("01"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SYRIVIA__Infraestrutura__CaminhoCertificado", null);
            Environment.SetEnvironmentVariable("SYRIVIA__Infraestrutura__SenhaCertificado", null);
            Environment.SetEnvironmentVariable("SYRIVIA__Infraestrutura__ThumbprintCertificado", null);
        }
    }

    private void OpenSsl(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("openssl", arguments)
        {
            WorkingDirectory = _folder,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // stderr is read asynchronously while stdout is drained synchronously, so neither pipe
        // fills up and stalls openssl before WaitForExit.
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException("openssl " + arguments + ": " + error.Result);
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
