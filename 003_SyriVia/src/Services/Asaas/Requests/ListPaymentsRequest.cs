namespace SyriVia.Services.Asaas.Requests
{
    public class ListPaymentsRequest { }
}
