/*
 * Plain data shapes for the Asaas payment API. Two init-only result types carry the outcome of
 * preparing and paying with a manually entered card. The remaining classes use lowercase or
 * snake_case property names that mirror the JSON keys, so Newtonsoft binds them by name without
 * attributes. They cover a payment, its card, a boleto identification field, a PIX QR code, a card
 * token and installment options.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SyriVia.Services.Asaas.Objetos
{
    /// <summary>
    /// Init-only result of card preparation. The string members default to empty instead of null,
    /// so callers can read them without null checks.
    /// </summary>
    public sealed class AsaasManualCardPreparationResult
    {
        public string CustomerIdAsaas { get; init; } = string.Empty;
        public string CreditCardToken { get; init; } = string.Empty;
        public string CreditCardNumber { get; init; } = string.Empty;
        public string CreditCardBrand { get; init; } = string.Empty;
        public AsaasManualCardPreparationMode Mode { get; init; }
        public int? TokenizationStatusCode { get; init; }
        public string TokenizationErrorCode { get; init; } = string.Empty;
    }

    /// <summary>
    /// Preparation data repeated alongside the payment call's result, so one object reports both
    /// steps.
    /// </summary>
    public sealed class AsaasManualCardPaymentResult
    {
        public string CustomerIdAsaas { get; init; } = string.Empty;
        public string CreditCardToken { get; init; } = string.Empty;
        public string CreditCardNumber { get; init; } = string.Empty;
        public string CreditCardBrand { get; init; } = string.Empty;
        public AsaasManualCardPreparationMode PreparationMode { get; init; }
        public int? TokenizationStatusCode { get; init; }
        public string TokenizationErrorCode { get; init; } = string.Empty;
        /// <summary>
        /// Typed as object because Endpoints.RequestAsync returns the untyped value from
        /// JsonConvert.DeserializeObject.
        /// </summary>
        public object PaymentResponse { get; init; }
        /// <summary>
        /// Computed from PreparationMode on every read and not stored, so it can never disagree
        /// with the mode.
        /// </summary>
        public bool UsedDirectFallback => PreparationMode == AsaasManualCardPreparationMode.DirectFallback;
    }

    public class AsaasPaymentResponse
    {
        /// <summary>
        /// The verbatim identifier lets the property be named after the reserved word, so it binds
        /// to the JSON key "object".
        /// </summary>
        public string @object { get; set; }

        public string id { get; set; }

        public string customer { get; set; }

        public string billingType { get; set; }

        public string status { get; set; }

        /// <summary>
        /// Nullable, so a missing amount stays null instead of reading as 0.
        /// </summary>
        public decimal? value { get; set; }

        public decimal? netValue { get; set; }

        /// <summary>
        /// Dates are kept as raw strings and are never parsed here, so their format is whatever the
        /// API sends.
        /// </summary>
        public string dueDate { get; set; }

        public string description { get; set; }

        public string externalReference { get; set; }

        public string invoiceUrl { get; set; }

        public string bankSlipUrl { get; set; }

        public string pixTransaction { get; set; }

        public string confirmedDate { get; set; }

        public string paymentDate { get; set; }

        public string clientPaymentDate { get; set; }

        public bool? deleted { get; set; }

        public bool? postalService { get; set; }

        public int? installmentCount { get; set; }

        public int? installmentNumber { get; set; }

        public AsaasPaymentCreditCardResponse creditCard { get; set; }
    }

    public class AsaasPaymentCreditCardResponse
    {
        public string creditCardNumber { get; set; }

        public string creditCardBrand { get; set; }

        public string creditCardToken { get; set; }
    }

    public class AsaasIdentificationFieldResponse
    {
        public string identificationField { get; set; }

        public string nossoNumero { get; set; }

        public string barCode { get; set; }
    }

    public class AsaasPixQrCodeResponse
    {
        public string encodedImage { get; set; }

        public string payload { get; set; }

        /// <summary>
        /// Unlike the string dates above, this one is parsed to DateTime by Json.NET during
        /// binding.
        /// </summary>
        public DateTime? expirationDate { get; set; }
    }

    public class AsaasCreditCardTokenResponse
    {
        public string creditCardToken { get; set; }

        public string creditCardNumber { get; set; }

        public string creditCardBrand { get; set; }
    }

    public class AsaasInstallmentsResponse
    {
        public decimal amount { get; set; }

        public string brand { get; set; } = string.Empty;

        /// <summary>
        /// Snake_case names, unlike the other DTOs, so they bind to keys written that way.
        /// </summary>
        public int max_installments { get; set; }

        public int max_installments_without_interest { get; set; }

        /// <summary>
        /// Initialized so an absent "options" key leaves an empty list; an explicit JSON null can
        /// still set it to null.
        /// </summary>
        public List<AsaasInstallmentOption> options { get; set; } = new List<AsaasInstallmentOption>();
    }

    public class AsaasInstallmentOption
    {
        public int installments { get; set; }

        public string text { get; set; } = string.Empty;

        public decimal installment_amount { get; set; }

        public decimal total_amount { get; set; }

        public bool interest_free { get; set; }
    }
}
