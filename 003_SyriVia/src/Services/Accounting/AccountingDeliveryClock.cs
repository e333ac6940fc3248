/*
 * Gives the current Brasília wall-clock time and turns such a local time into a DateTimeOffset.
 * The zone is looked up by its IANA id, falling back to the Windows id when that lookup throws
 * TimeZoneNotFoundException.
 */
using System;

namespace SyriVia.Services.Accounting
{
    public static class AccountingDeliveryClock
    {
        public static DateTime NowInBrasilia()
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, BrasiliaZone());
        }

        public static DateTimeOffset ToBrasiliaOffset(DateTime brasiliaLocal)
        {
            var zone = BrasiliaZone();
            // The kind is reset to Unspecified because the DateTimeOffset constructor rejects a
            // Utc or Local value whose offset differs from the Brasília offset.
            var local = DateTime.SpecifyKind(brasiliaLocal, DateTimeKind.Unspecified);
            return new DateTimeOffset(local, zone.GetUtcOffset(local));
        }

        private static TimeZoneInfo BrasiliaZone()
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById("America/Sao_Paulo"); }
            catch (TimeZoneNotFoundException) { return TimeZoneInfo.FindSystemTimeZoneById("E. South America Standard Time"); }
        }
    }
}
