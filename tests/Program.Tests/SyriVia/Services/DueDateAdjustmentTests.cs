/*
 * Checks BillingOverdueChargeAdjustmentCalculator.Calculate. From an amount, the original due
 * date, a description, two optional rates and the current moment, it gives whether the bill is
 * overdue, the days late, the new due date and the new value. Null rates fall back to defaults,
 * and the first test pins them down by its numbers.
 */
using System;
using SyriVia.Services.Payments;
using Xunit;

namespace Program.Tests.SyriVia.Services;

/// <summary>
/// The new due date and amount a slip gets when it is generated for an overdue receivable.
/// </summary>
public class DueDateAdjustmentTests
{
    [Fact]
    public void Overdue_bill_moves_to_today_with_fine_and_simple_daily_interest()
    {
        // With null rates, 1000 over 10 days gives interest 33.00 and a fine of 50.00, so the
        // defaults are 0.33 % a day and 5 %. The 09:00 time is dropped from the new due date.
        var ajuste = BillingOverdueChargeAdjustmentCalculator.Calculate(1000m, new DateTime(2025, 3, 10), "Mensalidade 03/2025", null, null, new DateTime(2025, 3, 20, 9, 0, 0));

        Assert.True(ajuste.IsOverdue);
        Assert.Equal(10, ajuste.OverdueDays);
        Assert.Equal(new DateTime(2025, 3, 20), ajuste.AdjustedDueDate);
        Assert.Equal(33.00m, ajuste.InterestValue);
        Assert.Equal(50.00m, ajuste.FineValue);
        Assert.Equal(1083.00m, ajuste.AdjustedValue);
    }

    [Fact]
    public void Due_date_on_a_weekend_or_bank_holiday_is_paid_on_the_next_business_day_without_charge()
    {
        // Saturday 15/03/2025 falls due on Monday 17/03; 21/04/2025 (Tiradentes) on Tuesday 22/04.
        Assert.False(BillingOverdueChargeAdjustmentCalculator.Calculate(100m, new DateTime(2025, 3, 15), "Mensalidade", 1m, 2m, new DateTime(2025, 3, 17, 18, 0, 0)).IsOverdue);
        Assert.False(BillingOverdueChargeAdjustmentCalculator.Calculate(100m, new DateTime(2025, 4, 21), "Mensalidade", 1m, 2m, new DateTime(2025, 4, 22)).IsOverdue);
        // With rates 1 and 2, and counting 3 days from Saturday 15/03 to 18/03, the value is 100 +
        // 3 × 1 % + 2 % = 105. So the fourth argument is daily interest, the fifth is the fine,
        // and late days count from the original date.
        var atrasada = BillingOverdueChargeAdjustmentCalculator.Calculate(100m, new DateTime(2025, 3, 15), "Mensalidade", 1m, 2m, new DateTime(2025, 3, 18));
        Assert.Equal(3, atrasada.OverdueDays);
        Assert.Equal(105.00m, atrasada.AdjustedValue);
    }

    [Theory]
    [InlineData(9, 21)]    // morning: one day ahead
    [InlineData(15, 22)]   // afternoon: two days ahead
    public void System_purchase_only_gets_a_new_due_date(int hora, int dia)
    {
        // Spaces around the description and its lowercase do not stop it being recognised as a
        // system purchase.
        var ajuste = BillingOverdueChargeAdjustmentCalculator.Calculate(500m, new DateTime(2025, 3, 10), " compra do sistema ", null, null, new DateTime(2025, 3, 20, hora, 0, 0));

        Assert.True(ajuste.IsSystemPurchase);
        // At 09:00 the new date is the 21st and at 15:00 the 22nd; the value stays 500 and only
        // the receivable's due date is to change.
        Assert.Equal(new DateTime(2025, 3, dia), ajuste.AdjustedDueDate);
        Assert.Equal(500m, ajuste.AdjustedValue);
        Assert.True(ajuste.ShouldUpdateContaReceberDueDate);
    }
}
