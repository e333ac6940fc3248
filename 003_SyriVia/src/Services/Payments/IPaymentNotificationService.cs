/*
 * Contract for payment notifications. One method processes an incoming notification envelope. The
 * other reconciles a known payment against its receivable, person, company, gateway, payment type
 * and raw JSON payload, tagged with the source that triggered it.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SyriVia.Services.Payments;

public interface IPaymentNotificationService
{
    Task<PaymentNotificationProcessResult> ProcessNotificationAsync(PaymentNotificationEnvelope envelope);
    Task<PaymentReconciliationResult> ReconcileKnownPaymentAsync(SyriVia.Classes.AcessoDados.Financeiro.ContasReceber conta, SyriVia.Classes.AcessoDados.Cadastros.Pessoas pessoa, SyriVia.Classes.AcessoDados.Cadastros.Empresas empresa, SyriVia.Classes.AcessoDados.Cadastros.GatewayPagamentos gateway, SyriVia.Models.Enums.PagamentoTipo paymentType, JObject payload, PaymentProcessingSource source);
}

public enum PaymentNotificationKind
{
    Charge,
    Pix,
    Boleto
}

public enum PaymentProcessingSource
{
    Webhook,
    CheckoutInitial,
    BillingInitial,
    BankReturn,
    GatewayPolling,
    RecurringBilling,
    /// <summary>
    /// Values come from member position, so Unknown is 6 and BackgroundServicePolling is 7;
    /// reordering members would change these numbers.
    /// </summary>
    Unknown,
    BackgroundServicePolling
}
