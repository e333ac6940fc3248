/*
 * Maps a PagSeguro transaction XML document, rooted at the transaction element, onto typed
 * properties for XmlSerializer; each property reads the child element named in its attribute, and
 * paymentMethod is read as its own nested object.
 */
using System;
using System.Net.Http;

using System.Xml.Serialization;


namespace SyriVia.Services.GatewaysPagamentos.PagSeguro.Objetos.Charges
{
    [XmlRoot("transaction")]
    public class TransactionXml
    {
        [XmlElement("code")]
        public string Code { get; set; }

        [XmlElement("status")]
        public int Status { get; set; }

        [XmlElement("type")]
        public int Type { get; set; }

        [XmlElement("installmentCount")]
        public int InstallmentCount { get; set; }

        [XmlElement("paymentMethod")]
        public PaymentMethodXml PaymentMethod { get; set; }

        /// <summary>
        /// XmlSerializer parses these as culture-invariant decimals, so an amount written with a
        /// comma as decimal separator makes deserialization throw.
        /// </summary>
        [XmlElement("grossAmount")]
        public decimal GrossAmount { get; set; }

        [XmlElement("netAmount")]
        public decimal NetAmount { get; set; }

        [XmlElement("date")]
        public DateTime Date { get; set; }

        [XmlElement("lastEventDate")]
        public DateTime LastEventDate { get; set; }

        [XmlElement("itemCount")]
        public int ItemCount { get; set; }
    }
}
