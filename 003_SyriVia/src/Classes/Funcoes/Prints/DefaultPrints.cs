/*
 * Builds printable HTML reports from four embedded templates (Struct, Body, Header and Footer). It
 * replaces their bracketed placeholders with company data, the report title, the Brasília time and
 * system settings, then hands the result to the SyncNFe_PDF renderer. The instance keeps state
 * between calls. GetBody must run first to fill the body template with the header and footer.
 * GetBodyContent or GetListPages then stamp each page's content and number onto copies of that
 * body, and GetStruct wraps the joined pages into the document that GetHTML returns and GetPDF
 * renders. GetListPDF drives the paged list path itself, and PdfDpiCompensation turns the Windows
 * applied DPI into an optional render scale.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.Funcoes.Prints;

public class DefaultPrints
{
    /// <summary>
    /// Only stores the arguments; no template is read until GetBody or GetStruct runs.
    /// totalRegistros stays text because it goes straight into the footer, and GetListPDF parses it
    /// separately.
    /// </summary>
    public DefaultPrints(Empresas empresa, bool landscape, string logoPrints, string titulo, string totalRegistros)
    {
        _landscape = landscape;
        _empresa = empresa;
        _titulo = titulo;
        _logoPrints = logoPrints;
        _totalRegistros = totalRegistros;
    }

    // Altura da página em pixels: 1458px em retrato, 1030px em paisagem.
    private Empresas _empresa;
    private bool _landscape;
    /// <summary>
    /// Fills the page height CSS placeholder in GetStruct and is passed as the page height to both
    /// PDF render calls.
    /// </summary>
    public decimal PageHeightPx => _landscape ? 1030m : 1458m;

    #region "Totais do Rodapé (Campos Personalizados das telas de listagens)"
    // Marcadores envolvendo a área de totais do rodapé padrão. Os indicadores das listagens são
    // injetados no lugar de cada trecho marcado via ReplaceFooterTotals.
    private const string _marcadorTotaisInicio = "<!--PF-TOTAIS-->";
    private const string _marcadorTotaisFim = "<!--/PF-TOTAIS-->";

    /// <summary>
    /// Copies html, swapping each start-to-end marker span, markers included, for one shared run of
    /// divider and indicator cells with HTML-encoded keys and values. Example:
    /// "A&lt;!--PF-TOTAIS--&gt;x&lt;!--/PF-TOTAIS--&gt;B" with one pair (Total, 5) becomes "A",
    /// then a divider cell and a cell holding Total and 5, then "B". An empty indicator list
    /// deletes each span outright. A start marker with no end marker after it stops the loop, and
    /// the rest is copied unchanged.
    /// </summary>
    public static string ReplaceFooterTotals(string html,
                                             IEnumerable<KeyValuePair<string, string>> indicadores)
    {
        if (string.IsNullOrEmpty(html) || indicadores == null) return html;

        var celulas = new StringBuilder();
        foreach (var indicador in indicadores)
        {
            celulas.Append("<td class=\"pf-divisor\"></td><td class=\"pf-indicador\">")
                   .Append("<div class=\"pf-rotulo\">").Append(WebUtility.HtmlEncode(indicador.Key)).Append("</div>")
                   .Append("<div class=\"pf-valor\">").Append(WebUtility.HtmlEncode(indicador.Value)).Append("</div>")
                   .Append("</td>");
        }

        var resultado = new StringBuilder(html.Length + celulas.Length);
        var inicioBusca = 0;
        while (true)
        {
            var inicio = html.IndexOf(_marcadorTotaisInicio, inicioBusca, StringComparison.Ordinal);
            if (inicio < 0) break;
            var fim = html.IndexOf(_marcadorTotaisFim, inicio, StringComparison.Ordinal);
            if (fim < 0) break;

            // The marked span is dropped in favour of the cells, and the search resumes past the
            // end marker, so every marked footer in a multi-page document is replaced.
            resultado.Append(html, inicioBusca, inicio - inicioBusca)
                     .Append(celulas);
            inicioBusca = fim + _marcadorTotaisFim.Length;
        }

        resultado.Append(html, inicioBusca, html.Length - inicioBusca);
        return resultado.ToString();
    }
    #endregion

    /// <summary>
    /// Matches a leading "Listagem", an optional "de Cadastro" and one optional article or "de",
    /// ignoring case; "Listagem de Cadastro de Clientes" strips down to "Clientes".
    /// </summary>
    private static readonly Regex _prefixoListagem = new(
        @"^\s*Listagem\s+(?:de\s+Cadastro\s+)?(?:(?:d[aeo]s?|de)\s+)?",
        RegexOptions.IgnoreCase);

    private static readonly Regex _prefixoFicha = new(
        @"^\s*Dados\s+(?:d[aeo]s?\s+)?",
        RegexOptions.IgnoreCase);

    // "Listagem de ..." vira rótulo "Listagem" e "Dados de ..." vira "Ficha"; o restante do título,
    // com a inicial maiúscula, é devolvido por "out" como título de exibição.
    internal static string GetRotuloTitulo(string titulo, out string tituloCurto)
    {
        titulo = (titulo ?? "").Trim();
        // Titles that match neither prefix keep this label and the full trimmed title; a null
        // title gives an empty one.
        var rotulo = "Relatório";
        var restante = titulo;
        if (_prefixoListagem.IsMatch(titulo))
        {
            rotulo = "Listagem";
            restante = _prefixoListagem.Replace(titulo, "", 1);
        }
        else if (_prefixoFicha.IsMatch(titulo))
        {
            rotulo = "Ficha";
            restante = _prefixoFicha.Replace(titulo, "", 1);
        }
        restante = restante.Trim();
        // A title that is only the prefix, such as "Listagem", leaves nothing, so the whole
        // trimmed title is shown as it is. Otherwise only the first letter is upper-cased under
        // pt-BR rules, so "clientes ativos" becomes "Clientes ativos".
        if (restante.Length == 0) restante = titulo;
        else restante = char.ToUpper(restante[0], new CultureInfo("pt-BR")) + restante[1..];
        tituloCurto = restante;
        return rotulo;
    }

    // Exibe apenas o host da URL do site (com a porta, quando não é a padrão).
    private static string GetSiteExibicao(string site)
        => Uri.TryCreate(site ?? "", UriKind.Absolute, out var uri)
            ? (uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}")
            : (site ?? "");

    // Horário atual de Brasília; sem o fuso no sistema, usa UTC-3.
    private static DateTime GetHorarioBrasilia()
    {
        try
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,
                TimeZoneInfo.FindSystemTimeZoneById("E. South America Standard Time"));
        }
        catch (TimeZoneNotFoundException)
        {
            return DateTime.UtcNow.AddHours(-3);
        }
    }

    private string _logoPrints = "";
    private string _titulo = "";
    private string _totalRegistros = "";
    private string _htmlFull = "";
    private string _body = "";
    /// <summary>
    /// Appended after a page when GetBodyContent is asked for a break, and given to the list block
    /// builder along with the pages.
    /// </summary>
    private readonly string _pageBreak = Environment.NewLine + "<div style=\"page-break-before: always;\"></div>" + Environment.NewLine;

    private string GetHeader()
    {            
        string resource = $"SyriVia.Html.DefaultPrints.Header.html";
        string htmlHeader;
        // GetManifestResourceStream returns null for an unknown resource name, and the
        // StreamReader constructor then throws, so this name must match the embedded file.
        using (StreamReader streamReader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)))
        {
            htmlHeader = streamReader.ReadToEnd();
        }

        // The chained order matters: tituloCurto is assigned while the [ROTULOIMPRESSAO] argument
        // is evaluated, before the next Replace reads it. A null company field passed to
        // String.Replace simply removes its placeholder.
        htmlHeader = htmlHeader.Replace("[SYSTEM]", Utils.pathSistema)
                                .Replace("[LOGO]", _logoPrints)
                                .Replace("[EMPRESARAZASOCIAL]", _empresa.RazaoSocial)
                                .Replace("[EMPRESACNPJ]", _empresa.CNPJ)
                                .Replace("[EMPRESAENDERECO]", _empresa.LogradouroCompleto)
                                .Replace("[EMPRESATELEFONE]", _empresa.Telefones)
                                .Replace("[EMPRESAEMAIL]", _empresa.EmailContato)
                                .Replace("[ROTULOIMPRESSAO]", GetRotuloTitulo(_titulo, out var tituloCurto))
                                .Replace("[TITULOIMPRESSAO]", tituloCurto)
                                .Replace("[GERADOEM]", GetHorarioBrasilia().ToString("dd/MM/yyyy 'às' HH:mm", new CultureInfo("pt-BR")));

        return htmlHeader;
    }

    private string GetFooter()
    {
        string resource = $"SyriVia.Html.DefaultPrints.Footer.html";
        string htmlHeader;
        using (StreamReader streamReader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)))
        {
            htmlHeader = streamReader.ReadToEnd();
        }

        htmlHeader = htmlHeader.Replace("[DESCRICAOSISTEMA]", Utils.DescricaoSistema)
                                .Replace("[NOMESISTEMA]", Utils.NomeSistema)
                                .Replace("[SITE]", GetSiteExibicao(Utils.pathSite))
                                .Replace("[TOTALREGISTROS]", _totalRegistros)
                                .Replace("[ANOATUAL]", DateTime.Today.Year.ToString());

        return htmlHeader;
    }

    /// <summary>
    /// Must run before GetBodyContent, because until then _body is empty and a page renders as
    /// nothing but its optional break. [HEADER] and [FOOTER] are filled once here, and [CONTENT]
    /// and [PAGINAATUAL] are left for each page.
    /// </summary>
    public void GetBody()
    {
        string resource = $"SyriVia.Html.DefaultPrints.Body.html";
        StreamReader streamReader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(resource));
        _body = streamReader.ReadToEnd();

        _body = _body
            .Replace("[HEADER]", GetHeader())
            .Replace("[NOMEIMPRESSAO]", _titulo)
            .Replace("[FOOTER]", GetFooter());
    }

    /// <summary>
    /// Works on a copy of _body, so the template stays reusable for the next page; status labels in
    /// the content are tagged first.
    /// </summary>
    public string GetBodyContent(string content, string pagina, bool pageBreak)
        => _body.Replace("[CONTENT]", ApplyStatusClasses(content))
                .Replace("[PAGINAATUAL]", pagina) + (pageBreak ? _pageBreak : "");

    // Status das listagens: <div class='status'>RÓTULO</div>. Classifica pelo texto (rejeições
    // "inativo" antes de "ativo"); valores não mapeados recebem só .status (cinza neutro).
    private static readonly Regex _statusDiv = new("class=(['\"])status\\1>\\s*([^<]+?)\\s*<", RegexOptions.Compiled);

    /// <summary>
    /// Skips the regex when the content holds no "status" text. Each match is rebuilt with the
    /// captured quote, an extra class and the trimmed label: class='status'&gt; Autorizada &lt;
    /// becomes class='status status-sucesso'&gt;Autorizada&lt;. A label matching neither pattern,
    /// such as "Pendente", is returned unchanged. The alert test runs first, so "Ativo com erro"
    /// counts as an alert.
    /// </summary>
    private static string ApplyStatusClasses(string content)
    {
        if (string.IsNullOrEmpty(content) || content.IndexOf("status", StringComparison.Ordinal) < 0)
            return content;

        return _statusDiv.Replace(content, match =>
        {
            var quote = match.Groups[1].Value;
            var valor = match.Groups[2].Value;
            var classesStatus = _statusAlerta.IsMatch(valor)
                ? " status-alerta"
                : _statusSucesso.IsMatch(valor) ? " status-sucesso" : "";

            return classesStatus.Length == 0
                ? match.Value
                : $"class={quote}status{classesStatus}{quote}>{valor}<";
        });
    }

    /// <summary>
    /// Whole-word, case-insensitive matching means "inativo" cannot match the success pattern's
    /// ativo on its own; the a/o and optional s endings cover gender and plural.
    /// </summary>
    private static readonly Regex _statusAlerta = new(
        @"\b(desativad[oa]s?|inativ[oa]s?|cancelad[oa]s?|rejeitad[oa]s?|denegad[oa]s?|erro)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex _statusSucesso = new(
        @"\b(ativ[oa]s?|autorizad[oa]s?|enviad[oa]s?|conclu[ií]d[oa]s?|emitid[oa]s?)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Overwrites _htmlFull on each call, and GetHTML and GetPDF read the latest result, so this
    /// must run before them.
    /// </summary>
    public void GetStruct(string bodyFull)
    {
        string resource = $"SyriVia.Html.DefaultPrints.Struct.html";
        StreamReader streamReader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(resource));
        string html = streamReader.ReadToEnd();

        _htmlFull = html.Replace("[TITLE]", _titulo + Utils.TituloFiles)
                        .Replace("[CLASSPAGEHEIGHT]", PageHeightPx.ToString(CultureInfo.InvariantCulture) + "px")
                        .Replace("[CLASSLISTAHEIGHT]", _landscape ? "770px" : "1200px")
                        .Replace("[BODY]", bodyFull);
    }

    public string GetHTML()
        => _htmlFull;

    public string GetListPageContent(string content, string pagina, bool pageBreak = false)
        => GetBodyContent(content, pagina, pageBreak: false);

    /// <summary>
    /// A non-numeric record count parses as 0 before it is reported with the page count. The
    /// builder gets a callback that runs GetStruct on each body it assembles and returns the full
    /// HTML, passed through transform when one is given. Each call replaces _htmlFull, so
    /// afterwards GetHTML holds the last block.
    /// </summary>
    public byte[] GetListPDF(IEnumerable<string> pages, int totalPages,
                             Action<int, int, string>? progress = null,
                             Func<string, string>? transform = null)
    {
        _ = int.TryParse(_totalRegistros, out var totalRegistros);
        SyncNFe_PDF.PdfRenderScope.ReportListRecords(totalRegistros, totalPages);

        var result = SyncNFe_PDF.PrintPDF.GetListPDF(
            SyncNFe_PDF.PdfListBlockBuilder.Build(pages, totalPages,
                body => { GetStruct(body); return transform != null ? transform(GetHTML()) : GetHTML(); }, _pageBreak),
            _titulo + Utils.TituloFiles,
            _landscape,
            progress,
            SyncNFe_PDF.PdfRenderScope.ReportListStage,
            PageHeightPx);
        return result;
    }

    /// <summary>
    /// As an iterator, the rowsPerPage check, content callbacks and cancellation checks run only
    /// while the sequence is enumerated. The page count is a ceiling division with a minimum of
    /// one. For example, 25 rows at 10 per page give 3 pages, the last taking rows 20 to 24, and an
    /// empty list still yields one page whose callback gets an empty list.
    /// </summary>
    public IEnumerable<string> GetListPages<T>(List<T> rows, int rowsPerPage,
                                               Func<List<T>, int, string> content)
    {
        if (rowsPerPage < 1) throw new ArgumentOutOfRangeException(nameof(rowsPerPage));

        var pages = Math.Max(1, (rows.Count + rowsPerPage - 1) / rowsPerPage);
        for (var page = 1; page <= pages; page++)
        {
            SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
            var start = (page - 1) * rowsPerPage;
            var retained = rows.GetRange(start, Math.Min(rowsPerPage, rows.Count - start));
            yield return GetListPageContent(content(retained, page), page.ToString(), pageBreak: false);
        }
    }

    public byte[] GetPDF()
        => SyncNFe_PDF.PrintPDF.GetPDFFitPageHeight(_htmlFull, _titulo + Utils.TituloFiles, _landscape, PageHeightPx);
}

public static class PdfDpiCompensation
{
    /// <summary>
    /// DPI de referência do Windows (escala de 100%). A escala de renderização é o DPI aplicado
    /// dividido por este valor, quando o DPI aplicado é maior que ele e não passa do máximo suportado.
    /// </summary>
    internal const int DefaultWindowsDpi = 96;
    private const int MaxSupportedDpi = 480;

    public static decimal? ResolveRenderScale()
        => ResolveRenderScale(GetWindowsAppliedDpi());

    /// <summary>
    /// For example, 144 gives 1.5 and 480 gives 5, while 96, lower values and anything above 480
    /// give null, meaning no compensation.
    /// </summary>
    internal static decimal? ResolveRenderScale(int appliedDpi)
    {
        if (appliedDpi <= DefaultWindowsDpi || appliedDpi > MaxSupportedDpi)
            return null;

        return appliedDpi / (decimal)DefaultWindowsDpi;
    }

    /// <summary>
    /// Falls back to 96 off Windows or on any exception. Registry.GetValue returns the given
    /// default when the value is missing but null when the key is missing, and Convert.ToInt32
    /// turns that null into 0, which ResolveRenderScale also maps to null.
    /// </summary>
    private static int GetWindowsAppliedDpi()
    {
        if (!OperatingSystem.IsWindows())
            return DefaultWindowsDpi;

        try
        {
            var value = Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Control Panel\Desktop\WindowMetrics",
                "AppliedDPI",
                DefaultWindowsDpi);
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return DefaultWindowsDpi;
        }
    }
}
