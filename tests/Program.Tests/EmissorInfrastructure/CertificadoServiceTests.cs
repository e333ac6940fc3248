/*
 * Builds three self-signed test certificates with the openssl command line in a temporary folder,
 * once per test class through the xUnit class fixture, and runs CertificadoService's send checks
 * and A1 loading against them. Each certificate comes as a password-protected .pfx with its key
 * and a key-free DER .cer, all with the same subject, so the cases differ only in validity window
 * or in the missing key. The folder and everything in it are deleted when the fixture is disposed
 * after the class's tests.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using Emissor.Infrastructure.Services;
using Xunit;

namespace Program.Tests.EmissorInfrastructure;

/// <summary>
/// The certificate checks the cycle makes before sending (S001), on test certificates made here with
/// openssl (never a real one).
/// </summary>
public class CertificadoServiceTests : IClassFixture<CertificadoServiceTests.TestCertificates>
{
    public sealed class TestCertificates : IDisposable
    {
        /// <summary>
        /// A new GUID per fixture keeps concurrent runs from sharing or deleting each other's
        /// files.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "emissor-cert-" + Guid.NewGuid().ToString("N"));

        public TestCertificates()
        {
            Directory.CreateDirectory(Folder);
            // `openssl ca` needs an empty index database, a serial file and this minimal config in
            // the working folder; unique_subject=no lets the three certificates share one subject
            // in the same index.
            File.WriteAllText(Path.Combine(Folder, "index.txt"), "");
            File.WriteAllText(Path.Combine(Folder, "serial"), "01\n");
            File.WriteAllText(Path.Combine(Folder, "ca.cnf"),
                "[ca]\ndefault_ca=ca_teste\n[ca_teste]\ndatabase=index.txt\nnew_certs_dir=.\nserial=serial\n" +
                "default_md=sha256\npolicy=qualquer\nunique_subject=no\n[qualquer]\ncommonName=supplied\n");
            // The three windows are one spanning the present, one that closed long ago and one not
            // yet open, so each date rule the service checks has its own certificate.
            Make("valido", "-startdate 200101000000Z -enddate 491231000000Z");
            Make("expirado", "-startdate 200101000000Z -enddate 200102000000Z");
            Make("futuro", "-startdate 480101000000Z -enddate 491231000000Z");
        }

        private void Make(string name, string dates)
        {
            // The subject's CN ends in ':' plus the 14-digit CNPJ, which the tests expect
            // ObterCnpjDoCertificado to return and which the send check compares with the CNPJ it
            // is given.
            OpenSsl($"req -new -newkey rsa:2048 -nodes -keyout {name}.key -subj \"/CN=EMPRESA TESTE LTDA:12345678000195\" -out {name}.csr");
            // -selfsign makes each certificate its own issuer, signed with its own key, with the
            // validity dates passed in.
            OpenSsl($"ca -config ca.cnf -selfsign -keyfile {name}.key -in {name}.csr {dates} -batch -notext -out {name}.pem");
            OpenSsl($"pkcs12 -export -inkey {name}.key -in {name}.pem -passout pass:1234 -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out {name}.pfx");
            // The DER copy holds no private key, for the no-key case.
            OpenSsl($"x509 -in {name}.pem -outform DER -out {name}.cer");
        }

        private void OpenSsl(string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo("openssl", arguments)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            })!;
            // Standard error is read asynchronously while standard output is drained, so openssl
            // can't stall on a full pipe while the other stream waits to be read.
            var error = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A failing openssl step stops the fixture with its stderr text, so every test of the
            // class fails instead of running on missing files.
            if (process.ExitCode != 0) throw new InvalidOperationException("openssl " + arguments + ": " + error.Result);
        }

        public string In(string file) => System.IO.Path.Combine(Folder, file);

        /// <summary>
        /// The password must match the one given to pkcs12 -export.
        /// </summary>
        public X509Certificate2 WithKey(string name) => new X509Certificate2(In(name + ".pfx"), "1234");

        public void Dispose() => Directory.Delete(Folder, true);
    }

    private readonly TestCertificates _certificates;
    private readonly CertificadoService _service = new CertificadoService();

    public CertificadoServiceTests(TestCertificates certificates) => _certificates = certificates;

    [Theory]
    [InlineData(null, "Certificado não encontrado")]
    [InlineData("sem-chave", "não possui uma chave privada")]
    [InlineData("expirado", "Certificado expirado")]
    [InlineData("futuro", "ainda não está válido")]
    public void A_certificate_unfit_to_sign_is_refused_with_S001(string? certificate, string reason)
    {
        // null and the .cer reach the service as a missing certificate and as a certificate
        // without a private key; the other names load the matching .pfx with its key.
        var certificado = certificate switch
        {
            null => null,
            "sem-chave" => new X509Certificate2(_certificates.In("valido.cer")),
            _ => _certificates.WithKey(certificate)
        };

        // The CNPJ given matches the subject, so any refusal comes from the certificate itself;
        // the message must carry the S001 prefix and the case's reason.
        Assert.False(_service.TryValidarParaEnvio(certificado, "12345678000195", out var mensagem));
        Assert.StartsWith("S001 - Rejeição:", mensagem);
        Assert.Contains(reason, mensagem);
    }

    [Fact]
    public void A_valid_A1_loads_and_passes_with_the_cnpj_of_its_subject()
    {
        var certificado = _service.CarregarA1(_certificates.In("valido.pfx"), "1234");

        Assert.True(_service.TryValidarParaEnvio(certificado, "12345678000195", out var mensagem));
        // On success the out message is empty rather than null.
        Assert.Equal(string.Empty, mensagem);
        Assert.Equal("12345678000195", _service.ObterCnpjDoCertificado(certificado));
    }

    [Fact]
    public void An_A1_that_is_missing_or_expired_is_not_loaded()
    {
        Assert.Throws<FileNotFoundException>(() => _service.CarregarA1(_certificates.In("nenhum.pfx"), "1234"));
        // An expired .pfx is refused already on load, with InvalidOperationException, while a
        // missing file surfaces as FileNotFoundException.
        Assert.Throws<InvalidOperationException>(() => _service.CarregarA1(_certificates.In("expirado.pfx"), "1234"));
    }
}
