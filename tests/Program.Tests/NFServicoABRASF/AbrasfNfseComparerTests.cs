/*
 * Checks AbrasfNfseComparer, which compares the RPS sent in a lot with a city answer and reports
 * Same, Different or NotFound. It also checks how AbrasfAuthorizedNfseParser reads the issue date.
 * All XML comes from AbrasfXmlSamples, whose default note is the one the comparer treats as
 * matching the sent lot.
 */
using NFServicoABRASF;
using Xunit;

namespace Program.Tests.NFServicoABRASF;

public class AbrasfNfseComparerTests
{
    [Fact]
    public void The_city_note_of_the_sent_rps_is_the_same_despite_zero_padding_and_spacing()
    {
        var answer = AbrasfXmlSamples.LotAnswer(4, "<ListaNfse>" + AbrasfXmlSamples.CompNfse() + "</ListaNfse>");

        Assert.Equal(AbrasfComparisonResult.Same, AbrasfNfseComparer.Compare(AbrasfXmlSamples.SentLot(), answer));
    }

    /// <summary>
    /// The rows differ from one another in exactly one of value, description or RPS number, and
    /// each must give Different.
    /// </summary>
    [Theory]
    [InlineData("151.00", "REFERENTE A MARCO DE 2025", "42")]
    [InlineData("150.00", "OUTRO SERVICO", "42")]
    [InlineData("150.00", "REFERENTE A MARCO DE 2025", "43")]
    public void A_note_with_other_value_description_or_rps_is_different(string valor, string discriminacao, string rps)
    {
        var answer = AbrasfXmlSamples.CompNfse(valor, discriminacao, rps);

        Assert.Equal(AbrasfComparisonResult.Different, AbrasfNfseComparer.Compare(AbrasfXmlSamples.SentLot(), answer));
    }

    /// <summary>
    /// An empty string and an answer holding only a return message both lack CompNfse, so each
    /// gives NotFound rather than an error.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("<ConsultarNfseRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>E92</Codigo></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>")]
    public void An_empty_answer_or_one_without_CompNfse_is_not_found(string answer)
    {
        Assert.Equal(AbrasfComparisonResult.NotFound, AbrasfNfseComparer.Compare(AbrasfXmlSamples.SentLot(), answer));
    }

    [Theory]
    [InlineData("2025-03-05T10:05:00")]
    [InlineData("05/03/2025 10:05:00")]
    public void The_authorized_note_keeps_its_issue_day_and_month(string emissao)
    {
        var document = new System.Xml.XmlDocument();
        // The sample's issue timestamp is replaced with an ISO form and with a day-first form.
        // Both must give the same day and month, so the day-first text must not be read
        // month-first.
        document.LoadXml(AbrasfXmlSamples.CompNfse().Replace("2025-03-01T10:05:00", emissao));

        var nota = AbrasfAuthorizedNfseParser.Parse(document);

        Assert.Equal(new DateTime(2025, 3, 5, 10, 5, 0), nota.DataEmissaoRps);
    }
}
