using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace SyriVia.Models.Funcoes;

public static class StringUtils
{
    /// <summary>
    /// Returns the inner text of every "([{...}])" block, trimmed, in order of appearance; text
    /// outside the markers is dropped and a null or blank input gives an empty list.
    /// </summary>
    public static List<string> ExtrairDescricoesFormatadas(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return new List<string>();

        // Lazy ".*?" stops at the first "}])", so "([{a}])([{b}])" yields "a" and "b" rather than
        // one long match.
        var regex = new System.Text.RegularExpressions.Regex(@"\(\[\{(.*?)\}\]\)");
        return regex.Matches(texto)
                    .Cast<System.Text.RegularExpressions.Match>()
                    .Select(m => m.Groups[1].Value.Trim())
                    .ToList();
    }
    /// <summary>
    /// Inverse of ExtrairDescricoesFormatadas: ["a","b"] becomes "([{a}])([{b}])". Items are not
    /// escaped, so an item holding "}])" will not split back the same way.
    /// </summary>
    public static string GerarDescricaoFormatada(List<string> lista)
    {
        if (lista == null || !lista.Any())
            return string.Empty;

        // The tripled braces in the interpolated string emit one literal brace around the item.
        return string.Join("", lista.Select(item => $"([{{{item}}}])"));
    }
    public static string ComprimirParaBase64(string json)
    {
        var jsonBytes = Encoding.UTF8.GetBytes(json);
        using var output = new System.IO.MemoryStream();
        // leaveOpen is true and the gzip block closes before ToArray, so the footer is flushed
        // into the stream that is still readable; reading inside the block would give a truncated
        // archive.
        using (var gzip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionLevel.Optimal, true))
        {
            gzip.Write(jsonBytes, 0, jsonBytes.Length);
        }

        return Convert.ToBase64String(output.ToArray());
    }

    /// <summary>
    /// Keeps only the Unicode decimal digits; null or empty gives an empty string.
    /// </summary>
    public static string FiltraNumeros(string str)
    {
        if (string.IsNullOrEmpty(str))
            return string.Empty;

        return System.Text.RegularExpressions.Regex.Replace(str, @"\D", "");
    }

    /// <summary>
    /// Falls back to valorPadrao when no digits remain or the digit run does not fit in an int,
    /// e.g. "abc" or "99999999999".
    /// </summary>
    public static int FiltraNumeros(string str, int valorPadrao)
    {
        if (int.TryParse(FiltraNumeros(str), out int valor))
        {
            return valor;
        }

        return valorPadrao;
    }

    /// <summary>
    /// Null gives "", not null. A negative maxLength throws from Substring.
    /// </summary>
    public static string Truncate(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
            return "";

        return value.Length > maxLength ? value.Substring(0, maxLength) : value;
    }

    /// <summary>
    /// Normaliza a descrição do produto para o <c>xProd</c>: aplica <see cref="NormalizeFiscalText(string, bool)"/>,
    /// troca travessões por hífen, remove caracteres fora da faixa <c>#x0020-#x00FF</c> e colapsa
    /// espaços múltiplos para um único espaço.
    /// </summary>
    public static string NormalizeCadastroDescricao55_62(string descricao)
    {
        var clean = NormalizeFiscalText(descricao, false)
            .Replace('–', '-')
            .Replace('—', '-');
        // The class covers space through U+00FF, so tabs, newlines and characters such as the euro
        // sign are removed, while Latin-1 accents stay.
        clean = Regex.Replace(clean, @"[^\u0020-\u00FF ]", "");
        return Regex.Replace(clean, @"\s{2,}", " ").Trim();
    }

    /// <summary>
    /// Normaliza texto livre antes de persistir/sanitizar o XML fiscal.
    /// Remove caracteres de controle e de formatação (zero-width/BOM), converte espaços Unicode em
    /// espaço comum (ou quebras de linha em '\n' quando <paramref name="preserveLineBreaks"/> é verdadeiro)
    /// e colapsa espaços múltiplos. Retorna string vazia quando o resultado fica vazio.
    /// </summary>
    public static string NormalizeFiscalText(string value, bool preserveLineBreaks = false)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];

            // Surrogate pair de caractere não-BMP (emoji etc.): preserva o par inteiro,
            // exceto quando é caractere de formatação, caso em que o par inteiro é pulado.
            if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
            {
                // The category is read from the string at index i so the whole pair is classified
                // as one code point, not as two lone surrogates.
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(value, i) != System.Globalization.UnicodeCategory.Format)
                    sb.Append(c).Append(value[i + 1]);
                // Skips the low surrogate already handled with its high half.
                i++;
                continue;
            }

            // Remove surrogates isolados, não-caracteres e caracteres de formatação invisíveis.
            if (char.IsSurrogate(c) || c == 0xFFFE || c == 0xFFFF ||
                System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format)
                continue;
            // Whitespace is tested before the control check, so tab and newline become a space (or
            // '\n') instead of being dropped as controls.
            if (char.IsWhiteSpace(c))
            {
                if (preserveLineBreaks && (c == '\n' || c == '\r' || c == '\u2028' || c == '\u2029'))
                {
                    // A "\r\n" pair yields a single '\n': the '\r' already produced it, so the
                    // following '\n' is skipped.
                    if (c != '\n' || i == 0 || value[i - 1] != '\r')
                        sb.Append('\n');
                }
                else
                    sb.Append(' ');
            }
            else if (!char.IsControl(c))
                sb.Append(c);
        }
        // FormC joins base letters with combining marks; runs of spaces collapse and spaces around
        // each '\n' are removed, e.g. "a  \n  b" becomes "a\nb".
        return Regex.Replace(Regex.Replace(sb.ToString().Normalize(NormalizationForm.FormC), @" +", " "), @" *\n *", "\n").Trim();
    }

    /// <summary>
    /// Keeps printable ASCII plus U+00A0-U+00FF after swapping curly quotes and ordinal indicators,
    /// so "1º" becomes "1o".
    /// </summary>
    public static string ClearNFeSchemaText(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return string.Empty;

        texto = texto
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Replace("\t", " ")
            .Replace("“", "\"")
            .Replace("”", "\"")
            .Replace("‘", "'")
            .Replace("’", "'")
            .Replace("º", "o")
            .Replace("ª", "a");

        // Runs before the character filter, so spaces left where removed characters sat are not
        // collapsed again.
        texto = Regex.Replace(texto, @"\s{2,}", " ");

        texto = Regex.Replace(texto, @"[^\x20-\x7E\u00A0-\u00FF]", string.Empty);

        return texto.Trim();
    }

    /// <summary>
    /// Any value that does not parse, including null, yields 0.
    /// </summary>
    public static int ParseInt(string valor)
            => int.TryParse(valor, out var result) ? result : 0;

    /// <summary>
    /// Converte a data de criação (UTC) para horário de Brasília e adiciona os segundos de expiração.
    /// </summary>
    public static string ObterDataExpiracaoFormatada(DateTime dataCriacaoUtc, int expiracaoSegundos)
    {
        var dataExpiracaoBrasilia = Utils.ObterDataExpiracaoBrasilia(dataCriacaoUtc, expiracaoSegundos);
        return $"{dataExpiracaoBrasilia:dd/MM/yyyy} às {dataExpiracaoBrasilia:HH:mm}";
    }

    /// <summary>
    /// FormD splits accented letters into base plus combining mark, the marks are dropped, then
    /// FormC recombines the rest: "ação" becomes "acao".
    /// </summary>
    public static string RemoverAcentos(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return string.Empty;

        var normalizadoFormD = texto.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();

        foreach (var c in normalizadoFormD)
        {
            var unicodeCategory = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
            if (unicodeCategory != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Constrói a URL completa a partir de um caminho relativo do servidor.
    /// </summary>
    /// <param name="caminho">Caminho retornado pela API (ex: "/Empresa/AI/imagem.jpg" ou "Empresa\\AI\\imagem.jpg")</param>
    /// <returns>URL completa ou string vazia se o caminho for nulo/vazio</returns>
    public static string MontarUrl(string caminho)
    {
        // Backslashes become slashes and leading slashes are trimmed, so "\\Empresa\\a.jpg" joins
        // the base as "Empresa/a.jpg"; the base is expected to end in a slash.
        if (string.IsNullOrWhiteSpace(caminho))
            return string.Empty;

        var caminhoNormalizado = caminho.Replace('\\', '/');

        caminhoNormalizado = caminhoNormalizado.TrimStart('/');

        return $"{Utils.urlBaseApi}{caminhoNormalizado}";
    }
}
