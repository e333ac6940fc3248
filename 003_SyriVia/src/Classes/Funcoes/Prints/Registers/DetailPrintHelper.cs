/*
 * Builds the HTML fragments for register detail prints. Callers collect label/value rows into
 * DetailPrintSection lists with AddSection and AddRow, where values are encoded and normalised
 * once. They then render the rows either as ficha tables (BuildContent, one column in portrait,
 * two or three balanced columns in landscape) or as an icon panel (BuildPanelContent, plus
 * BuildPanelContinuation and BuildPanelTableSection for pages that carry a table). Labels, titles
 * and descriptions are encoded at render time. Row values and caller-supplied table rows go in as
 * ready HTML.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.Funcoes.Prints.Registers;

/// <summary>Montagem da tabela do detalhe (ficha: rótulo à esquerda + quadro) com colunas balanceadas e
/// auto-paisagem.</summary>
public static class DetailPrintHelper
{
    /// <summary>
    /// Matches an optional CFOP code of the form digit, dot, three digits, followed by an optional
    /// hyphen and the rest of the text. Singleline lets the description span line breaks.
    /// </summary>
    private static readonly Regex CfopNatureza = new(@"^\s*(\d\.\d{3})\s*(?:-\s*)?(.*)$", RegexOptions.Singleline);

    /// <summary>Ícone (corpo do SVG em viewBox 0 0 24 24) de cada seção do detalhe,
    /// chaveado pelo código de <c>DetailPrintSection.Icon</c>.</summary>
    private static readonly Dictionary<string, string> PanelIcons = new(StringComparer.OrdinalIgnoreCase)
    {
        ["geral"] = "<rect x='3' y='4' width='18' height='16' rx='2'/><circle cx='9' cy='10' r='2'/><path d='M15 9h3M15 13h3M6 16c.6-1.6 1.7-2.4 3-2.4s2.4.8 3 2.4'/>",
        ["icms"] = "<path d='M6 3h12v18l-3-2-3 2-3-2-3 2z'/><path d='M9 8h6M9 12h6'/>",
        ["ipi"] = "<path d='M21 8l-9-5-9 5 9 5z'/><path d='M3 8v8l9 5 9-5V8'/><path d='M12 13v8'/>",
        ["pis"] = "<path d='M19 5L5 19'/><circle cx='7' cy='7' r='2.5'/><circle cx='17' cy='17' r='2.5'/>",
        ["rtc"] = "<path d='M12 3v18M5 7h14M7 7l-3 7a3.5 3.5 0 0 0 6 0zM17 7l-3 7a3.5 3.5 0 0 0 6 0z'/>",
        ["inscricoes"] = "<path d='M14 3H7a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V8z'/><path d='M14 3v5h5M9 13h6M9 17h4'/>",
        ["contato"] = "<path d='M22 16.9v3a2 2 0 0 1-2.2 2 19.8 19.8 0 0 1-8.6-3.1 19.5 19.5 0 0 1-6-6A19.8 19.8 0 0 1 2.1 4.2 2 2 0 0 1 4.1 2h3a2 2 0 0 1 2 1.7c.1 1 .4 1.9.7 2.8a2 2 0 0 1-.5 2.1L8.1 9.9a16 16 0 0 0 6 6l1.3-1.3a2 2 0 0 1 2.1-.4c.9.3 1.8.6 2.8.7a2 2 0 0 1 1.7 2z'/>",
        ["endereco"] = "<path d='M12 21s-7-6.2-7-11a7 7 0 0 1 14 0c0 4.8-7 11-7 11z'/><circle cx='12' cy='10' r='2.5'/>",
        ["classificacao"] = "<path d='M20 12l-8 8-9-9V3h8z'/><circle cx='7.5' cy='7.5' r='1.5'/>",
        ["contrato"] = "<rect x='4' y='3' width='16' height='18' rx='2'/><path d='M8 8h8M8 12h8M8 16h5'/>",
    };

    /// <summary>Cria uma seção do detalhe e a adiciona à lista recebida.</summary>
    public static DetailPrintSection AddSection(List<DetailPrintSection> sections, string title)
    {
        var section = new DetailPrintSection(title);
        sections.Add(section);
        return section;
    }

    /// <summary>
    /// Same as the one-argument overload, but also records the panel icon key and the short
    /// description shown under the section title.
    /// </summary>
    public static DetailPrintSection AddSection(List<DetailPrintSection> sections, string title, string icon, string description)
    {
        var section = AddSection(sections, title);
        section.Icon = icon;
        section.Description = description;
        return section;
    }

    /// <summary>Divide a natureza de operação no formato "CFOP - Descrição" (o CFOP é opcional).</summary>
    public static bool SplitCfop(string natureza, out string cfop, out string descricao)
    {
        // "5.102 - Venda" yields cfop "5.102" and descricao "Venda", and "5.102-Venda" gives the
        // same result. Text without a leading code, such as "Venda", does not match: cfop is
        // empty, descricao is the trimmed text, and the method returns false. Null is treated as
        // empty.
        var match = CfopNatureza.Match(natureza ?? string.Empty);
        cfop = match.Success ? match.Groups[1].Value : string.Empty;
        descricao = match.Success ? match.Groups[2].Value.Trim() : (natureza ?? string.Empty).Trim();
        return match.Success;
    }

    public static void AddRow(DetailPrintSection section, string label, string value)
    {
        // Values are formatted here, once, and stored as HTML; every renderer later inserts
        // ValueHtml without encoding it again.
        section.Rows.Add(new DetailPrintRow(label, FormatText(value)));
    }

    /// <summary>Calcula se o detalhe deve usar o layout horizontal reutilizando a mesma estimativa
    /// de linhas da montagem principal.</summary>
    public static bool ShouldUseLandscape(List<DetailPrintSection> sections, int portraitRowLimit)
    {
        // Uses the same weighting as BuildLandscapeContent: one per section title plus one per
        // row. For example, two sections with 4 and 6 rows count 12. Only a count above the limit
        // switches to landscape.
        return CountRows(sections) > portraitRowLimit;
    }

    public static string BuildContent(List<DetailPrintSection> sections, bool landscape)
    {
        // In portrait, everything goes in one column with a 35% label width.
        return landscape ? BuildLandscapeContent(sections) : BuildPortraitContent(sections, 35);
    }

    /// <summary>Monta o bloco único do detalhe para formulários visuais do DFe.</summary>
    public static string BuildPortraitContent(List<DetailPrintSection> sections, int labelWidthPercent)
    {
        return string.Format(CultureInfo.InvariantCulture, "<div class='ficha-coluna'>{0}</div>", BuildTable(sections, labelWidthPercent));
    }

    public static string FormatBool(bool value) => value ? "Sim" : "Não";

    public static bool HasValue(string value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Returns the first argument that is not null or whitespace, as it is, without trimming. It
    /// returns an empty string when every argument is blank or the array is null.
    /// </summary>
    public static string FirstFilled(params string[] values)
    {
        if (values == null)
            return string.Empty;

        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return string.Empty;
    }

    private static string BuildLandscapeContent(List<DetailPrintSection> sections)
    {
        // More than 28 weighted rows spread across three columns; otherwise two columns are used.
        int columnCount = CountRows(sections) > 28 ? 3 : 2;
        var columns = SplitSections(sections, columnCount);
        var builder = new StringBuilder();
        builder.AppendLine("<table style='width: 100%; border-collapse: collapse; table-layout: fixed;'>");
        builder.AppendLine("<tr>");

        // Widths add up to 100%: 3 × 32% plus two 2% spacers, or 2 × 49% plus one spacer. Empty
        // columns from SplitSections still get their cell.
        string width = columnCount == 3 ? "32" : "49";
        for (int index = 0; index < columns.Count; index++)
        {
            builder.AppendFormat(CultureInfo.InvariantCulture, "<td style='width: {0}%; border: none; padding: 0; vertical-align: top;'>{1}</td>", width, BuildTable(columns[index]));
            if (index < columns.Count - 1)
            {
                builder.AppendLine("<td style='width: 2%; border: none; padding: 0;'>&nbsp;</td>");
            }
        }

        builder.AppendLine("</tr>");
        builder.AppendLine("</table>");
        return builder.ToString();
    }

    /// <summary>
    /// Renders one ficha card per section. A null list gives an empty string.
    /// </summary>
    private static string BuildTable(List<DetailPrintSection> sections, int labelWidthPercent = 35)
    {
        var builder = new StringBuilder();
        if (sections != null)
        {
            foreach (var section in sections)
            {
                var rows = new List<KeyValuePair<string, string>>();
                foreach (var row in section.Rows)
                {
                    rows.Add(new KeyValuePair<string, string>(row.Label, row.ValueHtml));
                }

                builder.Append(BuildSectionCard(section.Title, rows, labelWidthPercent));
            }
        }

        return builder.ToString();
    }

    public static string BuildSectionCard(string title, IEnumerable<KeyValuePair<string, string>> rows, int labelWidthPercent = 35)
    {
        var builder = new StringBuilder();
        builder.AppendLine("<table class='ficha'>");
        // The label column takes labelWidthPercent and the value column takes the rest, for
        // example 35% and 65%.
        builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "<colgroup><col style='width: {0}%;' /><col style='width: {1}%;' /></colgroup>", labelWidthPercent, 100 - labelWidthPercent));
        builder.AppendLine("<tbody>");
        builder.AppendFormat(CultureInfo.InvariantCulture, "<tr><td colspan='2' class='ficha-titulo'>{0}</td></tr>", Encode(title));
        builder.AppendLine();

        if (rows != null)
        {
            foreach (var row in rows)
            {
                // Only a row labelled "Status", in any letter case, is wrapped in the status badge
                // div.
                string valueHtml = string.Equals(row.Key, "Status", StringComparison.OrdinalIgnoreCase)
                    ? "<div class='status'>" + row.Value + "</div>"
                    : row.Value;
                // The label is encoded, but the value is inserted as it is, because AddRow already
                // produced HTML.
                builder.AppendFormat(CultureInfo.InvariantCulture, "<tr><td class='ficha-rotulo'>{0}</td><td class='ficha-valor'>{1}</td></tr>", Encode(row.Key), valueHtml);
                builder.AppendLine();
            }
        }

        builder.AppendLine("</tbody>");
        builder.AppendLine("</table>");
        return builder.ToString();
    }

    /// <summary>Monta a página única do detalhe em painel: faixa de identificação, seções em cartão
    /// com cabeçalho + ícone, pares Label → Valor e nota de observações.</summary>
    public static string BuildPanelContent(DetailPrintPanel panel, List<DetailPrintSection> sections)
    {
        return BuildPanelContent(panel, sections, null);
    }

    /// <param name="extraHtml">HTML extra (tabelas DFe) anexado ao fim do conteúdo do cartão, acima da observação.</param>
    public static string BuildPanelContent(DetailPrintPanel panel, List<DetailPrintSection> sections, string extraHtml)
    {
        // A null panel renders with an empty title and no badge, summary or note.
        panel = panel ?? new DetailPrintPanel();
        var builder = new StringBuilder();

        builder.AppendLine("<table class='fp-painel'><tr><td class='fp-conteudo'>");

        builder.Append("<table class='fp-topo'><tr><td>");
        builder.AppendFormat(CultureInfo.InvariantCulture, "<div class='fp-topo-titulo'>{0}{1}</div>",
            Encode(panel.Title),
            HasValue(panel.Status) ? "<div class='status'>" + Encode(panel.Status) + "</div>" : string.Empty);
        if (HasValue(panel.Summary))
        {
            builder.AppendFormat(CultureInfo.InvariantCulture, "<div class='fp-topo-texto'>{0}</div>", Encode(panel.Summary));
        }
        builder.AppendLine("</td></tr></table>");

        if (sections != null)
        {
            foreach (var section in sections)
            {
                // Status rows are left out because the status already appears as the header badge.
                // A section left with no other rows is skipped entirely, header included.
                var rows = section.Rows.FindAll(row => !string.Equals(row.Label, "Status", StringComparison.OrdinalIgnoreCase));
                if (rows.Count == 0)
                    continue;

                // An unknown or null icon key, compared without regard to case, falls back to the
                // "geral" icon.
                string icon = section.Icon != null && PanelIcons.TryGetValue(section.Icon, out var key) ? key : PanelIcons["geral"];
                builder.Append("<div class='fp-secao'>");
                builder.AppendFormat(CultureInfo.InvariantCulture,
                    "<table class='fp-cab'><tr><td class='fp-cab-icone'><span class='fp-icone'><svg viewBox='0 0 24 24'>{0}</svg></span></td><td><div class='fp-titulo'>{1}</div>{2}</td></tr></table>",
                    icon, Encode(section.Title), HasValue(section.Description) ? "<div class='fp-desc'>" + Encode(section.Description) + "</div>" : string.Empty);

                // Exactly two rows share one line of two cells; any other count uses lines of
                // three. For example, 4 rows give one line of 3 and one line of 1 plus two empty
                // cells.
                int cellsPerRow = rows.Count == 2 ? 2 : 3;
                builder.Append("<div class='fp-corpo'><table class='fp-campos'>");
                for (int start = 0; start < rows.Count; start += cellsPerRow)
                {
                    builder.Append("<tr>");
                    for (int cell = start; cell < start + cellsPerRow; cell++)
                    {
                        if (cell < rows.Count)
                        {
                            builder.AppendFormat(CultureInfo.InvariantCulture, "<td><div class='fp-dt'>{0}</div><div class='fp-dd'>{1}</div></td>",
                                Encode(rows[cell].Label), rows[cell].ValueHtml);
                        }
                        else
                        {
                            builder.Append("<td></td>");
                        }
                    }
                    builder.Append("</tr>");
                }
                builder.AppendLine("</table></div></div>");
            }
        }

        // The extra HTML goes inside the card, after all sections.
        if (!string.IsNullOrEmpty(extraHtml))
        {
            builder.Append(extraHtml);
        }

        builder.AppendLine("</td></tr></table>");

        // The note is placed after the outer card table closes, so it sits below the frame.
        if (HasValue(panel.Note))
        {
            builder.AppendFormat(CultureInfo.InvariantCulture, "<div class='fp-nota'>{0}</div>", Encode(panel.Note));
        }

        return builder.ToString();
    }

    /// <summary>Envelope de continuação (sem faixa de identificação): as páginas seguintes mantêm a moldura do cartão.</summary>
    public static string BuildPanelContinuation(string contentHtml)
    {
        // Uses the same outer frame classes as BuildPanelContent so continuation pages look alike,
        // but without the header band or note.
        return "<table class='fp-painel'><tr><td class='fp-conteudo'>" + contentHtml + "</td></tr></table>";
    }

    /// <summary>Seção em formato de tabela (cabeçalho com ícone + linhas) para listas no painel.</summary>
    public static string BuildPanelTableSection(string title, string icon, string description, string headerRowHtml, string bodyRowsHtml)
    {
        // The title and description are encoded. The header and body rows are inserted as given,
        // so callers must pass HTML that is already escaped. A null description omits the
        // description div.
        string iconPath = icon != null && PanelIcons.TryGetValue(icon, out var key) ? key : PanelIcons["geral"];
        return string.Format(CultureInfo.InvariantCulture,
            "<div class='fp-secao'>"
            + "<table class='fp-cab'><tr><td class='fp-cab-icone'><span class='fp-icone'><svg viewBox='0 0 24 24'>{0}</svg></span></td>"
            + "<td><div class='fp-titulo'>{1}</div>{2}</td></tr></table>"
            + "<div class='fp-tabela'><table><thead>{3}</thead><tbody>{4}</tbody></table></div></div>",
            iconPath, Encode(title), HasValue(description) ? "<div class='fp-desc'>" + Encode(description) + "</div>" : string.Empty,
            headerRowHtml, bodyRowsHtml);
    }

    /// <summary>
    /// Greedy balancing: each section, in order, goes to the column with the smallest current
    /// weight, and ties go to the lowest index because the comparison is strict. For example,
    /// weights 5, 3 and 4 over two columns give column 0 = 5 and column 1 = 3 + 4 = 7. The result
    /// always has columnCount lists, at least one.
    /// </summary>
    private static List<List<DetailPrintSection>> SplitSections(List<DetailPrintSection> sections, int columnCount)
    {
        columnCount = Math.Max(1, columnCount);
        var columns = new List<List<DetailPrintSection>>();
        var weights = new int[columnCount];

        for (int index = 0; index < columnCount; index++)
        {
            columns.Add(new List<DetailPrintSection>());
        }

        if (sections == null || sections.Count == 0)
            return columns;

        foreach (var section in sections)
        {
            // A section weighs its title line plus one per row, the same measure CountRows uses.
            int sectionWeight = 1 + section.Rows.Count;
            int target = 0;
            for (int index = 1; index < weights.Length; index++)
            {
                if (weights[index] < weights[target])
                {
                    target = index;
                }
            }

            columns[target].Add(section);
            weights[target] += sectionWeight;
        }

        return columns;
    }

    /// <summary>
    /// Returns the total weight across sections, or 0 for null.
    /// </summary>
    private static int CountRows(List<DetailPrintSection> sections)
    {
        if (sections == null)
            return 0;

        int count = 0;
        foreach (var section in sections)
        {
            count += 1 + section.Rows.Count;
        }

        return count;
    }

    private static string FormatText(string value)
    {
        // Blank or null values become "Não informado"; other values are trimmed. For example, "
        // A\nB " becomes "A<br />B".
        string text = string.IsNullOrWhiteSpace(value) ? "Não informado" : value.Trim();
        // Encoding happens before the newline replacement, so the inserted <br /> tags are not
        // escaped themselves. \r\n is replaced first, so a Windows line break yields a single tag.
        return Encode(text).Replace("\r\n", "<br />").Replace("\n", "<br />");
    }

    /// <summary>
    /// Null is encoded as an empty string.
    /// </summary>
    private static string Encode(string value) => WebUtility.HtmlEncode(value ?? string.Empty);
}
