/*
 * Reports the outcome of a settlement attempt. It holds success and status-change flags, one flag
 * for each duplicate, skipped or repaired case, counts for grouped settlements, and the entities,
 * amount and date that were applied.
 */
using Newtonsoft.Json.Linq;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;
using System;

namespace SyriVia.Services.Payments
{
    using Boletos = SyriVia.Classes.AcessoDados.Financeiro.Boletos;
    public sealed class PaymentSettlementResult
    {
        public bool Success { get; set; }
        public bool DuplicateStatus { get; set; }
        public bool StatusChanged { get; set; }
        public bool PaymentConfirmed { get; set; }
        public string Message { get; set; }
        public JObject Payload { get; set; }

        public bool AppliedToNextInstallment { get; set; }
        public bool DuplicatePaymentWithoutTarget { get; set; }
        public bool AlreadyProcessedSameGatewayPayment { get; set; }
        public bool GatewayPaymentForAlreadySettledConta { get; set; }
        public bool RepeatedGatewayPaymentForAlreadySettledConta { get; set; }
        public bool IgnoredWithoutLocalTarget { get; set; }
        public bool SettledPaymentStatePreserved { get; set; }
        public bool PreviouslyConfirmedPaymentStateRepaired { get; set; }

        /// <summary>
        /// These default to false, zero and null until they are set.
        /// </summary>
        public bool GroupedSettlementApplied { get; set; }
        public int GroupedSettlementCount { get; set; }
        public int GroupedSettlementNormalizedCount { get; set; }
        public string GroupedSettlementMessage { get; set; }

        public ContasReceber MatchedConta { get; set; }
        public ContasReceber AppliedConta { get; set; }
        public Pessoas Pessoa { get; set; }
        public Empresas Empresa { get; set; }
        public Boletos Boleto { get; set; }
        /// <summary>
        /// Zero until set, while AppliedPaymentDate stays null until set.
        /// </summary>
        public decimal AppliedAmount { get; set; }
        public DateTime? AppliedPaymentDate { get; set; }

        /// <summary>
        /// True when any of these five flags is set. For example,
        /// AlreadyProcessedSameGatewayPayment alone makes it true. DuplicatePaymentWithoutTarget or
        /// GatewayPaymentForAlreadySettledConta on their own do not.
        /// </summary>
        public bool ShouldSkipGatewayAnalysisEmail =>
            IgnoredWithoutLocalTarget ||
            AlreadyProcessedSameGatewayPayment ||
            RepeatedGatewayPaymentForAlreadySettledConta ||
            SettledPaymentStatePreserved ||
            PreviouslyConfirmedPaymentStateRepaired;
    }
}
