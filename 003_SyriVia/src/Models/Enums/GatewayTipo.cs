namespace SyriVia.Models.Enums
{
    /// <summary>
    /// Payment gateway providers, numbered from 0 in listed order.
    /// </summary>
    public enum GatewayTipo
    {
        PagSeguro = 0,
        MercadoPago = 1,
        Asaas = 2,
        TorveDor = 3,
        GalaxPay = 4
    }
}
