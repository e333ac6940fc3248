/*
 * Produces printable HTML and PDF for invoice records in two modes. The list constructor builds
 * paginated HTML table pages lazily through GetHTMLList. It hands them to DefaultPrints.GetListPDF
 * with a page count and a callback that fills in footer totals. The single-invoice constructor
 * attaches the item lines to the invoice and has DefaultPrints build a multipage DANFE. It then
 * copies the page count and optionally renders the HTML to an A4 PDF. Both modes pick rows per
 * page from the orientation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.Classes.AcessoDados.Configuracoes;
using SyriVia.Classes;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.Funcoes.Prints.Invoices.Modelo5565.Modelos;
using QRCoder;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.Modelo5565
{
    public class NotaFiscal
    {
        /// <summary>
        /// Invoice rows per list page, chosen by orientation in the list constructor.
        /// </summary>
        const int LandscapeRowsPerPage = 8;
        const int PortraitRowsPerPage = 10;
        /// <summary>
        /// Only the DANFE constructor assigns this, so list mode keeps the default of 1.
        /// </summary>
        public int PageCount { get; private set; } = 1;
        private int _totalPorPagina;
        private List<NFModelo5565> _lista;
        private DefaultPrints _defaultPrints;
        public string HTML = "";
        public byte[]? PDF;

        /// <summary>
        /// Builds the listing PDF; progress, when given, receives (done, total, message) updates.
        /// </summary>
        public NotaFiscal(List<NFModelo5565> lista, Empresas empresa, bool landscape, string logoPrints, Action<int, int, string>? progress = null)
        {
            _totalPorPagina = landscape ? LandscapeRowsPerPage : PortraitRowsPerPage;
            _lista = lista;
            _defaultPrints = new DefaultPrints(empresa, landscape, logoPrints, "Listagem das Notas Fiscais Modelo 55", _lista.Count.ToString());
            _defaultPrints.GetBody();

            int totalItems = _lista.Count;
            if (progress is not null)
            {
                progress(0, totalItems, "Preparando as notas da listagem...");
            }

            var itensPorPagina = _totalPorPagina;
            // The page count is a ceiling division, so 21 invoices in portrait give (21+9)/10 = 3.
            // Math.Max gives an empty list one page, matching the blank page GetHTMLList yields.
            // GetHTMLList is an iterator, so pages are built only as GetListPDF enumerates them.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (totalItems + itensPorPagina - 1) / itensPorPagina), progress, ApplyNotaFiscalListFooterTotals);
        }

        const int DanfeLandscapeItensPorPagina = 12;
        const int DanfePortraitItensPorPagina = 10;

        /// <summary>
        /// Sets item.NotaFiscalItem on the caller's object before generating the DANFE, so the
        /// passed invoice is modified.
        /// </summary>
        public NotaFiscal(ConfiguracoesNF55 config55, NFModelo5565 item, List<NFModelo5565_Itens> listaItens, Empresas empresa, bool landscape, string logoPrints, string pathTempFisico, string pathTempWeb, List<NFModelo5565_Cobranca> cobranca, bool renderPdf = true)
        {
            item.NotaFiscalItem = listaItens;
            var doc = new Modelos.DefaultPrints(config55, empresa, item, landscape, logoPrints, "SyncNF-e - Impressão da Nota Fiscal Modelo 55", cobranca, pathTempFisico, pathTempWeb, ResolveDanfeItensPorPagina(landscape));
            HTML = doc.GenerateDanfeMultipage();
            PageCount = doc.PageCount;
            // With renderPdf false only HTML and PageCount are filled, and PDF stays null.
            if (renderPdf)
            {
                PDF = RenderHtmlToPdf(HTML, landscape);
            }
        }

        /// <summary>
        /// Converte o HTML do DANFE em PDF A4 a 96 DPI.
        /// </summary>
        public static byte[] RenderHtmlToPdf(string html, bool landscape = false)
            => SyncNFe_PDF.PrintPDF.GetA4PdfAt96Dpi(html, "SyncNF-e - Impressão da Nota Fiscal Modelo 55", landscape, 5m);

        /// <summary>
        /// Shared with DefaultPrints so the DANFE layout uses the same per-page item count.
        /// </summary>
        internal static int ResolveDanfeItensPorPagina(bool landscape)
            => landscape ? DanfeLandscapeItensPorPagina : DanfePortraitItensPorPagina;

        /// <summary>
        /// Passed to GetListPDF as a post-processing callback. Null or empty HTML is returned
        /// unchanged without computing totals.
        /// </summary>
        private string ApplyNotaFiscalListFooterTotals(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            var totals = GetFooterTotals();
            return DefaultPrints.ReplaceFooterTotals(html, totals);
        }

        /// <summary>
        /// Emits one page each time _totalPorPagina rows accumulate, plus a tail page for
        /// leftovers. With 23 rows at 10 per page it emits pages 1 and 2 full, then page 3 with 3
        /// rows and the total row. With exactly 20 rows, page 2 carries the total row and no tail
        /// page is emitted.
        /// </summary>
        private IEnumerable<string> GetHTMLList(Action<int, int, string>? progress)
        {
            int quantidadeNaPagina = 0;
            int countReal = 0;
            int pagina = 1;
            StringBuilder sb = new StringBuilder();

            foreach (var item in _lista)
            {
                // Checked once per invoice, so a cancelled render stops between rows while pages
                // are being enumerated.
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                sb.AppendLine(GetHTMLListItem(item));
                quantidadeNaPagina++;
                countReal++;

                if (quantidadeNaPagina == _totalPorPagina)
                {
                    // True only when the list length is an exact multiple of the page size; then
                    // the full page also gets the total row.
                    bool lastItem = countReal == _lista.Count;
                    string html = GetHTMLListTable(sb.ToString(), pagina.ToString(), lastItem);
                    // The last argument tells the page whether more invoices follow.
                    yield return _defaultPrints.GetListPageContent(html, pagina.ToString(), countReal < _lista.Count);
                    // The page number advances only when more invoices remain, so a tail page or
                    // the empty page reuses the right number.
                    pagina = countReal < _lista.Count ? pagina + 1 : pagina;

                    sb = new StringBuilder();
                    quantidadeNaPagina = 0;
                }
            }
            // The tail page gets no pagina-N class because null is passed for the page.
            if (!string.IsNullOrEmpty(sb.ToString()))
            {
                string html = GetHTMLListTable(sb.ToString(), null, incluirTotal: true);
                yield return _defaultPrints.GetListPageContent(html, pagina.ToString(), false);
            }

            // An empty list produces one page with no table at all.
            if (_lista.Count == 0)
            {
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        private string GetHTMLListTable(string itens, string paginaCss, bool incluirTotal)
        {
            // Adds a class='pagina-N' attribute only when a page number was supplied.
            string pagina = string.IsNullOrWhiteSpace(paginaCss) ? "" : $" class='pagina-{paginaCss}'";
            string totalRow = incluirTotal ? GetHTMLListTotal() : "";
            return string.Format(@"<table{2}>
                            <thead>{0}</thead>
                            <tbody>{1}{3}</tbody>
                    </table>", GetHTMLListHeader(), itens, pagina, totalRow);
        }
        /// <summary>
        /// Sums ValorTotal over every invoice in the list, cancelled ones included, so the row
        /// shows the grand total wherever it is placed.
        /// </summary>
        private string GetHTMLListTotal()
        {
            decimal total = 0;
            foreach (var item in _lista)
            {
                total += item.ValorTotal;
            }

            return string.Format(@"<tr>
                    <td colspan='4'></td>
                    <td style='text-align: right; font-weight: bold;'>Total:</td>
                    <td style='text-align: right; font-weight: bold;'>{0}</td>
                    <td colspan='2'></td>
                </tr>", total.ToString("C", new System.Globalization.CultureInfo("pt-BR")));
        }

        /// <summary>
        /// Splits counts and values by Cancelado. Only true counts as cancelled; any other value
        /// counts as active. A null list yields zero counts and zero amounts.
        /// </summary>
        private List<KeyValuePair<string, string>> GetFooterTotals()
        {
            int notasAtivas = 0;
            int notasCanceladas = 0;
            decimal totalAtivas = 0;
            decimal totalCanceladas = 0;
            // pt-BR culture is used for both the integer counts and the "C" currency format.
            var culture = new System.Globalization.CultureInfo("pt-BR");
            if (_lista is not null)
            {
                foreach (var item in _lista)
                {
                    if (item.Cancelado == true)
                    {
                        notasCanceladas++;
                        totalCanceladas += item.ValorTotal;
                    }
                    else
                    {
                        notasAtivas++;
                        totalAtivas += item.ValorTotal;
                    }
                }
            }

            return new List<KeyValuePair<string, string>>
            {
                new("Total de notas", (_lista?.Count ?? 0).ToString(culture)),
                new("Notas ativas", notasAtivas.ToString(culture)),
                new("Total NF ativas", totalAtivas.ToString("C", culture)),
                new("Notas canceladas", notasCanceladas.ToString(culture)),
                new("Total NF canceladas", totalCanceladas.ToString("C", culture))
            };
        }

        /// <summary>
        /// Eight columns; the total row's colspans (4 + 1 + 1 + 2) must keep matching this count.
        /// </summary>
        private string GetHTMLListHeader()
        {
            return @"
                <tr>
                    <td style='text-align: left;'>Nota Fiscal</td>
                    <td style='text-align: left;' width='190px'>Destinatário da NF</td>
                    <td class='text-center' width='130px'>Cidade</td>
                    <td class='text-center' width='120px'>Data de Emissão</td>
                    <td style='text-align: right;' width='120px'>Total Produtos</td>
                    <td style='text-align: right;' width='120px'>Total NF.</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='170px'>Status</td>
                </tr>
            ";
        }

        /// <summary>
        /// Builds one table row. The first check sets "Aguardando envio", but the if/else chain
        /// that follows can replace it. That chain tests, in order: send error, pending
        /// cancellation, cancellation error (MotivoCancelamento set while not cancelled),
        /// cancelled, then sent.
        /// </summary>
        private string GetHTMLListItem(NFModelo5565 item)
        {
            string statusNF = "";
            if (!item.Enviada && !item.ComErro)
            {
                statusNF = "Aguardando envio";
            }
            if (!item.Enviada && item.ComErro)
            {
                statusNF = "Erro no envio";
            }
            else if (item.Cancelar && item.Cancelado == false)
            {
                statusNF = "Aguardando cancelamento";
            }
            else if (item.Cancelado == false && !String.IsNullOrEmpty(item.MotivoCancelamento))
            {
                statusNF = "Erro cancelamento";
            }
            else if (item.Cancelado == true)
            {
                statusNF = "Cancelada";
            }
            else if (item.Enviada == true)
            {
                statusNF = "Enviada";
            }

            // Formats CNPJCPF through Utils for the line under the recipient name.
            var cnpjGrupo = Utils.FormatarDocumentoCpfCnpjAlfanumerico(item.CNPJCPF);
            var cityUf = FormatarCidadeUf(item.Cidade, item.Estado);

            // Placeholder {13} appends TipoAmbiente_Str next to the number when TipoAmbiente is 2;
            // otherwise it adds only a line break before the series line.
            return string.Format(@"
                <tr>
                    <td style='text-align: left;'><h4 class='dataTable-item-title' style='display: inline';>Nota Fiscal &nbsp;N⁰&nbsp;{0}</h4>{13}
                    <i>Série &nbsp;{1}&nbsp;• Modelo &nbsp;{2}&nbsp;• CFOP &nbsp;{3}</i>
                    </td>
                    <td style='text-align: left;'><h4 class='dataTable-item-title' style='display: inline';>{4}</h4><br /><i>{5}</i></td>
                    <td class='text-center'>{6}</td>
                    <td class='text-center'>{7}</td>
                    <td style='text-align: right;'>{8}</td>
                    <td style='text-align: right;'>{9}</td>
                    <td class='text-center dataTable-item-1'><b>{10}</b><br />{11}</td>
                    <td class='text-center'><div class='status'>{12}</div></td>
                </tr>
            ", item.Numero, item.Serie, item.Modelo, item.NatuOperacao_Str,
            item.RazaoSocial, cnpjGrupo, cityUf, item.DataEmissao_Str, item.TotalProdutos_Str, item.ValorTotal_Str, item.GeradoEm, item.GeradoPor, statusNF,
            item.TipoAmbiente == 2 ? $"<p class='dataTable-item-1' style='display: inline';>&nbsp({item.TipoAmbiente_Str})</p><br />" : "<br />");
        }

        /// <summary>
        /// Trims both parts and joins them with " / ", for example "Recife", "PE" gives "Recife /
        /// PE". If either is blank the other is returned alone, so two blanks give an empty string.
        /// </summary>
        private static string FormatarCidadeUf(string? cidade, string? uf)
        {
            cidade = (cidade ?? string.Empty).Trim();
            uf = (uf ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(cidade)) return uf;
            if (string.IsNullOrEmpty(uf)) return cidade;
            return cidade + " / " + uf;
        }
    }
}
