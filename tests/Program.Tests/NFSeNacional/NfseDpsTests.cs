using System.Xml.Schema;
using NFModeloServicoNacional_lib;
using Xunit;

namespace Program.Tests.NFSeNacional;

public class NfseDpsTests
{
    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void The_dps_built_for_a_note_signs_and_validates_in_its_environment_layout(int environment)
    {
        var xml = new NfseDpsBuilder().Build(NfseTestData.Note(environment));

        var signed = new NfseXmlSigner().Sign(xml, "infDPS", NfseTestData.Cert);

        new NfseSchemaValidator().ValidateDps(signed);
        Assert.True(NfseXmlSigner.HasValidSignature(signed, "infDPS"));
        Assert.Equal(environment == 2, signed.Contains("<finNFSe>"));
    }

    [Fact]
    public void A_changed_value_breaks_the_signature()
    {
        var signed = new NfseXmlSigner().Sign(new NfseDpsBuilder().Build(NfseTestData.Note(2)), "infDPS", NfseTestData.Cert);

        Assert.False(NfseXmlSigner.HasValidSignature(signed.Replace("<vServ>150.00</vServ>", "<vServ>15.00</vServ>"), "infDPS"));
    }

    [Fact]
    public void The_campinas_profile_signs_with_sha1_and_still_verifies()
    {
        var signed = new NfseXmlSigner().Sign(new NfseDpsBuilder().Build(NfseTestData.Note(2)), "infDPS", NfseTestData.Cert, NfseXmlSignatureProfile.Campinas);

        Assert.Contains("rsa-sha1", signed);
        Assert.True(NfseXmlSigner.HasValidSignature(signed, "infDPS"));
    }

    [Fact]
    public void A_dps_without_its_emission_city_is_refused_by_the_schema()
    {
        var signed = new NfseXmlSigner().Sign(new NfseDpsBuilder().Build(NfseTestData.Note(2)), "infDPS", NfseTestData.Cert);

        Assert.Throws<XmlSchemaValidationException>(() => new NfseSchemaValidator().ValidateDps(signed.Replace("<cLocEmi>3550308</cLocEmi>", "")));
    }

    [Fact]
    public void The_cancel_request_signs_and_validates()
    {
        var note = NfseTestData.Note(2);
        var xml = new NfseDpsBuilder().BuildCancellation(note, "PRE" + note.AuthorizedKey + "101101");

        var signed = new NfseXmlSigner().Sign(xml, "infPedReg", NfseTestData.Cert);

        new NfseSchemaValidator().ValidateCancellation(signed);
        Assert.True(NfseXmlSigner.HasValidSignature(signed, "infPedReg"));
    }
}
