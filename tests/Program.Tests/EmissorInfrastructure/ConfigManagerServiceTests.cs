/*
 * Points the service's data folder at a fresh temporary folder through an environment variable
 * before each test, then checks that per-company settings persist in Configs.json and that the old
 * text files are folded into it. xUnit builds a new instance per test, so each test gets its own
 * folder, removed again in Dispose.
 */
using Emissor.Infrastructure.Services;
using Xunit;

namespace Program.Tests.EmissorInfrastructure;

/// <summary>
/// The environment variable is process-wide, so tests in this collection must not run alongside
/// each other or alongside any other test that reads it.
/// </summary>
[CollectionDefinition("EmissorDataPaths", DisableParallelization = true)]
public class EmissorDataPathsCollection
{
}

/// <summary>Per-company settings (certificate, security protocol) and the users list, in a temporary data folder.</summary>
[Collection("EmissorDataPaths")]
public class ConfigManagerServiceTests : IDisposable
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "emissor-data-" + Guid.NewGuid().ToString("N"));

    public ConfigManagerServiceTests()
    {
        // Must be set before InitializePersistentData, which works on the folder this variable
        // names.
        Environment.SetEnvironmentVariable(EmissorDataPaths.DataPathVariable, _data);
        ConfigManagerService.InitializePersistentData();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(EmissorDataPaths.DataPathVariable, null);
        Directory.Delete(_data, true);
    }

    [Fact]
    public void A_company_keeps_its_settings_and_a_partial_save_keeps_the_rest()
    {
        ConfigManagerService.SaveCompanyConfig(7, "CN=EMPRESA TESTE:12345678000195", "Tls12");
        // A null certificate leaves the stored one in place; only the protocol changes to Tls13.
        ConfigManagerService.SaveCompanyConfig(7, null, "Tls13");

        var config = ConfigManagerService.GetCompanyConfig(7);

        Assert.Equal(_data, ConfigManagerService.DataPath());
        Assert.True(File.Exists(Path.Combine(_data, "Configs.json")));
        Assert.Equal("CN=EMPRESA TESTE:12345678000195", config.Certificado);
        Assert.Equal("Tls13", config.ProtocoloSeguranca);
        // A company never saved reads back with an empty certificate rather than null.
        Assert.Equal(string.Empty, ConfigManagerService.GetCompanyConfig(8).Certificado);
    }

    [Fact]
    public void Legacy_text_files_move_into_the_json_settings()
    {
        // The legacy files are written before the first read, so that read is what triggers the
        // migration.
        File.WriteAllText(Path.Combine(_data, "Certificado.txt"), "CN=ANTIGO:11222333000181");
        File.WriteAllText(Path.Combine(_data, "protocoloSeguranca.txt"), "Tls12");
        File.WriteAllText(Path.Combine(_data, "User.txt"), "ana@empresa.com.br\n");

        var config = ConfigManagerService.GetCompanyConfig(7);
        var users = ConfigManagerService.LoadUsers();
        ConfigManagerService.UpdateUser("bia@empresa.com.br", 7, "Teste");

        Assert.Equal("CN=ANTIGO:11222333000181", config.Certificado);
        Assert.Equal("Tls12", config.ProtocoloSeguranca);
        Assert.Contains("11222333000181", File.ReadAllText(Path.Combine(_data, "Configs.json")));
        Assert.Equal("ana@empresa.com.br", Assert.Single(users).Email);
        // The old users file is kept as a .bak copy once its contents are moved.
        Assert.True(File.Exists(Path.Combine(_data, "User.txt.bak")));
        // The newly added user is listed ahead of the migrated one.
        Assert.Equal(new[] { "bia@empresa.com.br", "ana@empresa.com.br" }, ConfigManagerService.LoadUsers().Select(u => u.Email));
    }
}
