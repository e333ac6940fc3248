/*
 * Formats decimals for printed invoices in two steps. Normalizar rounds to a maximum number of
 * places and writes an invariant string without trailing zeros. FormatarNumeroPtBr then pads that
 * string to a minimum number of places and renders it with pt-BR grouping: "." for thousands and
 * "," for decimals. Quantities keep 2 to 4 places; item values keep 2 to 8 places and get an "R$ "
 * prefix.
 */
using System;
using System.Globalization;

namespace SyriVia.Services.Invoices;

/// <summary>
/// Formatação decimal compartilhada entre DANFE e DANFSe.
/// Math.Round(valor, casas) + formatação "#,##0.##..." em pt-BR.
/// </summary>
public static class NFComDecimalFormatter
{
    public const int QuantidadeMaxCasas = 4;
    public const int ValorItemMaxCasas = 8;

    public static string QuantidadeParaImpressao(decimal valor)
    {
        return FormatarNumeroPtBr(Normalizar(valor, QuantidadeMaxCasas), 2);
    }

    public static string ValorItemParaImpressao(decimal valor)
    {
        return FormatarMoedaPtBr(Normalizar(valor, ValorItemMaxCasas));
    }

    /// <summary>
    /// Normaliza valor mantendo até N casas decimais (padrão .##...).
    /// </summary>
    public static string Normalizar(decimal valor, int maximoCasas)
    {
        // A negative maximum is treated as zero places.
        var casas = Math.Max(0, maximoCasas);
        // decimal.Round uses banker's rounding by default, e.g. 1.00005 at 4 places becomes
        // 1.0000. The "0.####" pattern then drops the trailing zeros, giving "1".
        var rounded = decimal.Round(valor, casas);
        var invariantPattern = casas == 0
            ? "0"
            : "0." + new string('#', casas);

        return rounded.ToString(invariantPattern, CultureInfo.InvariantCulture);
    }

    public static string Normalizar(string valor, int maximoCasas)
    {
        // Only a sign and "." are accepted. Input such as "1,5" fails to parse and becomes the
        // normalized zero, "0".
        if (!decimal.TryParse(valor, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var decimalValue))
        {
            return Normalizar(0m, maximoCasas);
        }

        return Normalizar(decimalValue, maximoCasas);
    }

    /// <summary>
    /// Formata para impressão pt-BR com mínimo de casas e agrupamento de milhares.
    /// </summary>
    public static string FormatarNumeroPtBr(string valorNormalizado, int minimoCasas = 0)
    {
        var raw = string.IsNullOrWhiteSpace(valorNormalizado) ? "0" : valorNormalizado.Trim();
        var decimalSeparatorIndex = raw.IndexOf('.');
        var currentDecimals = decimalSeparatorIndex < 0 ? 0 : raw.Length - decimalSeparatorIndex - 1;
        var decimals = Math.Max(0, minimoCasas);

        if (currentDecimals < decimals)
        {
            // Example: "1234.5" with minimum 2 becomes "1234.50", which renders as "1.234,50". "7"
            // becomes "7.00".
            raw += (decimalSeparatorIndex < 0 ? "." : string.Empty) + new string('0', decimals - currentDecimals);
        }

        // Unparseable input returns "0" without the minimum decimals applied.
        if (!decimal.TryParse(raw, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
        {
            return "0";
        }

        var displayDecimalIndex = raw.IndexOf('.');
        var displayDecimals = displayDecimalIndex < 0 ? 0 : raw.Length - displayDecimalIndex - 1;
        // The pattern keeps exactly the digits already present, so no further rounding happens.
        // For example, 1234.56789 as an item value prints as "R$ 1.234,56789".
        var pattern = displayDecimals == 0
            ? "#,##0"
            : "#,##0." + new string('0', displayDecimals);

        return value.ToString(pattern, CultureInfo.GetCultureInfo("pt-BR"));
    }

    public static string FormatarMoedaPtBr(string valorNormalizado)
    {
        return "R$ " + FormatarNumeroPtBr(valorNormalizado, 2);
    }
}
