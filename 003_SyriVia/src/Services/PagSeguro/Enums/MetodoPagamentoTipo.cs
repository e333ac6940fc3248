/*
 * Payment method kinds, named in upper case: credit card, debit card, boleto.
 */
namespace SyriVia.Services.PagSeguro.Enums;

public enum MetodoPagamentoTipo
{
    CREDIT_CARD,
    DEBIT_CARD,
    BOLETO
}
