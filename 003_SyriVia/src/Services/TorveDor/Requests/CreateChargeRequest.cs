/*
 * Describes a new charge: amount and due date, optional late and discount terms, notification
 * settings, and the payer's identity and address.
 */
namespace SyriVia.Services.TorveDor.Requests
{
    public class CreateChargeRequest
    {
        public CredentialsRequest? CredenciaisTorveDor { get; set; }
        public decimal Amount { get; set; }
        public DateTime DueDate { get; set; }
        /// <summary>
        /// These nullable terms stay null when not set, which keeps "no value" distinct from zero.
        /// </summary>
        public int? MaxOverdueDays { get; set; }
        public decimal? Fine { get; set; }
        public decimal? Interest { get; set; }
        public decimal? DiscountAmount { get; set; }
        public int? DiscountDays { get; set; }
        public string Description { get; set; } = string.Empty;
        public string Reference { get; set; } = string.Empty;
        /// <summary>
        /// The defaults describe a single-installment charge of type AVULSO with payer notification
        /// turned on.
        /// </summary>
        public string PaymentTypes { get; set; } = "AVULSO";
        public int PaymentInstallments { get; set; } = 1;
        public bool NotifyPayer { get; set; } = true;
        public string NotificationUrl { get; set; } = string.Empty;

        /// <summary>
        /// Payer fields default to empty strings, so an unset field is empty rather than null.
        /// </summary>
        public string PayerName { get; set; } = string.Empty;
        public string PayerDocumentNumber { get; set; } = string.Empty;
        public string PayerEmail { get; set; } = string.Empty;
        public string PayerPhone { get; set; } = string.Empty;
        public string PayerAddressStreet { get; set; } = string.Empty;
        public string PayerAddressNumber { get; set; } = string.Empty;
        public string PayerAddressComplement { get; set; } = string.Empty;
        public string PayerAddressNeighborhood { get; set; } = string.Empty;
        public string PayerAddressCity { get; set; } = string.Empty;
        public string PayerAddressState { get; set; } = string.Empty;
        public string PayerAddressPostcode { get; set; } = string.Empty;
    }
}
