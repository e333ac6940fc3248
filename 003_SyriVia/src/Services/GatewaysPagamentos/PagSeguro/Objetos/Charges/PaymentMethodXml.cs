namespace SyriVia.Services.GatewaysPagamentos.PagSeguro.Objetos.Charges
{
    public class PaymentMethodXml { }
}
