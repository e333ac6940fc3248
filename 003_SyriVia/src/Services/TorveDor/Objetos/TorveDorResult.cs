/*
 * Plain data classes for a TorveDor charge response: a success flag and a message wrap an optional
 * charge, and each charge holds the payments (billets) issued for it.
 */
namespace SyriVia.Services.TorveDor.Objetos
{
    public class TorveDorResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// Nullable, so callers must check it before reading the charge fields.
        /// </summary>
        public TorveDorChargeData? Data { get; set; }
    }

    public class TorveDorChargeData
    {
        public string? Code { get; set; }
        public DateTime? DueDate { get; set; }
        public decimal? Amount { get; set; }
        public decimal? TotalAmount { get; set; }
        public string? Description { get; set; }
        public string? Guid { get; set; }
        public string? Status { get; set; }
        /// <summary>
        /// Starts as an empty list when the object is created, so a new charge with no payments can
        /// be iterated without a null check.
        /// </summary>
        public List<TorveDorPayment> Payments { get; set; } = new();
    }

    /// <summary>
    /// One billet of a charge, with its links, barcode number, dates and amounts. Every field is
    /// nullable, so each must be checked before use.
    /// </summary>
    public class TorveDorPayment
    {
        public string? BilletID { get; set; }
        public string? Client { get; set; }
        public string? ClientDocument { get; set; }
        public string? OurNumber { get; set; }
        public string? PayNumber { get; set; }
        public string? BarcodeNumber { get; set; }
        public string? Link { get; set; }
        public string? LinkBillings { get; set; }
        public decimal? AmountPaid { get; set; }
        public DateTime? PaidDate { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? CreatedDate { get; set; }
        public decimal? ValueDocument { get; set; }
        public decimal? ValueInterestDelay { get; set; }
        public decimal? ValueTicketsDelay { get; set; }
        public decimal? ValueOtherAddictions { get; set; }
        public DateTime? DateCancelattion { get; set; }
        public string? Description { get; set; }
        public string? Status { get; set; }
        public string? Guid { get; set; }
    }
}
