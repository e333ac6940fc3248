/*
 * Decides banking business days from weekends, a fixed list of national dates plus 31 December,
 * and four holidays set at fixed offsets from Easter Sunday, which is computed for each year.
 * ResolvePaymentDeadline uses this to roll a due date forward to the first business day.
 */
using System;

namespace SyriVia.Services.Payments
{
    public static class BrazilianBankingCalendar
    {
        public static bool IsBusinessDay(DateTime date)
        {
            var day = date.Date;
            return day.DayOfWeek != DayOfWeek.Saturday
                && day.DayOfWeek != DayOfWeek.Sunday
                && !IsNationalBankHoliday(day);
        }

        public static DateTime ResolvePaymentDeadline(DateTime dueDate)
        {
            var resolvedDate = dueDate.Date;
            // Steps forward one day at a time; the time of day is dropped first, so the result is
            // always at midnight.
            while (!IsBusinessDay(resolvedDate))
            {
                resolvedDate = resolvedDate.AddDays(1);
            }

            return resolvedDate;
        }

        public static bool IsNationalBankHoliday(DateTime date)
        {
            var day = date.Date;
            // 31 December counts as a bank holiday alongside the fixed list.
            if (IsFixedHoliday(day) || (day.Month == 12 && day.Day == 31))
            {
                return true;
            }

            // Easter is recomputed on every call, including each step of ResolvePaymentDeadline's
            // loop.
            var easterSunday = CalculateEasterSunday(day.Year);
            return day == easterSunday.AddDays(-48)
                || day == easterSunday.AddDays(-47)
                || day == easterSunday.AddDays(-2)
                || day == easterSunday.AddDays(60);
        }

        private static bool IsFixedHoliday(DateTime date)
        {
            return (date.Month == 1 && date.Day == 1)
                || (date.Month == 4 && date.Day == 21)
                || (date.Month == 5 && date.Day == 1)
                || (date.Month == 9 && date.Day == 7)
                || (date.Month == 10 && date.Day == 12)
                || (date.Month == 11 && date.Day == 2)
                || (date.Month == 11 && date.Day == 15)
                || (date.Month == 11 && date.Day == 20)
                || (date.Month == 12 && date.Day == 25);
        }

        /// <summary>
        /// Integer-only Gregorian Easter computation; every division truncates, and the month comes
        /// out as 3 or 4.
        /// </summary>
        private static DateTime CalculateEasterSunday(int year)
        {
            var a = year % 19;
            var b = year / 100;
            var c = year % 100;
            var d = b / 4;
            var e = b % 4;
            var f = (b + 8) / 25;
            var g = (b - f + 1) / 3;
            var h = (19 * a + b - d - g + 15) % 30;
            var i = c / 4;
            var k = c % 4;
            var l = (32 + 2 * e + 2 * i - h - k) % 7;
            var m = (a + 11 * h + 22 * l) / 451;
            var month = (h + l - 7 * m + 114) / 31;
            var day = ((h + l - 7 * m + 114) % 31) + 1;

            return new DateTime(year, month, day);
        }
    }
}
