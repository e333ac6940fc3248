namespace SyriVia.Services.GatewaysPagamentos.GalaxPay
{
    public class GalaxPayGateway { }
}
