namespace SyriVia.Services.Asaas.Requests
{
    /// <summary>
    /// Card typed in by the buyer, sent to Asaas only to charge or tokenize it.
    /// </summary>
    public class CreditCardData
    {
        public string HolderName { get; set; }
        public string Number { get; set; }
        public string ExpiryMonth { get; set; }
        public string ExpiryYear { get; set; }
        public string Ccv { get; set; }
    }

    /// <summary>
    /// Card holder data Asaas asks with a card; each blank field falls back to the customer's own.
    /// </summary>
    public class CreditCardHolderInfoData
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string CpfCnpj { get; set; }
        public string PostalCode { get; set; }
        public string AddressNumber { get; set; }
        public string AddressComplement { get; set; }
        public string Phone { get; set; }
        public string MobilePhone { get; set; }
    }
}
