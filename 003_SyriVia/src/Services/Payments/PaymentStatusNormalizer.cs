/*
 * Turns a webhook or query payload from one of several payment gateways into a single
 * PaymentSettlementStatus. Normalize picks a gateway-specific method from the numeric gateway
 * type, and for PagSeguro also from the payment type. Each method maps the gateway's raw status
 * onto the shared internal codes: 0 unknown, 1 awaiting payment, 2 paid, 4 in analysis, 5 in
 * dispute, 6 refunded, 7 cancelled. It then derives the CompraValidada and PagamentoEfetuado flags
 * from that code and pulls ids, dates, amounts and links from whichever field names the payload
 * carries. The small parse helpers at the end turn missing or malformed text into null instead of
 * throwing.
 */
using Newtonsoft.Json.Linq;
using SyriVia.Models.Enums;
using System;
using System.Globalization;
using System.Linq;

namespace SyriVia.Services.Payments
{
    public static class PaymentStatusNormalizer
    {
        /// <summary>
        /// Entry point. gatewayTipo is compared against GatewayTipo values cast to int, so an int
        /// with no matching case falls to the default branch. paymentType matters only for
        /// PagSeguro.
        /// </summary>
        public static PaymentSettlementStatus Normalize(int gatewayTipo, PagamentoTipo paymentType, JObject payload)
        {
            // A null payload gets code 0 with both flags false and no RawStatus, so callers always
            // receive an object and never null.
            if (payload == null)
            {
                return new PaymentSettlementStatus
                {
                    StatusInterno = 0,
                    StatusMensagem = "Payload vazio.",
                    CompraValidada = false,
                    PagamentoEfetuado = false
                };
            }

            switch (gatewayTipo)
            {
                case (int)GatewayTipo.Asaas:
                    return NormalizeAsaasStatus(payload);
                case (int)GatewayTipo.PagSeguro:
                    return paymentType == PagamentoTipo.PIX
                        ? NormalizePagSeguroPixStatus(payload)
                        : NormalizePagSeguroChargeStatus(payload);
                case (int)GatewayTipo.MercadoPago:
                    return NormalizeMercadoPagoStatus(payload);
                case (int)GatewayTipo.TorveDor:
                    return NormalizeTorveDorStatus(payload);
                case (int)GatewayTipo.GalaxPay:
                    return NormalizeGalaxPayStatus(payload);
                // An unsupported gateway still keeps the payload's "status" text in RawStatus, so
                // the original value can be inspected even though nothing is mapped.
                default:
                    return new PaymentSettlementStatus
                    {
                        StatusInterno = 0,
                        StatusMensagem = "Status desconhecido",
                        CompraValidada = false,
                        PagamentoEfetuado = false,
                        RawStatus = payload["status"]?.ToString()
                    };
            }
        }

        /// <summary>
        /// The status mapping is delegated to AsaasErrosHelper.ObterStatusInterno, which returns
        /// the code, message and both flags as a tuple. Only field extraction happens here.
        /// </summary>
        private static PaymentSettlementStatus NormalizeAsaasStatus(JObject payload)
        {
            var (statusInterno, mensagem, compraValidada, pagamentoEfetuado) =
                Asaas.AsaasErrosHelper.ObterStatusInterno(payload["status"]?.ToString());

            var status = new PaymentSettlementStatus
            {
                StatusInterno = statusInterno,
                StatusMensagem = mensagem,
                CompraValidada = compraValidada,
                PagamentoEfetuado = pagamentoEfetuado,
                RawStatus = payload["status"]?.ToString(),
                ExternalId = payload["id"]?.ToString(),
                Reference = payload["externalReference"]?.ToString(),
                PaymentDate = ParseDate(payload["paymentDate"]?.ToString())
                             ?? ParseDate(payload["clientPaymentDate"]?.ToString())
                             ?? ParseDate(payload["confirmedDate"]?.ToString()),
                PaidAmount = payload["value"]?.Value<decimal?>(),
                PaymentLink = payload["invoiceUrl"]?.ToString() ?? payload["bankSlipUrl"]?.ToString(),
                BoletoLine = payload["identificationField"]?.ToString()
                             ?? payload["boleto"]?["identificationField"]?.ToString()
            };

            return status;
        }

        /// <summary>
        /// Handles the numeric PagSeguro charge status. "Status" is tried before "status", and a
        /// status that is missing or not an integer becomes 0, which ends in the unknown branch.
        /// </summary>
        private static PaymentSettlementStatus NormalizePagSeguroChargeStatus(JObject payload)
        {
            var statusCode = ParseInt(payload["Status"]?.ToString()) ??
                             ParseInt(payload["status"]?.ToString()) ?? 0;

            var statusMensagem = statusCode switch
            {
                1 => "Aguardando pagamento",
                2 => "Em analise",
                3 => "Paga",
                4 => "Paga",
                5 => "Em disputa",
                6 => "Devolvida",
                7 => "Cancelada",
                _ => "Status desconhecido"
            };

            // Gateway codes are renumbered onto internal codes. For example, 2 (in analysis)
            // becomes 4, and both 3 and 4 become 2 (paid). Codes 1 to 5 count as a validated
            // purchase, and only 3 and 4 count as paid.
            var status = new PaymentSettlementStatus
            {
                StatusInterno = statusCode switch
                {
                    1 => 1,
                    2 => 4,
                    3 => 2,
                    4 => 2,
                    5 => 5,
                    6 => 6,
                    7 => 7,
                    _ => 0
                },
                StatusMensagem = statusMensagem,
                CompraValidada = statusCode is 1 or 2 or 3 or 4 or 5,
                PagamentoEfetuado = statusCode is 3 or 4,
                RawStatus = statusCode.ToString(CultureInfo.InvariantCulture),
                ExternalId = payload["Code"]?.ToString() ?? payload["code"]?.ToString(),
                PaymentDate = payload["LastEventDate"]?.Value<DateTime?>()
                               ?? payload["Date"]?.Value<DateTime?>(),
                PaidAmount = payload["GrossAmount"]?.Value<decimal?>()
            };

            return status;
        }

        /// <summary>
        /// Handles PIX charges, whose status is an upper-case word. The status is trimmed and
        /// upper-cased before matching, so " concluida " still matches "CONCLUIDA".
        /// </summary>
        private static PaymentSettlementStatus NormalizePagSeguroPixStatus(JObject payload)
        {
            var rawStatus = (payload["status"]?.ToString() ?? string.Empty).Trim().ToUpperInvariant();
            // The "pix" array lists received transfers. It is only recognised when it is a real
            // JArray, and it counts only when it has at least one entry.
            var pix = payload["pix"] as JArray;
            var hasPix = pix != null && pix.Count > 0;
            // An unrecognised status with a non-empty pix array is treated as paid. For example,
            // status "X" with one pix entry gives code 2 and PagamentoEfetuado true, while "X"
            // with no entries gives 0.
            var statusInterno = rawStatus switch
            {
                "ATIVA" => 1,
                "CONCLUIDA" => 2,
                "EM_PROCESSAMENTO" => 4,
                "REMOVIDA_PELO_USUARIO_RECEBEDOR" => 7,
                "REMOVIDA_PELO_PSP" => 7,
                _ when hasPix => 2,
                _ => 0
            };

            var statusMensagem = statusInterno switch
            {
                1 => "Aguardando pagamento",
                2 => "Paga",
                4 => "Em analise",
                7 => "Cancelada",
                _ => "Status desconhecido"
            };

            DateTime? paymentDate = null;
            // The payment date comes from the "horario" of the first transfer, and only when
            // transfers exist.
            if (hasPix)
            {
                paymentDate = ParseDate(pix.FirstOrDefault()?["horario"]?.ToString());
            }

            var status = new PaymentSettlementStatus
            {
                StatusInterno = statusInterno,
                StatusMensagem = statusMensagem,
                CompraValidada = statusInterno is 1 or 2 or 4,
                PagamentoEfetuado = statusInterno == 2,
                RawStatus = rawStatus,
                ExternalId = payload["txid"]?.ToString() ?? payload["txId"]?.ToString(),
                PaymentDate = paymentDate,
                PaidAmount = ParseDecimal(payload["valor"]?["original"]?.ToString()),
                PaymentLink = payload["location"]?.ToString()
            };

            return status;
        }

        /// <summary>
        /// Handles the MercadoPago payment status. It is lower-cased before matching, and
        /// "refunded"/"charged_back" and "cancelled"/"rejected" each collapse onto one internal
        /// code.
        /// </summary>
        private static PaymentSettlementStatus NormalizeMercadoPagoStatus(JObject payload)
        {
            var rawStatus = (payload["status"]?.ToString() ?? string.Empty).Trim().ToLowerInvariant();
            var statusInterno = rawStatus switch
            {
                "pending" => 1,
                "authorized" => 4,
                "in_process" => 4,
                "in_mediation" => 5,
                "approved" => 2,
                "refunded" => 6,
                "charged_back" => 6,
                "cancelled" => 7,
                "rejected" => 7,
                _ => 0
            };

            var statusMensagem = statusInterno switch
            {
                1 => "Aguardando pagamento",
                2 => "Paga",
                4 => "Em analise",
                5 => "Em disputa",
                6 => "Devolvida",
                7 => "Cancelada",
                _ => "Status desconhecido"
            };

            // status_detail, when present, is appended to the message. For example, "approved"
            // with detail "accredited" gives "Paga - accredited".
            var statusDetail = payload["status_detail"]?.ToString();

            var status = new PaymentSettlementStatus
            {
                StatusInterno = statusInterno,
                StatusMensagem = string.IsNullOrWhiteSpace(statusDetail)
                    ? statusMensagem
                    : $"{statusMensagem} - {statusDetail}",
                CompraValidada = statusInterno is 1 or 2 or 4 or 5,
                PagamentoEfetuado = statusInterno == 2,
                RawStatus = rawStatus,
                ExternalId = payload["id"]?.ToString(),
                Reference = payload["external_reference"]?.ToString(),
                PaymentDate = payload["date_approved"]?.Value<DateTime?>(),
                PaidAmount = payload["transaction_amount"]?.Value<decimal?>(),
                PaymentLink = payload["point_of_interaction"]?["transaction_data"]?["ticket_url"]?.ToString()
            };

            return status;
        }

        /// <summary>
        /// The TorveDor payload may wrap the payment at different depths. SelectToken paths are
        /// case-sensitive, so both casings are tried. The first payment of a list is preferred,
        /// then a Data object, then the payload itself.
        /// </summary>
        private static PaymentSettlementStatus NormalizeTorveDorStatus(JObject payload)
        {
            var data = payload.SelectToken("Data.Payments[0]")
                       ?? payload.SelectToken("data.payments[0]")
                       ?? payload.SelectToken("Payments[0]")
                       ?? payload.SelectToken("payments[0]")
                       ?? payload.SelectToken("Data")
                       ?? payload.SelectToken("data")
                       ?? payload;

            // The status is looked up on the selected node first and then on the root, so a
            // root-level status still counts when the nested node has none.
            var rawStatus = (data["Status"]?.ToString()
                             ?? data["status"]?.ToString()
                             ?? payload["Status"]?.ToString()
                             ?? payload["status"]?.ToString()
                             ?? string.Empty)
                .Trim()
                .ToLowerInvariant();

            // Several English and Portuguese words share one code. For example, "pago", "settled"
            // and "liquidated" all give 2.
            var statusInterno = rawStatus switch
            {
                "paid" => 2,
                "pago" => 2,
                "paga" => 2,
                "received" => 2,
                "settled" => 2,
                "liquidated" => 2,
                "open" => 1,
                "pending" => 1,
                "created" => 1,
                "processing" => 4,
                "analysis" => 4,
                "cancelled" => 7,
                "canceled" => 7,
                "expired" => 7,
                "rejected" => 7,
                _ => 0
            };

            var statusMensagem = statusInterno switch
            {
                1 => "Aguardando pagamento",
                2 => "Paga",
                4 => "Em analise",
                7 => "Cancelada",
                _ => "Status desconhecido"
            };

            var status = new PaymentSettlementStatus
            {
                StatusInterno = statusInterno,
                StatusMensagem = statusMensagem,
                CompraValidada = statusInterno is 1 or 2 or 4,
                PagamentoEfetuado = statusInterno == 2,
                RawStatus = rawStatus,
                ExternalId = data["Guid"]?.ToString() ?? payload["Guid"]?.ToString(),
                Reference = payload["Reference"]?.ToString() ?? payload["reference"]?.ToString() ?? payload["Code"]?.ToString(),
                PaymentDate = ParseDate(data["PaidDate"]?.ToString())
                             ?? ParseDate(data["PaymentDate"]?.ToString())
                             ?? ParseDate(payload["PaidDate"]?.ToString()),
                PaidAmount = data["AmountPaid"]?.Value<decimal?>()
                              ?? data["amountPaid"]?.Value<decimal?>()
                              ?? data["TotalAmount"]?.Value<decimal?>()
                              ?? payload["AmountPaid"]?.Value<decimal?>(),
                PaymentLink = data["Link"]?.ToString() ?? data["LinkBillings"]?.ToString(),
                BoletoLine = data["PayNumber"]?.ToString()
                              ?? data["BarcodeNumber"]?.ToString()
                              ?? payload["PayNumber"]?.ToString()
            };

            return status;
        }

        /// <summary>
        /// Handles the GalaxPay status. RawStatus keeps the original casing, and only the copy used
        /// for matching is lower-cased.
        /// </summary>
        private static PaymentSettlementStatus NormalizeGalaxPayStatus(JObject payload)
        {
            var rawStatus = (payload["status"]?.ToString() ?? string.Empty).Trim();
            var comparable = rawStatus.ToLowerInvariant();
            var statusInterno = comparable switch
            {
                "paidboleto" => 2,
                "payedboleto" => 2,
                "paidpix" => 2,
                "active" => 1,
                "open" => 1,
                "pending" => 1,
                "waiting" => 1,
                "processing" => 4,
                "canceled" => 7,
                "cancelled" => 7,
                "expired" => 7,
                "refused" => 7,
                _ => 0
            };

            var paidAmount = payload["value"]?.Value<decimal?>();
            if (paidAmount.HasValue && paidAmount.Value > 100m)
            {
                paidAmount /= 100m;
            }

            // For an unrecognised status the gateway's own statusDescription is used as the
            // message when present, instead of the generic text.
            var statusMensagem = statusInterno switch
            {
                1 => "Aguardando pagamento",
                2 => "Paga",
                4 => "Em analise",
                7 => "Cancelada",
                _ => payload["statusDescription"]?.ToString() ?? "Status desconhecido"
            };

            var status = new PaymentSettlementStatus
            {
                StatusInterno = statusInterno,
                StatusMensagem = statusMensagem,
                CompraValidada = statusInterno is 1 or 2 or 4,
                PagamentoEfetuado = statusInterno == 2,
                RawStatus = rawStatus,
                ExternalId = payload["chargeGalaxPayId"]?.ToString()
                             ?? payload["Charge"]?["galaxPayId"]?.ToString()
                             ?? payload["galaxPayId"]?.ToString(),
                Reference = payload["chargeMyId"]?.ToString()
                            ?? payload["Charge"]?["myId"]?.ToString()
                            ?? payload["myId"]?.ToString(),
                PaymentDate = ParseDate(payload["payday"]?.ToString()) ?? ParseDate(payload["paydayDate"]?.ToString()),
                PaidAmount = paidAmount,
                PaymentLink = payload["Charge"]?["paymentLink"]?.ToString(),
                BoletoLine = payload["Boleto"]?["bankLine"]?.ToString()
            };

            return status;
        }

        /// <summary>
        /// Date parsing is delegated to PaymentDateParser so that every gateway method shares the
        /// same handling of date text.
        /// </summary>
        private static DateTime? ParseDate(string value)
        {
            return PaymentDateParser.Parse(value);
        }

        /// <summary>
        /// Uses invariant culture with NumberStyles.Integer, which allows surrounding whitespace
        /// and a leading sign but no decimals or separators. For example, " 3 " gives 3, while
        /// "3.0" or null give null.
        /// </summary>
        private static int? ParseInt(string value)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;
        }

        /// <summary>
        /// NumberStyles.Any with invariant culture accepts "." as the decimal point and "," as the
        /// thousands separator. For example, "1,234.50" gives 1234.50. Blank text returns null
        /// before parsing is attempted.
        /// </summary>
        private static decimal? ParseDecimal(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;
        }
    }
}
