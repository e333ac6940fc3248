using NFModelo5565_lib;
using NFModelo5565_lib.SEFAZ;
using Xunit;

namespace Program.Tests.NFModelo5565;

/// <summary>
/// The NF-e web-service addresses come from the data file shipped beside the library; the setting
/// SYNCNFE_SEFAZ_URL_BASE sends them all to the machine it names.
/// </summary>
[Collection("SYNCNFE_SEFAZ_URL_BASE")]
public class SefazUrlNFeTests
{
    [Fact]
    public void SefazUrl_gives_the_shipped_address_or_the_one_the_setting_names()
    {
        var antes = Environment.GetEnvironmentVariable(SefazUrl.VariavelUrlBase);
        try
        {
            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, null);
            Assert.Equal("https://homologacao.nfe.fazenda.sp.gov.br/ws/nfeautorizacao4.asmx",
                SefazUrl.GetSefazUrl(SefazUrl.GetSefazList(), eAmbiente.Homologacao, "4.00", "SP", "envio"));
            Assert.Equal("https://nfe.svrs.rs.gov.br/ws/recepcaoevento/recepcaoevento4.asmx",
                SefazUrl.GetSefazUrl(SefazUrl.GetSefazList(), eAmbiente.Producao, "4.00", "sc", "retornoEvento"));
            Assert.Equal("", SefazUrl.GetSefazUrl(SefazUrl.GetSefazList(), eAmbiente.Producao, "4.00", "SP", "inexistente"));

            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, "http://127.0.0.1:8086");
            Assert.Equal("http://127.0.0.1:8086/ws/nfeautorizacao4.asmx",
                SefazUrl.GetSefazUrl(SefazUrl.GetSefazList(), eAmbiente.Homologacao, "4.00", "SP", "envio"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, antes);
        }
    }
}
