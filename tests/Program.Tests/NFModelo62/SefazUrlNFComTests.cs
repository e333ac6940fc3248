using NFModelo62_lib;
using NFModelo62_lib.SEFAZ;
using Xunit;

namespace Program.Tests.NFModelo62;

/// <summary>
/// The NFCom web-service addresses come from the data file shipped beside the library; the setting
/// SYNCNFE_SEFAZ_URL_BASE sends them all to the machine it names.
/// </summary>
[Collection("SYNCNFE_SEFAZ_URL_BASE")]
public class SefazUrlNFComTests
{
    [Fact]
    public void SefazUrl_gives_the_shipped_address_or_the_one_the_setting_names()
    {
        var antes = Environment.GetEnvironmentVariable(SefazUrl.VariavelUrlBase);
        try
        {
            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, null);
            Assert.Equal("https://nfcom-homologacao.svrs.rs.gov.br/WS/NFComRecepcao/NFComRecepcao.asmx",
                SefazUrl.GetSefazUrl(SefazUrl.GetSefazList(), eAmbienteNFCom.Homologacao, "1.00", "SP", "recepcao"));
            Assert.Equal("", SefazUrl.GetSefazUrl(SefazUrl.GetSefazList(), eAmbienteNFCom.Producao, "1.00", "SP", "inexistente"));

            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, "http://127.0.0.1:8086/");
            Assert.Equal("http://127.0.0.1:8086/WS/NFComRecepcaoEvento/NFComRecepcaoEvento.asmx",
                SefazUrl.GetSefazUrl(SefazUrl.GetSefazList(), eAmbienteNFCom.Producao, "1.00", "rj", "recepcao_evento"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, antes);
        }
    }
}
