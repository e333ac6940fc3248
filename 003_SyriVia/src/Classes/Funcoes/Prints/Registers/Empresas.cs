/*
 * Renders company records as printable HTML and PDF, either a paged listing of many companies or a
 * detail sheet for one. Both constructors build a DefaultPrints for the issuing company and call
 * GetBody first. The list path then gives GetListPDF a lazily built sequence of page fragments
 * plus a precomputed page count. The detail path fills an embedded HTML template and then calls
 * GetStruct, GetHTML and GetPDF in turn. All record text goes through HtmlEncode before it is
 * inserted into markup.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using SyncNFe_PDF;
using System.Net;
using System.Reflection;
using System.Text;

namespace SyriVia.Classes.Funcoes.Prints.Registers;

public class Empresas
{

    /// <summary>
    /// Rows per listing page: 10 in landscape, 15 in portrait. The same value sets where
    /// GetHTMLList breaks pages and the page count given to GetListPDF, so the two stay in
    /// agreement.
    /// </summary>
    int _totalPorPagina;

    /// <summary>
    /// Only the list constructor sets _lista and only the detail constructor sets _item, so in each
    /// mode the other field stays null.
    /// </summary>
    List<Classes.AcessoDados.Cadastros.Empresas> _lista;
    Classes.AcessoDados.Cadastros.Empresas _item;
    Classes.AcessoDados.Cadastros.Empresas _empresa;

    DefaultPrints _defaultPrints;

    string _logoPrints = "";
    string _bodyFull = "";
    string _titulo = "";
    bool _landscape;

    /// <summary>
    /// Only the detail constructor assigns HTML, so after a listing it is still empty and PDF holds
    /// the only output.
    /// </summary>
    public string HTML = "";
    public byte[] PDF;

    public Empresas(List<Classes.AcessoDados.Cadastros.Empresas> lista, Classes.AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints, Action<int, int, string>? progress = null)
    {
        _landscape = landscape;
        _totalPorPagina = landscape ? 10 : 15;

        _lista = lista;
        _empresa = empresa;

        _titulo = "Listagem de Empresas";
        _logoPrints  = logoPrints;
        _defaultPrints = new(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
        _defaultPrints.GetBody();
        // The page count is a ceiling division with a floor of one. For 23 rows in portrait, (23 +
        // 14) / 15 = 2 pages; for 0 rows, 14 / 15 = 0, which Math.Max raises to 1 to match the
        // blank page GetHTMLList yields.
        PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), progress);
    }
    public Empresas(Classes.AcessoDados.Cadastros.Empresas item, Classes.AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints)
    {
        _landscape = landscape;
        _totalPorPagina = landscape ? 10 : 15;

        _item = item;
        _empresa = empresa;
        _titulo = "Dados da Empresa";

        _logoPrints = logoPrints;
        _defaultPrints = new(_empresa, _landscape, _logoPrints, _titulo, "1");
        _defaultPrints.GetBody();
        GetHTMLDetail();
        _defaultPrints.GetStruct(_bodyFull);
        HTML = _defaultPrints.GetHTML();
        PDF = _defaultPrints.GetPDF();
    }

    /// <summary>
    /// This is an iterator, so rows are built only as GetListPDF enumerates it. Each filled page is
    /// yielded at once, followed by any partial remainder, or by one empty page when the list is
    /// empty.
    /// </summary>
    private IEnumerable<string> GetHTMLList(Action<int, int, string>? progress = null)
    {
        var countPagina = 0;
        var countReal = 0;
        var pagina = 1;
        var gerado = new StringBuilder();
        foreach (Classes.AcessoDados.Cadastros.Empresas item in _lista)
        {
            // The check runs once per row during enumeration, so a cancelled render stops inside
            // GetListPDF with OperationCanceledException.
            PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
            gerado.AppendLine(GetHTMLListItem(item));
            countPagina++;
            countReal++;
            if (countPagina == _totalPorPagina)
            {
                var content = $"<table>\n                            <thead>{GetHTMLListHeader()}</thead>\n                            <tbody>{gerado}</tbody>\n                    </table>";
                // The last argument is true only when rows remain after this page. With exactly 30
                // rows in portrait, page 2 is yielded with false.
                yield return _defaultPrints.GetListPageContent(content, pagina.ToString(), countReal < _lista.Count);
                // The number advances only if another page will follow, so the trailing checks
                // reuse the current number. When the row count divides evenly, gerado is empty and
                // no extra page is emitted.
                pagina = countReal < _lista.Count ? pagina + 1 : pagina;
                gerado = new StringBuilder();
                countPagina = 0;
            }
        }

        // This emits the partial final page. For 23 rows in portrait it holds rows 16 to 23 as
        // page 2.
        if (!string.IsNullOrEmpty(gerado.ToString()))
        {
            var content = $"<table>\n                            <thead>{GetHTMLListHeader()}</thead>\n                            <tbody>{gerado}</tbody>\n                    </table>";
            yield return _defaultPrints.GetListPageContent(content, pagina.ToString());
        }

        // An empty list still yields one content-less page 1, matching the minimum count passed to
        // GetListPDF.
        if (_lista.Count == 0)
        {
            yield return _defaultPrints.GetListPageContent("", pagina.ToString());
        }
    }

    private string GetHTMLListHeader()
    {

        return $@"
                <tr>
                    <td class='text-center' style='width: 50px;'>Cód.</td>
                    <td>Empresa</td>
                    <td>Email de Contato</td>
                    <td class='text-center' width='120px'>Gerado em</td>
                    <td class='text-center' width='50px'>Status</td>
                </tr>
            ";
    }

    private string GetHTMLListItem(Classes.AcessoDados.Cadastros.Empresas Empresa)
    {
        // Only non-empty phone and mobile numbers are kept and joined with a bullet, so a lone
        // mobile prints without a separator.
        var telefones = new List<string>();
        if (!string.IsNullOrEmpty(Empresa.Telefone))
            telefones.Add(Empresa.Telefone);
        if (!string.IsNullOrEmpty(Empresa.Celular))
            telefones.Add(Empresa.Celular);
        var telefonesFormat = string.Join(" • ", telefones);
        var emailIndex = Empresa.EmailContato.IndexOf('@');
        var emailFormat = emailIndex > 0 ? Empresa.EmailContato.Insert(emailIndex, "\u2060") : Empresa.EmailContato;
        return $@"
                <tr>
                    <td class='text-center' style='width: 50px;'>{Empresa.EmpresaID}</td>
                    <td>{"<h4 class='dataTable-item-title'>" + Encode(Empresa.RazaoSocial) + "</h4><i>" + Encode(Empresa.NomeFantasia) + "</i><br/><p class=dataTable-item-1>" + Encode(Empresa.CNPJ) + "</p>"}</td>
                    <td><i>{Encode(emailFormat)}</i><br /><p class='dataTable-item-1'>{Encode(telefonesFormat)}</p></td>
                    <td class='text-center'>{Encode(Empresa.GeradoEm)}</td>
                    <td class='text-center'><div class='status'>{(Empresa.Cancelada ? "Cancelado" : "Ativo")}</div></td>
                </tr>
            ";
    }

    private void GetHTMLDetail()
    {
        // The template is an embedded resource whose bracketed placeholders are replaced one by
        // one below.
        var html = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream($"SyriVia.Html.Registers.Empresas.Detail.html")).ReadToEnd();

        html = html.Replace("[ID]", _item.EmpresaID.ToString());
        html = html.Replace("[RAZAO_SOCIAL]", Encode(_item.RazaoSocial));
        html = html.Replace("[NOME_FANTASIA]", Encode(_item.NomeFantasia));
        html = html.Replace("[CNPJ]", Encode(_item.CNPJ));
        html = html.Replace("[IE]", Encode(_item.IE));
        // Empty IM, Site, Sac and Skype values are replaced with a "Não Possui" text instead of a
        // blank.
        html = html.Replace("[IM]", _item.IM == "" ? "Não Possui IM" : Encode(_item.IM));
        html = html.Replace("[SITE]", _item.Site == "" ? "Não Possui Site" : Encode(_item.Site));
        html = html.Replace("[EMAIL]", Encode(_item.EmailContato));
        // Phone, mobile and fax are stacked with line breaks, and empty ones are skipped. Only the
        // fax has no trailing break.
        html = html.Replace("[TELEFONE]", (_item.Telefone == "" ? "" : Encode(_item.Telefone) + "<br/>") + (_item.Celular == "" ? "" : Encode(_item.Celular) + "<br/>") + (_item.Fax == "" ? "" : Encode(_item.Fax)));
        html = html.Replace("[LOGRADOURO]", Encode(_item.LogradouroCompleto));
        html = html.Replace("[SIS_TRIBUTACAO]", Encode(_item.SistTributacao_Str));
        html = html.Replace("[SAC]", _item.Sac == "" ? "Não Possui Sac" : Encode(_item.Sac));
        html = html.Replace("[COD_FISTEL]", Encode(_item.CodFistel));
        html = html.Replace("[SKYPE]", _item.Skype == "" ? "Não Possui Skype" : Encode(_item.Skype));
        html = html.Replace("[GERADOEM]", Encode(_item.GeradoEm));
        html = html.Replace("[CANCELADA]", _item.Cancelada ? "Cancelado" : "Ativo");


        var pagina = 1;
        _bodyFull += _defaultPrints.GetBodyContent(html, pagina.ToString(), false);

        // The detail is always a single page, so the total-pages placeholder left in the body
        // content is set to 1.
        _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
    }

    /// <summary>
    /// Every record string passes through here before it reaches markup, so characters such as &lt;
    /// and &amp; print as text.
    /// </summary>
    private static string Encode(string value) => WebUtility.HtmlEncode(value);
}
