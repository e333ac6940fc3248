/*
 * Sends a signed sample NF-e batch and a signed cancellation to a local server standing in for
 * SEFAZ, reached by setting the base-address variable that SefazUrl reads, and checks what arrived
 * there and how the reply was processed. Each test saves the variable's value first and restores
 * it in finally, so a failing assertion can't leave later tests redirected. The collection keeps
 * tests that set the variable from running at the same time.
 */
using NFModelo5565_lib;
using NFModelo5565_lib.SEFAZ;
using System.Xml;
using Xunit;

namespace Program.Tests.NFModelo5565;

/// <summary>
/// Sending a batch: Lote.Enviar builds the enviNFe, posts it to the NFeAutorizacao4 address SefazUrl
/// gives (here this machine) and reads the synchronous answer, as the emitter does.
/// </summary>
[Collection("SYNCNFE_SEFAZ_URL_BASE")]
public class NFeEnvioTests : IClassFixture<CertificadoTeste>
{
    private readonly CertificadoTeste _certificado;

    public NFeEnvioTests(CertificadoTeste certificado) => _certificado = certificado;

    /// <summary>
    /// Timeout is in milliseconds, so a reply that never comes fails the test after a minute
    /// instead of hanging the run.
    /// </summary>
    [Fact(Timeout = 60000)]
    public async Task A_batch_goes_out_schema_valid_and_its_authorisation_is_read_back()
    {
        var nota = NFeExemplo.Criar();
        var assinada = new NFeSerializer(nota, _certificado.Certificado, false, "4.00").Document;
        var chave = nota.InfoNfe.Identificacao.Chave;
        var digest = assinada.GetElementsByTagName("DigestValue")[0]!.InnerText;
        // A canned synchronous reply, lot processed (104), with one authorised protNFe whose chNFe
        // and digVal are this note's own key and digest, so reading it back has to accept it.
        string resposta = "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body>" +
            "<nfeResultMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeAutorizacao4\"><retEnviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\">" +
            "<tpAmb>2</tpAmb><verAplic>TESTE</verAplic><cStat>104</cStat><xMotivo>Lote processado</xMotivo><cUF>35</cUF><dhRecbto>2024-05-10T14:31:00-03:00</dhRecbto>" +
            $"<protNFe versao=\"4.00\"><infProt><tpAmb>2</tpAmb><verAplic>TESTE</verAplic><chNFe>{chave}</chNFe><dhRecbto>2024-05-10T14:31:00-03:00</dhRecbto>" +
            $"<nProt>135240000012345</nProt><digVal>{digest}</digVal><cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo></infProt></protNFe>" +
            "</retEnviNFe></nfeResultMsg></soap:Body></soap:Envelope>";
        var antes = Environment.GetEnvironmentVariable(SefazUrl.VariavelUrlBase);
        using var sefaz = new SefazLocal(resposta);
        try
        {
            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, sefaz.Base);
            var lote = new Lote { Versao = "4.00", Certificate = _certificado.Certificado, Id = "240510143000123" };
            lote.Notas_Fiscais.Add(nota);
            NFeEventArgs? envio = null;
            // Keeps the event arguments of the last MsgEnvio raised during the send; their
            // document is fed to ProcessaProtocolo2 below.
            lote.MsgEnvio += (s, e) => envio = e;

            await lote.Enviar(eAmbiente.Homologacao, "SP");

            // The batch must go to the authorisation service path under the overridden base
            // address.
            Assert.Equal("/ws/nfeautorizacao4.asmx", sefaz.Caminho);
            var enviado = new XmlDocument();
            enviado.LoadXml(sefaz.Corpo!);
            var enviNFe = new XmlDocument();
            // The enviNFe is cut out of the SOAP envelope into its own document, so
            // ValidarEnvioLote sees it as it was sent; an empty string means no schema errors.
            enviNFe.LoadXml(enviado.GetElementsByTagName("enviNFe")[0]!.OuterXml);
            Assert.Equal("", lote.ValidarEnvioLote(enviNFe));
            Assert.Equal(eStatusLote.Sucesso, lote.StatusLote);
            Assert.NotNull(envio);

            // Processing the document that the MsgEnvio event carried must mark the note
            // authorised, copy the protocol number and file an nfeProc under the note's key in
            // NfeDistribuicao.
            lote.ProcessaProtocolo2(envio!.Document.InnerXml, "SP");

            Assert.True(nota.InfoNfe.Protocolo.Autorizada);
            Assert.Equal("135240000012345", nota.InfoNfe.Protocolo.Numero_Protocolo);
            Assert.Equal("nfeProc", ((XmlDocument)lote.NfeDistribuicao[chave]!).DocumentElement!.LocalName);
        }
        finally
        {
            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, antes);
        }
    }

    [Fact(Timeout = 60000)]
    public async Task A_signed_cancellation_reaches_the_event_service_with_its_signature_intact()
    {
        const string chave = "35240511222333000181550010000043211123456780";
        // Reply 128 means the event lot was processed; the test only needs that text to come back
        // in retorno.
        const string resposta = "<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\"><soap12:Body>" +
            "<nfeResultMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4\"><retEnvEvento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\">" +
            "<idLote>1</idLote><tpAmb>2</tpAmb><verAplic>TESTE</verAplic><cOrgao>35</cOrgao><cStat>128</cStat><xMotivo>Lote de Evento Processado</xMotivo>" +
            "</retEnvEvento></nfeResultMsg></soap12:Body></soap12:Envelope>";
        var antes = Environment.GetEnvironmentVariable(SefazUrl.VariavelUrlBase);
        using var sefaz = new SefazLocal(resposta);
        try
        {
            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, sefaz.Base);
            var lote = new Lote { Versao = "4.00", Certificate = _certificado.Certificado, UFind = "SP", Cnpj = "11222333000181" };
            var pedido = lote.GetPedidoCancelamentoEvento(eAmbiente.Homologacao, "SP", "11222333000181", 1, 4321,
                "Cancelada a pedido do cliente por erro de digitacao", chave, "135240000012345");

            var retorno = await lote.EnviarPedidoEvento(pedido, eAmbiente.Homologacao);

            Assert.Contains("<cStat>128</cStat>", retorno);
            Assert.Equal("/ws/nferecepcaoevento4.asmx", sefaz.Caminho);
            // The content type must carry the event service's action.
            Assert.Contains("NFeRecepcaoEvento4/nfeRecepcaoEvento", sefaz.ContentType);
            // Whitespace is kept on load because any change to the signed bytes would break the
            // digest check.
            var enviado = new XmlDocument { PreserveWhitespace = true };
            enviado.LoadXml(sefaz.Corpo!);
            var evento = new XmlDocument { PreserveWhitespace = true };
            evento.LoadXml(enviado.GetElementsByTagName("envEvento")[0]!.OuterXml);
            Assert.True(NFeExemplo.AssinaturaValida(evento, "infEvento"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, antes);
        }
    }
}
