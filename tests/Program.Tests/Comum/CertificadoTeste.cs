/*
 * Makes a self-signed RSA-2048 certificate, valid for 30 days, in a fresh temporary folder by
 * running openssl twice: first for the PEM key and certificate, then for a PKCS#12 bundle. It
 * loads the bundle with its private key and deletes the folder on Dispose.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;

namespace Program.Tests;

/// <summary>
/// A self-signed A1 certificate with a private key, made here with openssl for the test run and
/// deleted afterwards (never a real one).
/// </summary>
public sealed class CertificadoTeste : IDisposable
{
    private readonly string _pasta = Path.Combine(Path.GetTempPath(), "cert-teste-" + Guid.NewGuid().ToString("N"));

    public X509Certificate2 Certificado { get; }

    public CertificadoTeste()
    {
        Directory.CreateDirectory(_pasta);
        OpenSsl("req -x509 -newkey rsa:2048 -nodes -keyout chave.pem -out cert.pem -days 30 -subj \"/CN=EMPRESA TESTE LTDA:11222333000181\"");
        // The PBE and MAC algorithms are named here instead of taking openssl's defaults, and this
        // password must match the one used to load the file.
        OpenSsl("pkcs12 -export -inkey chave.pem -in cert.pem -passout pass:1234 -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out cert.pfx");
        Certificado = new X509Certificate2(Path.Combine(_pasta, "cert.pfx"), "1234", X509KeyStorageFlags.Exportable);
    }

    private void OpenSsl(string argumentos)
    {
        using var processo = Process.Start(new ProcessStartInfo("openssl", argumentos)
        {
            WorkingDirectory = _pasta,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Standard error is drained asynchronously while standard output is read, so neither
        // redirected pipe can fill up and stall openssl.
        var erro = processo.StandardError.ReadToEndAsync();
        processo.StandardOutput.ReadToEnd();
        processo.WaitForExit();
        if (processo.ExitCode != 0) throw new InvalidOperationException("openssl " + argumentos + ": " + erro.Result);
    }

    public void Dispose() => Directory.Delete(_pasta, true);
}
