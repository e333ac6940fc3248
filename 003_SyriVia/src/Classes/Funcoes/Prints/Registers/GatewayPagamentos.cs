/*
 * Produces printable HTML and PDF for payment gateway records, as a paged listing or as a
 * single-record detail sheet. It follows the same flow as the company prints. Both constructors
 * create a DefaultPrints and call GetBody. The list constructor passes a lazy page sequence and a
 * ceiling-divided page count to GetListPDF. The detail constructor fills an embedded template and
 * then calls GetStruct, GetHTML and GetPDF.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using SyncNFe_PDF;
using System.Net;
using System.Reflection;
using System.Text;

namespace SyriVia.Classes.Funcoes.Prints.Registers;

public class GatewayPagamentos
{
    /// <summary>
    /// Fixed at construction: 10 rows in landscape, 15 in portrait. It sets both the page breaks
    /// and the page count.
    /// </summary>
    private readonly int _totalPorPagina;
    private readonly string _logoPrints;
    private readonly List<Classes.AcessoDados.Cadastros.GatewayPagamentos> _lista;
    private readonly Classes.AcessoDados.Cadastros.GatewayPagamentos _item;
    private readonly Classes.AcessoDados.Cadastros.Empresas _empresa;

    private readonly DefaultPrints _defaultPrints;

    private readonly bool _landscape;
    private readonly string _titulo;
    private string _bodyFull = "";

    public string HTML = "";
    public byte[] PDF;

    public GatewayPagamentos(List<Classes.AcessoDados.Cadastros.GatewayPagamentos> lista, Classes.AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints, Action<int, int, string>? progress = null)
    {
        _landscape = landscape;
        _totalPorPagina = landscape ? 10 : 15;
        // A null list is treated as empty, so the count shown in the header is "0" and one blank
        // page is rendered.
        _lista = lista ?? new List<Classes.AcessoDados.Cadastros.GatewayPagamentos>();
        _empresa = empresa;
        _titulo = "Listagem dos Gateways";
        // A null logo becomes an empty string before it reaches DefaultPrints.
        _logoPrints = logoPrints ?? string.Empty;

        _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
        _defaultPrints.GetBody();

        // Page count example: 11 rows in landscape gives (11 + 9) / 10 = 2; 0 rows gives 0, which
        // is raised to 1.
        PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), progress);
    }

    public GatewayPagamentos(Classes.AcessoDados.Cadastros.GatewayPagamentos item, Classes.AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints)
    {
        _landscape = landscape;
        _totalPorPagina = landscape ? 10 : 15;
        _item = item;
        _empresa = empresa;
        _titulo = "Dados do Gateway";
        _logoPrints = logoPrints ?? string.Empty;

        _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
        _defaultPrints.GetBody();
        GetHTMLDetail();
        _defaultPrints.GetStruct(_bodyFull);
        HTML = _defaultPrints.GetHTML();
        PDF = _defaultPrints.GetPDF();
    }

    /// <summary>
    /// This is enumerated lazily by GetListPDF. Full pages are yielded as soon as they fill, then
    /// any remainder, then one blank page when there are no rows.
    /// </summary>
    private IEnumerable<string> GetHTMLList(Action<int, int, string>? progress = null)
    {
        var countPagina = 0;
        var countReal = 0;
        var pagina = 1;
        var gerado = new StringBuilder();

        foreach (Classes.AcessoDados.Cadastros.GatewayPagamentos item in _lista)
        {
            // Cancellation is checked per row while GetListPDF pulls pages, so it surfaces as
            // OperationCanceledException mid-render.
            PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
            gerado.AppendLine(GetHTMLListItem(item));
            countPagina++;
            countReal++;

            if (countPagina == _totalPorPagina)
            {
                // Full pages carry a pagina-N class on the table, but the partial final page below
                // does not.
                var content = $@"
                        <table class='pagina-{pagina}'>
                            <thead>{GetHTMLListHeader()}</thead>
                            <tbody>{gerado}</tbody>
                        </table>";
                // The flag tells DefaultPrints whether rows remain after this page. It is false
                // when the last row exactly fills the page.
                yield return _defaultPrints.GetListPageContent(content, pagina.ToString(), countReal < _lista.Count);
                // The number is kept on the last page so the remainder and empty-list branches
                // reuse it.
                pagina = countReal < _lista.Count ? pagina + 1 : pagina;
                gerado = new StringBuilder();
                countPagina = 0;
            }
        }

        // A non-empty builder here means the final page is partial, for example rows 11 to 14 of
        // 14 in landscape.
        if (!string.IsNullOrEmpty(gerado.ToString()))
        {
            var content = $@"
                    <table>
                        <thead>{GetHTMLListHeader()}</thead>
                        <tbody>{gerado}</tbody>
                    </table>";
            yield return _defaultPrints.GetListPageContent(content, pagina.ToString());
        }

        // An empty list skips the loop and the remainder branch, so this is its only page.
        if (_lista.Count == 0)
        {
            yield return _defaultPrints.GetListPageContent("", pagina.ToString());
        }
    }

    private string GetHTMLListHeader()
    {
        return @"
                <tr>
                    <td class='text-center' style='width: 50px;'>Cód.</td>
                    <td>Gateway</td>
                    <td class='text-center' style='width: 120px;'>Tipo</td>
                    <td class='text-center' style='width: 120px;'>Ambiente</td>
                    <td class='text-center' style='width: 120px;'>Gerado</td>
                    <td class='text-center' style='width: 100px;'>Status</td>
                </tr>";
    }

    private string GetHTMLListItem(Classes.AcessoDados.Cadastros.GatewayPagamentos item)
    {
        // The list status is derived only from Ativo, with no encoding needed because both texts
        // are fixed.
        var statusTexto = item.Ativo ? "Ativo" : "Desativado";
        return $@"
                <tr>
                    <td class='text-center' style='width: 50px;'>{item.GatewayPagamentoID}</td>
                    <td><h4 class='dataTable-item-title'>{Encode(item.NomeGateway)}</h4></td>
                    <td class='text-center'>{Encode(item.TipoDescricao)}</td>
                    <td class='text-center'>{Encode(item.AmbienteDescricao)}</td>
                    <td class='text-center dataTable-item-1'><b>{Encode(item.GeradoEm)}</b><br />{Encode(item.GeradoPor)}</td>
                    <td class='text-center'>{statusTexto}</td>
                </tr>
            ";
    }

    private void GetHTMLDetail()
    {
        // Placeholders in the embedded template are replaced with encoded values. Null text fields
        // become empty strings rather than reaching Encode.
        var html = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("SyriVia.Html.Registers.GatewayPagamentos.Detail.html")).ReadToEnd();

        var statusTexto = _item.Ativo ? "Ativo" : "Desativado";

        html = html.Replace("[COD]", _item.GatewayPagamentoID.ToString());
        html = html.Replace("[GATEWAY]", Encode(_item.NomeGateway ?? string.Empty));
        html = html.Replace("[TIPO]", Encode(_item.TipoDescricao ?? string.Empty));
        html = html.Replace("[AMBIENTE]", Encode(_item.AmbienteDescricao ?? string.Empty));
        html = html.Replace("[STATUS]", statusTexto);
        html = html.Replace("[GERADOEM]", Encode(_item.GeradoEm ?? string.Empty));
        html = html.Replace("[GERADOPOR]", Encode(_item.GeradoPor ?? string.Empty));

        var pagina = 1;
        _bodyFull += _defaultPrints.GetBodyContent(html, pagina.ToString(), false);
        // A detail record always fits one page, so the total-pages placeholder is set to 1.
        _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
    }

    private static string Encode(string value) => WebUtility.HtmlEncode(value);
}
