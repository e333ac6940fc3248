/*
 * Input for creating an Asaas charge. The customer and address reuse MercadoPago request types
 * through aliases, and Item comes from the PagSeguro charges namespace.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SyriVia.Services.PagSeguro.Objetos.Charges;
using Clientes = SyriVia.Services.MercadoPago.Requests.Clientes;
using ClientesEnderecos = SyriVia.Services.MercadoPago.Requests.ClientesEnderecos;

namespace SyriVia.Services.Asaas.Requests
{
    public class CreatePaymentRequest
    {
        public string NomeSistema { get; set; } = string.Empty;
        public string UrlNotificacaoSistema { get; set; } = string.Empty;
        public Clientes Cliente { get; set; }
        public ClientesEnderecos EnderecoCliente { get; set; }
        public List<Item> ItensPedido { get; set; } = new List<Item>();
        public string ReferenciaPedido { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 1, so a request that never sets it asks for a single payment.
        /// </summary>
        public int QuantidadeParcelas { get; set; } = 1;
        public CredentialsRequest CredenciaisAsaas { get; set; }
        public string CustomerIdAsaas { get; set; }
        /// <summary>
        /// Card data can be given as an existing token here or as raw CreditCard plus
        /// CreditCardHolderInfo below.
        /// </summary>
        public string CreditCardToken { get; set; }
        public CreditCardData CreditCard { get; set; }
        public CreditCardHolderInfoData CreditCardHolderInfo { get; set; }
        public string CardBrand { get; set; }
        public string RemoteIp { get; set; }
        public DateTime? DataVencimento { get; set; }
        /// <summary>
        /// Nullable, so leaving it unset is distinguishable from an explicit value.
        /// </summary>
        public int? PixExpirationSeconds { get; set; }
    }
}
