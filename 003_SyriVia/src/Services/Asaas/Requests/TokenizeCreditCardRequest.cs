/*
 * Input for card tokenization: an Asaas customer id, customer and address data (aliased
 * MercadoPago request types), card and holder data, the caller's IP and credentials.
 */
using Newtonsoft.Json;
using Clientes = SyriVia.Services.MercadoPago.Requests.Clientes;
using ClientesEnderecos = SyriVia.Services.MercadoPago.Requests.ClientesEnderecos;

namespace SyriVia.Services.Asaas.Requests
{
    public class TokenizeCreditCardRequest
    {
        public string CustomerIdAsaas { get; set; }
        public string RemoteIp { get; set; }
        public Clientes Cliente { get; set; }
        public ClientesEnderecos EnderecoCliente { get; set; }
        public CreditCardData CreditCard { get; set; }
        public CreditCardHolderInfoData CreditCardHolderInfo { get; set; }
        public CredentialsRequest CredenciaisAsaas { get; set; }
    }
}
