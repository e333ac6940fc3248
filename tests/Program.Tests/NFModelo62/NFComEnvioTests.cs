/*
 * Exercises the NFCom send and event paths against a local server. The authorization test signs
 * the sample note and sends it through the NFComRecepcao client. It decodes the gzip+base64
 * payload the server received and lets LoteNFCom read the canned authorization. The cancellation
 * test builds a signed event with LoteNFCom and checks that its signature survives the trip. Both
 * tests save and restore the base-address variable around the local server and share its
 * collection, because the variable is process-wide.
 */
using NFModelo62_lib;
using NFModelo62_lib.SEFAZ;
using System.IO.Compression;
using System.Xml;
using Xunit;

namespace Program.Tests.NFModelo62;

/// <summary>
/// Sending an NFCom as the emitter does: SefazWs.GetWS gives the NFComRecepcao client for the
/// address SefazUrl names (here this machine), the signed NFCom goes gzip+base64, and LoteNFCom
/// reads the answer.
/// </summary>
[Collection("SYNCNFE_SEFAZ_URL_BASE")]
public class NFComEnvioTests : IClassFixture<CertificadoTeste>
{
    private readonly CertificadoTeste _certificado;

    public NFComEnvioTests(CertificadoTeste certificado) => _certificado = certificado;

    [Fact(Timeout = 60000)]
    public async Task A_signed_NFCom_goes_out_compressed_and_its_authorisation_is_read_back()
    {
        var nota = NFComExemplo.Criar();
        var assinada = new NFComSerializer(nota, _certificado.Certificado, "1.00").Document;
        var chave = nota.InfoNfcom.Identificacao.Chave;
        // The canned answer echoes the note's key and its own DigestValue, so the protocol matches
        // the note that was sent.
        string resposta = "<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\"><soap12:Body>" +
            "<nfcomResultMsg xmlns=\"http://www.portalfiscal.inf.br/nfcom/wsdl/NFComRecepcao\"><retNFCom xmlns=\"http://www.portalfiscal.inf.br/nfcom\" versao=\"1.00\">" +
            "<tpAmb>2</tpAmb><cUF>35</cUF><verAplic>TESTE</verAplic><cStat>100</cStat><xMotivo>Autorizado o uso da NFCom</xMotivo>" +
            $"<protNFCom versao=\"1.00\"><infProt><tpAmb>2</tpAmb><verAplic>TESTE</verAplic><chNFCom>{chave}</chNFCom><dhRecbto>2024-06-03T09:16:00-03:00</dhRecbto>" +
            $"<nProt>3624060000012345</nProt><digVal>{assinada.GetElementsByTagName("DigestValue")[0]!.InnerText}</digVal><cStat>100</cStat>" +
            "<xMotivo>Autorizado o uso da NFCom</xMotivo></infProt></protNFCom></retNFCom></nfcomResultMsg></soap12:Body></soap12:Envelope>";
        var antes = Environment.GetEnvironmentVariable(SefazUrl.VariavelUrlBase);
        using var sefaz = new SefazLocal(resposta);
        try
        {
            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, sefaz.Base);
            // GetWS builds the address from the base-address variable, so this call must come
            // after the variable is set.
            var ws = SefazWs.GetWS(eAmbienteNFCom.Homologacao, "1.00", "SP");
            ws.Certificate = _certificado.Certificado;

            // The header comes from Utils and the body is the signed note's full XML; RecepcaoLote
            // returns the raw answer.
            var retorno = await ws.RecepcaoLote(Utils.getIntegracaoCabecalho("1.00").InnerXml, assinada.OuterXml);
            var lote = new LoteNFCom { Versao = "1.00", Certificate = _certificado.Certificado };
            // ProcessaRetorno updates the notes held in lNFCom, so the sample note must be placed
            // there before the answer is read.
            lote.lNFCom = new List<NFCom> { nota };
            lote.ProcessaRetorno(retorno, "SP");

            Assert.Equal("/WS/NFComRecepcao/NFComRecepcao.asmx", sefaz.Caminho);
            var envelope = new XmlDocument();
            envelope.LoadXml(sefaz.Corpo!);
            // The payload in nfcomDadosMsg is base64 text of gzip-compressed XML; it is decoded
            // and decompressed in that order.
            var compactado = Convert.FromBase64String(envelope.GetElementsByTagName("nfcomDadosMsg")[0]!.InnerText);
            using var gzip = new GZipStream(new MemoryStream(compactado), CompressionMode.Decompress);
            var recebida = new XmlDocument();
            recebida.LoadXml(new StreamReader(gzip).ReadToEnd());
            // The signature must still check after compression, so the bytes sent are the signed
            // bytes.
            Assert.True(NFComExemplo.AssinaturaValida(recebida, "infNFCom"));
            // A cStat 100 answer with a matching protocol marks the batch Autorizado and fills in
            // the note's protocol number.
            Assert.Equal(eStatusLoteNFCom.Autorizado, lote.StatusLoteNFCom);
            Assert.True(nota.InfoNfcom.NFComProtocolo.Autorizada);
            Assert.Equal("3624060000012345", nota.InfoNfcom.NFComProtocolo.Numero_Protocolo);
        }
        finally
        {
            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, antes);
        }
    }

    [Fact(Timeout = 60000)]
    public async Task A_signed_NFCom_cancellation_reaches_the_event_service_with_its_signature_intact()
    {
        const string chave = "35240611222333000181620010000012001012345676";
        const string resposta = "<soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\"><soap12:Body>" +
            "<nfcomResultMsg xmlns=\"http://www.portalfiscal.inf.br/nfcom/wsdl/NFComRecepcaoEvento\"><retEventoNFCom xmlns=\"http://www.portalfiscal.inf.br/nfcom\" versao=\"1.00\">" +
            "<infEvento><tpAmb>2</tpAmb><verAplic>TESTE</verAplic><cOrgao>35</cOrgao><cStat>135</cStat><xMotivo>Evento registrado</xMotivo></infEvento>" +
            "</retEventoNFCom></nfcomResultMsg></soap12:Body></soap12:Envelope>";
        var antes = Environment.GetEnvironmentVariable(SefazUrl.VariavelUrlBase);
        using var sefaz = new SefazLocal(resposta);
        try
        {
            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, sefaz.Base);
            var lote = new LoteNFCom { Versao = "1.00", Certificate = _certificado.Certificado };
            // The arguments are environment, UF, CNPJ, series 1, number 1200, justification, key
            // and the protocol being cancelled.
            var pedido = lote.GetPedidoCancelamentoEvento(eAmbienteNFCom.Homologacao, "SP", "11222333000181", 1, 1200,
                "Cancelamento por erro de faturamento", chave, "3624060000012345");

            var retorno = await lote.EnviarPedidoEvento(pedido, eAmbienteNFCom.Homologacao, "SP");

            Assert.Contains("<cStat>135</cStat>", retorno);
            Assert.Equal("/WS/NFComRecepcaoEvento/NFComRecepcaoEvento.asmx", sefaz.Caminho);
            // PreserveWhitespace keeps the event exactly as sent. Reformatting the whitespace
            // inside the signed part would change its digest and fail the check.
            var enviado = new XmlDocument { PreserveWhitespace = true };
            enviado.LoadXml(sefaz.Corpo!);
            var evento = new XmlDocument { PreserveWhitespace = true };
            // The event is reloaded as the root of its own document, so the check sees only its
            // Signature and the infEvento Id.
            evento.LoadXml(enviado.GetElementsByTagName("eventoNFCom")[0]!.OuterXml);
            Assert.True(NFComExemplo.AssinaturaValida(evento, "infEvento"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(SefazUrl.VariavelUrlBase, antes);
        }
    }
}
