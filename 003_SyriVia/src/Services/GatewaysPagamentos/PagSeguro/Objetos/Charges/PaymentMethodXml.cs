using System.Xml.Serialization;

namespace SyriVia.Services.GatewaysPagamentos.PagSeguro.Objetos.Charges
{
    /// <summary>
    /// The paymentMethod element of a legacy XML transaction: type (1 card, 2 boleto, ...) and the
    /// method's code.
    /// </summary>
    public class PaymentMethodXml
    {
        [XmlElement("type")]
        public int Type { get; set; }

        [XmlElement("code")]
        public int Code { get; set; }
    }
}
