/*
 * Checks the table of SEFAZ addresses that the NF-e emitter uses, without sending anything. Url
 * gets a service from SefazWs.GetWS and calls its non-public getUrl method through reflection. It
 * unwraps the reflection error so that callers see the exception getUrl itself throws. The first
 * test compares every UF, both environments and each function against the expected authorizer,
 * with the base-address variable cleared so that the real addresses come back. The second test
 * checks the error raised for a function the data lacks.
 */
using System.Reflection;
using NFModelo5565_lib;
using NFModelo5565_lib.SEFAZ;
using Xunit;

namespace Program.Tests.NFModelo5565;

/// <summary>
/// The NF-e web-service addresses: IntegracaoSefazWs looks each one up (getUrl) by environment,
/// layout version, the issuer's UF and function in the data file shipped beside the library. An
/// NFC-e is looked up by the same keys, so it takes the same addresses.
/// </summary>
[Collection("SYNCNFE_SEFAZ_URL_BASE")]
public class SefazUrlNFeTests
{
    /// <summary>
    /// The function names passed to getUrl; each UF is checked for all seven in both environments.
    /// </summary>
    private static readonly string[] Funcoes = { "envio", "retorno", "consulta", "status", "inutilizacao", "retornoEvento", "cancelamento" };

    /// <summary>The authorizer of each UF; "SVAN" is the key the emitter sends for an issuer whose UF is BR.</summary>
    private static readonly Dictionary<string, string> Autorizadora = new()
    {
        ["AC"] = "SVRS", ["AL"] = "SVRS", ["AP"] = "SVRS", ["CE"] = "SVRS", ["DF"] = "SVRS", ["ES"] = "SVRS",
        ["PA"] = "SVRS", ["PB"] = "SVRS", ["PI"] = "SVRS", ["RJ"] = "SVRS", ["RN"] = "SVRS", ["RO"] = "SVRS",
        ["RR"] = "SVRS", ["SC"] = "SVRS", ["SE"] = "SVRS", ["TO"] = "SVRS", ["MA"] = "SVAN", ["SVAN"] = "SVAN",
        ["AM"] = "AM", ["BA"] = "BA", ["GO"] = "GO", ["MG"] = "MG", ["MS"] = "MS", ["MT"] = "MT",
        ["PE"] = "PE", ["PR"] = "PR", ["RS"] = "RS", ["SP"] = "SP",
    };

    /// <summary>The authorization (envio) address of each authorizer, in production and in homologation.</summary>
    private static readonly Dictionary<string, string[]> Envio = new()
    {
        ["SVRS"] = new[] { "https://nfe.svrs.rs.gov.br/ws/NfeAutorizacao/NFeAutorizacao4.asmx", "https://nfe-homologacao.svrs.rs.gov.br/ws/NfeAutorizacao/NFeAutorizacao4.asmx" },
        ["SVAN"] = new[] { "https://www.sefazvirtual.fazenda.gov.br/NFeAutorizacao4/NFeAutorizacao4.asmx", "https://hom.sefazvirtual.fazenda.gov.br/NFeAutorizacao4/NFeAutorizacao4.asmx" },
        ["AM"] = new[] { "https://nfe.sefaz.am.gov.br/services2/services/NfeAutorizacao4", "https://homnfe.sefaz.am.gov.br/services2/services/NfeAutorizacao4" },
        ["BA"] = new[] { "https://nfe.sefaz.ba.gov.br/webservices/NFeAutorizacao4/NFeAutorizacao4.asmx", "https://hnfe.sefaz.ba.gov.br/webservices/NFeAutorizacao4/NFeAutorizacao4.asmx" },
        ["GO"] = new[] { "https://nfe.sefaz.go.gov.br/nfe/services/NFeAutorizacao4", "https://homolog.sefaz.go.gov.br/nfe/services/NFeAutorizacao4" },
        ["MG"] = new[] { "https://nfe.fazenda.mg.gov.br/nfe2/services/NFeAutorizacao4", "https://hnfe.fazenda.mg.gov.br/nfe2/services/NFeAutorizacao4" },
        ["MS"] = new[] { "https://nfe.sefaz.ms.gov.br/ws/NFeAutorizacao4", "https://hom.nfe.sefaz.ms.gov.br/ws/NFeAutorizacao4" },
        ["MT"] = new[] { "https://nfe.sefaz.mt.gov.br/nfews/v2/services/NfeAutorizacao4", "https://homologacao.sefaz.mt.gov.br/nfews/v2/services/NfeAutorizacao4" },
        ["PE"] = new[] { "https://nfe.sefaz.pe.gov.br/nfe-service/services/NFeAutorizacao4", "https://nfehomolog.sefaz.pe.gov.br/nfe-service/services/NFeAutorizacao4" },
        ["PR"] = new[] { "https://nfe.sefa.pr.gov.br/nfe/NFeAutorizacao4", "https://homologacao.nfe.sefa.pr.gov.br/nfe/NFeAutorizacao4" },
        ["RS"] = new[] { "https://nfe.sefazrs.rs.gov.br/ws/NfeAutorizacao/NFeAutorizacao4.asmx", "https://nfe-homologacao.sefazrs.rs.gov.br/ws/NfeAutorizacao/NFeAutorizacao4.asmx" },
        ["SP"] = new[] { "https://nfe.fazenda.sp.gov.br/ws/nfeautorizacao4.asmx", "https://homologacao.nfe.fazenda.sp.gov.br/ws/nfeautorizacao4.asmx" },
    };

    /// <summary>The address the service the emitter gets from SefazWs.GetWS sends a function to.</summary>
    private static string Url(eAmbiente ambiente, string uf, string funcao)
    {
        var ws = SefazWs.GetWS(ambiente, "4.00", uf, eFormaEmissao.Normal);
        try
        {
            // Method.Invoke wraps anything getUrl throws in a TargetInvocationException.
            return (string)typeof(IntegracaoSefazWs).GetMethod("getUrl", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(ws, new object[] { funcao })!;
        }
        catch (TargetInvocationException e)
        {
            // Rethrows the inner exception so that Assert.Throws<Exception> sees getUrl's own
            // exception. xUnit matches the exact type, so the wrapper would fail that check.
            throw e.InnerException!;
        }
    }

    [Fact]
    public void Every_state_sends_each_function_to_its_authorizer_in_both_environments()
    {
        var antes = Environment.GetEnvironmentVariable(SefazUrl.VariavelUrlBase);
        try
        {
            // A null value removes the variable, so getUrl returns the addresses from the data
            // file rather than a local base set by another test.
            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, null);
            var esperado = new List<string>();
            var obtido = new List<string>();
            foreach (var par in Autorizadora)
            {
                foreach (var ambiente in new[] { eAmbiente.Producao, eAmbiente.Homologacao })
                {
                    // Index 0 is the production address and index 1 is the homologation address.
                    string envio = Envio[par.Value][ambiente == eAmbiente.Producao ? 0 : 1];
                    foreach (var funcao in Funcoes)
                    {
                        string url = Url(ambiente, par.Key, funcao);
                        // For envio the full URL must match. For every other function only the
                        // host is compared, so each function must go to the same server as that
                        // authorizer's authorization service. For example, SP in production
                        // expects nfe.fazenda.sp.gov.br for consulta.
                        esperado.Add($"{par.Key} {ambiente} {funcao} {(funcao == "envio" ? envio : new Uri(envio).Host)}");
                        obtido.Add($"{par.Key} {ambiente} {funcao} {(funcao == "envio" ? url : new Uri(url).Host)}");
                    }
                }
            }

            // Builds both lists first, then compares all 392 lines (28 keys × 2 environments × 7
            // functions) in one assertion, so the report shows the first UF, environment and
            // function that differ.
            Assert.Equal(esperado, obtido);
        }
        finally
        {
            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, antes);
        }
    }

    [Fact]
    public void A_combination_the_file_lacks_fails_before_anything_is_sent()
    {
        // Url unwraps the reflection wrapper, so this catches the plain Exception that getUrl
        // throws.
        var erro = Assert.Throws<Exception>(() => Url(eAmbiente.Producao, "SP", "inexistente"));

        // The message must start with the fixed text and name both the UF and the function that
        // were asked for.
        Assert.StartsWith("Tipo de emissão de NF-e não suportada.", erro.Message);
        Assert.Contains("UF:SP", erro.Message);
        Assert.Contains("Função:inexistente", erro.Message);
    }
}
