using System;
using System.Collections.Generic;

namespace SyriVia.Services.PagSeguro.Objetos.Charges
{
    /// <summary>
    /// Pieces of the PagSeguro orders/charges JSON (snake_case as the API names them). Money fields are
    /// in cents. Item is also the order line the Asaas and Mercado Pago gateways receive.
    /// </summary>
    public class Item
    {
        public string reference_id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public int quantity { get; set; }
        public int unit_amount { get; set; }
        public string category_id { get; set; }
        public DateTime? event_date { get; set; }
    }

    public class Amount
    {
        public int value { get; set; }
        public string currency { get; set; }
        public Fees fees { get; set; }
        public Summary summary { get; set; }
    }

    /// <summary>Totals of a charge: charged, paid and refunded.</summary>
    public class Summary
    {
        public int total { get; set; }
        public int paid { get; set; }
        public int refunded { get; set; }
    }

    public class Customer
    {
        public string name { get; set; }
        public string email { get; set; }
        public string tax_id { get; set; }
        public List<Phone> phones { get; set; }
    }

    public class Phone
    {
        public string country { get; set; }
        public string area { get; set; }
        public string number { get; set; }
        public string type { get; set; }
    }

    public class Address
    {
        public string street { get; set; }
        public string number { get; set; }
        public string complement { get; set; }
        public string locality { get; set; }
        public string city { get; set; }
        public string region_code { get; set; }
        public string country { get; set; }
        public string postal_code { get; set; }
    }

    public class PaymentMethod
    {
        public string type { get; set; }
        public int installments { get; set; }
        public bool capture { get; set; }
        public Card card { get; set; }
        public string soft_descriptor { get; set; }
        public Holder holder { get; set; }
    }

    /// <summary>Card sent encrypted by the PagSeguro browser library; store keeps it tokenized.</summary>
    public class Card
    {
        public string encrypted { get; set; }
        public bool store { get; set; }
    }

    /// <summary>The acquirer's answer to a charge.</summary>
    public class PaymentResponse
    {
        public string code { get; set; }
        public string message { get; set; }
        public string reference { get; set; }
    }

    public class Link
    {
        public string rel { get; set; }
        public string href { get; set; }
        public string media { get; set; }
        public string type { get; set; }
    }
}
