/*
 * Produces the printable HTML and PDF for municipal NFS-e data, with each constructor doing the
 * whole job. The list constructor streams paged table HTML from GetHTMLList into
 * DefaultPrints.GetListPDF. The single-item constructor fills an embedded detail template. The
 * full-note constructor chooses between the ABRASF layout and a paginated service-item layout.
 * Results come back through HTML, PDF and PageCount. RenderHtmlToPdf picks a renderer: first a PDF
 * embedded by NationalMonthlyPrint, then supersampled A4 for ABRASF markup, otherwise the generic
 * converter.
 */
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;
using SyriVia.Classes.Funcoes.Prints;
using SyriVia.Services.Billet;
using SyriVia.BusinessObject;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.NFSeMunicipios
{
    public class NotaFiscalService
    {
        /// <summary>
        /// RPS emission dates on or after this cutoff use the ABRASF layout when the caller does
        /// not force a choice.
        /// </summary>
        public static readonly DateTime DataInicioLayoutAbrasf = new(2025, 3, 17);
        internal const decimal AbrasfZoomFactor = 1m;

        /// <summary>
        /// Rows per printed page: 10 in landscape, 15 in portrait for the list and summary, and 20
        /// in portrait for the full note.
        /// </summary>
        private int _totalPorPagina;
        private string _logoPrints = "";
        private string _bodyFull = "";
        private string _pathTempWeb;
        private string _titulo = "";
        private List<NFSeCampinas_RPSRemessa> _lista;
        private NFSeCampinas_RPSRemessa _item;
        private Empresas _empresa;
        private UsuarioBO _usuario;
        private List<NFSeCampinas_RPSRemessa_Itens> _RPSRemessa_Itens;
        private NFSeCampinas_RPSRetorno _rpsRetorno;
        /// <summary>
        /// The list and summary constructors use this printer, while the full-note constructor uses
        /// the NFSe-specific one below.
        /// </summary>
        private SyriVia.Classes.Funcoes.Prints.DefaultPrints _defaultPrints;
        private DefaultPrints _defaultPrintsNFSeMunicipal;
        private bool _landscape;

        public string HTML = "";
        public byte[] PDF;

        public int PageCount { get; private set; } = 1;

        public NotaFiscalService(List<NFSeCampinas_RPSRemessa> lista, Empresas empresa, bool landscape, string logoPrints, Action<int, int, string> progress = null)
            : this(lista, empresa, landscape, logoPrints, progress, null) { }

        public NotaFiscalService(List<NFSeCampinas_RPSRemessa> lista, Empresas empresa, bool landscape, string logoPrints, Action<int, int, string> progress, string titulo)
        {
            _landscape = landscape;
            // The list constructor sets only PDF, never HTML.
            _totalPorPagina = landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;
            _titulo = titulo ?? "Listagem de Notas Fiscais de Serviço (NFSe Municipal)";
            _logoPrints = logoPrints;
            _defaultPrints = new(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();
            progress?.Invoke(0, _lista.Count, "Preparando as notas da listagem...");
            // The page count is a ceiling division: 23 items at 15 per page give (23+14)/15 = 2,
            // and an empty list gives 1, matching the single empty page GetHTMLList yields.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), progress);
        }

        public NotaFiscalService(NFSeCampinas_RPSRemessa item, Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;
            _item = item;
            _empresa = empresa;
            _titulo = "Dados da Nota Fiscail Municipail";
            _logoPrints = logoPrints;
            _defaultPrints = new(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();
            GetHTMLDetail();
            _defaultPrints.GetStruct(_bodyFull);
            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        public NotaFiscalService(
            NFSeCampinas_RPSRemessa item,
            List<NFSeCampinas_RPSRemessa_Itens> servicosItens,
            NFSeCampinas_RPSRetorno rpsRetorno,
            Empresas empresa,
            UsuarioBO usuario,
            bool landscape,
            string logoPrints,
            string pathTempWeb,
            bool? usarLayoutAbrasf = null,
            bool renderPdf = true)
        {
            _item = item;
            _RPSRemessa_Itens = servicosItens ?? new List<NFSeCampinas_RPSRemessa_Itens>();
            _rpsRetorno = rpsRetorno;
            _empresa = empresa;
            _titulo = "Dados da Nota Fiscal Municipal";
            _usuario = usuario;
            _landscape = landscape;
            _logoPrints = logoPrints;
            _pathTempWeb = pathTempWeb;
            // Every page that GetHTMLItemDetail builds is padded up to this many rows.
            _totalPorPagina = landscape ? 10 : 20;
            _defaultPrintsNFSeMunicipal = new DefaultPrints(_item, _RPSRemessa_Itens, _rpsRetorno, _empresa, _landscape, _logoPrints, _titulo, _pathTempWeb);

            // An explicit true or false overrides the date-based choice; null defers to
            // UsaLayoutAbrasf.
            if (usarLayoutAbrasf ?? UsaLayoutAbrasf(_item.DataEmissaoRPS))
            {
                _defaultPrintsNFSeMunicipal.GetAbrasf();
                HTML = _defaultPrintsNFSeMunicipal.GetHTML();
                PageCount = 1;
                // When renderPdf is false, only HTML is produced and PDF stays null.
                PDF = renderPdf ? RenderHtmlToPdf(HTML) : null;
                return;
            }

            var bodyTemplate = _defaultPrintsNFSeMunicipal.GetBody();
            GetHTMLItemDetail(bodyTemplate);
            _defaultPrintsNFSeMunicipal.GetStruct(_bodyFull);
            HTML = _defaultPrintsNFSeMunicipal.GetHTML();
            PDF = renderPdf ? RenderHtmlToPdf(HTML) : null;
        }

        public static bool UsaLayoutAbrasf(DateTime dataEmissaoRps)
            => dataEmissaoRps.Date >= DataInicioLayoutAbrasf;

        public static byte[] RenderHtmlToPdf(string html)
        {
            // HTML built by NationalMonthlyPrint.Render already carries its PDF, so that PDF is
            // returned untouched instead of rendering the markup.
            var nationalPdf = NationalMonthlyPrint.ReadNativePdf(html);
            if (nationalPdf is not null) return nationalPdf;

            // Layout ABRASF: renderização supersampled na mesma página A4.
            if (html?.Contains("data-layout=\"campinas-abrasf\"") == true)
                return SyncNFe_PDF.PrintPDF.GetPDFA4Supersampled(html, "Dados da Nota Fiscal Municipal" + Utils.TituloFiles, false, AbrasfZoomFactor, 6);
            return SyncNFe_PDF.PrintPDF.GetPDF(html, "Dados da Nota Fiscal Municipal" + Utils.TituloFiles, false);
        }

        /// <summary>
        /// A lazy iterator: each page is built only when GetListPDF asks for it, and cancellation
        /// is checked before each item. With 30 items at 15 per page, the second page fills
        /// exactly, is flagged as last, gets the total row, and leaves the buffer empty, so the
        /// trailing block adds nothing.
        /// </summary>
        private IEnumerable<string> GetHTMLList(Action<int, int, string> progress = null)
        {
            var countTable = 0;
            var countReal = 0;
            var pagina = 1;
            var sb = new StringBuilder();

            foreach (var item in _lista)
            {
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                sb.AppendLine(GetHTMLListItem(item));
                countTable++;
                countReal++;

                if (countTable == _totalPorPagina)
                {
                    // The grand total row goes only on the final page.
                    bool isLastPage = countReal == _lista.Count;
                    var html = $@"<table>
                            <thead>{GetHTMLListHeader()}</thead>
                            <tbody>{sb.ToString()}{(isLastPage ? GetHTMLListTotal() : "")}</tbody>
                    </table>";
                    yield return _defaultPrints.GetListPageContent(html, pagina.ToString(), countReal < _lista.Count);
                    // The page number advances only when more items follow, so the trailing
                    // partial page reuses the right number.
                    pagina = countReal < _lista.Count ? pagina + 1 : pagina;
                    sb = new();
                    countTable = 0;
                }
            }

            if (!string.IsNullOrEmpty(sb.ToString()))
            {
                var html = $@"<table>
                            <thead>{GetHTMLListHeader()}</thead>
                            <tbody>{sb.ToString()}{GetHTMLListTotal()}</tbody>
                    </table>";
                yield return _defaultPrints.GetListPageContent(html, pagina.ToString(), false);
            }
            // An empty list still yields one blank page so the PDF has content.
            if (_lista.Count == 0)
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
        }

        /// <summary>
        /// Sums ValorTotal across the whole list, not just the current page, and formats it as
        /// pt-BR currency.
        /// </summary>
        private string GetHTMLListTotal()
        {
            decimal somaRecebida = 0;
            foreach (var item in _lista)
                somaRecebida += ParseValorTotal(item.ValorTotal);

            return $@"<tr>
                    <td colspan='3'></td>
                    <td style='text-align: right; font-weight: bold;'>Total:</td>
                    <td style='text-align: right; font-weight: bold;'>{somaRecebida.ToString("C", new CultureInfo("pt-BR"))}</td>
                    <td colspan='2'></td>
                </tr>";
        }

        /// <summary>
        /// Values may be stored as pt-BR currency text or invariant numbers. Text without a comma is
        /// read as invariant first, otherwise pt-BR is tried first. For example, "1.234,56" parses as 1234.56 under pt-BR. Blank or unparseable
        /// values count as zero rather than throwing.
        /// </summary>
        private static decimal ParseValorTotal(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return 0m;
            // Checking invariant first for comma-free text matters: "1234.56" reads as 1234.56
            // here, whereas pt-BR would treat the dot as a thousands separator and give 123456.
            if (!valor.Contains(',') && decimal.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out var invSemVirgula)) return invSemVirgula;
            if (decimal.TryParse(valor, NumberStyles.Currency, new CultureInfo("pt-BR"), out var br)) return br;
            if (decimal.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out var inv)) return inv;
            return 0m;
        }

        private string GetHTMLListHeader()
            => $@"
                <tr>
                    <td style='text-align: left;'>Nota Fiscal</td>
                    <td class='text-center' width='130px'>Cidade</td>
                    <td class='text-center' width='120px'>Data de Emissão</td>
                    <td style='text-align: right;' width='120px'>Total Serviços</td>
                    <td style='text-align: right;' width='120px'>Total NFSe.</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='170px'>Status</td>
                </tr>
            ";

        private string GetHTMLListItem(NFSeCampinas_RPSRemessa item)
        {
            var status = string.Empty;
            // The first if sets the default for unsent notes without error; the chain below then
            // overrides it by precedence: send error, pending cancellation, cancellation error,
            // cancelled, sent.
            if (!item.Enviada && !item.ComErro) status = "Aguardando envio";
            if (!item.Enviada && item.ComErro) status = "Erro no envio";
            else if (item.Cancelar && !item.Cancelada) status = "Aguardando cancelamento";
            else if (!item.Cancelada && !string.IsNullOrEmpty(item.CanceladaMotivo)) status = "Erro cancelamento";
            else if (item.Cancelada) status = "Cancelada";
            else if (item.Enviada) status = "Enviada";

            // Cidade/UF do TOMADOR (não da filial do prestador), para exibir o local
            // ao qual o serviço é prestado e permitir diferenciar NFS-e de mesmo valor
            // emitidas por tomadores de municípios distintos (ex.: Campinas e Sumaré).
            var cidadeUf = WebUtility.HtmlEncode(FormatarCidadeUf(item.CidadeTomadorDescricao, item.UF));

            // Trimmed "dps" in any case shows as DPS; anything else, including null, shows as RPS.
            var padraoEmissao = string.Equals(item.PadraoEmissao?.Trim(), "DPS", StringComparison.OrdinalIgnoreCase)
                ? "DPS"
                : "RPS";

            return $@"
                <tr>
                    <td style='text-align: left;'><h4 class='dataTable-item-title' style='display: inline';>Cód NFSe&nbsp;N⁰&nbsp;{item.NFSeCampinas_RPSRemessaID}</h4>{(item.TipoAmbiente == 2 ? $"<p class='dataTable-item-1' style='display: inline';>&nbsp({item.TipoAmbiente_Str})</p><br />" : "<br />")}
                    <h4 class='dataTable-item-title' style='display: inline;'>Número NFSe&nbsp;{item.NumeroNFe}<br />Número {padraoEmissao}&nbsp;{item.NumeroRPS}</h4>
                    <i>{WebUtility.HtmlEncode(item.RazaoSocialTomador)}</i>
                    </td>
                    <td class='text-center'>{cidadeUf}</td>
                    <td class='text-center'>{item.DataCadastro.ToString("dd/MM/yyyy")}</td>
                    <td style='text-align: right;'>{item.TotalServico}</td>
                    <td style='text-align: right;'>{item.ValorTotal}</td>
                    <td class='text-center dataTable-item-1'><b>{item.GeradoEm}</b><br />{WebUtility.HtmlEncode(item.GeradoPor)}</td>
                    <td class='text-center'><div class='status'>{status}</div></td>
                </tr>
            ";
        }

        /// <summary>
        /// For example, "Campinas" and "SP" give "Campinas / SP"; if one side is blank the other is
        /// returned alone, and if both are blank the result is empty.
        /// </summary>
        private static string FormatarCidadeUf(string cidade, string uf)
        {
            cidade = (cidade ?? string.Empty).Trim();
            uf = (uf ?? string.Empty).Trim();

            if (string.IsNullOrEmpty(cidade)) return uf;
            if (string.IsNullOrEmpty(uf)) return cidade;

            return cidade + " / " + uf;
        }

        private void GetHTMLDetail()
        {
            string status = string.Empty;
            if (!_item.Enviada && !_item.ComErro) status = "Aguardando envio";
            if (!_item.Enviada && _item.ComErro) status = "Erro no envio";
            else if (_item.Cancelar && !_item.Cancelada) status = "Aguardando cancelamento";
            else if (!_item.Cancelada && !string.IsNullOrEmpty(_item.CanceladaMotivo)) status = "Erro cancelamento";
            else if (_item.Cancelada) status = "Cancelada";
            else if (_item.Enviada) status = "Enviada";

            var html = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream($"SyriVia.Html.Invoices.NFSeMunicipios.Detail.html")).ReadToEnd();

            // Placeholders in the embedded Detail.html resource are replaced by plain string
            // substitution.
            html = html.Replace("[NUMERO_NFe]", _item.NumeroNFe.ToString())
                       .Replace("[NUMERO_RPS]", _item.NumeroRPS.ToString())
                       .Replace("[AMBIENTE]", _item.TipoAmbiente_Str)
                       .Replace("[RAZAO_SOCIAL]", WebUtility.HtmlEncode(_item.RazaoSocialTomador))
                       .Replace("[DATA_EMISSAO]", _item.DataCadastro.ToString("dd/MM/yyyy"))
                       .Replace("[TOTAL_PRODUTOS]", _item.TotalServico)
                       .Replace("[TOTAL_VALOR]", _item.ValorTotal)
                       .Replace("[STATUS]", status)
                       .Replace("[GERADO]", $"{_item.GeradoEm}<br />{WebUtility.HtmlEncode(_item.GeradoPor)}");

            if (_item.Cancelada)
            {
                // The order matters: each placeholder is first replaced by a table row that still
                // contains that same placeholder, and the next Replace fills it with the value.
                // Swapping the two calls would leave the raw placeholder in the output.
                html = html.Replace("[CANCELADA_DATA]", @"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Cancelado Em:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[CANCELADA_DATA]</td>
</tr>
")
                    .Replace("[CANCELADA_DATA]", _item.DataCancelada_Str)
                    .Replace("[CANCELADA_RESPONSAVEL]", @"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Cancelado Por:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[CANCELADA_RESPONSAVEL]</td>
</tr>
")
                    .Replace("[CANCELADA_RESPONSAVEL]", WebUtility.HtmlEncode(_item.Cancelador));
            }
            else
            {
                // Notes that are not cancelled drop both cancellation rows entirely.
                html = html.Replace("[CANCELADA_DATA]", "").Replace("[CANCELADA_RESPONSAVEL]", "");
            }

            var page = 1;
            _bodyFull += _defaultPrints.GetBodyContent(html, page.ToString(), false);
            // The summary is always exactly one page, so the total-pages marker becomes 1.
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", page.ToString());
        }

        private void GetHTMLItemDetail(string bodyTemplate)
        {
            var culture = new CultureInfo("pt-BR");
            var finalHtml = new StringBuilder();

            int page = 1;
            int totalItems = _RPSRemessa_Itens.Count;
            // The page count is a ceiling of items over rows per page, with a minimum of 1; it is
            // stored in PageCount before any page is built.
            int totalPages = Math.Max(1, (int)Math.Ceiling((double)totalItems / _totalPorPagina));
            PageCount = totalPages;

            int index = 0;
            while (index < _RPSRemessa_Itens.Count)
            {
                var rows = new StringBuilder();
                int lineInPage = 0;

                for (; lineInPage < _totalPorPagina && index < _RPSRemessa_Itens.Count; lineInPage++, index++)
                {
                    var itemServico = _RPSRemessa_Itens[index];
                    var tributavel = itemServico.Tributavel == 'S' ? "Sim" : "Não";

                    rows.Append($@"
                        <tr class='impressaoCampo'>
                          <td align='center' class='impressaoTabelaMeio'>{tributavel}</td>
                          <td align='left'   class='impressaoTabelaMeio'>{WebUtility.HtmlEncode(itemServico.DiscriminacaoServico)}</td>
                          <td align='right'  class='impressaoTabelaMeio'>{itemServico.Quantidade.ToString("#,##0.##", culture)}</td>
                          <td align='right'  class='impressaoTabelaMeio'>{itemServico.ValorUnitario.ToString("#,##0.00", culture)}</td>
                          <td align='right'  class='impressaoTabelaMeio'>{itemServico.ValorTotal.ToString("#,##0.00", culture)}</td>
                        </tr>");
                }

                // Up to three spacer rows follow the items, limited by the space left on the page.
                // With 5 items at 20 per page, that gives 5 item rows, 3 spacers, the CNAE row (9
                // rows), then 11 filler rows for 20 in total.
                int blankRows = Math.Min(3, _totalPorPagina - lineInPage);

                for (int blankIndex = 0; blankIndex < blankRows; blankIndex++)
                {
                    rows.Append(@"
                <tr class='impressaoCampo'>
                  <td class='impressaoTabelaMeio'>&nbsp;</td>
                  <td class='impressaoTabelaMeio'>&nbsp;</td>
                  <td class='impressaoTabelaMeio'>&nbsp;</td>
                  <td class='impressaoTabelaMeio'>&nbsp;</td>
                  <td class='impressaoTabelaMeio'>&nbsp;</td>
                </tr>");
                    lineInPage++;
                }

                // Every page gets the fixed CNAE description row, even one already filled by
                // items; a page with 20 items at 20 per page ends up with 21 rows, and the filler
                // loop adds none.
                rows.Append($@"
                    <tr class='corpo-nota-row'>
                      <td>&nbsp;</td>
                      <td class='linhaItemNota'>Descrição do serviço prestado conforme CNAE informada pelo prestador de serviço, a qual define o valor do ISSQN devido: CNAE 6311-9/00-01 - Tratamento de dados, provedores de serviços de aplicação e serviços de hospedagem na internet.</td>
                      <td>&nbsp;</td><td>&nbsp;</td><td>&nbsp;</td>
                    </tr>");
                lineInPage++;

                for (; lineInPage < _totalPorPagina; lineInPage++)
                {
                    rows.Append(@"
                        <tr class='impressaoCampo'>
                          <td class='impressaoTabelaMeio'>&nbsp;</td>
                          <td class='impressaoTabelaMeio'>&nbsp;</td>
                          <td class='impressaoTabelaMeio'>&nbsp;</td>
                          <td class='impressaoTabelaMeio'>&nbsp;</td>
                          <td class='impressaoTabelaMeio'>&nbsp;</td>
                        </tr>");
                }

                // Pagination is set for this page before its footer is fetched.
                _defaultPrintsNFSeMunicipal.SetPaginacao(page, totalPages, totalItems);

                string bodyPagina = bodyTemplate.Replace("[ITENSSERVICOS]", rows.ToString());

                string footerPagina = _defaultPrintsNFSeMunicipal.GetFooter();

                string bodyComQr = "<div class='page-wrap'>" + bodyPagina + footerPagina + "</div>";

                finalHtml.Append(bodyComQr);

                // The marker is appended after every page, the last one included.
                finalHtml.Append("<!--INLINE_FOOTER-->");

                // A page break goes only between pages, never after the last one.
                if (index < _RPSRemessa_Itens.Count)
                {
                    finalHtml.Append("<div style='page-break-before:always'></div>");
                    page++;
                }
            }

            _bodyFull = finalHtml.ToString();
        }
    }
}
