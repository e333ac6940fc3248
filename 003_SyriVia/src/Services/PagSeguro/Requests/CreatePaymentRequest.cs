/*
 * Gathers what one charge needs: system name and notification URL, customer and address, items,
 * credentials, encrypted card and holder name, installment data and order references. The address
 * type is aliased from the MercadoPago requests namespace. Defaults give one installment, no item
 * list and the reference "tickets".
 */
using SyriVia.Services.PagSeguro.Objetos.Charges;
using System.Collections.Generic;
using ClientesEnderecos = SyriVia.Services.MercadoPago.Requests.ClientesEnderecos;

namespace SyriVia.Services.PagSeguro.Requests
{
    public class CreatePaymentRequest
    {
        public string NomeSistema { get; set; }
        public string UrlNotificacaoSistema { get; set; }
        public Clientes Cliente { get; set; }
        public ClientesEnderecos EnderecoCliente { get; set; }
        public List<Item> ItensPedido { get; set; } = null;
        public CredentialsRequest CredenciaisPagSeguro { get; set; }
        public string CartaoCriptografado { get; set; }
        public string NomeTitularCartao { get; set; }
        public int QuantidadeParcelas { get; set; } = 1;
        /// <summary>
        /// Interest figures are strings, empty by default, unlike the integer installment count.
        /// </summary>
        public string ParcelasComJuros { get; set; } = "";
        public string ValorTotalJuros { get; set; } = "";
        public string ReferenciaPedido { get; set; }
        public string ReferenciaPedidoPadrao { get; set; } = "tickets";
    }
}
