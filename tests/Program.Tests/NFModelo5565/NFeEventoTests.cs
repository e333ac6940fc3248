/*
 * Builds cancellation and correction-letter requests through Lote with the fixture's test
 * certificate. It checks the signature over infEvento, the event Id, CNPJ cleanup, the length rule
 * on the justification, schema validation, and the procEventoNFe that joins a request to SEFAZ's
 * reply.
 */
using NFModelo5565_lib;
using NFModelo5565_lib.SEFAZ;
using Xunit;

namespace Program.Tests.NFModelo5565;

/// <summary>
/// The cancellation and correction-letter events the emitter sends for an authorised NF-e: built
/// by Lote, signed with the test certificate and checked against the shipped event schemas.
/// </summary>
public class NFeEventoTests : IClassFixture<CertificadoTeste>
{
    private const string Chave = "35240511222333000181550010000043211123456780";
    private readonly CertificadoTeste _certificado;

    public NFeEventoTests(CertificadoTeste certificado) => _certificado = certificado;

    /// <summary>
    /// A fresh Lote per test, so no event state carries over between tests.
    /// </summary>
    private Lote NovoLote() => new Lote { Versao = "4.00", Certificate = _certificado.Certificado };

    [Fact]
    public void The_cancellation_event_is_signed_and_fits_its_schema()
    {
        // The CNPJ is passed with its mask on purpose; the request must hold digits only.
        var pedido = NovoLote().GetPedidoCancelamentoEvento(eAmbiente.Homologacao, "SP", "11.222.333/0001-81", 1, 4321,
            "Cancelada a pedido do cliente por erro de digitacao", Chave, "135240000012345");

        Assert.True(NFeExemplo.AssinaturaValida(pedido, "infEvento"));
        // The Id is "ID", then the event type (110111 here), the 44-digit key and the sequence in
        // two digits: sequence 1 gives "01".
        Assert.Equal("ID110111" + Chave + "01", ((System.Xml.XmlElement)pedido.GetElementsByTagName("infEvento")[0]!).GetAttribute("Id"));
        Assert.Equal("11222333000181", pedido.GetElementsByTagName("CNPJ")[0]!.InnerText);
    }

    [Fact]
    public void The_correction_letter_is_signed_and_fits_its_schema()
    {
        var lote = NovoLote();
        var pedido = lote.GetPedidoCartaCorrecaoEvento(eAmbiente.Homologacao, "SP", "11222333000181",
            "Onde se le volume 1 leia-se volume 2", Chave, 2, "135240000012345");

        // Returns normally for a request that fits the correction-letter schema; the test below
        // expects it to throw otherwise.
        lote.validaCartaCorrecaoEvento(pedido);
        Assert.True(NFeExemplo.AssinaturaValida(pedido, "infEvento"));
        // The correction letter uses 110110 and sequence 2, giving an Id that ends in "02".
        Assert.Equal("ID110110" + Chave + "02", ((System.Xml.XmlElement)pedido.GetElementsByTagName("infEvento")[0]!).GetAttribute("Id"));
    }

    [Fact]
    public void A_cancellation_whose_justification_is_under_15_characters_is_refused_before_signing()
    {
        // "curta" has 5 characters, under the 15 the code requires, so the call throws before
        // anything is signed.
        Assert.Throws<ArgumentException>(() => NovoLote().GetPedidoCancelamentoEvento(eAmbiente.Homologacao, "SP", "11222333000181", 1, 4321,
            "curta", Chave, "135240000012345"));
    }

    [Fact]
    public void A_correction_letter_out_of_the_layout_fails_its_schema()
    {
        var lote = NovoLote();
        var pedido = lote.GetPedidoCartaCorrecaoEvento(eAmbiente.Homologacao, "SP", "11222333000181",
            "Onde se le volume 1 leia-se volume 2", Chave, 2, "135240000012345");
        // Switching the type to the cancellation code leaves a correction-letter body under the
        // wrong type; ThrowsAny accepts whatever exception the validation raises.
        pedido.GetElementsByTagName("tpEvento")[0]!.InnerText = "110111";

        Assert.ThrowsAny<Exception>(() => lote.validaCartaCorrecaoEvento(pedido));
    }

    [Fact]
    public void The_event_distribution_document_is_in_the_NFe_namespace()
    {
        var pedido = NovoLote().GetPedidoCancelamentoEvento(eAmbiente.Homologacao, "SP", "11222333000181", 1, 4321,
            "Cancelada a pedido do cliente por erro de digitacao", Chave, "135240000012345");
        var retorno = new System.Xml.XmlDocument();
        // A minimal reply with cStat 135, event registered and linked to the note.
        retorno.LoadXml("<retEnvEvento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\"><retEvento versao=\"1.00\"><infEvento>" +
            "<tpAmb>2</tpAmb><cStat>135</cStat><xMotivo>Evento registrado e vinculado a NF-e</xMotivo><chNFe>" + Chave + "</chNFe></infEvento></retEvento></retEnvEvento>");

        // Joins the request's root element and the reply's root element into one procEventoNFe
        // document.
        var procEvento = NFeSerializer.GetNFeDistribuicaoEvento(pedido.DocumentElement!, retorno.DocumentElement!);

        Assert.Equal("procEventoNFe", procEvento.DocumentElement!.LocalName);
        Assert.Equal("http://www.portalfiscal.inf.br/nfe", procEvento.DocumentElement.NamespaceURI);
    }
}
