/*
 * Checks the NFCom address table. For every UF, both environments and all four functions, getUrl
 * must give the expected authorizer's address: the full address for reception, and the host alone
 * for the other functions. It also checks that SYNCNFE_SEFAZ_URL_BASE replaces the scheme, host
 * and port while keeping the service path. An unknown function must throw a message naming the UF
 * and the function. The collection keeps these tests from running alongside others that set the
 * same variable.
 */
using System.Reflection;
using NFModelo62_lib;
using NFModelo62_lib.SEFAZ;
using Xunit;

namespace Program.Tests.NFModelo62;

/// <summary>
/// The NFCom web-service addresses: IntegracaoSefazWs looks each one up (getUrl) by environment,
/// layout version, the issuer's UF and function in the data file shipped beside the library; the
/// setting SYNCNFE_SEFAZ_URL_BASE sends them all to the machine it names.
/// </summary>
[Collection("SYNCNFE_SEFAZ_URL_BASE")]
public class SefazUrlNFComTests
{
    private static readonly string[] Funcoes = { "recepcao", "recepcao_evento", "consulta", "status_servico" };

    private static readonly string[] Ufs =
    {
        "AC", "AL", "AM", "AP", "BA", "CE", "DF", "ES", "GO", "MA", "MG", "MS", "MT", "PA",
        "PB", "PE", "PI", "PR", "RJ", "RN", "RO", "RR", "RS", "SC", "SE", "SP", "TO",
    };

    /// <summary>The reception address of each authorizer, in production and in homologation: MG, MS and MT authorize their own, SVRS every other UF.</summary>
    private static readonly Dictionary<string, string[]> Recepcao = new()
    {
        ["SVRS"] = new[] { "https://nfcom.svrs.rs.gov.br/WS/NFComRecepcao/NFComRecepcao.asmx", "https://nfcom-homologacao.svrs.rs.gov.br/WS/NFComRecepcao/NFComRecepcao.asmx" },
        ["MG"] = new[] { "https://nfcom.fazenda.mg.gov.br/nfcom/services/NFComRecepcao", "https://hnfcom.fazenda.mg.gov.br/nfcom/services/NFComRecepcao" },
        ["MS"] = new[] { "https://nfcom.sefaz.ms.gov.br/ws/NFComRecepcao", "https://hom.nfcom.sefaz.ms.gov.br/ws/NFComRecepcao" },
        ["MT"] = new[] { "https://www.sefaz.mt.gov.br/nfcom/services/NFComRecepcao", "https://homologacao.sefaz.mt.gov.br/nfcom/services/NFComRecepcao" },
    };

    /// <summary>The address the service the emitter gets from SefazWs.GetWS sends a function to.</summary>
    private static string Url(eAmbienteNFCom ambiente, string uf, string funcao)
    {
        var ws = SefazWs.GetWS(ambiente, "1.00", uf);
        try
        {
            // getUrl is private, so it is reached through reflection; unwrapping
            // TargetInvocationException lets the tests assert the exception that getUrl itself
            // threw.
            return (string)typeof(IntegracaoSefazWs).GetMethod("getUrl", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(ws, new object[] { funcao })!;
        }
        catch (TargetInvocationException e)
        {
            throw e.InnerException!;
        }
    }

    [Fact]
    public void Every_state_sends_each_function_to_its_authorizer_in_both_environments()
    {
        // The setting applies to the whole process: it is cleared for the table check and restored
        // in finally, whatever happens.
        var antes = Environment.GetEnvironmentVariable(SefazUrl.VariavelUrlBase);
        try
        {
            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, null);
            var esperado = new List<string>();
            var obtido = new List<string>();
            foreach (var uf in Ufs)
            {
                foreach (var ambiente in new[] { eAmbienteNFCom.Producao, eAmbienteNFCom.Homologacao })
                {
                    // A UF that is not in Recepcao falls back to SVRS; index 0 is production and
                    // index 1 is homologation, so MG in homologation gives the hnfcom address.
                    string recepcao = Recepcao[Recepcao.ContainsKey(uf) ? uf : "SVRS"][ambiente == eAmbienteNFCom.Producao ? 0 : 1];
                    foreach (var funcao in Funcoes)
                    {
                        string url = Url(ambiente, uf, funcao);
                        // Only reception has a full address to compare; each other function only
                        // has to share reception's host.
                        esperado.Add($"{uf} {ambiente} {funcao} {(funcao == "recepcao" ? recepcao : new Uri(recepcao).Host)}");
                        obtido.Add($"{uf} {ambiente} {funcao} {(funcao == "recepcao" ? url : new Uri(url).Host)}");
                    }
                }
            }

            // Comparing the whole lists reports every mismatched UF, environment and function in a
            // single failure.
            Assert.Equal(esperado, obtido);

            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, "http://127.0.0.1:8086/");
            // With the base set, the event address keeps its service path under the new host, and
            // the lower-case UF is still accepted.
            Assert.Equal("http://127.0.0.1:8086/nfcom/services/NFComRecepcaoEvento", Url(eAmbienteNFCom.Producao, "mg", "recepcao_evento"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, antes);
        }
    }

    [Fact]
    public void A_combination_the_file_lacks_fails_before_anything_is_sent()
    {
        // Throws requires the exact Exception type, not a subtype, and this holds only because Url
        // rethrows the inner exception.
        var erro = Assert.Throws<Exception>(() => Url(eAmbienteNFCom.Homologacao, "SP", "inexistente"));

        Assert.StartsWith("Tipo de emissão de NF-com não suportada.", erro.Message);
        Assert.Contains("UF:SP", erro.Message);
        Assert.Contains("Função:inexistente", erro.Message);
    }
}
