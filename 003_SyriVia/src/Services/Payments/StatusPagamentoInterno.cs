namespace SyriVia.Services.Payments;

/// <summary>
/// Internal payment status codes of PaymentSettlementStatus.StatusInterno, as PaymentStatusNormalizer
/// assigns them: 2 is a confirmed payment.
/// </summary>
public enum StatusPagamentoInterno
{
    PagamentoConfirmado = 2
}
