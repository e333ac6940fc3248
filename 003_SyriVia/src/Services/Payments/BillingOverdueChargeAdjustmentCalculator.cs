/*
 * Computes how an overdue receivable's value or due date changes at payment time. Calculate treats
 * a charge as overdue only after its due date, rolled forward to the next banking business day,
 * has passed. A "Compra do Sistema" installment is then moved to a near date with no charges; any
 * other installment gets a fine plus daily interest and has its due date set to today. The result
 * object keeps original and adjusted values side by side and derives whether anything changed.
 */
using System;

namespace SyriVia.Services.Payments
{
    /// <summary>
    /// Output of Calculate; percent fields are in percent units, so 5 means five percent.
    /// </summary>
    public sealed class BillingOverdueChargeAdjustment
    {
        public decimal OriginalValue { get; set; }

        public decimal AdjustedValue { get; set; }

        public DateTime OriginalDueDate { get; set; }

        public DateTime AdjustedDueDate { get; set; }

        public string InstallmentDescription { get; set; }

        public bool IsSystemPurchase { get; set; }

        public bool IsOverdue { get; set; }

        public int OverdueDays { get; set; }

        public decimal AppliedDailyInterestPercent { get; set; }

        public decimal AppliedFinePercent { get; set; }

        public decimal DailyInterestValue { get; set; }

        public decimal InterestValue { get; set; }

        public decimal FineValue { get; set; }

        public bool ShouldUpdateContaReceberDueDate { get; set; }

        /// <summary>
        /// Values compare exactly, so any difference of even a cent counts as a change; due dates
        /// compare by date only.
        /// </summary>
        public bool HasValueAdjustment => this.AdjustedValue != this.OriginalValue;

        public bool HasDueDateAdjustment => this.AdjustedDueDate.Date != this.OriginalDueDate.Date;

        public bool HasAdjustment => this.HasValueAdjustment || this.HasDueDateAdjustment;
    }

    internal static class BillingBankingDueDatePolicy
    {
        /// <summary>
        /// Example: a due date on a Saturday resolves to Monday if that is a business day, so
        /// paying on that Monday is not overdue but paying on Tuesday is.
        /// </summary>
        internal static bool IsOverdue(DateTime dueDate, DateTime referenceDate)
        {
            var resolvedDueDate = BrazilianBankingCalendar.ResolvePaymentDeadline(dueDate);
            return referenceDate.Date > resolvedDueDate;
        }

        internal static int CalculateOverdueDays(DateTime dueDate, DateTime referenceDate)
        {
            if (!IsOverdue(dueDate, referenceDate))
            {
                return 0;
            }

            // Counts from the original due date, not the resolved one: in the Saturday example,
            // paying on Tuesday gives 3 days.
            return Math.Max(0, (referenceDate.Date - dueDate.Date).Days);
        }
    }

    public static class BillingOverdueChargeAdjustmentCalculator
    {
        public const string SystemPurchaseInstallment = "Compra do Sistema";
        /// <summary>
        /// Percent values, used only when the caller passes null, zero or a negative number.
        /// </summary>
        public static readonly decimal DefaultDailyInterestPercent = 0.33M;
        public static readonly decimal DefaultFinePercent = 5M;

        public static BillingOverdueChargeAdjustment Calculate(
            decimal originalValue,
            DateTime originalDueDate,
            string installmentDescription,
            decimal? dailyInterestPercent,
            decimal? finePercent,
            DateTime? currentDateTime = null)
        {
            // currentDateTime lets callers fix the clock; its hour matters for system purchases.
            var now = currentDateTime ?? DateTime.Now;
            var today = now.Date;
            var dueDate = originalDueDate.Date;
            var isSystemPurchase = IsSystemPurchaseInstallment(installmentDescription);
            var isOverdue = BillingBankingDueDatePolicy.IsOverdue(dueDate, today);

            // The raw inputs are echoed first, with null becoming 0, so a non-overdue result
            // reports what was passed rather than the defaults.
            var result = new BillingOverdueChargeAdjustment
            {
                OriginalValue = originalValue,
                AdjustedValue = originalValue,
                OriginalDueDate = dueDate,
                AdjustedDueDate = dueDate,
                InstallmentDescription = installmentDescription ?? string.Empty,
                IsSystemPurchase = isSystemPurchase,
                IsOverdue = isOverdue,
                AppliedDailyInterestPercent = dailyInterestPercent.GetValueOrDefault(),
                AppliedFinePercent = finePercent.GetValueOrDefault()
            };

            if (!isOverdue)
            {
                return result;
            }

            result.OverdueDays = BillingBankingDueDatePolicy.CalculateOverdueDays(dueDate, today);

            if (isSystemPurchase)
            {
                // System purchases get no fine or interest; only the date moves, and the caller is
                // told to update the receivable only when the date really changed.
                result.AdjustedDueDate = ResolveSystemPurchaseDueDate(now);
                result.AppliedDailyInterestPercent = 0M;
                result.AppliedFinePercent = 0M;
                result.ShouldUpdateContaReceberDueDate = result.HasDueDateAdjustment;
                return result;
            }

            var appliedDailyInterestPercent = NormalizePercent(dailyInterestPercent, DefaultDailyInterestPercent);
            var appliedFinePercent = NormalizePercent(finePercent, DefaultFinePercent);
            // Example: value 100, null percents and 10 overdue days give a daily amount of 0.33,
            // interest of 3.30, a fine of 5.00 and an adjusted value of 108.30.
            var dailyInterestValue = originalValue * (appliedDailyInterestPercent / 100M);
            var interestValue = dailyInterestValue * result.OverdueDays;
            var fineValue = originalValue * (appliedFinePercent / 100M);

            result.AdjustedDueDate = today;
            result.AppliedDailyInterestPercent = appliedDailyInterestPercent;
            result.AppliedFinePercent = appliedFinePercent;
            result.DailyInterestValue = RoundCurrency(dailyInterestValue);
            result.InterestValue = RoundCurrency(interestValue);
            result.FineValue = RoundCurrency(fineValue);
            // The total adds the unrounded parts and rounds once, so it can differ by a cent from
            // the sum of the three rounded fields.
            result.AdjustedValue = RoundCurrency(originalValue + fineValue + interestValue);

            return result;
        }

        public static bool IsSystemPurchaseInstallment(string installmentDescription)
        {
            return string.Equals(
                (installmentDescription ?? string.Empty).Trim(),
                SystemPurchaseInstallment,
                StringComparison.OrdinalIgnoreCase);
        }

        private static DateTime ResolveSystemPurchaseDueDate(DateTime currentDateTime)
        {
            var today = currentDateTime.Date;
            // Up to 12:59 counts as Hour <= 12 and gives tomorrow; later times give the day after.
            // The date never passes the current month's last day: on the 30th of a 31-day month at
            // 14:00, the result is the 31st, not the next month's 1st.
            var daysToAdd = currentDateTime.Hour <= 12 ? 1 : 2;
            var adjustedDate = today.AddDays(daysToAdd);
            var lastDayOfMonth = new DateTime(
                today.Year,
                today.Month,
                DateTime.DaysInMonth(today.Year, today.Month));

            return adjustedDate <= lastDayOfMonth ? adjustedDate : lastDayOfMonth;
        }

        private static decimal NormalizePercent(decimal? value, decimal defaultValue)
        {
            // Zero and negative values are treated as missing.
            return value.HasValue && value.Value > 0 ? value.Value : defaultValue;
        }

        private static decimal RoundCurrency(decimal value)
        {
            // Rounds to two decimals with halves going away from zero, so 0.005 becomes 0.01.
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }
    }
}
