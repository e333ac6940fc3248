/*
 * Bundles the inputs for creating a payment: calling system name and notification URL, customer
 * and address, order items, credentials, the card token with holder name, an order reference, and
 * optional payment method, issuer, device and buyer-history fields. Clientes and ClientesEnderecos
 * are plain string holders for the customer and the address.
 */
using System;
using System.Collections.Generic;
using SyriVia.Services.PagSeguro.Objetos.Charges;

namespace SyriVia.Services.MercadoPago.Requests
{
    public class CreatePaymentRequest
    {
        public string NomeSistema { get; set; }

        public string UrlNotificacaoSistema { get; set; }

        public Clientes Cliente { get; set; }

        public ClientesEnderecos EnderecoCliente { get; set; }

        /// <summary>
        /// Defaults to 1, so a request that never sets it asks for a single installment.
        /// </summary>
        public int QuantidadeParcelas { get; set; } = 1;

        public List<Item> ItensPedido { get; set; }

        public CredentialsRequest CredenciaisMercadoPago { get; set; }

        public string CardToken { get; set; }
        public string NomeTitularCartao { get; set; }
        public string ReferenciaPedido { get; set; }
        public string PaymentMethodId { get; set; }
        public int? IssuerId { get; set; }
        public string CardBin { get; set; }
        public string DeviceId { get; set; }
        public string AuthenticationType { get; set; }
        /// <summary>
        /// Nullable so an unknown date or flag stays null rather than taking a default that would
        /// look like real data.
        /// </summary>
        public DateTime? RegistrationDate { get; set; }
        public bool? IsPrimeUser { get; set; }
        public bool? IsFirstPurchaseOnline { get; set; }
        public DateTime? LastPurchase { get; set; }
    }

    public class Clientes
    {
        public string NomeCompleto { get; set; }
        public string Email { get; set; }
        public string Documento { get; set; }
        public string Telefone { get; set; }
        public string Celular { get; set; }
    }

    public class ClientesEnderecos
    {
        public string Endereco { get; set; }
        public string Numero { get; set; }
        public string Complemento { get; set; }
        public string Bairro { get; set; }
        public string Cidade { get; set; }
        public string UF { get; set; }
        public string CEP { get; set; }
    }
}
