/*
 * Checks three rejection or calculation paths with no external calls asserted. The notification
 * service must refuse bad routes or bodies as bad requests with a specific error code. The
 * PagSeguro gateway must raise PSException with a 4xx code when data is missing. The plan-addition
 * helpers must recognize the planadd: reference and compute an expiry, the latter reached through
 * reflection.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using SyriVia.Services.Payments;
using SyriVia.Services.PlanAdditions;
using Xunit;

namespace Program.Tests.SyriVia.Services;

/// <summary>
/// The payment webhook's intake (route and body are checked before anything is looked up), the
/// temporary plan addition it hands Asaas payments to (reference prefix, 30 days from payment), and
/// the PagSeguro gateway's refusal of a request missing its data.
/// </summary>
public class PaymentNotificationTests
{
    [Theory]
    [InlineData("/Payments/Notification/Banco/PIX", "{}", "invalid_route")]
    [InlineData("/Payments/Notification/Asaas/CHEQUE", "{}", "invalid_route")]
    [InlineData("/Payments/Webhook", "{}", "invalid_route")]
    [InlineData("/Payments/Notification/Asaas/PIX", "{ not json", "invalid_payload")]
    public async Task Notification_with_unknown_route_or_body_is_a_bad_request(string route, string body, string code)
    {
        // Route and raw body alone are enough to decide these failures.
        var result = await new PaymentNotificationService().ProcessNotificationAsync(new PaymentNotificationEnvelope { Route = route, RawBody = body });

        Assert.False(result.Success);
        Assert.True(result.IsBadRequest);
        Assert.Equal(code, result.ErrorCode);
    }

    [Theory]
    [InlineData("criar", 422)]        // no customer or items
    [InlineData("consultar", 400)]    // no credentials
    [InlineData("cancelar", 422)]     // no charge id
    [InlineData("notificacao", 400)]  // no credentials
    [InlineData("parcelamento", 400)] // no credentials
    public async Task PagSeguro_request_missing_its_data_is_a_client_error_not_a_server_error(string operacao, int codigo)
    {
        var gateway = new global::SyriVia.Services.PagSeguro.PagSeguroGateway();
        // Only cancelar gets credentials, so it fails on the missing charge id rather than on
        // missing credentials.
        var pedido = new { CredenciaisPagSeguro = operacao == "cancelar" ? new { Token = "token" } : null };
        Func<Task<object>> chamada = operacao switch
        {
            "criar" => () => gateway.CriarPagamentoAsync(pedido, global::SyriVia.Models.Enums.PagamentoTipo.CREDIT_CARD),
            "consultar" => () => gateway.ConsultarPagamentoAsync(pedido, global::SyriVia.Models.Enums.PagamentoTipo.CREDIT_CARD),
            "cancelar" => () => gateway.CancelarPagamentoAsync(pedido, global::SyriVia.Models.Enums.PagamentoTipo.CREDIT_CARD),
            "notificacao" => () => gateway.ConsultarNotificacaoAsync(pedido, global::SyriVia.Models.Enums.PagamentoTipo.CREDIT_CARD),
            _ => () => gateway.ConsultarParcelamentoAsync(pedido, global::SyriVia.Models.Enums.PagamentoTipo.CREDIT_CARD)
        };

        // The error must be PSException, with its Code carrying the HTTP-style status.
        var erro = await Assert.ThrowsAsync<global::SyriVia.Services.PagSeguro.SDK.PSException>(chamada);

        Assert.Equal(codigo, erro.Code);
    }

    [Fact]
    public void Temporary_addition_is_recognized_by_its_reference_and_lasts_30_days_from_payment()
    {
        Assert.True(PlanAdditionService.IsPlanAdditionReference("planadd:" + Guid.NewGuid().ToString("D")));
        // A reference without the planadd: prefix is not an addition.
        Assert.False(PlanAdditionService.IsPlanAdditionReference("CRec10|55"));

        // Private static method reached by reflection; renaming it fails only at run time.
        var expiration = typeof(PlanAdditionService).GetMethod("CalculateExpiration", BindingFlags.NonPublic | BindingFlags.Static)!;
        // 10/03/2025 plus 30 days is 09/04/2025, with the time of day kept.
        Assert.Equal(new DateTime(2025, 4, 9, 14, 30, 0), expiration.Invoke(null, new object[] { new DateTime(2025, 3, 10, 14, 30, 0) }));
    }
}
