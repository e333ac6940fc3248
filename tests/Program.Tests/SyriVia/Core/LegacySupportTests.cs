/*
 * Round-trips LegacySupportAccess tokens at a fixed UTC instant. CreateHandoff signs a company ID,
 * a document and an operator login with a secret and the issue time. ReadHandoff must return them
 * normalised within ten seconds. It must refuse a token read with another secret, read after the
 * window, read before its issue time, or carrying an altered payload.
 */
using System;
using ValbeVo.LegacySupport;
using Xunit;

namespace Program.Tests.SyriVia.Core;

/// <summary>The signed hand-off that opens a company in the legacy V1 system: 10 seconds, untampered, same secret.</summary>
public class LegacySupportTests
{
    private static readonly DateTime Agora = new DateTime(2026, 3, 5, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Handoff_read_back_within_ten_seconds_gives_the_company_document_and_operator()
    {
        string token = LegacySupportAccess.CreateHandoff(42, "12.ABC.345/01DE-35", " suporte@x ", "segredo", Agora);

        // 9 seconds is inside the window. The document comes back without punctuation, and the
        // operator login comes back trimmed.
        var pedido = LegacySupportAccess.ReadHandoff(token, "segredo", Agora.AddSeconds(9));

        Assert.Equal(42, pedido.CompanyId);
        Assert.Equal("12ABC34501DE35", pedido.Document);
        Assert.Equal("suporte@x", pedido.OperatorLogin);
    }

    /// <summary>
    /// The rows test, in turn, a wrong secret, 11 seconds (past the window), -1 second (read before
    /// issue) and an altered payload read after 1 second.
    /// </summary>
    [Theory]
    [InlineData("outro", 1, false)]
    [InlineData("segredo", 11, false)]
    [InlineData("segredo", -1, false)]
    [InlineData("segredo", 1, true)]
    public void Handoff_with_another_secret_expired_issued_later_or_tampered_is_refused(string segredo, int segundos, bool adulterado)
    {
        string token = LegacySupportAccess.CreateHandoff(42, "11222333000181", "suporte", "segredo", Agora);
        // Rebuilds the part before '.' with company 43 but keeps the original signature after it,
        // so the signature no longer matches.
        if (adulterado) token = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("43|11222333000181|c3Vwb3J0ZQ==|" + Agora.Ticks)) + token.Substring(token.IndexOf('.'));

        Assert.Throws<InvalidOperationException>(() => LegacySupportAccess.ReadHandoff(token, segredo, Agora.AddSeconds(segundos)));
    }
}
