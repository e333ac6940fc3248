namespace SyriVia.Services.Asaas.Objetos
{
    public class AsaasCustomerResponse { }
}
