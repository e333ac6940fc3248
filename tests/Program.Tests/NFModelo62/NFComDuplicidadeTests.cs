/*
 * Tests the handling of an NFCom send that SEFAZ rejects as a duplicate or leaves unanswered.
 * ObterDadosDuplicidade takes the status and the reason text and extracts the key and protocol
 * when they are present. RetornoTentativaNFComHelper decides the final status and whether another
 * attempt is needed. Validar accepts the protocol SEFAZ holds only if its key and digest match the
 * locally signed note. The signed note can be passed in directly or found by searching folders.
 * ProtocoloDe builds a minimal authorized infProt for a chosen key and digest.
 */
using NFModelo62_lib;
using NFModelo62_lib.SEFAZ;
using System.Xml;
using Xunit;

namespace Program.Tests.NFModelo62;

/// <summary>
/// An NFCom send answered as a duplicate or left unanswered: DuplicidadeNFComHelper and
/// RetornoTentativaNFComHelper sort the answer, RecuperacaoDuplicidadeNFComHelper accepts the
/// authorisation SEFAZ holds only when it is this note's.
/// </summary>
public class NFComDuplicidadeTests : IClassFixture<CertificadoTeste>
{
    /// <summary>
    /// A 44-character access key shared by the duplicate-text cases and, with its number field
    /// replaced, by the refusal test.
    /// </summary>
    private const string Chave = "35240611222333000181620010000012001012345676";
    private readonly CertificadoTeste _certificado;

    public NFComDuplicidadeTests(CertificadoTeste certificado) => _certificado = certificado;

    [Theory]
    [InlineData(539, "Rejeicao: Duplicidade de NFCom com diferenca na Chave de Acesso [chNFCom: " + Chave + "][nProt: 3624060000012345]", true, Chave, "3624060000012345")]
    [InlineData(204, "Rejeição: Duplicidade de NFCom", true, "", "")]
    [InlineData(0, "Duplicidade de NFCom " + Chave, true, Chave, "")]
    [InlineData(100, "Autorizado o uso da NFCom", false, "", "")]
    public void A_SEFAZ_answer_is_sorted_as_duplicate_or_not(int status, string motivo, bool duplicidade, string chave, string protocolo)
    {
        var dados = DuplicidadeNFComHelper.ObterDadosDuplicidade(motivo, status);

        Assert.Equal(duplicidade, dados.EhDuplicidade);
        Assert.Equal(chave, dados.Chave);
        Assert.Equal(protocolo, dados.NumeroProtocolo);
    }

    [Theory]
    [InlineData(105, "Lote em processamento", 105, true, false)]
    [InlineData(0, "Foi impossível se conectar com os servidores do SEFAZ!", 0, true, false)]
    [InlineData(0, "204 - Rejeição: Duplicidade de NFCom", 204, false, true)]
    [InlineData(100, "Autorizado o uso da NFCom", 100, false, true)]
    [InlineData(0, "Rejeição: Falha no Schema XML", 0, false, true)]
    public void An_answer_is_final_or_inconclusive_as_its_status_and_text_say(int status, string motivo, int statusFinal, bool inconclusivo, bool encerra)
    {
        // Per the cases, a zero status whose text begins "204 - " gives 204. A zero status with no
        // leading number stays 0.
        Assert.Equal(statusFinal, RetornoTentativaNFComHelper.ObterStatusFinal(status, motivo));
        // Inconclusiveness is judged on the status from ObterStatusFinal, not the raw one, so "204
        // - ..." with status 0 counts as a final answer.
        Assert.Equal(inconclusivo, RetornoTentativaNFComHelper.EhRetornoInconclusivo(RetornoTentativaNFComHelper.ObterStatusFinal(status, motivo), motivo));
        Assert.Equal(encerra, RetornoTentativaNFComHelper.DeveEncerrarTentativa(status, motivo));
    }

    private static NFComProtocolo ProtocoloDe(string chave, string digVal)
    {
        var xml = new XmlDocument();
        // The protocol always carries nProt 3624060000012345 and cStat 100; only the key and
        // digVal vary, so a test can match or break each one separately.
        xml.LoadXml("<protNFCom xmlns=\"http://www.portalfiscal.inf.br/nfcom\" versao=\"1.00\"><infProt><tpAmb>2</tpAmb><verAplic>SVRS2024</verAplic>" +
                    $"<chNFCom>{chave}</chNFCom><dhRecbto>2024-06-03T09:16:00</dhRecbto><nProt>3624060000012345</nProt><digVal>{digVal}</digVal>" +
                    "<cStat>100</cStat><xMotivo>Autorizado o uso da NFCom</xMotivo></infProt></protNFCom>");
        var ns = new XmlNamespaceManager(xml.NameTable);
        ns.AddNamespace("nfcom", "http://www.portalfiscal.inf.br/nfcom");
        // NFComProtocolo reads the infProt node through the nfcom prefix registered on this
        // manager.
        return new NFComProtocolo(xml.SelectSingleNode("//nfcom:infProt", ns), ns);
    }

    [Fact]
    public void The_authorisation_of_this_NFCom_is_recovered_as_an_nfcomProc()
    {
        var assinada = new NFComSerializer(NFComExemplo.Criar(), _certificado.Certificado, "1.00").Document;
        var nota = new NFComSerializer(assinada).NF;
        // The protocol's digVal must equal this DigestValue of the signed note for Validar to
        // accept it.
        var digest = assinada.GetElementsByTagName("DigestValue")[0]!.InnerText;

        // The overload that takes the signed document and a file name needs no folder search.
        var resultado = RecuperacaoDuplicidadeNFComHelper.Validar(nota, ProtocoloDe(nota.InfoNfcom.Identificacao.Chave, digest), assinada, "NFcom.xml");

        Assert.True(resultado.Aprovado, resultado.Motivo);
        // An accepted recovery returns the signed note wrapped with its protocol as an nfcomProc,
        // carrying the protocol number.
        Assert.Equal("nfcomProc", resultado.XmlProcessado.DocumentElement!.LocalName);
        Assert.Equal("3624060000012345", resultado.XmlProcessado.GetElementsByTagName("nProt")[0]!.InnerText);
    }

    [Fact]
    public void An_authorisation_for_another_note_or_digest_is_refused()
    {
        var assinada = new NFComSerializer(NFComExemplo.Criar(), _certificado.Certificado, "1.00").Document;
        var nota = new NFComSerializer(assinada).NF;
        // Replaces the nine characters from position 25 (the note number in the key layout
        // asserted in the serializer tests) with 000009999, and keeps the rest of the key
        // unchanged.
        var outraChave = Chave.Substring(0, 25) + "000009999" + Chave.Substring(34);

        // Both the key and the digest differ, so the reason must name both problems.
        var resultado = RecuperacaoDuplicidadeNFComHelper.Validar(nota, ProtocoloDe(outraChave, "outrodigest="), assinada, "NFcom.xml");

        Assert.False(resultado.Aprovado);
        Assert.Contains("número da chave diferente", resultado.Motivo);
        Assert.Contains("DigestValue", resultado.Motivo);
    }

    [Fact]
    public void Without_the_signed_XML_the_search_folder_is_looked_through()
    {
        var pasta = Path.Combine(Path.GetTempPath(), "nfcom-dup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(pasta, "lote"));
        try
        {
            var assinada = new NFComSerializer(NFComExemplo.Criar(), _certificado.Certificado, "1.00").Document;
            var nota = new NFComSerializer(assinada).NF;
            var protocolo = ProtocoloDe(nota.InfoNfcom.Identificacao.Chave, assinada.GetElementsByTagName("DigestValue")[0]!.InnerText);

            // With an empty folder, the folder-search overload refuses with this exact reason.
            Assert.Equal("XML assinado local não encontrado para a chave recuperada",
                RecuperacaoDuplicidadeNFComHelper.Validar(nota, protocolo, new[] { pasta }).Motivo);

            // The file goes in the lote subfolder, named NFcom_ plus the key, so the second call
            // proves the search looks inside subfolders.
            assinada.Save(Path.Combine(pasta, "lote", "NFcom_" + nota.InfoNfcom.Identificacao.Chave + ".xml"));
            Assert.True(RecuperacaoDuplicidadeNFComHelper.Validar(nota, protocolo, new[] { pasta }).Aprovado);
        }
        finally
        {
            Directory.Delete(pasta, true);
        }
    }
}
