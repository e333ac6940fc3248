using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using EmissorApi;
using Emissor.Infrastructure.Services;

namespace Program.Tests.SyncNFe;

/// <summary>
/// The web system's API stand-in (stubs/EmissorApi) on a free loopback port, with its own data
/// folder and users, and the emitter's data folder and API key cipher set up the way Program.Main does.
/// </summary>
public sealed class EmissorApiFixture : IDisposable
{
    /// <summary>
    /// These two values go both to the server's Configuracao and to the emitter's
    /// CriptografiaService below, so both sides are set up with the same pair.
    /// </summary>
    public const string Sistema = "SyncNFe";
    public const string Senha = "segredo-compartilhado";

    /// <summary>
    /// sessaoSegundos sets the server's SessaoSegundos. The default of 3600 seconds is one hour,
    /// far longer than any test here runs.
    /// </summary>
    public EmissorApiFixture(int sessaoSegundos = 3600)
    {
        // A new GUID for each fixture keeps each test's files apart, and Dispose deletes this
        // whole folder.
        Pasta = Path.Combine(Path.GetTempPath(), "syncnfe-emissor-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Pasta);
        var usuarios = Path.Combine(Pasta, "usuarios.json");
        // Two users: Ana has company 7 only, and Bruno has companies 7 and 8, so a log-in as Bruno
        // must choose a company.
        File.WriteAllText(usuarios, JsonSerializer.Serialize(new[]
        {
            new UsuarioApi
            {
                Email = "ana@exemplo.com.br", Senha = "ana123", Nome = "Ana Souza", UsuarioID = 3,
                Empresas = { new EmpresaApi { EmpresaID = 7, RazaoSocial = "Empresa Teste Ltda", NomeFantasia = "Empresa Teste", Cnpj = "12345678000195" } }
            },
            new UsuarioApi
            {
                Email = "bruno@exemplo.com.br", Senha = "bruno123", Nome = "Bruno Lima", UsuarioID = 4,
                Empresas =
                {
                    new EmpresaApi { EmpresaID = 7, RazaoSocial = "Empresa Teste Ltda", NomeFantasia = "Empresa Teste", Cnpj = "12345678000195" },
                    new EmpresaApi { EmpresaID = 8, RazaoSocial = "Comercio Exemplo S.A.", NomeFantasia = "Comercio Exemplo", Cnpj = "11222333000181" }
                }
            }
        }));

        // Port 0 lets the OS pick a free port. The port number is read, and the listener is
        // released so the server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int porta = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        Servidor = new ServidorEmissorApi(new Configuracao
        {
            Porta = porta,
            Sistema = Sistema,
            Password = Senha,
            ArquivoUsuarios = usuarios,
            PastaDados = Path.Combine(Pasta, "api"),
            SessaoSegundos = sessaoSegundos
        });
        // Endereco is read from the server only after Iniciar has started it.
        Servidor.Iniciar();
        Endereco = new Uri(Servidor.Endereco);

        DadosEmissor = Path.Combine(Pasta, "emissor");
        // Set before InitializePersistentData, so the emitter's data is initialized under this
        // fixture's folder.
        Environment.SetEnvironmentVariable(EmissorDataPaths.DataPathVariable, DadosEmissor);
        ConfigManagerService.InitializePersistentData();
        global::SyncNFe.Utils.Initialize(new CriptografiaService(Sistema, Senha));
    }

    public string Pasta { get; }
    public string DadosEmissor { get; }
    public ServidorEmissorApi Servidor { get; }
    public Uri Endereco { get; }

    /// <summary>The client Program.Main builds, with its session kept in the test's folder.</summary>
    public WebServiceNFeClient NovoCliente()
        => new WebServiceNFeClient(new HttpClient { BaseAddress = Endereco }, null, new ProtectedEmissorSessionStore(Path.Combine(DadosEmissor, "Session.dat")));

    /// <summary>
    /// Gives an empty array while the server has not yet written its log.
    /// </summary>
    public string[] LogApi()
    {
        var log = Path.Combine(Pasta, "api", "EmissorApi.log");
        return File.Exists(log) ? File.ReadAllLines(log) : Array.Empty<string>();
    }

    /// <summary>
    /// The server is disposed first so it stops writing under the folder. Only an IOException on
    /// delete is ignored, which leaves the temporary folder behind instead of failing the test.
    /// </summary>
    public void Dispose()
    {
        Servidor.Dispose();
        Environment.SetEnvironmentVariable(EmissorDataPaths.DataPathVariable, null);
        try { Directory.Delete(Pasta, true); } catch (IOException) { }
    }
}
