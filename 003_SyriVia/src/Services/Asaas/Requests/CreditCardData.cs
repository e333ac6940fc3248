namespace SyriVia.Services.Asaas.Requests
{
    public class CreditCardData { }
    public class CreditCardHolderInfoData { }
}
