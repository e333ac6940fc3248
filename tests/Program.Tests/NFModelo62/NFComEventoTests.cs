/*
 * Builds the NFCom cancellation request with LoteNFCom and checks its root, its infEvento Id and
 * its signature. It then runs validaCancelamentoEvento, which must accept the request as built and
 * must throw once the justification, the protocol or the key is changed so it breaks the layout.
 */
using NFModelo62_lib;
using NFModelo62_lib.SEFAZ;
using System.Xml;
using Xunit;

namespace Program.Tests.NFModelo62;

/// <summary>The cancellation event the emitter sends for an authorised NFCom, built and signed by LoteNFCom.</summary>
public class NFComEventoTests : IClassFixture<CertificadoTeste>
{
    /// <summary>
    /// A 44-digit access key, used both for the request and for the expected Id.
    /// </summary>
    private const string Chave = "35240611222333000181620010000012001012345676";
    private readonly CertificadoTeste _certificado;

    public NFComEventoTests(CertificadoTeste certificado) => _certificado = certificado;

    [Fact]
    public void The_cancellation_event_is_signed_over_its_infEvento()
    {
        var lote = new LoteNFCom { Versao = "1.00", Certificate = _certificado.Certificado };

        var pedido = lote.GetPedidoCancelamentoEvento(eAmbienteNFCom.Homologacao, "SP", "11.222.333/0001-81", 1, 1200,
            "Cancelamento por erro de faturamento", Chave, "3624060000012345");

        Assert.Equal("eventoNFCom", pedido.DocumentElement!.LocalName);
        // The Id is made of the fixed prefix, the 44-digit key and a three-digit sequence.
        Assert.Equal("ID110111" + Chave + "001", ((XmlElement)pedido.GetElementsByTagName("infEvento")[0]!).GetAttribute("Id"));
        Assert.True(NFComExemplo.AssinaturaValida(pedido, "infEvento"));
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("xJust", "curta")]
    [InlineData("nProt", "36240600000123X5")]
    [InlineData("chNFCom", "3524061122233300018162001")]
    public void The_cancellation_event_is_checked_against_the_event_schema(string? elemento, string? valor)
    {
        var lote = new LoteNFCom { Versao = "1.00", Certificate = _certificado.Certificado };
        var pedido = lote.GetPedidoCancelamentoEvento(eAmbienteNFCom.Homologacao, "SP", "11.222.333/0001-81", 1, 1200,
            "Cancelamento por erro de faturamento", Chave, "3624060000012345");

        if (elemento == null)
            lote.validaCancelamentoEvento(pedido);
        else
        {
            pedido.GetElementsByTagName(elemento)[0]!.InnerText = valor!;
            Assert.ThrowsAny<Exception>(() => lote.validaCancelamentoEvento(pedido));
        }
    }
}
