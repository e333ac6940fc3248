/*
 * Two plain data carriers with no behaviour of their own. The first holds a delivery's
 * identifiers, company, competence, content type, expiry and password settings, plus figures
 * already recorded for it. The second holds one recipient's email, token, status and attempt
 * count.
 */
using System;

namespace SyriVia.Services.Accounting
{
    public sealed class AccountingDeliveryClaim
    {
        public long Id { get; set; }
        public Guid DeliveryGuid { get; set; }
        public Guid ClaimId { get; set; }
        public int CompanyId { get; set; }
        public DateTime Competence { get; set; }
        public AccountingDeliveryContentType ContentType { get; set; }
        public int ExpirationDays { get; set; }
        public bool UsePassword { get; set; }
        public string ProtectedPassword { get; set; }
        public string ExistingRelativePath { get; set; }
        /// <summary>
        /// Nullable, so a missing length or expiry stays distinct from zero.
        /// </summary>
        public long? ExistingLength { get; set; }
        public DateTimeOffset? ExistingExpiresAt { get; set; }
        /// <summary>
        /// Plain ints, so an unset note or file count reads as 0.
        /// </summary>
        public int ExistingNotes55 { get; set; }
        public int ExistingNotes62 { get; set; }
        public int ExistingFileCount { get; set; }
        public string ExistingMissingDetails { get; set; }
    }

    public sealed class AccountingDeliveryRecipient
    {
        public long Id { get; set; }
        public long? PersonId { get; set; }
        public string Email { get; set; }
        public string Token { get; set; }
        public string Status { get; set; }
        public int Attempts { get; set; }
    }
}
