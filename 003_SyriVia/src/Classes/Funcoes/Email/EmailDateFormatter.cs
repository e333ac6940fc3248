/*
 * Formats dates for display with pt-BR and fixed patterns, treating DateTime.MinValue and null as
 * "no date" and returning a fallback, "-" by default. NormalizeDateText rewrites free-form date
 * text as dd/MM/yyyy. It tries the exact pattern list first, then invariant-culture parsing, and
 * returns the trimmed text unchanged if neither parses.
 */
using System;
using System.Globalization;

namespace SyriVia.Classes.Funcoes.Email
{
  internal static class EmailDateFormatter
  {
    internal static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Day-first forms with optional time and fractional seconds, plus year-first ISO-style forms,
    /// some with an offset (K). Any time part is dropped by FormatDate.
    /// </summary>
    private static readonly String[] SupportedTextFormats =
    {
      "d/M/yyyy",
      "dd/MM/yyyy",
      "d/M/yyyy H:mm",
      "dd/MM/yyyy HH:mm",
      "d/M/yyyy H:mm:ss",
      "dd/MM/yyyy HH:mm:ss",
      "d/M/yyyy'T'H:mm",
      "dd/MM/yyyy'T'HH:mm",
      "d/M/yyyy'T'H:mm:ss",
      "dd/MM/yyyy'T'HH:mm:ss",
      "d/M/yyyy'T'H:mm:ss.FFFFFFF",
      "dd/MM/yyyy'T'HH:mm:ss.FFFFFFF",
      "yyyy-MM-dd",
      "yyyy-MM-dd HH:mm:ss",
      "yyyy-MM-ddTHH:mm:ss",
      "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
      "yyyy-MM-ddTHH:mm:ssK",
      "yyyy-MM-ddTHH:mm:ss.FFFFFFFK"
    };

    internal static String FormatDate(DateTime value, String fallback = "-")
    {
      // Only the date part is shown; the time of day is ignored.
      return value == DateTime.MinValue ? fallback : value.ToString("dd/MM/yyyy", PtBr);
    }

    internal static String FormatDate(DateTime? value, String fallback = "-")
    {
      return value.HasValue ? FormatDate(value.Value, fallback) : fallback;
    }

    internal static String FormatDateTime(DateTime value, Boolean includeSeconds = true, String fallback = "-")
    {
      if (value == DateTime.MinValue)
        return fallback;

      return value.ToString(includeSeconds ? "dd/MM/yyyy HH:mm:ss" : "dd/MM/yyyy HH:mm", PtBr);
    }

    internal static String FormatDateTime(DateTime? value, Boolean includeSeconds = true, String fallback = "-")
    {
      return value.HasValue ? FormatDateTime(value.Value, includeSeconds, fallback) : fallback;
    }

    internal static String FormatMonthYear(DateTime value, String fallback = "-")
    {
      return value == DateTime.MinValue ? fallback : value.ToString("MM/yyyy", PtBr);
    }

    internal static String FormatLongMonthYear(DateTime value, String fallback = "-")
    {
      return value == DateTime.MinValue ? fallback : value.ToString("MMMM 'de' yyyy", PtBr);
    }

    internal static String NormalizeDateText(String value, String fallback = "-")
    {
      String text = (value ?? String.Empty).Trim();

      if (String.IsNullOrWhiteSpace(text))
        return fallback;

      // Exact day-first matching runs first, so "5/4/2020" reads as day 5 of month 4 and comes out
      // as "05/04/2020".
      if (DateTime.TryParseExact(text, SupportedTextFormats, PtBr,
        DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out DateTime exactDate))
        return FormatDate(exactDate, fallback);

      // The invariant fallback accepts other forms, such as month names in English.
      if (DateTime.TryParse(text, CultureInfo.InvariantCulture,
        DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out DateTime invariantDate))
        return FormatDate(invariantDate, fallback);

      // Unparseable text is returned trimmed, not replaced by the fallback.
      return text;
    }
  }
}
