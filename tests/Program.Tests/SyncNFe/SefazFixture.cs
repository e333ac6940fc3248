using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Sefaz;

namespace Program.Tests.SyncNFe;

/// <summary>
/// The tax authority's stand-in (stubs/Sefaz) on a free loopback port, the NF-e/NFCom libraries
/// pointed at it through SYNCNFE_SEFAZ_URL_BASE, and a test A1 certificate of the company made
/// here with openssl and put in the CurrentUser\My store, where the emitter looks for it (both
/// removed at the end; nothing secret is kept).
/// </summary>
public sealed class SefazFixture : IDisposable
{
    public const string Cnpj = "12345678000195";

    private readonly string _pasta = Path.Combine(Path.GetTempPath(), "syncnfe-sefaz-" + Guid.NewGuid().ToString("N"));

    public SefazFixture()
    {
        Directory.CreateDirectory(_pasta);
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        Servidor = new ServidorSefaz(new Configuracao { Porta = porta, PastaDados = Path.Combine(_pasta, "sefaz") });
        Servidor.Iniciar();
        Environment.SetEnvironmentVariable("SYNCNFE_SEFAZ_URL_BASE", Servidor.Endereco);

        // A subject of its own (OU) per run, so runs side by side never pick each other's certificate.
        // Mono's X509Store.Add keeps the certificate only; certmgr stores its private key as well.
        // For some keys Mono's store hands the certificate back without its private key: such a
        // certificate is dropped and another one made.
        for (int tentativa = 1; ; tentativa++)
        {
            OpenSsl("req -x509 -newkey rsa:2048 -nodes -keyout chave.pem -out cert.pem -days 30 -subj \"/OU=teste-" + Guid.NewGuid().ToString("N") + "/CN=EMPRESA TESTE LTDA:" + Cnpj + "\"");
            OpenSsl("pkcs12 -export -inkey chave.pem -in cert.pem -passout pass:1234 -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out cert.pfx");
            Certificado = new X509Certificate2(Path.Combine(_pasta, "cert.pfx"), "1234");
            Executar("certmgr", "-add -c -p 1234 My cert.pfx");
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                if (store.Certificates.Find(X509FindType.FindByThumbprint, Certificado.Thumbprint, false).Cast<X509Certificate2>().Any(item => item.HasPrivateKey))
                    break;
            }

            RemoverCertificado();
            if (tentativa == 10) throw new InvalidOperationException("O repositório do Mono não devolveu a chave privada do certificado de teste.");
        }
    }

    public ServidorSefaz Servidor { get; }

    public X509Certificate2 Certificado { get; private set; }

    public string[] Log()
    {
        var log = Path.Combine(_pasta, "sefaz", "Sefaz.log");
        return File.Exists(log) ? File.ReadAllLines(log) : Array.Empty<string>();
    }

    private void OpenSsl(string argumentos) => Executar("openssl", argumentos);

    private void Executar(string programa, string argumentos)
    {
        using var processo = Process.Start(new ProcessStartInfo(programa, argumentos)
        {
            WorkingDirectory = _pasta,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        var erro = processo.StandardError.ReadToEndAsync();
        processo.StandardOutput.ReadToEnd();
        processo.WaitForExit();
        if (processo.ExitCode != 0) throw new InvalidOperationException(programa + " " + argumentos + ": " + erro.Result);
    }

    /// <summary>Takes the certificate out of the store, and the private key certmgr kept among Mono's key pairs.</summary>
    private void RemoverCertificado()
    {
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(Certificado);
        }

        string modulo = Convert.ToBase64String(((System.Security.Cryptography.RSA)Certificado.PublicKey.Key).ExportParameters(false).Modulus);
        string pares = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "keypairs");
        foreach (var par in Directory.Exists(pares) ? Directory.GetFiles(pares, "*.xml") : Array.Empty<string>())
        {
            if (File.ReadAllText(par).Contains(modulo)) File.Delete(par);
        }
    }

    public void Dispose()
    {
        RemoverCertificado();
        Servidor.Dispose();
        Environment.SetEnvironmentVariable("SYNCNFE_SEFAZ_URL_BASE", null);
        try { Directory.Delete(_pasta, true); } catch (IOException) { }
    }
}
