/*
 * Builds a DPS from the shared test note, signs its infDPS element (or infPedReg for a
 * cancellation) with the generated certificate, and then checks the result with both the schema
 * validator and the signature check. The builder returns a string, the signer takes it, and the
 * signed string goes to the validator and to HasValidSignature, so each test runs these steps in
 * that order. Tampering is done by string replacement on the signed XML, so the builder must write
 * the replaced element text exactly as given.
 */
using System.Xml.Schema;
using NFModeloServicoNacional_lib;
using Xunit;

namespace Program.Tests.NFSeNacional;

public class NfseDpsTests
{
    /// <summary>
    /// Runs once per environment value, and only environment 2 is expected to carry a finNFSe
    /// element, so the last assertion compares its presence with environment == 2.
    /// </summary>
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

        // The note's default value of 150 is written as 150.00, and changing it inside the signed
        // element must make the digest check fail.
        Assert.False(NfseXmlSigner.HasValidSignature(signed.Replace("<vServ>150.00</vServ>", "<vServ>15.00</vServ>"), "infDPS"));
    }

    [Fact]
    public void The_campinas_profile_signs_with_sha1_and_still_verifies()
    {
        var signed = new NfseXmlSigner().Sign(new NfseDpsBuilder().Build(NfseTestData.Note(2)), "infDPS", NfseTestData.Cert, NfseXmlSignatureProfile.Campinas);

        // Only the signature method text is checked here, since HasValidSignature must verify this
        // profile without being told which one was used.
        Assert.Contains("rsa-sha1", signed);
        Assert.True(NfseXmlSigner.HasValidSignature(signed, "infDPS"));
    }

    [Fact]
    public void A_dps_without_its_emission_city_is_refused_by_the_schema()
    {
        var signed = new NfseXmlSigner().Sign(new NfseDpsBuilder().Build(NfseTestData.Note(2)), "infDPS", NfseTestData.Cert);

        // If the text to replace were absent, Replace would leave the XML unchanged and the Throws
        // assertion would fail, so this also checks that the city code is written in exactly that
        // form.
        Assert.Throws<XmlSchemaValidationException>(() => new NfseSchemaValidator().ValidateDps(signed.Replace("<cLocEmi>3550308</cLocEmi>", "")));
    }

    [Fact]
    public void The_cancel_request_signs_and_validates()
    {
        var note = NfseTestData.Note(2);
        // The event id is built by joining a literal prefix, the note's authorized key and a
        // literal suffix, and it is handed to the builder ready made.
        var xml = new NfseDpsBuilder().BuildCancellation(note, "PRE" + note.AuthorizedKey + "101101");

        var signed = new NfseXmlSigner().Sign(xml, "infPedReg", NfseTestData.Cert);

        new NfseSchemaValidator().ValidateCancellation(signed);
        Assert.True(NfseXmlSigner.HasValidSignature(signed, "infPedReg"));
    }

    [Theory]
    [InlineData("98.765.432/0001-10", "<toma><CNPJ>98765432000110</CNPJ>")]
    [InlineData("123.456.789-09", "<toma><CPF>12345678909</CPF>")]
    public void A_punctuated_recipient_document_is_written_as_its_own_element(string document, string expected)
    {
        // Only the recipient varies, and the builder must strip the punctuation and choose CNPJ
        // for the 14 remaining digits or CPF for the 11.
        var xml = new NfseDpsBuilder().Build(NfseTestData.Note(2, recipient: document));

        Assert.Contains(expected, xml);
    }

    [Fact]
    public void A_typed_ibs_cbs_recipient_and_property_are_declared()
    {
        var note = NfseTestData.Note(2);
        // IbsCbs is set after Note returns, so every other field stays as in the shared test data.
        note.IbsCbs = new NFModeloServicoNacional_lib.DPS.IBSCBS.IBSCBS
        {
            CodigoIndicadorOperacao = "100301",
            Destinatario = new NFModeloServicoNacional_lib.DPS.IBSCBS.Destinatario { Documento = "11222333000181", RazaoSocial = "DESTINATARIO LTDA" },
            Imovel = new NFModeloServicoNacional_lib.DPS.IBSCBS.Imovel { CodigoCIB = "12345678" }
        };

        var xml = new NfseDpsBuilder().Build(note);

        // The destination document has 14 digits and so is written under CNPJ, as the punctuated
        // recipient case is.
        Assert.Contains("<dest><CNPJ>11222333000181</CNPJ>", xml);
        Assert.Contains("<imovel><cCIB>12345678</cCIB></imovel>", xml);
    }
}
