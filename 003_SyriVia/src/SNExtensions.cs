/*
 * Small helpers for strings, files, decimals and loosely typed values, mainly for converting
 * database results with a fallback value.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Xml.Serialization;

namespace SyriVia
{
    public static class SNExtensions
    {
        /// <summary>
        /// Only the first character changes. Null or empty input returns an empty string, not null.
        /// </summary>
        public static string ToUpperCaseFirst(this string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            char[] chars = value.ToCharArray();
            chars[0] = char.ToUpper(chars[0]);
            return new string(chars);
        }
        /// <summary>
        /// Keeps the file in its current directory and points fileInfo at the new path. MoveTo
        /// throws if a file with that name already exists.
        /// </summary>
        public static void Rename(this FileInfo fileInfo, string newName)
        {
            fileInfo.MoveTo(Path.Combine(fileInfo.Directory.FullName, newName));
        }
        /// <summary>
        /// Example: "ABCDEF" with 2 gives "EF". A length equal to or greater than the string's
        /// length returns the whole string.
        /// </summary>
        public static string GetLast(this string source, int tail_length)
        {
            if (tail_length >= source.Length)
                return source;
            return source.Substring(source.Length - tail_length);
        }

        /// <summary>
        /// Floors toward negative infinity. Example: 1.239 with 2 places gives power 100,
        /// floor(123.9) = 123, so 1.23; -1.231 gives -1.24.
        /// </summary>
        public static decimal ToRoundDown(this Decimal i, double decimalPlaces)
        {
            var power = Convert.ToDecimal(Math.Pow(10, decimalPlaces));
            return Math.Floor(i * power) / power;
        }

        /// <summary>
        /// Null or DBNull yields default(T), not defaultValue; defaultValue is used only when
        /// conversion throws. Example: "12" as int? converts through int to 12.
        /// </summary>
        public static T GetValue<T>(this object value, T defaultValue = default)
        {
            try
            {

                Type t = typeof(T);
                // if nullable, get underlying type so convert can resolve appropriately
                t = Nullable.GetUnderlyingType(t) ?? t;
                return (value == null || value.Equals(DBNull.Value)) ? default(T) : (T)Convert.ChangeType(value, t);
            }
            catch (Exception)
            {
                return defaultValue;
            }

        }
        /// <summary>
        /// Unlike GetValue, null is not special-cased and Nullable T is not unwrapped, so whenever
        /// ChangeType throws in those cases the result is defaultValue.
        /// </summary>
        public static T ToValue<T>(this object value, T defaultValue)
        {
            try
            {

                return (T)Convert.ChangeType(value, typeof(T));

            }
            catch
            {
                return defaultValue;
            }

        }

    }
}
