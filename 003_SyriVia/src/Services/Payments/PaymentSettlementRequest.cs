/*
 * Defines the input for settling a gateway payment against a receivable: lookup keys for finding
 * the local record, the status the gateway reported, the raw payload and envelope, and slots for
 * the matched entities. Lookup and Status start as empty instances, so callers can set their
 * fields without first checking for null.
 */
using Newtonsoft.Json.Linq;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Models.Enums;
using System;

namespace SyriVia.Services.Payments
{
    using Boletos = SyriVia.Classes.AcessoDados.Financeiro.Boletos;
    /// <summary>
    /// Alternative identifiers for the local receivable or boleto; each is nullable and may be left
    /// unset.
    /// </summary>
    public sealed class PaymentSettlementLookup
    {
        public int? ContaReceberId { get; set; }
        public Guid? BoletoGuid { get; set; }
        public string PagamentoGatewayGuid { get; set; }
        public string GuidBoleto { get; set; }
        public string NumeroLancamento { get; set; }
    }

    /// <summary>
    /// Holds the internal status code next to the gateway's raw status string, plus payment details
    /// such as date, amount and link when they are known.
    /// </summary>
    public sealed class PaymentSettlementStatus
    {
        public int StatusInterno { get; set; }
        public string StatusMensagem { get; set; }
        public bool CompraValidada { get; set; }
        public bool PagamentoEfetuado { get; set; }
        public string RawStatus { get; set; }
        public string ExternalId { get; set; }
        public string Reference { get; set; }
        public DateTime? PaymentDate { get; set; }
        public decimal? PaidAmount { get; set; }
        public string PaymentLink { get; set; }
        public string BoletoLine { get; set; }
    }

    public sealed class PaymentSettlementRequest
    {
        public int GatewayTipo { get; set; }
        public PagamentoTipo PaymentType { get; set; }
        public PaymentSettlementLookup Lookup { get; set; } = new PaymentSettlementLookup();
        public PaymentSettlementStatus Status { get; set; } = new PaymentSettlementStatus();
        public PaymentProcessingSource Source { get; set; }
        public JObject Payload { get; set; }
        public PaymentNotificationEnvelope Envelope { get; set; }
        public GatewayPagamentos Gateway { get; set; }
        /// <summary>
        /// These entity slots start null until assigned.
        /// </summary>
        public ContasReceber MatchedConta { get; set; }
        public Boletos Boleto { get; set; }
        public Pessoas Pessoa { get; set; }
        public Empresas Empresa { get; set; }
        /// <summary>
        /// Enabled unless a caller turns it off.
        /// </summary>
        public bool EnableDuplicateSettlement { get; set; } = true;
    }
}
