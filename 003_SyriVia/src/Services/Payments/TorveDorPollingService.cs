/*
 * Polls every active TorveDor gateway for paid boleto charges within a date window, normalizes
 * each charge and hands paid ones to the settlement service, tallying the outcomes into one
 * FinanceiroEtapaResultado. ExecuteAsync pages through the gateway client for each gateway, and
 * EnumerateCharges reshapes each returned item into a Data wrapper before normalization.
 * EnumerateRootItems both feeds that reshaping and drives the page-stop check. Each gateway runs
 * inside its own try block, so an exception stops only that gateway. Both service fields are built
 * from the same user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco.Cadastros;
using SyriVia.Models.Enums;
using SyriVia.Services.TorveDor;
using SyriVia.Services.TorveDor.Requests;

namespace SyriVia.Services.Payments
{
    public class TorveDorPollingService
    {
        private readonly GatewayPagamentos _dtGatewayPagamentos;
        private readonly PaymentSettlementService _paymentSettlementService;

        /// <summary>
        /// When no user is passed, a fixed system user built from the Utils sync IDs is used, so
        /// the poll can run without a signed-in user.
        /// </summary>
        public TorveDorPollingService(UsuarioBO usuario = null)
        {
            var usuarioValido = usuario ?? new UsuarioBO
            {
                EmpresaID = Utils.SyncEmpresaID,
                UserID = Utils.SyncUserIDSistema,
                UserNome = "Console Financeiro TorveDor",
                Login = "financeiro.torvedor@empresa.example",
                IP = "127.0.0.1",
                Ativo = true,
                Confirmado = true
            };

            _dtGatewayPagamentos = new GatewayPagamentos(usuarioValido);
            _paymentSettlementService = new PaymentSettlementService(usuarioValido);
        }

        public async Task<FinanceiroEtapaResultado> ExecuteAsync(DateTime? dateFrom = null, DateTime? dateTo = null)
        {
            var result = new FinanceiroEtapaResultado
            {
                Etapa = "TorveDor"
            };

            // The default window runs from yesterday to today, both truncated to midnight. For
            // example, a call on day D with no arguments gives D-1 00:00 to D 00:00.
            var from = (dateFrom ?? DateTime.Today.AddDays(-1)).Date;
            var to = (dateTo ?? DateTime.Today).Date;

            // A null list is treated as empty, and null or inactive entries are dropped.
            var gateways = (_dtGatewayPagamentos.SelectListByTipoGlobal((int)GatewayTipo.TorveDor) ?? new List<Classes.AcessoDados.Cadastros.GatewayPagamentos>())
                .Where(item => item != null && item.Ativo)
                .ToList();

            // Returning here sets only the message and leaves every counter at zero.
            if (!gateways.Any())
            {
                result.Message = "Nenhum gateway TorveDor ativo encontrado.";
                return result;
            }

            var gatewayClient = new TorveDorGateway();

            foreach (var gateway in gateways)
            {
                try
                {
                    // Pages of up to 100 paid charges are requested until a page returns fewer
                    // than 100 items.
                    var page = 1;
                    // Charges from all pages are collected before any settlement runs. An
                    // exception while paging therefore discards that gateway's charges and counts
                    // as one failure.
                    var charges = new List<JObject>();

                    while (true)
                    {
                        // A response that is not a JObject becomes an empty JObject.
                        // EnumerateRootItems then yields that object itself, which gives a count
                        // of 1 and ends the loop.
                        var payload = await gatewayClient.ListarPagamentosAsync(new ListBilletsRequest
                        {
                            CredenciaisTorveDor = new CredentialsRequest
                            {
                                AccessToken = gateway.ApiKey ?? string.Empty,
                                Sandbox = gateway.Sandbox
                            },
                            DateFrom = from,
                            DateTo = to,
                            Status = "paid",
                            Page = page,
                            PageSize = 100
                        }) as JObject ?? new JObject();

                        charges.AddRange(EnumerateCharges(payload));

                        // The check counts raw root items, not wrapped charges. A page of exactly
                        // 100 items requests one more page, which may come back empty.
                        if (EnumerateRootItems(payload).Count() < 100)
                        {
                            break;
                        }

                        page++;
                    }

                    if (!charges.Any())
                    {
                        continue;
                    }

                    foreach (var charge in charges)
                    {
                        // The normalizer has the final say on payment, so a charge it rejects
                        // counts as Ignored even though the request asked for paid ones.
                        var status = PaymentStatusNormalizer.Normalize((int)GatewayTipo.TorveDor, PagamentoTipo.BOLETO, charge);

                        if (!status.PagamentoEfetuado)
                        {
                            result.Ignored++;
                            continue;
                        }

                        // The lookup reuses two values. Reference fills NumeroLancamento and, when
                        // it parses, BoletoGuid. ExternalId fills both GuidBoleto and
                        // PagamentoGatewayGuid.
                        var settlement = await _paymentSettlementService.ApplyAsync(new PaymentSettlementRequest
                        {
                            GatewayTipo = (int)GatewayTipo.TorveDor,
                            PaymentType = PagamentoTipo.BOLETO,
                            Source = PaymentProcessingSource.GatewayPolling,
                            Gateway = gateway,
                            Lookup = new PaymentSettlementLookup
                            {
                                BoletoGuid = TryParseGuid(status.Reference),
                                GuidBoleto = status.ExternalId,
                                NumeroLancamento = status.Reference,
                                PagamentoGatewayGuid = status.ExternalId
                            },
                            Status = status,
                            Payload = charge
                        });

                        // A successful settlement that is flagged to skip the analysis email, or
                        // that matched no conta or boleto, counts as Ignored and is not added to
                        // Settlements.
                        if (settlement.Success &&
                            (settlement.ShouldSkipGatewayAnalysisEmail || !HasLocalPaymentTarget(settlement)))
                        {
                            result.Ignored++;
                            continue;
                        }

                        // A settlement counts as Processed only when it succeeded, confirmed
                        // payment and is neither a duplicate status nor a duplicate without a
                        // target.
                        if (settlement.Success && settlement.PaymentConfirmed && !settlement.DuplicateStatus && !settlement.DuplicatePaymentWithoutTarget)
                        {
                            result.Processed++;
                            result.Settlements.Add(settlement);
                            continue;
                        }

                        // Any other successful outcome, such as a duplicate or an unconfirmed
                        // payment, is ignored but kept in Settlements for reporting.
                        if (settlement.Success)
                        {
                            result.Ignored++;
                            result.Settlements.Add(settlement);
                            continue;
                        }

                        // A failed settlement marks the whole result unsuccessful, and its message
                        // is recorded only when it is not blank.
                        result.Failed++;
                        result.Success = false;
                        result.Settlements.Add(settlement);
                        if (!string.IsNullOrWhiteSpace(settlement.Message))
                        {
                            result.Errors.Add(settlement.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception counts as a single failure for the gateway, whatever number of
                    // charges it had. Counts already added for that gateway's earlier charges are
                    // kept.
                    result.Failed++;
                    result.Errors.Add(ex.Message);
                    result.Success = false;
                }
            }

            // Any failure counted along the way leaves the final Success false.
            if (result.Failed > 0)
            {
                result.Success = false;
            }

            result.Message = $"TorveDor finalizado. Processados: {result.Processed}. Ignorados: {result.Ignored}. Falhas: {result.Failed}.";
            return result;
        }

        /// <summary>
        /// Yields one Data wrapper per root item, so the normalizer sees the same shape whatever
        /// the item looked like. Items that are not objects are skipped.
        /// </summary>
        private static IEnumerable<JObject> EnumerateCharges(JObject payload)
        {
            if (payload == null)
            {
                yield break;
            }

            foreach (var item in EnumerateRootItems(payload))
            {
                if (item is not JObject charge)
                {
                    continue;
                }

                // Payments is checked in both casings. An item that already carries payments is
                // wrapped whole. Otherwise a record is built from selected fields, with the item
                // itself as its single Payments entry.
                var payments = charge["Payments"] as JArray ?? charge["payments"] as JArray;
                if (payments != null && payments.Count > 0)
                {
                    yield return new JObject
                    {
                        ["Data"] = charge.DeepClone()
                    };

                    continue;
                }

                yield return new JObject
                {
                    ["Data"] = new JObject
                    {
                        ["Guid"] = charge["Guid"]?.DeepClone(),
                        ["Reference"] = charge["Reference"]?.DeepClone(),
                        ["Code"] = charge["Code"]?.DeepClone(),
                        ["Status"] = charge["Status"]?.DeepClone() ?? charge["status"]?.DeepClone(),
                        ["Payments"] = new JArray(charge.DeepClone())
                    }
                };
            }
        }

        /// <summary>
        /// When Data, or lowercase data, is an array, its elements are yielded. When it is an
        /// object, that object alone is yielded. In every other case the payload itself is yielded
        /// as one item.
        /// </summary>
        private static IEnumerable<JToken> EnumerateRootItems(JObject payload)
        {
            var data = payload["Data"] ?? payload["data"];
            if (data is JArray array)
            {
                foreach (var item in array)
                {
                    yield return item;
                }

                yield break;
            }

            if (data is JObject dataObject)
            {
                yield return dataObject;
                yield break;
            }

            if (payload != null)
            {
                yield return payload;
            }
        }

        /// <summary>
        /// Returns null for any value that does not parse as a Guid.
        /// </summary>
        private static Guid? TryParseGuid(string value)
        {
            return Guid.TryParse(value, out var guid)
                ? guid
                : null;
        }

        /// <summary>
        /// Returns true when the matched conta, the applied conta or the boleto has a positive ID.
        /// A null anywhere in a chain makes that comparison false, so a null settlement returns
        /// false.
        /// </summary>
        private static bool HasLocalPaymentTarget(PaymentSettlementResult settlement)
        {
            return settlement?.MatchedConta?.ContaReceberID > 0
                   || settlement?.AppliedConta?.ContaReceberID > 0
                   || settlement?.Boleto?.BoletoID > 0;
        }
    }
}
