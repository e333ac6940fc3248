/*
 * Supplies the note the NFS-e tests build from, plus an RSA certificate created at first use by
 * running the openssl command line. Note returns a new NfseDocument on every call, so a test can
 * change its fields without affecting other tests. Its optional parameters vary the environment,
 * the service value, the issuer and the recipient. The certificate is made once per test process
 * through a Lazy and shared by every reader of Cert.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using NFModeloServicoNacional_lib;

namespace Program.Tests.NFSeNacional;

/// <summary>A note as the stores hand it to the builder, and a throw-away A1 certificate made with openssl.</summary>
internal static class NfseTestData
{
    internal const string Issuer = "12345678000195";
    internal const string City = "3550308";

    /// <summary>
    /// IdDps and AuthorizedKey are joined from City, the Issuer constant and fixed digit runs, with
    /// the run holding the number ending in 42 to match Number. Because both use the constant
    /// rather than the issuer argument, passing another issuer leaves them unchanged, and editing
    /// City or Number here means editing these strings too.
    /// </summary>
    internal static NfseDocument Note(int environment, decimal value = 150m, string issuer = Issuer, string recipient = "98765432000110") => new()
    {
        Id = 10,
        CompanyId = 7,
        Environment = environment,
        IdDps = "DPS" + City + "2" + Issuer + "00001" + "000000000000042",
        Number = 42,
        Series = "1",
        Competence = new DateTime(2025, 3, 1),
        IssuedAt = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.FromHours(-3)),
        IssuingCityCode = City,
        IssuerDocument = issuer,
        IssuerDocumentType = "J",
        IssuerMunicipalRegistration = "12345",
        IssuerTaxRegime = "0",
        SimpleNationalOption = 1,
        RecipientDocument = recipient,
        RecipientDocumentType = "J",
        RecipientName = "CLIENTE TESTE LTDA",
        RecipientPostalCode = "01001000",
        RecipientCityCode = City,
        RecipientStreet = "RUA DIREITA",
        RecipientNumber = "10",
        RecipientDistrict = "CENTRO",
        RecipientEmail = "cliente@example.com",
        ServiceCityCode = City,
        NationalTaxCode = "010301",
        NbsCode = "115069000",
        ServiceDescription = "LICENCIAMENTO DE SOFTWARE",
        ServiceValue = value,
        IssRetentionType = 1,
        AuthorizedKey = City + "2" + Issuer + "000000000000042" + "2503000012345"
    };

    /// <summary>
    /// Lazy in its default mode runs the factory at most once even when tests run in parallel, and
    /// if an openssl step throws, that exception is cached and rethrown on every later read.
    /// </summary>
    private static readonly Lazy<X509Certificate2> Certificate = new(() =>
    {
        // A new folder per process keeps each run's key and certificate files apart, and the
        // folder is not deleted afterwards.
        string folder = Path.Combine(Path.GetTempPath(), "nfse-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // -nodes writes the private key without a passphrase and -days 2 makes the certificate
        // valid for two days.
        Run("req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=EMPRESA\\ TESTE:12345678000195 -keyout key.pem -out cert.pem", folder);
        // Both openssl steps run in the same working folder, so the second step finds the relative
        // file names the first one wrote.
        Run("pkcs12 -export -inkey key.pem -in cert.pem -out cert.pfx -passout pass:teste -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1", folder);
        // Exportable allows the private key to be exported from the loaded certificate.
        return new X509Certificate2(Path.Combine(folder, "cert.pfx"), "teste", X509KeyStorageFlags.Exportable);
    });

    internal static X509Certificate2 Cert => Certificate.Value;

    private static void Run(string arguments, string folder)
    {
        using var process = Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true })!;
        // Standard error is read to the end before waiting, so openssl cannot block on a full pipe
        // while WaitForExit waits for it.
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        // The message carries only the arguments, because the error text read above is discarded.
        if (process.ExitCode != 0) throw new InvalidOperationException("openssl " + arguments);
    }
}
