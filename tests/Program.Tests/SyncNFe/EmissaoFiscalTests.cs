using System.Security.Cryptography.Xml;
using System.Text.Json;
using System.Xml;
using Emissor.Core.Models;
using Xunit;

namespace Program.Tests.SyncNFe;

/// <summary>
/// The emitter's NF-e/NFC-e and NFCom jobs end to end: documents and requests put in the API
/// stand-in's queues, the main window's cycle signing and sending them to the SEFAZ stand-in with
/// the company's test certificate, and what the emitter reports back to the API.
/// </summary>
[Collection("EmissorDataPaths")]
public class EmissaoFiscalTests
{
    /// <summary>
    /// xUnit's per-test output sink, handed to every EmissorEmExecucao these tests create.
    /// </summary>
    private readonly Xunit.Abstractions.ITestOutputHelper _saida;

    public EmissaoFiscalTests(Xunit.Abstractions.ITestOutputHelper saida) => _saida = saida;

    /// <summary>
    /// Deserializes each body the API received on api/{tipo}/autorizacao/finalizar, where tipo is
    /// NFe or NFCom, in the order Recebidos returns them. Tests that queue a second send read index
    /// 1 as the later finalization.
    /// </summary>
    private static List<AutorizacaoFinalizarRequest> Finalizacoes(EmissorEmExecucao emissor, string tipo)
        => emissor.Recebidos($"api/{tipo}/autorizacao/finalizar").Select(recebido => JsonSerializer.Deserialize<AutorizacaoFinalizarRequest>(recebido.Corpo)).ToList();

    /// <summary>
    /// The processed document the API received: the signed document, whose signature holds, with
    /// the authority's protocol of cStat 100 for the same key; gives the protocol's infProt.
    /// </summary>
    private static XmlElement ProtocoloAutorizado(AutorizacaoFinalizarRequest finalizacao, string documento, string ns)
    {
        // Whitespace is preserved because the signature's digest covers the signed element's text.
        // Reformatting on load would make CheckSignature fail even for a correct document.
        var proc = new XmlDocument { PreserveWhitespace = true };
        proc.LoadXml(finalizacao.XmlProcessado);
        var gerenciador = new XmlNamespaceManager(proc.NameTable);
        gerenciador.AddNamespace("d", ns);
        // Root names take a lowercase prefix. NFe gives nfeProc, with NFe/infNFe and
        // protNFe/infProt beneath it; NFCom gives nfcomProc, NFCom/infNFCom and protNFCom.
        string minusculo = documento == "NFe" ? "nfe" : "nfcom";
        Assert.Equal(minusculo + "Proc", proc.DocumentElement!.LocalName);
        var info = (XmlElement)proc.SelectSingleNode($"/d:{minusculo}Proc/d:{documento}/d:inf{documento}", gerenciador)!;
        var infProt = (XmlElement)proc.SelectSingleNode($"/d:{minusculo}Proc/d:prot{documento}/d:infProt", gerenciador)!;
        // cStat 100 is the authorization status. The key in infProt, the document's Id ("NFe" or
        // "NFCom" followed by the key) and the protocol number must all match the report, so a
        // protocol for another key fails here.
        Assert.Equal("100", infProt["cStat", ns]!.InnerText);
        Assert.Equal(finalizacao.Chave, infProt["ch" + documento, ns]!.InnerText);
        Assert.Equal(documento + finalizacao.Chave, info.GetAttribute("Id"));
        Assert.Equal(finalizacao.NumeroProtocolo, infProt["nProt", ns]!.InnerText);

        // Verifies against the first Signature in the XML-DSig namespace, using the key that its
        // KeyInfo carries; in document order, that signature comes from the document element,
        // ahead of the protocol.
        var assinatura = new SignedXml(info.OwnerDocument);
        assinatura.LoadXml((XmlElement)proc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]!);
        Assert.True(assinatura.CheckSignature());
        return infProt;
    }

    private const string NsNFe = "http://www.portalfiscal.inf.br/nfe";
    private const string NsNFCom = "http://www.portalfiscal.inf.br/nfcom";

    /// <summary>
    /// The current clock as yyMM: the four digits that follow the state code in an access key.
    /// </summary>
    private static string Competencia() => DateTime.Now.ToString("yyMM");

    [Fact]
    public async Task An_NFe_and_an_NFCe_in_the_queue_are_signed_authorized_and_finalized()
    {
        using var emissor = new EmissorEmExecucao(_saida);
        emissor.PorNaFila("NFe", "101.xml", DocumentosFila.NFe(101, 55, 501));
        emissor.PorNaFila("NFe", "102.xml", DocumentosFila.NFe(102, 65, 601));

        await emissor.Abrir();

        // Sorted by NotaFiscalID so that index 0 is the NF-e (101) and index 1 the NFC-e (102),
        // whatever order they were posted in.
        var finalizacoes = Finalizacoes(emissor, "NFe").OrderBy(item => item.NotaFiscalID).ToList();
        Assert.Equal(new long[] { 101, 102 }, finalizacoes.Select(item => item.NotaFiscalID));
        // The key prefix is 35 for SP, then yyMM, the CNPJ, model 55, series 001, number 000000501
        // and emission type 1. The numeric code and check digit that follow are not compared.
        Assert.StartsWith("35" + Competencia() + SefazFixture.Cnpj + "55" + "001" + "000000501" + "1", finalizacoes[0].Chave);
        Assert.StartsWith("35" + Competencia() + SefazFixture.Cnpj + "65" + "001" + "000000601" + "1", finalizacoes[1].Chave);
        foreach (var finalizacao in finalizacoes)
        {
            ProtocoloAutorizado(finalizacao, "NFe", NsNFe);
            // StatusProtocolo repeats the protocol's cStat in the report, and
            // RecuperacaoDuplicidade stays false on a first send.
            Assert.Equal(100, finalizacao.StatusProtocolo);
            Assert.False(finalizacao.RecuperacaoDuplicidade);
        }

        // Each note went once to the authorization service, and left the API's queue.
        Assert.Equal(2, emissor.Sefaz.Log().Count(linha => linha.EndsWith("enviNFe cStat 104/100")));
        // Queue files are removed once finalized, and the window's log names each model as NF-e or
        // NFC-e.
        Assert.False(emissor.NaFila("NFe", "101.xml"));
        Assert.False(emissor.NaFila("NFe", "102.xml"));
        Assert.Contains("NF-e Número: 501 Série: 1 autorizada com sucesso.", emissor.Log());
        Assert.Contains("NFC-e Número: 601 Série: 1 autorizada com sucesso.", emissor.Log());
    }

    [Fact]
    public async Task The_same_key_sent_again_is_recovered_as_a_duplicate_and_finalized_with_the_first_protocol()
    {
        using var emissor = new EmissorEmExecucao(_saida);
        // The same XML text is queued twice, so both sends carry the same numeric code and
        // therefore the same key.
        string xml = DocumentosFila.NFe(101, 55, 501);
        emissor.PorNaFila("NFe", "101.xml", xml);
        await emissor.Abrir();
        var primeira = Assert.Single(Finalizacoes(emissor, "NFe"));

        emissor.PorNaFila("NFe", "101.xml", xml);
        // Ciclo runs one more cycle on the already open window, after the file is back in the
        // queue.
        emissor.Ciclo();

        // Index 1 is the finalization of the second send. It must reuse the first key and protocol
        // rather than carry a new authorization.
        var segunda = Finalizacoes(emissor, "NFe")[1];
        Assert.True(segunda.RecuperacaoDuplicidade);
        Assert.Equal(primeira.Chave, segunda.Chave);
        Assert.Equal(primeira.NumeroProtocolo, segunda.NumeroProtocolo);
        ProtocoloAutorizado(segunda, "NFe", NsNFe);
        // The authority refused the second send as a duplicate (204) and was asked for the key's
        // protocol; it authorized the note once.
        var sefaz = emissor.Sefaz.Log();
        Assert.Single(sefaz, linha => linha.EndsWith("enviNFe cStat 104/100"));
        Assert.Single(sefaz, linha => linha.EndsWith("enviNFe cStat 104/204"));
        Assert.Single(sefaz, linha => linha.Contains("consSitNFe cStat 100"));
        Assert.False(emissor.NaFila("NFe", "101.xml"));
    }

    [Fact]
    public async Task The_same_number_under_another_key_on_a_machine_without_its_files_is_recovered_from_the_XML_the_API_kept()
    {
        using var emissor = new EmissorEmExecucao(_saida);
        // Both documents share one emission time, so the second differs from the first only in its
        // numeric code (87654321 against 12346179) and therefore in its key.
        var emissao = DateTime.Now.AddMinutes(-5);
        emissor.PorNaFila("NFe", "101.xml", DocumentosFila.NFe(101, 55, 501, emissao: emissao));
        await emissor.Abrir();
        var primeira = Assert.Single(Finalizacoes(emissor, "NFe"));

        // The note comes again with another numeric code (another key), to an emitter that no
        // longer holds the first attempt's files.
        Directory.Delete(Path.Combine(emissor.Api.DadosEmissor, "NFe55"), true);
        emissor.PorNaFila("NFe", "101.xml", DocumentosFila.NFe(101, 55, 501, codigo: 87654321, emissao: emissao));
        emissor.Ciclo();

        // The authority refused the number as a duplicate under another key (539); the first key's
        // authorization is finalized again from the signed XML the API kept.
        Assert.Single(emissor.Sefaz.Log(), linha => linha.EndsWith("enviNFe cStat 104/539"));
        // Lacking a local file from the first attempt, the emitter fetches the signed XML from the
        // API, and the finalization reuses the first attempt's id.
        Assert.Contains(emissor.Api.LogApi(), linha => linha.Contains("POST api/NFe/tentativa/xml-assinado -> 200"));
        var segunda = Finalizacoes(emissor, "NFe")[1];
        Assert.Equal(primeira.TentativaEnvioID, segunda.TentativaEnvioID);
        Assert.Equal(primeira.Chave, segunda.Chave);
        Assert.Equal(primeira.NumeroProtocolo, segunda.NumeroProtocolo);
        ProtocoloAutorizado(segunda, "NFe", NsNFe);
        // The recovery needed no manual-error report to the API.
        Assert.Empty(emissor.Recebidos("api/NFe/tentativa/erro-manual"));
        Assert.False(emissor.NaFila("NFe", "101.xml"));
    }

    [Fact]
    public async Task An_NFCom_in_the_queue_is_authorized_and_finalized()
    {
        using var emissor = new EmissorEmExecucao(_saida);
        emissor.PorNaFila("NFCom", "201.xml", DocumentosFila.NFCom(201, 701));

        await emissor.Abrir();

        var finalizacao = Assert.Single(Finalizacoes(emissor, "NFCom"));
        Assert.Equal(201, finalizacao.NotaFiscalID);
        // The NFCom key prefix is state, yyMM, CNPJ, model 62, series 001 and number 000000701;
        // nothing after the number is compared.
        Assert.StartsWith("35" + Competencia() + SefazFixture.Cnpj + "62" + "001" + "000000701", finalizacao.Chave);
        ProtocoloAutorizado(finalizacao, "NFCom", NsNFCom);
        // One SEFAZ call is made for the note, logged with status 100 in both positions.
        Assert.Single(emissor.Sefaz.Log(), linha => linha.EndsWith("NFCom cStat 100/100"));
        Assert.False(emissor.NaFila("NFCom", "201.xml"));
        Assert.Contains("NFCom Número: 701 Série: 1 autorizada com sucesso.", emissor.Log());
    }

    [Fact]
    public async Task A_cut_off_document_in_the_queue_is_skipped_and_the_notes_after_it_are_still_sent()
    {
        using var emissor = new EmissorEmExecucao(_saida);
        string nfe = DocumentosFila.NFe(100, 55, 500);
        string nfcom = DocumentosFila.NFCom(200, 700);
        // Each queue first gets half of a document, then a whole one. For example, the NF-e for
        // 500 is cut at half its length, which is no longer well-formed XML.
        emissor.PorNaFila("NFe", "100.xml", nfe.Substring(0, nfe.Length / 2));
        emissor.PorNaFila("NFe", "101.xml", DocumentosFila.NFe(101, 55, 501));
        emissor.PorNaFila("NFCom", "200.xml", nfcom.Substring(0, nfcom.Length / 2));
        emissor.PorNaFila("NFCom", "201.xml", DocumentosFila.NFCom(201, 701));

        await emissor.Abrir();

        // Only the whole documents reach finalization. The test checks that those left the queue
        // and asserts nothing about the cut ones.
        Assert.Equal(101, Assert.Single(Finalizacoes(emissor, "NFe")).NotaFiscalID);
        Assert.Equal(201, Assert.Single(Finalizacoes(emissor, "NFCom")).NotaFiscalID);
        Assert.False(emissor.NaFila("NFe", "101.xml"));
        Assert.False(emissor.NaFila("NFCom", "201.xml"));
    }

    [Fact]
    public async Task Cancel_requests_for_an_authorized_NFe_and_NFCom_end_in_registered_events_reported_to_the_API()
    {
        using var emissor = new EmissorEmExecucao(_saida);
        emissor.PorNaFila("NFe", "101.xml", DocumentosFila.NFe(101, 55, 501));
        emissor.PorNaFila("NFCom", "201.xml", DocumentosFila.NFCom(201, 701));
        await emissor.Abrir();
        var nfe = Assert.Single(Finalizacoes(emissor, "NFe"));
        var nfcom = Assert.Single(Finalizacoes(emissor, "NFCom"));

        // The cancellation request as the queue holds it: key and protocol come from the first
        // finalization, with TipoAmbiente 2, the homologation environment the documents were built
        // for.
        emissor.PorNaFila("NFe-cancelamento", "101.json", JsonSerializer.Serialize(new NFeCacheDto
        {
            EmpresaID = 7, NotaFiscalID = 101, Chave = nfe.Chave, NumeroProtocolo = nfe.NumeroProtocolo, TipoAmbiente = 2, EmitenteUF = "SP",
            EmitenteCNPJ = SefazFixture.Cnpj, Modelo = 55, Serie = 1, Numero = 501, Motivo = "CANCELAMENTO POR ERRO DE DIGITACAO"
        }));
        // The NFCom DTO names the note number NumeroNF, where the NF-e DTO uses Numero.
        emissor.PorNaFila("NFCom-cancelamento", "201.json", JsonSerializer.Serialize(new NFComCacheDto
        {
            EmpresaID = 7, NotaFiscalID = 201, Chave = nfcom.Chave, NumeroProtocolo = nfcom.NumeroProtocolo, TipoAmbiente = 2, EmitenteUF = "SP",
            EmitenteCNPJ = SefazFixture.Cnpj, Modelo = 62, Serie = 1, NumeroNF = 701, Motivo = "CANCELAMENTO POR ERRO DE DIGITACAO"
        }));
        emissor.Ciclo();

        // EmpresaID|NotaFiscalID|protocol|status|reason|date|cancelled|...
        var cancelamentoNFe = Assert.Single(emissor.Recebidos("api/NFe/cancelar"));
        // Fields 0 and 1 identify the company and the note. Field 3 is status 135, a registered
        // event, and field 6 is the cancelled flag.
        Assert.Equal(new[] { "7", "101" }, cancelamentoNFe.CamposChave.Take(2));
        Assert.Equal("135", cancelamentoNFe.CamposChave[3]);
        Assert.Equal("True", cancelamentoNFe.CamposChave[6]);
        // The event XML goes with it: the signed request and the authority's registration.
        var evento = new XmlDocument();
        evento.LoadXml(JsonSerializer.Deserialize<KeyRequest>(cancelamentoNFe.Corpo).XmlEvento);
        // 110111 is the cancellation event type. The event's chNFe must be the authorized key, and
        // any cStat node with 135 shows the registration.
        Assert.Equal("110111", evento.GetElementsByTagName("tpEvento", NsNFe)[0]!.InnerText);
        Assert.Equal(nfe.Chave, evento.GetElementsByTagName("chNFe", NsNFe)[0]!.InnerText);
        Assert.Contains(evento.GetElementsByTagName("cStat", NsNFe).Cast<XmlNode>(), node => node.InnerText == "135");

        var cancelamentoNFCom = Assert.Single(emissor.Recebidos("api/NFCom/cancelar"));
        Assert.Equal(new[] { "7", "201" }, cancelamentoNFCom.CamposChave.Take(2));
        Assert.Equal("135", cancelamentoNFCom.CamposChave[3]);
        Assert.Equal("True", cancelamentoNFCom.CamposChave[6]);

        Assert.False(emissor.NaFila("NFe-cancelamento", "101.json"));
        Assert.False(emissor.NaFila("NFCom-cancelamento", "201.json"));
        Assert.Contains("NF-e Número: 501 Série: 1 Cancelada com sucesso.", emissor.Log());
        Assert.Contains("NFCom Número: 701 Série: 1 Cancelada com sucesso.", emissor.Log());
    }

    [Fact]
    public async Task A_correction_letter_and_a_voided_range_are_registered_and_reported()
    {
        using var emissor = new EmissorEmExecucao(_saida);
        emissor.PorNaFila("NFe", "104.xml", DocumentosFila.NFe(104, 55, 504));
        await emissor.Abrir();
        var nfe = Assert.Single(Finalizacoes(emissor, "NFe"));

        // SequenciaEvento 1 marks the first correction for this key, and IDCartaCorrecao 31 is the
        // id the report sends back in field 1.
        emissor.PorNaFila("NFe-carta-correcao", "31.json", JsonSerializer.Serialize(new NFeCacheDto
        {
            EmpresaID = 7, NotaFiscalID = 104, IDCartaCorrecao = 31, SequenciaEvento = 1, Chave = nfe.Chave, NumeroProtocolo = nfe.NumeroProtocolo,
            TipoAmbiente = 2, EmitenteUF = "SP", EmitenteCNPJ = SefazFixture.Cnpj, Modelo = 55, Serie = 1, Numero = 504,
            Motivo = "CORRIGE O ENDERECO DE ENTREGA DO DESTINATARIO"
        }));
        // Voids numbers 510 to 512 of series 1, a range no note in this test uses.
        emissor.PorNaFila("NFe-inutilizacao", "41.json", JsonSerializer.Serialize(new NFeCacheDto
        {
            EmpresaID = 7, IDInutilizacao = 41, TipoAmbiente = 2, EmitenteUF = "SP", EmitenteCNPJ = SefazFixture.Cnpj, Modelo = 55, Serie = 1,
            Numero = 510, NumeroFinal = 512, Motivo = "NUMERACAO PULADA POR FALHA DO SISTEMA"
        }));
        emissor.Ciclo();

        // EmpresaID|IDCartaCorrecao|sent|... with the event XML, and EmpresaID|IDInutilizacao|voided|...
        var carta = Assert.Single(emissor.Recebidos("api/NFe/carta-correcao"));
        Assert.Equal(new[] { "7", "31", "True" }, carta.CamposChave.Take(3));
        var evento = new XmlDocument();
        evento.LoadXml(JsonSerializer.Deserialize<KeyRequest>(carta.Corpo).XmlEvento);
        // 110110 is the correction-letter event type.
        Assert.Equal("110110", evento.GetElementsByTagName("tpEvento", NsNFe)[0]!.InnerText);
        Assert.Contains(evento.GetElementsByTagName("cStat", NsNFe).Cast<XmlNode>(), node => node.InnerText == "135");

        var inutilizacao = Assert.Single(emissor.Recebidos("api/NFe/inutilizar"));
        Assert.Equal(new[] { "7", "41", "True" }, inutilizacao.CamposChave.Take(3));
        // Field 7 holds the voiding answer XML, whose cStat 102 marks the range as voided.
        Assert.Contains("<cStat>102</cStat>", inutilizacao.CamposChave[7]);

        var sefaz = emissor.Sefaz.Log();
        // envEvento logs the lot status 128 and the event status 135, while inutNFe logs a single
        // status, 102.
        Assert.Single(sefaz, linha => linha.EndsWith("envEvento cStat 128/135"));
        Assert.Single(sefaz, linha => linha.EndsWith("inutNFe cStat 102"));
        Assert.False(emissor.NaFila("NFe-carta-correcao", "31.json"));
        Assert.False(emissor.NaFila("NFe-inutilizacao", "41.json"));
        Assert.Contains("Os Números de NF-e de 510 a 512 Série 1 foram Inutilizados com sucesso.", emissor.Log());
    }

    [Fact]
    public async Task The_XML_upload_sends_the_files_the_API_asks_for_from_the_company_XML_folders()
    {
        using var emissor = new EmissorEmExecucao(_saida);
        emissor.PorNaFila("NFe", "101.xml", DocumentosFila.NFe(101, 55, 501));
        emissor.PorNaFila("NFCom", "201.xml", DocumentosFila.NFCom(201, 701));
        emissor.PorNaFila("NFe-inutilizacao", "41.json", JsonSerializer.Serialize(new NFeCacheDto
        {
            EmpresaID = 7, IDInutilizacao = 41, TipoAmbiente = 2, EmitenteUF = "SP", EmitenteCNPJ = SefazFixture.Cnpj, Modelo = 55, Serie = 1,
            Numero = 510, NumeroFinal = 512, Motivo = "NUMERACAO PULADA POR FALHA DO SISTEMA"
        }));
        await emissor.Abrir();
        var nfe = Assert.Single(Finalizacoes(emissor, "NFe"));
        var nfcom = Assert.Single(Finalizacoes(emissor, "NFCom"));

        // The request lists, xml-NFe.txt and xml-NFCom.txt, go in the parent folder of the NF-e
        // queue.
        string pedidos = Path.GetDirectoryName(emissor.Fila("NFe"))!;
        // The voiding XML's file name is built from the range, the series and the emitter's CNPJ.
        string voiding = "INUTILIZACAO_NOTAS_510a512_serie1_emitente" + SefazFixture.Cnpj + ".xml";
        // Lists three names: the authorized note, the voiding record and a path that climbs out of
        // the XML folders. The third must not be uploaded.
        File.WriteAllLines(Path.Combine(pedidos, "xml-NFe.txt"), new[] { "NFe_" + nfe.Chave + ".xml", voiding, "../../Configs.json" });
        // The NFCom file prefix is NFcom_, with a lowercase c.
        File.WriteAllLines(Path.Combine(pedidos, "xml-NFCom.txt"), new[] { "NFcom_" + nfcom.Chave + ".xml" });
        emissor.Ciclo();

        // Exactly the two allowed files are posted, in list order, and each post's body is the
        // file name.
        Assert.Equal(new[] { "NFe_" + nfe.Chave + ".xml", voiding },
            emissor.Recebidos("api/NFe/set-xml").Select(recebido => recebido.Corpo));
        string recebidos = Path.Combine(emissor.Api.Servidor.Estado.PastaDados, "recebidos", "7");
        var enviado = new XmlDocument();
        enviado.Load(Path.Combine(recebidos, "xml-NFe", "NFe_" + nfe.Chave + ".xml"));
        Assert.Equal("nfeProc", enviado.DocumentElement!.LocalName);
        // The uploaded NF-e is the processed document, carrying the protocol number the
        // finalization reported.
        Assert.Equal(nfe.NumeroProtocolo, enviado.GetElementsByTagName("nProt", NsNFe)[0]!.InnerText);
        Assert.Contains("<nNFIni>510</nNFIni>", File.ReadAllText(Path.Combine(recebidos, "xml-NFe", voiding)));
        var enviadoNFCom = new XmlDocument();
        enviadoNFCom.Load(Path.Combine(recebidos, "xml-NFCom", "NFcom_" + nfcom.Chave + ".xml"));
        Assert.Equal("nfcomProc", enviadoNFCom.DocumentElement!.LocalName);
    }

    [Fact]
    public async Task A_document_that_fails_the_schema_is_reported_through_erro_preparacao_and_never_sent()
    {
        using var emissor = new EmissorEmExecucao(_saida);
        // gtin 12345 lands in the first item's cEAN and fails the schema before anything is signed
        // or sent.
        emissor.PorNaFila("NFe", "103.xml", DocumentosFila.NFe(103, 55, 503, gtin: "12345"));

        await emissor.Abrir();

        var erro = JsonSerializer.Deserialize<ErroPreparacaoFiscalRequest>(Assert.Single(emissor.Recebidos("api/NFe/erro-preparacao")).Corpo);
        Assert.Equal(103, erro.NotaFiscalID);
        Assert.Contains("cEAN", erro.Motivo);
        // No attempt is registered with the API and nothing reaches SEFAZ, yet the note still
        // leaves the queue.
        Assert.Empty(emissor.Recebidos("api/NFe/tentativa/gerada"));
        Assert.Empty(emissor.Sefaz.Log());
        Assert.False(emissor.NaFila("NFe", "103.xml"));
        Assert.Contains(emissor.Log(), linha => linha.StartsWith("NF-e Número: 503 Série: 1 não foi preparada para envio."));
    }

    [Fact]
    public async Task An_authorization_the_API_did_not_take_is_kept_and_finalized_on_the_next_cycle_without_a_new_send()
    {
        using var emissor = new EmissorEmExecucao(_saida);
        emissor.PorNaFila("NFe", "101.xml", DocumentosFila.NFe(101, 55, 501));
        bool apiFora = true;

        // The predicate picks the requests the API is not to take. While apiFora is true, that
        // means every call whose path contains /autorizacao/, finalization included.
        await emissor.Abrir(request => apiFora && request.RequestUri.AbsolutePath.Contains("/autorizacao/"));

        Assert.Empty(emissor.Recebidos("api/NFe/autorizacao/finalizar"));
        // The SEFAZ authorization is kept as one pending file under NFe55/pendencias-autorizacao,
        // and the note stays in the queue.
        string pendencias = Path.Combine(emissor.Api.DadosEmissor, "NFe55", "pendencias-autorizacao");
        Assert.Single(Directory.GetFiles(pendencias, "*", SearchOption.AllDirectories));
        Assert.True(emissor.NaFila("NFe", "101.xml"));

        // Once the API takes requests again, the next cycle finalizes from the pending file.
        apiFora = false;
        emissor.Ciclo();

        var finalizacao = Assert.Single(Finalizacoes(emissor, "NFe"));
        ProtocoloAutorizado(finalizacao, "NFe", NsNFe);
        // Only one enviNFe appears across both cycles, so the note was not sent to SEFAZ again,
        // and the pending folder ends empty.
        Assert.Single(emissor.Sefaz.Log(), linha => linha.Contains("enviNFe"));
        Assert.Empty(Directory.GetFiles(pendencias, "*", SearchOption.AllDirectories));
        Assert.False(emissor.NaFila("NFe", "101.xml"));
    }
}
