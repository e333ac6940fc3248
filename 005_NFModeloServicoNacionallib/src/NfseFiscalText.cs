/*
 * Prepares complementary-information text for the national XML: it normalizes the text, maps
 * typographic punctuation to ASCII, then rejects characters above 255 or more than 2000
 * characters.
 */
using SyriVia.Models.Funcoes;

namespace NFModeloServicoNacional_lib;

public static class NfseFiscalText
{
    public static string ComplementaryInformation(string? value)
    {
        // Dashes, curly quotes and the ellipsis become ASCII, so each ellipsis adds two
        // characters.
        var safe = StringUtils.NormalizeFiscalText(value, false)
            .Replace('—', '-').Replace('–', '-').Replace('−', '-')
            .Replace('“', '"').Replace('”', '"').Replace('‘', '\'').Replace('’', '\'')
            .Replace("…", "...");
        if (safe.Any(c => c > 255))
            throw new InvalidOperationException(
                "Informações complementares: há caracteres não aceitos pelo XML nacional. Utilize letras, números e pontuação comum, sem emojis.");
        // Length is checked after replacement, so 1999 characters with one ellipsis become 2001
        // and fail.
        if (safe.Length > 2000)
            throw new InvalidOperationException(
                "Informações complementares: informe até 2.000 caracteres após a normalização fiscal.");
        return safe;
    }
}
