/*
 * JSON contracts for delivery configuration, send-now requests, accountants, history rows and
 * events, serialized with Newtonsoft.Json under the camelCase names given in the attributes. It
 * also holds two classes without attributes: a queue result and a public-document record. These
 * keep their C# property names when serialized. The public document adds one computed check that
 * decides expiry from its ExpiresAt.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SyriVia.Services.Accounting
{
    public sealed class AccountingDeliveryConfigurationDto
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("canSendNow")]
        public bool CanSendNow { get; set; }

        /// <summary>
        /// Nullable, so an unset day serializes as null rather than 0.
        /// </summary>
        [JsonProperty("day")]
        public int? Day { get; set; }

        [JsonProperty("time")]
        public string Time { get; set; }

        /// <summary>
        /// Nullable, unlike the history DTO, so a configuration can carry no content type at all.
        /// </summary>
        [JsonProperty("contentType")]
        public AccountingDeliveryContentType? ContentType { get; set; }

        [JsonProperty("expirationDays")]
        public int? ExpirationDays { get; set; }

        [JsonProperty("usePassword")]
        public bool UsePassword { get; set; }

        [JsonProperty("hasPassword")]
        public bool HasPassword { get; set; }

        /// <summary>
        /// With NullValueHandling.Ignore, a null password is left out of serialized JSON. A JSON
        /// null is skipped on read, so the property keeps its current value.
        /// </summary>
        [JsonProperty("password", NullValueHandling = NullValueHandling.Ignore)]
        public string Password { get; set; }

        [JsonProperty("removePassword")]
        public bool RemovePassword { get; set; }

        /// <summary>
        /// Starts as an empty list, so a payload without this key still leaves a usable list. An
        /// explicit JSON null can still set it to null.
        /// </summary>
        [JsonProperty("accountantIds")]
        public List<long> AccountantIds { get; set; } = new List<long>();

        [JsonProperty("extraEmails")]
        public List<string> ExtraEmails { get; set; } = new List<string>();

        /// <summary>
        /// Initialized like the other lists. A fresh DTO therefore serializes "accountants" as an
        /// empty array.
        /// </summary>
        [JsonProperty("accountants")]
        public List<AccountingDeliveryAccountantDto> Accountants { get; set; } = new List<AccountingDeliveryAccountantDto>();
    }

    public sealed class AccountingDeliverySendNowRequest
    {
        [JsonProperty("confirmResend")]
        public bool ConfirmResend { get; set; }
    }

    public sealed class AccountingDeliveryQueueResult
    {
        /// <summary>
        /// This class has no JsonProperty attributes, so JSON uses the names DeliveryId and State
        /// as written.
        /// </summary>
        public long DeliveryId { get; set; }
        public AccountingDeliveryQueueState State { get; set; }
    }

    public sealed class AccountingDeliveryAccountantDto
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("tradeName")]
        public string TradeName { get; set; }

        [JsonProperty("document")]
        public string Document { get; set; }

        [JsonProperty("stateRegistration")]
        public string StateRegistration { get; set; }

        [JsonProperty("companyType")]
        public string CompanyType { get; set; }

        [JsonProperty("companyTypeDescription")]
        public string CompanyTypeDescription { get; set; }

        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }
    }

    public sealed class AccountingDeliveryHistoryDto
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("competence")]
        public DateTime Competence { get; set; }

        /// <summary>
        /// Non-nullable here, so a history row always carries some content type value.
        /// </summary>
        [JsonProperty("contentType")]
        public AccountingDeliveryContentType ContentType { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("fileCount")]
        public int FileCount { get; set; }

        [JsonProperty("missingCount")]
        public int MissingCount { get; set; }

        [JsonProperty("recipientCount")]
        public int RecipientCount { get; set; }

        [JsonProperty("emailAcceptedCount")]
        public int EmailAcceptedCount { get; set; }

        /// <summary>
        /// Nullable because a history row may have no expiry. It serializes as null in that case.
        /// </summary>
        [JsonProperty("expiresAt")]
        public DateTimeOffset? ExpiresAt { get; set; }

        [JsonProperty("accessCount")]
        public int AccessCount { get; set; }

        [JsonProperty("requestedAt")]
        public DateTime RequestedAt { get; set; }

        [JsonProperty("completedAt")]
        public DateTime? CompletedAt { get; set; }

        [JsonProperty("lastError")]
        public string LastError { get; set; }
    }

    public sealed class AccountingDeliveryEventDto
    {
        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("result")]
        public string Result { get; set; }

        [JsonProperty("details")]
        public string Details { get; set; }

        [JsonProperty("date")]
        public DateTime Date { get; set; }
    }

    /// <summary>
    /// Has no JSON attributes. Its members keep their C# names if serialized.
    /// </summary>
    public sealed class AccountingDeliveryPublicDocument
    {
        public long DeliveryId { get; set; }
        public long RecipientId { get; set; }
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public DateTime Competence { get; set; }
        public AccountingDeliveryContentType ContentType { get; set; }
        public string RelativePath { get; set; }
        public long? Length { get; set; }
        public DateTimeOffset? ExpiresAt { get; set; }
        public bool PasswordRequired { get; set; }
        public string ProtectedPassword { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Evaluated on every read against the current UTC time. A null expiry counts as expired.
        /// An expiry one minute in the past also gives true, and one an hour ahead gives false.
        /// </summary>
        public bool IsExpired => ExpiresAt == null || ExpiresAt <= DateTimeOffset.UtcNow;
    }
}
