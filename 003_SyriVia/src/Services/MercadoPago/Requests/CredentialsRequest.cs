/*
 * Holds the Mercado Pago access token, public key and sandbox flag; token and flag match the
 * Endpoints constructor arguments.
 */
using SyriVia.Services.PagSeguro.Objetos.Charges;
using SyriVia.Services.GatewaysPagamentos.PagSeguro.Objetos.Charges;

namespace SyriVia.Services.MercadoPago.Requests
{
    public class CredentialsRequest 
    {
        public bool Sandbox { get; set; }

        public string AccessToken { get; set; }

        public string PublicKey { get; set; }
    }
}
