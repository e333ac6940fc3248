/*
 * Defines plain data classes whose snake_case property names mirror the JSON fields of a payment
 * API's order, charge and installment payloads, so a serializer can bind them by name without
 * attributes. They hold no logic. An Order nests customer, items, shipping and a list of Charge
 * objects, and also carries an error flag and an ErrorMessage list. Installment options take two
 * shapes: fixed per-brand classes under CreditCard, each with an installment_plans list, and
 * InstallmentsResponse, whose nested dictionaries key the same plan lists by strings.
 */
using System;
using System.Collections.Generic;

namespace SyriVia.Services.PagSeguro.Objetos.Charges
{
    public class Amex
    {
        public List<InstallmentPlan> installment_plans { get; set; }
    }

    public class Buyer
    {
        public Interest interest { get; set; }
    }

    public class Charge
    {
        public string reference_id { get; set; }
        public string description { get; set; }
        public Amount amount { get; set; }
        public PaymentMethod payment_method { get; set; }
        public List<string> notification_urls { get; set; }
        public string id { get; set; }
        public string status { get; set; }
        /// <summary>
        /// created_at is a non-nullable DateTime, so when the value is absent it holds
        /// DateTime.MinValue. paid_at is nullable and stays null in that case.
        /// </summary>
        public DateTime created_at { get; set; }
        public DateTime? paid_at { get; set; }
        public PaymentResponse payment_response { get; set; }
        public List<Link> links { get; set; }
    }

    public class CreditCard
    {
        public Mastercard mastercard { get; set; }
        public Visa visa { get; set; }
        public Elo elo { get; set; }
        public Hipercard hipercard { get; set; }
        public Amex amex { get; set; }
        public Diners diners { get; set; }
    }

    public class Diners
    {
        public List<InstallmentPlan> installment_plans { get; set; }
    }

    public class Elo
    {
        public List<InstallmentPlan> installment_plans { get; set; }
    }

    public class ErrorMessage
    {
        public string code { get; set; }
        public string error { get; set; }
        public string description { get; set; }

        public string parameter_name { get; set; }

        /// <summary>
        /// The @ only marks a verbatim identifier, so the property's name is plain field and it
        /// binds to a field key.
        /// </summary>
        public string @field { get; set; }
    }

    public class Fees
    {
        public Buyer buyer { get; set; }
    }

    public class Hipercard
    {
        public List<InstallmentPlan> installment_plans { get; set; }
    }

    public class Holder
    {
        public string name { get; set; }
        public string tax_id { get; set; }
    }

    public class InstallmentPlan
    {
        public int installments { get; set; }
        public int installment_value { get; set; }
        public bool interest_free { get; set; }
        public Amount amount { get; set; }
    }

    public class InstallmentsResponse
    {
        /// <summary>
        /// Two levels of string keys each lead to a CardBrandInstallments entry. Unlike the six
        /// fixed brand properties on CreditCard, any key present in the payload is kept here.
        /// </summary>
        public Dictionary<string, Dictionary<string, CardBrandInstallments>> payment_methods { get; set; }
    }
    public class CardBrandInstallments
    {
        public List<InstallmentPlan> installment_plans { get; set; }
    }

    public class Interest
    {
        public int total { get; set; }
        public int installments { get; set; }
    }

    public class Mastercard
    {
        public List<InstallmentPlan> installment_plans { get; set; }
    }

    public class Order
    {
        public string reference_id { get; set; }
        public Customer customer { get; set; }
        public List<Item> items { get; set; }
        public Shipping shipping { get; set; }
        public List<string> notification_urls { get; set; }
        public List<Charge> charges { get; set; }
        public string id { get; set; }
        public DateTime created_at { get; set; }
        public List<Link> links { get; set; }
        public bool error { get; set; }
        public List<ErrorMessage> error_messages { get; set; }
    }

    public class PaymentMethods
    {
        public CreditCard credit_card { get; set; }
    }

    public class Shipping
    {
        public Address address { get; set; }
    }

    public class Visa
    {
        public List<InstallmentPlan> installment_plans { get; set; }
    }
}
