/*
 * Checks two rule sets with hand-built data. BradescoReturnBoletoMatcher picks the local slip that
 * a liquidation from a bank return settles. PaymentStatusNormalizer turns a gateway's JSON reply
 * into an internal status, a paid flag, an amount and identifiers. Local and Liquidacao build the
 * two sides of a match with just the fields these tests set.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SyriVia.Models.Enums;
using SyriVia.Services.Boletos;
using SyriVia.Services.Payments;
using Xunit;
using BoletoLocal = SyriVia.Classes.AcessoDados.Financeiro.Boletos;

namespace Program.Tests.SyriVia.Services;

/// <summary>
/// The decisions settlement rests on: which local slip a bank-return liquidation settles, and how a
/// gateway's reply becomes an internal payment status.
/// </summary>
public class SettlementRulesTests
{
    private static BoletoLocal Local(long id, string nossoNumero, string documento, decimal valor, DateTime vencimento, bool cancelado = false) =>
        new BoletoLocal { BoletoID = id, NossoNumero = nossoNumero, NumeroDocumento = documento, ValorDocumento = valor, DataVencimento = vencimento, Cancelado = cancelado };

    private static BoletoReturnReadItem Liquidacao(string nossoNumero, string documento, decimal valor, DateTime vencimento) =>
        new BoletoReturnReadItem { NossoNumeroBase = nossoNumero, NumeroDocumento = documento, ValorTitulo = valor, DataVencimento = vencimento };

    [Fact]
    public void Bank_return_settles_the_slip_with_the_same_nosso_numero_ignoring_zeros_and_cancelled_slips()
    {
        var vencimento = new DateTime(2025, 3, 10);
        // Slip 1 has the same number with leading zeros but is cancelled, and slip 3 differs by
        // one digit, which leaves slip 2.
        var candidatos = new List<BoletoLocal>
        {
            Local(1, "00012345", "900", 150.75m, vencimento, cancelado: true),
            Local(2, "12345", "900", 150.75m, vencimento),
            Local(3, "12346", "900", 150.75m, vencimento)
        };

        var result = BradescoReturnBoletoMatcher.Match(Liquidacao("0000012345", "900", 150.75m, vencimento), candidatos);

        Assert.Equal(BradescoReturnBoletoMatchStatus.Matched, result.Status);
        Assert.Equal(2, result.Boleto.BoletoID);
        // The reported base number has its leading zeros stripped.
        Assert.Equal("12345", result.NossoNumeroBase);
    }

    [Fact]
    public void Bank_return_without_nosso_numero_needs_document_amount_within_a_cent_and_due_date()
    {
        var vencimento = new DateTime(2025, 3, 10);
        // The local document "00900" still matches "900" from the return.
        var candidatos = new List<BoletoLocal> { Local(7, "555", "00900", 150.75m, vencimento) };

        // 150.76 against 150.75 is within a cent, so it matches.
        Assert.Equal(BradescoReturnBoletoMatchStatus.Matched,
            BradescoReturnBoletoMatcher.Match(Liquidacao("", "900", 150.76m, vencimento), candidatos).Status);
        // Two cents off gives Divergent, and the result still names slip 7.
        var divergente = BradescoReturnBoletoMatcher.Match(Liquidacao("", "900", 150.77m, vencimento), candidatos);
        Assert.Equal(BradescoReturnBoletoMatchStatus.Divergent, divergente.Status);
        Assert.Equal(7, divergente.Boleto.BoletoID);
        // A nosso número that no candidate has gives NoLocalTarget, even though the document,
        // amount and date match.
        Assert.Equal(BradescoReturnBoletoMatchStatus.NoLocalTarget,
            BradescoReturnBoletoMatcher.Match(Liquidacao("777", "900", 150.75m, vencimento), candidatos).Status);
    }

    [Fact]
    public void Two_slips_with_the_same_nosso_numero_and_amount_are_ambiguous()
    {
        var vencimento = new DateTime(2025, 3, 10);
        // Same number and amount but different documents, and the return carries no document to
        // tell them apart.
        var candidatos = new List<BoletoLocal> { Local(1, "42", "A", 10m, vencimento), Local(2, "42", "B", 10m, vencimento) };

        Assert.Equal(BradescoReturnBoletoMatchStatus.Ambiguous,
            BradescoReturnBoletoMatcher.Match(Liquidacao("42", "", 10m, vencimento), candidatos).Status);
    }

    /// <summary>
    /// Values arrive in cents, so 15990 becomes 159.90. payedBoleto and PaidPix map to 2 and paid,
    /// open to 1, and canceled to 7; the unpaid ones still carry the value in PaidAmount.
    /// </summary>
    [Theory]
    [InlineData("payedBoleto", 15990, 2, true, 159.90)]
    [InlineData("PaidPix", 100, 2, true, 100)]
    [InlineData("open", 5000, 1, false, 50)]
    [InlineData("canceled", 5000, 7, false, 50)]
    public void GalaxPay_transaction_status_and_amount_in_cents(string status, int valor, int interno, bool pago, decimal valorPago)
    {
        // chargeMyId becomes Reference and chargeGalaxPayId becomes ExternalId.
        var transacao = new JObject { ["status"] = status, ["value"] = valor, ["chargeMyId"] = "REF-1", ["chargeGalaxPayId"] = "77" };

        var normalizado = PaymentStatusNormalizer.Normalize((int)GatewayTipo.GalaxPay, PagamentoTipo.BOLETO, transacao);

        Assert.Equal(interno, normalizado.StatusInterno);
        Assert.Equal(pago, normalizado.PagamentoEfetuado);
        Assert.Equal(valorPago, normalizado.PaidAmount);
        Assert.Equal("REF-1", normalizado.Reference);
        Assert.Equal("77", normalizado.ExternalId);
    }

    /// <summary>
    /// A numeric "Status" of "3" maps to 2 and paid, while the reply with a text status under a
    /// lowercase key maps to 0 and not paid.
    /// </summary>
    [Theory]
    [InlineData("{\"Code\":\"C-1\",\"Status\":\"3\"}", 2, true)]
    [InlineData("{\"Code\":\"C-1\",\"status\":\"PAID\"}", 0, false)]
    public void PagSeguro_charge_status_code_is_read_and_a_text_status_is_unknown(string json, int interno, bool pago)
    {
        var normalizado = PaymentStatusNormalizer.Normalize((int)GatewayTipo.PagSeguro, PagamentoTipo.BOLETO, JObject.Parse(json));

        Assert.Equal(interno, normalizado.StatusInterno);
        Assert.Equal(pago, normalizado.PagamentoEfetuado);
        Assert.Equal("C-1", normalizado.ExternalId);
    }

    [Fact]
    public void TorveDor_charge_is_read_from_its_first_payment()
    {
        // Status, Guid, AmountPaid and PayNumber are read from the first element of Data.Payments,
        // and Reference from the top level.
        var charge = JObject.Parse(@"{""Reference"":""REF-9"",""Data"":{""Payments"":[{""Status"":""Paid"",""Guid"":""g-1"",""AmountPaid"":99.9,""PayNumber"":""123""}]}}");

        var normalizado = PaymentStatusNormalizer.Normalize((int)GatewayTipo.TorveDor, PagamentoTipo.BOLETO, charge);

        Assert.True(normalizado.PagamentoEfetuado);
        Assert.Equal("g-1", normalizado.ExternalId);
        Assert.Equal("REF-9", normalizado.Reference);
        Assert.Equal(99.9m, normalizado.PaidAmount);
        Assert.Equal("123", normalizado.BoletoLine);
    }
}
