namespace SyriVia.Services.GatewaysPagamentos.GalaxPay.Requests
{
    public class ListTransactionsRequest { }
    public class CredentialsRequest { }
}
