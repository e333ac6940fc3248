using System;
using System.Globalization;

namespace SyriVia.Services.Concurrency
{
    /// <summary>How many companies a fiscal worker may process at once, read from an environment variable.</summary>
    public static class FiscalConcurrencySettings
    {
        public const int DefaultMaxActiveCompanies = 4;
        public const int UpperMaxActiveCompanies = 32;

        /// <summary>
        /// The variable's whole number; unset gives the default, and a value that is not a
        /// number, below 1 or above the upper bound is reported through the warning callback and
        /// replaced by the default or the bound.
        /// </summary>
        public static int ResolveMaxActiveCompanies(string environmentVariable, Action<string> warning = null, Func<string, string> environmentReader = null)
        {
            string raw = (environmentReader ?? Environment.GetEnvironmentVariable)(environmentVariable);
            if (string.IsNullOrWhiteSpace(raw))
                return DefaultMaxActiveCompanies;

            if (!int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value < 1)
            {
                warning?.Invoke($"{environmentVariable}='{raw}' inválido; usando {DefaultMaxActiveCompanies}.");
                return DefaultMaxActiveCompanies;
            }

            if (value > UpperMaxActiveCompanies)
            {
                warning?.Invoke($"{environmentVariable}={value} acima do limite; usando {UpperMaxActiveCompanies}.");
                return UpperMaxActiveCompanies;
            }

            return value;
        }
    }
}
