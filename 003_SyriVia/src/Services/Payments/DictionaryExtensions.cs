/*
 * Reads a string value from a string dictionary, returning null instead of throwing when the
 * dictionary is null, the key is blank or the key is absent.
 */
using System.Collections.Generic;

namespace SyriVia.Services.Payments
{
    internal static class DictionaryExtensions
    {
        public static string GetValueOrDefault(this IDictionary<string, string> source, string key)
        {
            if (source == null || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            return source.TryGetValue(key, out var value) ? value : null;
        }
    }
}
