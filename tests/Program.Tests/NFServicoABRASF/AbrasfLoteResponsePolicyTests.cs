/*
 * Loads ABRASF lot answers built by AbrasfXmlSamples into an XmlDocument and checks the flags
 * AbrasfLoteResponsePolicy.Evaluate derives from the lot situation and return messages. The cases
 * are a lot holding a note, a lot still at situation 2, a lot at situation 3 with an ordinary
 * error, and a lot at situation 3 reporting the RPS as already informed.
 */
using System.Xml;
using NFServicoABRASF;
using Xunit;

namespace Program.Tests.NFServicoABRASF;

public class AbrasfLoteResponsePolicyTests
{
    private static AbrasfLoteResponseEvaluation Evaluate(string xml)
    {
        var document = new XmlDocument();
        document.LoadXml(xml);
        return AbrasfLoteResponsePolicy.Evaluate(document);
    }

    [Fact]
    public void An_authorized_lot_carries_the_note_and_needs_no_reconciliation()
    {
        var result = Evaluate(AbrasfXmlSamples.LotAnswer(4, "<ListaNfse>" + AbrasfXmlSamples.CompNfse() + "</ListaNfse>"));

        Assert.True(result.HasCompNfse);
        Assert.False(result.IsProcessing);
        Assert.False(result.RequiresRpsReconciliation);
        Assert.False(result.RejectIfRpsNotFound);
    }

    [Fact]
    public void A_lot_still_in_situation_2_is_waited_for()
    {
        var result = Evaluate(AbrasfXmlSamples.LotAnswer(2, string.Empty));

        Assert.True(result.IsProcessing);
        Assert.False(result.RequiresRpsReconciliation);
    }

    [Fact]
    public void A_lot_with_errors_is_rejected_only_after_the_rps_is_not_found()
    {
        // An error does not reject the lot at once, because the RPS must be looked up first. The
        // message text is the code, the description and what the sample adds, joined by spaces.
        var result = Evaluate(AbrasfXmlSamples.LotAnswer(3, AbrasfXmlSamples.Messages("E160", "CNAE inválido")));

        Assert.True(result.RequiresRpsReconciliation);
        Assert.True(result.RejectIfRpsNotFound);
        Assert.Equal("E160 CNAE inválido Verifique.", result.Messages);
    }

    [Fact]
    public void An_rps_already_informed_is_a_duplicate_and_never_a_rejection()
    {
        // Code E10 with this text marks a duplicate, so reconciliation is still required but a
        // missing RPS does not become a rejection.
        var result = Evaluate(AbrasfXmlSamples.LotAnswer(3, AbrasfXmlSamples.Messages("E10", "RPS já informado.")));

        Assert.True(result.IsDuplicate);
        Assert.True(result.RequiresRpsReconciliation);
        Assert.False(result.RejectIfRpsNotFound);
    }
}
