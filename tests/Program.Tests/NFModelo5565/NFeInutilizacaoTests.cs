using NFModelo5565_lib;
using NFModelo5565_lib.SEFAZ;
using System.Xml;
using Xunit;

namespace Program.Tests.NFModelo5565;

/// <summary>
/// Voiding a number range: Lote signs the inutNFe request, checks it against the shipped schema,
/// keeps a copy and sends it to the NFeInutilizacao4 address SefazUrl gives, here this machine.
/// </summary>
[Collection("SYNCNFE_SEFAZ_URL_BASE")]
public class NFeInutilizacaoTests : IClassFixture<CertificadoTeste>
{
    private readonly CertificadoTeste _certificado;

    public NFeInutilizacaoTests(CertificadoTeste certificado) => _certificado = certificado;

    [Fact(Timeout = 60000)]
    public async Task The_voiding_request_is_signed_fits_its_schema_and_goes_to_the_address_the_setting_names()
    {
        const string resposta = "<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\"><soap12:Body>" +
            "<nfeResultMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeInutilizacao4\"><retInutNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\">" +
            "<infInut><tpAmb>2</tpAmb><verAplic>TESTE</verAplic><cStat>102</cStat><xMotivo>Inutilizacao de numero homologado</xMotivo><cUF>35</cUF></infInut>" +
            "</retInutNFe></nfeResultMsg></soap12:Body></soap12:Envelope>";
        // A new GUID for each run gives every test run its own empty folder, so a file left over
        // from an earlier run cannot make the File.Exists check pass.
        var pasta = Path.Combine(Path.GetTempPath(), "nfe-inut-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        var antes = Environment.GetEnvironmentVariable(SefazUrl.VariavelUrlBase);
        // The local server answers every request with the canned cStat 102 envelope above. The
        // assertions below read the path, content type and body it recorded from the request.
        using var sefaz = new SefazLocal(resposta);
        try
        {
            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, sefaz.Base);
            var lote = new Lote { Versao = "4.00", Certificate = _certificado.Certificado };

            // The arguments, as the saved file name confirms, are environment, UF, CNPJ with
            // punctuation, series 1, first number 10, last number 12, justification, model 55 and
            // the folder for the copy.
            var retorno = await lote.InutilizaNumeroNF(eAmbiente.Homologacao, "SP", "11.222.333/0001-81", 1, 10, 12,
                "Numeracao pulada por falha no sistema de faturamento", 55, pasta);

            Assert.Contains("<cStat>102</cStat>", retorno);
            Assert.Equal("/ws/nfeinutilizacao4.asmx", sefaz.Caminho);
            // SOAP 1.2 carries the action in the action parameter of Content-Type, so this checks
            // that the request names the nfeInutilizacaoNF operation of NFeInutilizacao4.
            Assert.Contains("NFeInutilizacao4/nfeInutilizacaoNF", sefaz.ContentType);
            var enviado = new XmlDocument();
            enviado.LoadXml(sefaz.Corpo!);
            var inut = new XmlDocument();
            // The inutNFe element is reloaded as the root of its own document, so the signature
            // check finds only that request's Signature and infInut Id.
            inut.LoadXml(enviado.GetElementsByTagName("inutNFe")[0]!.OuterXml);
            Assert.True(NFeExemplo.AssinaturaValida(inut, "infInut"));
            // The CNPJ was passed as "11.222.333/0001-81"; the request must carry only its 14
            // digits.
            Assert.Equal("11222333000181", inut.GetElementsByTagName("CNPJ")[0]!.InnerText);
            Assert.True(File.Exists(Path.Combine(pasta, "ENVIO_INUT_10a12_serie1.xml")));
        }
        finally
        {
            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, antes);
            Directory.Delete(pasta, true);
        }
    }
}
