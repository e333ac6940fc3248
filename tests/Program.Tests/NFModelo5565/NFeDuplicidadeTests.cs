/*
 * Covers two steps in handling a send that SEFAZ answers as a duplicate. DuplicidadeNFeHelper
 * sorts a status and motive into duplicate or not and pulls out the bracketed access key and
 * receipt number. RecuperacaoDuplicidadeNFeHelper then checks a protocol against the signed note
 * and, when it matches, builds the nfeProc. The signed note comes from NFeExemplo and the class
 * fixture's certificate.
 */
using NFModelo5565_lib;
using NFModelo5565_lib.SEFAZ;
using System.Xml;
using Xunit;

namespace Program.Tests.NFModelo5565;

/// <summary>
/// A send answered as a duplicate: DuplicidadeNFeHelper tells it apart and pulls the key, and
/// RecuperacaoDuplicidadeNFeHelper accepts the authorisation SEFAZ holds only when it is this note's.
/// </summary>
public class NFeDuplicidadeTests : IClassFixture<CertificadoTeste>
{
    private const string Chave = "35240511222333000181550010000043211123456780";
    private readonly CertificadoTeste _certificado;

    public NFeDuplicidadeTests(CertificadoTeste certificado) => _certificado = certificado;

    /// <summary>
    /// Key and receipt come from the [chNFe: ...] and [nRec: ...] parts; 204 with only nProt is a
    /// duplicate with neither; status 0 still counts as a duplicate from the text alone and takes
    /// the bare key; 100 and 225 are not duplicates.
    /// </summary>
    [Theory]
    [InlineData(539, "Rejeicao: Duplicidade de NF-e com diferenca na Chave de Acesso [chNFe: " + Chave + "][nRec: 351000123456789]", true, Chave, "351000123456789")]
    [InlineData(204, "Duplicidade de NF-e [nProt: 135240000012345]", true, "", "")]
    [InlineData(0, "Rejeição: Duplicidade de NF-e " + Chave, true, Chave, "")]
    [InlineData(100, "Autorizado o uso da NF-e", false, "", "")]
    [InlineData(225, "Rejeicao: Falha no Schema XML da NF-e", false, "", "")]
    public void A_SEFAZ_answer_is_sorted_as_duplicate_or_not(int status, string motivo, bool duplicidade, string chave, string recibo)
    {
        var dados = DuplicidadeNFeHelper.ObterDadosDuplicidade(motivo, status);

        Assert.Equal(duplicidade, dados.EhDuplicidade);
        Assert.Equal(chave, dados.Chave);
        Assert.Equal(recibo, dados.NumeroRecibo);
    }

    /// <summary>
    /// A minimal authorised protNFe in the NF-e namespace with the given key and digVal; Protocolo
    /// reads it from infProt through the nfe prefix.
    /// </summary>
    private static Protocolo ProtocoloDe(string chave, string digVal)
    {
        var xml = new XmlDocument();
        xml.LoadXml("<protNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><infProt><tpAmb>2</tpAmb><verAplic>SP_NFE_PL_009</verAplic>" +
                    $"<chNFe>{chave}</chNFe><dhRecbto>2024-05-10T14:31:00</dhRecbto><nProt>135240000012345</nProt><digVal>{digVal}</digVal>" +
                    "<cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo></infProt></protNFe>");
        var ns = new XmlNamespaceManager(xml.NameTable);
        ns.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");
        return new Protocolo(xml.SelectSingleNode("//nfe:infProt", ns), ns);
    }

    [Fact]
    public void The_authorisation_of_this_note_is_recovered_as_an_nfeProc()
    {
        var assinada = new NFeSerializer(NFeExemplo.Criar(), _certificado.Certificado, false, "4.00").Document;
        // The note is read back from the signed document, so its key is the one the signature
        // covers.
        var nota = new NFeSerializer(assinada).NFe;
        // The digest of the signature's reference, which an authorisation for this note carries as
        // digVal.
        var digest = assinada.GetElementsByTagName("DigestValue")[0]!.InnerText;

        var resultado = RecuperacaoDuplicidadeNFeHelper.Validar(nota, ProtocoloDe(nota.InfoNfe.Identificacao.Chave, digest), assinada, "NFe.xml");

        Assert.True(resultado.Aprovado, resultado.Motivo);
        Assert.Equal("nfeProc", resultado.XmlProcessado!.DocumentElement!.LocalName);
        Assert.Equal("135240000012345", resultado.XmlProcessado.GetElementsByTagName("nProt")[0]!.InnerText);
    }

    [Fact]
    public void An_authorisation_whose_digest_is_not_this_note_s_is_refused()
    {
        var assinada = new NFeSerializer(NFeExemplo.Criar(), _certificado.Certificado, false, "4.00").Document;
        var nota = new NFeSerializer(assinada).NFe;

        // Same key but a different digest: the protocol names this note but not this signed
        // content.
        var resultado = RecuperacaoDuplicidadeNFeHelper.Validar(nota, ProtocoloDe(nota.InfoNfe.Identificacao.Chave, "outrodigest="), assinada, "NFe.xml");

        Assert.False(resultado.Aprovado);
        Assert.Contains("DigestValue", resultado.Motivo);
    }
}
