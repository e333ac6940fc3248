/*
 * Polls the Asaas API for paid boleto and PIX payments in a date window and sends each one either
 * to plan-addition handling or to receivable settlement, tallying every outcome on one
 * FinanceiroEtapaResultado. ExecuteAsync loads the active Asaas gateways and calls
 * ExecuteGatewayAsync for each one. That method pages through every billing type and paid status
 * pair and hands each payment object to ProcessPaymentAsync. One set of gateway-and-external-id
 * keys is shared across all gateways and pages of a run, so a payment returned by two status
 * queries is settled only once. Counters, settlements and errors on the result are changed in
 * place by each step.
 */
using Newtonsoft.Json.Linq;
using SyriVia.Classes.AcessoBanco.Cadastros;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Models.Enums;
using SyriVia.Services.Asaas;
using SyriVia.Services.Asaas.Requests;
using SyriVia.Services.PlanAdditions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UsuarioBO = SyriVia.BusinessObject.UsuarioBO;

namespace SyriVia.Services.Payments;

public class AsaasPollingService
{
    /// <summary>
    /// Each status is queried separately, so a payment reported under more than one of them is
    /// caught by the duplicate key check in ProcessPaymentAsync.
    /// </summary>
    private static readonly string[] PaidStatuses =
    {
        "RECEIVED",
        "CONFIRMED",
        "RECEIVED_IN_CASH",
        "DUNNING_RECEIVED"
    };

    /// <summary>
    /// ResolvePaymentType maps only these two values; a returned item with any other billingType is
    /// counted as ignored.
    /// </summary>
    private static readonly string[] BillingTypes = { "BOLETO", "PIX" };

    private readonly Classes.AcessoBanco.Cadastros.GatewayPagamentos _dtGatewayPagamentos;
    private readonly PaymentSettlementService _paymentSettlementService;
    private readonly PlanAdditionService _planAdditionService;

    /// <summary>
    /// With no user given, an internal system user is built from the Utils sync ids. The same user
    /// object is handed to all three dependencies, so they share one company and user context.
    /// </summary>
    public AsaasPollingService(UsuarioBO usuario = null)
    {
        var usuarioInterno = usuario ?? new UsuarioBO
        {
            EmpresaID = Utils.SyncEmpresaID,
            UserID = Utils.SyncUserIDSistema,
            UserNome = "Console Financeiro Asaas",
            Login = "financeiro.asaas@empresa.example",
            IP = "127.0.0.1",
            Ativo = true,
            Confirmado = true
        };

        _dtGatewayPagamentos = new Classes.AcessoBanco.Cadastros.GatewayPagamentos(usuarioInterno);
        _paymentSettlementService = new PaymentSettlementService(usuarioInterno);
        _planAdditionService = new PlanAdditionService(usuarioInterno);
    }

    public async Task<FinanceiroEtapaResultado> ExecuteAsync(DateTime? dateFrom = null, DateTime? dateTo = null)
    {
        var result = new FinanceiroEtapaResultado
        {
            Etapa = "Asaas"
        };

        // The default window is yesterday through today, both cut to midnight; e.g. a run on the
        // 10th with no arguments queries the 9th to the 10th.
        var from = (dateFrom ?? DateTime.Today.AddDays(-1)).Date;
        var to = (dateTo ?? DateTime.Today).Date;

        // A null list from the data layer is treated as empty, and null or inactive gateways are
        // dropped before the early exit check.
        var gateways = (_dtGatewayPagamentos.SelectListByTipoGlobal((int)GatewayTipo.Asaas) ??
                        new List<Classes.AcessoDados.Cadastros.GatewayPagamentos>())
            .Where(item => item != null && item.Ativo)
            .ToList();

        if (!gateways.Any())
        {
            result.Message = "Nenhum gateway Asaas ativo encontrado.";
            return result;
        }

        var gatewayClient = new AsaasGateway();
        // Comparison ignores case, so external ids that differ only in letter case count as the
        // same payment.
        var processedPayments = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var gateway in gateways)
        {
            // A failure on one gateway adds a single Failed count and does not stop the remaining
            // gateways. Counts that gateway already added before the exception stay in the totals.
            try
            {
                await ExecuteGatewayAsync(gatewayClient, gateway, from, to, processedPayments, result);
            }
            catch (Exception ex)
            {
                result.Failed++;
                result.Errors.Add($"Gateway {gateway.GatewayPagamentoID}: {ex.Message}");
                result.Success = false;
            }
        }

        // Makes sure Success ends false whenever any failure was counted.
        if (result.Failed > 0)
            result.Success = false;

        result.Message = $"Asaas finalizado. Processados: {result.Processed}. Ignorados: {result.Ignored}. Falhas: {result.Failed}.";
        return result;
    }

    private async Task ExecuteGatewayAsync(
        AsaasGateway gatewayClient,
        Classes.AcessoDados.Cadastros.GatewayPagamentos gateway,
        DateTime from,
        DateTime to,
        HashSet<string> processedPayments,
        FinanceiroEtapaResultado result)
    {
        // The nested loops issue one paged query per billing type and status pair, eight pairs per
        // gateway, each starting again at offset 0.
        foreach (var billingType in BillingTypes)
        {
            foreach (var status in PaidStatuses)
            {
                var offset = 0;

                while (true)
                {
                    var response = await gatewayClient.ListarPagamentosAsync(new ListPaymentsRequest
                    {
                        CredenciaisAsaas = CreateCredentials(gateway),
                        DateFrom = from,
                        DateTo = to,
                        Status = status,
                        BillingType = billingType,
                        Offset = offset,
                        Limit = 100
                    });

                    // A response that is not a JObject becomes an empty object, which yields no
                    // payments and ends paging for this pair.
                    JObject payload = response as JObject ?? new JObject();
                    var payments = EnumeratePayments(payload).ToList();

                    if (!payments.Any())
                        break;

                    foreach (var payment in payments)
                    {
                        await ProcessPaymentAsync(gateway, payment, processedPayments, result);
                    }

                    // Reads hasMore in either casing; when the flag is absent, a full page of 100
                    // is taken to mean more may follow.
                    var hasMore = payload["hasMore"]?.Value<bool?>()
                                  ?? payload["HasMore"]?.Value<bool?>()
                                  ?? payments.Count >= 100;

                    // A short page always stops paging, even if hasMore is true; e.g. 100 items
                    // with hasMore true move the offset to 100, while 57 items end the loop.
                    if (!hasMore || payments.Count < 100)
                        break;

                    offset += 100;
                }
            }
        }
    }

    private async Task ProcessPaymentAsync(
        Classes.AcessoDados.Cadastros.GatewayPagamentos gateway,
        JObject payment,
        HashSet<string> processedPayments,
        FinanceiroEtapaResultado result)
    {
        // Only BOLETO and PIX go on; any other billing type is ignored before the status is
        // normalized.
        var paymentType = ResolvePaymentType(payment["billingType"]?.ToString());
        if (!paymentType.HasValue)
        {
            result.Ignored++;
            return;
        }

        var normalizedStatus = PaymentStatusNormalizer.Normalize((int)GatewayTipo.Asaas, paymentType.Value, payment);

        // Plan-addition payments are tried first. When recognized, they are counted here and never
        // reach the paid check, the duplicate key or receivable settlement.
        var additionResult = await _planAdditionService.TryProcessPaymentAsync(payment, gateway);
        if (additionResult.Recognized)
        {
            if (additionResult.Success)
                result.Processed++;
            else
            {
                result.Failed++;
                result.Success = false;
                result.Errors.Add(additionResult.Message ?? "Falha ao processar adição temporária.");
            }

            return;
        }

        if (!normalizedStatus.PagamentoEfetuado)
        {
            result.Ignored++;
            return;
        }

        // The duplicate check applies only when an external id exists. The key joins the gateway
        // id and the external id, e.g. 5:pay_abc, so the same id under two gateways is kept apart.
        // Payments without an external id always go on to settlement.
        if (!string.IsNullOrWhiteSpace(normalizedStatus.ExternalId))
        {
            var key = $"{gateway.GatewayPagamentoID}:{normalizedStatus.ExternalId}";
            if (!processedPayments.Add(key))
            {
                result.Ignored++;
                return;
            }
        }

        // Boleto settlements are sent with no lookup, leaving matching to the settlement service
        // from the status and payload; PIX supplies the reference and the external id for
        // matching.
        var settlementResult = await _paymentSettlementService.ApplyAsync(new PaymentSettlementRequest
        {
            GatewayTipo = (int)GatewayTipo.Asaas,
            PaymentType = paymentType.Value,
            Source = PaymentProcessingSource.GatewayPolling,
            Gateway = gateway,
            Lookup = paymentType == PagamentoTipo.BOLETO
                ? null
                : new PaymentSettlementLookup
                {
                    NumeroLancamento = normalizedStatus.Reference,
                    PagamentoGatewayGuid = normalizedStatus.ExternalId
                },
            Status = normalizedStatus,
            Payload = payment
        });

        // Successful settlements flagged to skip the analysis email are counted as ignored and are
        // not added to Settlements.
        if (settlementResult.Success && settlementResult.ShouldSkipGatewayAnalysisEmail)
        {
            result.Ignored++;
            return;
        }

        // Counted as processed only when the settlement is confirmed and is neither kind of
        // duplicate; other successful outcomes fall through to ignored but are still recorded.
        if (settlementResult.Success &&
            settlementResult.PaymentConfirmed &&
            !settlementResult.DuplicateStatus &&
            !settlementResult.DuplicatePaymentWithoutTarget)
        {
            result.Processed++;
            result.Settlements.Add(settlementResult);
            return;
        }

        if (settlementResult.Success)
        {
            result.Ignored++;
            result.Settlements.Add(settlementResult);
            return;
        }

        // Failed settlements are kept for reporting, and their message, when present, is added to
        // Errors.
        result.Failed++;
        result.Success = false;
        result.Settlements.Add(settlementResult);
        if (!string.IsNullOrWhiteSpace(settlementResult.Message))
            result.Errors.Add(settlementResult.Message);
    }

    /// <summary>
    /// Accepts either data or Data as the array key. Non-object entries are skipped, and a missing
    /// array yields nothing.
    /// </summary>
    private static IEnumerable<JObject> EnumeratePayments(JObject payload)
    {
        var items = payload?["data"] as JArray ?? payload?["Data"] as JArray;
        if (items == null)
            yield break;

        foreach (var item in items.OfType<JObject>())
            yield return item;
    }

    /// <summary>
    /// Trims and upper-cases before matching, so " pix " maps to PIX; null becomes empty and maps
    /// to null.
    /// </summary>
    private static PagamentoTipo? ResolvePaymentType(string billingType)
    {
        return (billingType ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "BOLETO" => PagamentoTipo.BOLETO,
            "PIX" => PagamentoTipo.PIX,
            _ => null
        };
    }

    private static CredentialsRequest CreateCredentials(Classes.AcessoDados.Cadastros.GatewayPagamentos gateway)
    {
        return new CredentialsRequest
        {
            AccessToken = gateway.ApiKey ?? string.Empty,
            WebhookAuthToken = gateway.ApiSecret ?? string.Empty,
            Sandbox = gateway.Sandbox
        };
    }
}
