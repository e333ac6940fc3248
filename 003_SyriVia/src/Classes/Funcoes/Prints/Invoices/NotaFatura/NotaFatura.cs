/*
 * Builds "nota fatura" printouts in two modes, one per constructor. The list constructor pages the
 * notes into HTML tables and feeds them lazily to DefaultPrints.GetListPDF, with a page-count
 * estimate. The detail constructor fills an embedded template with one note's fields and pages its
 * items below it. It collects the pages in _bodyFull and passes that to DefaultPrints.GetStruct
 * before reading HTML and PDF. In both modes DefaultPrints.GetBody runs right after the helper is
 * created and before any page content is requested.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyncNFe_PDF;
using NotaFaturaDados = SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.NotaFatura
{
    public class NotaFatura
    {
        /// <summary>
        /// Rows per list page, chosen by the constructors: 10 in landscape, 15 in portrait.
        /// </summary>
        int _totalPorPagina = 0;
        List<NotaFaturaDados> _lista = null;
        NotaFaturaDados _item = null;
        Empresas _empresa = null;
        List<NotaFatura_Itens> _listaItens = null;
        DefaultPrints _defaultPrints = null;
        bool _landscape;
        string _logoPrints = "";
        public byte[] PDF;
        /// <summary>
        /// Detail mode appends each page fragment here, then passes the whole string to GetStruct.
        /// </summary>
        string _bodyFull = "";
        string _titulo = "";
        public string HTML = "";

        public NotaFatura(
            List<NotaFaturaDados> lista,
            Empresas empresa,
            bool landscape,
            string logoPrints,
            Action<int, int, string> progress = null
        )
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem de Notas Fatura (SVA)";
            _logoPrints = logoPrints;

            // DefaultPrints gets the company, orientation, logo, title and the record count as
            // text; GetBody must run before any page content is built.
            _defaultPrints = new(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();

            if (progress != null) progress(0, _lista.Count, "Preparando as notas da listagem...");

            // Ceiling division: 23 notes in portrait gives (23 + 14) / 15 = 2 pages. Zero notes
            // gives 0, which Math.Max raises to 1, matching the single empty page GetHTMLList
            // yields.
            int totalPaginasEstimado =
                Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina);

            // GetHTMLList is an iterator, so each page is built only when GetListPDF enumerates
            // it; the same progress callback goes to both.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), totalPaginasEstimado, progress);
        }

        public NotaFatura(
            NotaFaturaDados item,
            List<NotaFatura_Itens> listaItens,
            Empresas empresa,
            bool landscape,
            string logoPrints
        )
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;
            _item = item;
            _listaItens = listaItens;
            _empresa = empresa;
            _titulo = "Dados da Nota Fatura (SVA)";
            _logoPrints = logoPrints;
            
            // Here the count passed to DefaultPrints is the number of items, not notes.
            _defaultPrints = new(_empresa, _landscape, _logoPrints, _titulo, _listaItens.Count.ToString());
            _defaultPrints.GetBody();

            // Must run after GetBody and before GetStruct, because it fills _bodyFull through
            // GetBodyContent and GetStruct consumes it.
            GetHTMLDetailWithItensList();

            _defaultPrints.GetStruct(_bodyFull);

            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// Yields one HTML fragment per page. Each holds a full page of notes, then a shorter
        /// remainder page, or one empty page when there are no notes.
        /// </summary>
        IEnumerable<string> GetHTMLList(Action<int, int, string> progress = null)
        {
            int count = 0;
            int countReal = 0;
            int pagina = 1;
            StringBuilder items = new();

            foreach (NotaFaturaDados nota in _lista)
            {
                // A cancellation request throws OperationCanceledException here, which stops the
                // enumeration and the PDF build mid-list.
                PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                items.AppendLine(GetHTMLListItem(nota));

                count++;
                countReal++;

                if (count == _totalPorPagina)
                {
                    // True when this full page ends on the last note. The total row then goes on
                    // this page, and the remainder block below is skipped because items is
                    // emptied. Example: 30 notes in portrait give two full pages, with the total
                    // on page 2.
                    bool pagina_total = countReal == _lista.Count;

                    string table =
                        $@"<table class='pagina-" + pagina.ToString() + $@"'>
                            <thead>{GetHTMLListHeader()}</thead>
                            <tbody>{items}{(pagina_total ? GetHTMLListTotal() : "")}</tbody>
                    </table>";

                    // The third argument tells DefaultPrints whether more pages follow.
                    yield return _defaultPrints.GetListPageContent(table, pagina.ToString(), countReal < _lista.Count);

                    // The counter advances only when notes remain, so after the loop pagina is the
                    // number of the last or the next page.
                    pagina = countReal < _lista.Count ? pagina + 1 : pagina;

                    items = new();
                    count = 0;
                }
            }

            // The remainder page always carries the total row. Example: 23 notes in portrait give
            // 15 on page 1, then 8 plus the total on page 2.
            if (!string.IsNullOrEmpty(items.ToString()))
            {
                string table =
                    $@"<table>
                            <thead>{GetHTMLListHeader()}</thead>
                            <tbody>{items}{GetHTMLListTotal()}</tbody>
                    </table>";

                yield return _defaultPrints.GetListPageContent(table, pagina.ToString(), false);
            }

            // With no notes, the loops above produce nothing, so one empty page with no table and
            // no total is yielded.
            if (_lista.Count == 0)
            {
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        /// <summary>
        /// Sums Total over the whole list, not only the current page, and formats it as pt-BR
        /// currency, e.g. 1234.5 becomes "R$ 1.234,50".
        /// </summary>
        string GetHTMLListTotal()
        {
            decimal valorTotal = 0;
            foreach (var nota in _lista)
            {
                valorTotal += nota.Total;
            }
            // Spans 3 + 1 + 1 + 2 = 7 cells, matching the seven header columns, with the total
            // under "Total NF.".
            return $@"<tr>
                    <td colspan='3'></td>
                    <td style='text-align: right; font-weight: bold;'>Total:</td>
                    <td style='text-align: right; font-weight: bold;'>{valorTotal.ToString("C", new CultureInfo("pt-BR"))}</td>
                    <td colspan='2'></td>
                </tr>";
        }

        private string GetHTMLListHeader()
        {
            return $@"
                <tr>
                    <td>Número NF.</td>
                    <td>Razão Social</td>
                    <td class='text-center' width='130px'>Cidade</td>
                    <td class='text-center'>Data de Emissão</td>
                    <td style='text-align: right;'>Total NF.</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='50px'>Cancelada</td>
                </tr>
            ";
        }

        private string GetHTMLListItem(NotaFaturaDados item)
        {
            // Joins the trimmed city and UF with " / ".
            string cidadeUf = FormatarCidadeUf(item.Municipio, item.UF);

            return $@"
                <tr>
                    <td>{item.NumeroNF}</td>
                    <td>{WebUtility.HtmlEncode(item.RazaoSocial)}</td>
                    <td class='text-center'>{WebUtility.HtmlEncode(cidadeUf)}</td>
                    <td class='text-center'>{WebUtility.HtmlEncode(item.DataEmissao_Str)}</td>
                    <td style='text-align: right;'>{WebUtility.HtmlEncode(item.Total_Str)}</td>
                    <td class='text-center dataTable-item-1'><b>{WebUtility.HtmlEncode(item.GeradoEm)}</b><br />{WebUtility.HtmlEncode(item.GeradoPor)}</td>
                    <td class='text-center'><div class='status'>{(item.Cancelado ? "Sim" : "Não")}</div></td>
                </tr>
            ";
        }

        /// <summary>
        /// Examples: (" Campinas ", "SP") gives "Campinas / SP"; (null, "SP") gives "SP"; both
        /// empty gives "".
        /// </summary>
        private static string FormatarCidadeUf(string cidade, string uf)
        {
            cidade = (cidade ?? string.Empty).Trim();
            uf = (uf ?? string.Empty).Trim();

            if (string.IsNullOrEmpty(cidade))
            {
                return uf;
            }

            if (string.IsNullOrEmpty(uf))
            {
                return cidade;
            }

            return $"{cidade} / {uf}";
        }

        private void GetHTMLDetail()
        {
            // Loads the detail template from the assembly's embedded resources and swaps its
            // bracketed placeholders for encoded field values.
            string html = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream($"SyriVia.Html.Invoices.NotaFatura.Detail.html")).ReadToEnd();

            html = html.Replace("[NUMERO_NF]", _item.NumeroNF.ToString())
                        .Replace("[RAZAO_SOCIAL]", WebUtility.HtmlEncode(_item.RazaoSocial))
                        .Replace("[DATA_EMISSAO]", WebUtility.HtmlEncode(_item.DataEmissao_Str))
                        .Replace("[DATA_PRESTACAO]", WebUtility.HtmlEncode(_item.DataPrestacao_Str))
                        .Replace("[TOTAL]", WebUtility.HtmlEncode(_item.Total_Str))
                        .Replace("[CANCELADO]", _item.Cancelado ? "Sim" : "Não")
                        .Replace("[GERADO_EM]", WebUtility.HtmlEncode(_item.GeradoEm))
                        .Replace("[GERADO_POR]", WebUtility.HtmlEncode(_item.GeradoPor));

            int pagina = 1;
            _bodyFull += _defaultPrints.GetBodyContent(html, pagina.ToString(), false);
            // A single page, so the total-pages placeholder is always 1.
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
        }

        private void GetHTMLDetailWithItensList()
        {
            string html = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream($"SyriVia.Html.Invoices.NotaFatura.Detail.html")).ReadToEnd();

            html = html.Replace("[NUMERO_NF]", _item.NumeroNF.ToString())
                        .Replace("[RAZAO_SOCIAL]", WebUtility.HtmlEncode(_item.RazaoSocial))
                        .Replace("[DATA_EMISSAO]", WebUtility.HtmlEncode(_item.DataEmissao_Str))
                        .Replace("[DATA_PRESTACAO]", WebUtility.HtmlEncode(_item.DataPrestacao_Str))
                        .Replace("[TOTAL]", WebUtility.HtmlEncode(_item.Total_Str))
                        .Replace("[CANCELADO]", _item.Cancelado ? "Sim" : "Não")
                        .Replace("[GERADO_EM]", WebUtility.HtmlEncode(_item.GeradoEm))
                        .Replace("[GERADO_POR]", WebUtility.HtmlEncode(_item.GeradoPor));

            // Each cancellation placeholder is first replaced by a table row that contains the
            // same placeholder, and that inner placeholder is then replaced by the encoded value.
            // The second Replace must come after the first, or the row would keep the raw
            // placeholder.
            if (_item.Cancelado)
            { 
                html = html.Replace("[CANCELADA_DATA]",
                    @"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Cancelado Em:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[CANCELADA_DATA]</td>
</tr>
")
                .Replace("[CANCELADA_DATA]", WebUtility.HtmlEncode(_item.DataCancelada_Str))
                .Replace("[CANCELADA_RESPONSAVEL]",
                    @"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Cancelado Por:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[CANCELADA_RESPONSAVEL]</td>
</tr>
")
                .Replace("[CANCELADA_RESPONSAVEL]", WebUtility.HtmlEncode(_item.Cancelador))
                ;
            }
            else
            {
                // An uncancelled note drops both placeholders, so no cancellation rows appear.
                html = html.Replace("[CANCELADA_DATA]", "").Replace("[CANCELADA_RESPONSAVEL]", "");
            }

            int count = 0;
            int countReal = 0;
            int pagina = 1;
            StringBuilder items = new();

            foreach (NotaFatura_Itens item in _listaItens)
            {
                items.AppendLine(GetHTMLDetailsItensListItem(item));

                count++;
                countReal++;

                // Page 1 holds only 5 items because it also carries the note's detail block; later
                // pages hold 7.
                if ((pagina == 1 && count == 5) || (pagina != 1 && count == 7))
                {
                    bool pagina_total = countReal == _listaItens.Count;

                    // The filled detail template is placed only above the first page's table.
                    string table =
                        $@"{(pagina == 1 ? html : "")}
					 <table class='pagina-" + pagina.ToString() + $@"'>
                            <thead>{GetHTMLDetailsItensListHeader()}</thead>
                            <tbody>{items}{(pagina_total ? GetHTMLDetailsTotalItensListItem(_listaItens) : "")}</tbody>
                    </table>";

                    // When the items end exactly on a full page, the total row goes on this page
                    // and no remainder page follows.
                    _bodyFull += _defaultPrints.GetBodyContent(table, pagina.ToString(), countReal < _listaItens.Count);

                    // Advances only when items remain, so pagina ends as the number of the last
                    // page.
                    pagina = countReal < _listaItens.Count ? pagina + 1 : pagina;

                    items = new();
                    count = 0;
                }
            }

            // The total row is added here unless a full last page already holds it; with no
            // items this gives a header-only page with a zero total.
            if (count > 0 || _listaItens.Count == 0)
                items.AppendLine(GetHTMLDetailsTotalItensListItem(_listaItens));

            // Examples: 8 items give 5 on page 1, then 3 plus the total on page 2. 12 items end
            // exactly on page 2 (5 + 7), so items is empty and no page is added here. 3 items
            // never fill a page, so this single page carries the detail block, the items and the
            // total.
            if (!string.IsNullOrEmpty(items.ToString()))
            {
                string table =
                    $@"{(pagina == 1 ? html : "")}
					<table>
                            <thead>{GetHTMLDetailsItensListHeader()}</thead>
                            <tbody>{items}</tbody>
                    </table>";

                _bodyFull += _defaultPrints.GetBodyContent(table, pagina.ToString(), false);
            }

            // Replaced only after every page is built, since the final page count is known only
            // now.
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
        }

        private string GetHTMLDetailsItensListHeader()
        {
            return $@"
                <tr>
                    <td>Descrição</td>
                    <td>Quantidade</td>
                    <td class='text-right'>Valor Unitário</td>
                    <td class='text-right'>Total</td>
                </tr>
            ";
        }

        private string GetHTMLDetailsItensListItem(NotaFatura_Itens item)
        {
            return $@"
                <tr>
                    <td>{WebUtility.HtmlEncode(item.Descricao)}</td>
					<td>{WebUtility.HtmlEncode(item.Quantidade_Str)}</td>
					<td class='text-right'>{WebUtility.HtmlEncode(item.ValorUnit_Str)}</td>
					<td class='text-right'>{WebUtility.HtmlEncode(item.ValorTotal_Str)}</td>
                </tr>
            ";
        }

        /// <summary>
        /// Sums ValorTotal over every item of the note and formats it as pt-BR currency. The 3 + 1
        /// cells match the four item columns.
        /// </summary>
        private string GetHTMLDetailsTotalItensListItem(List<NotaFatura_Itens> lista_item)
        {
            decimal valorTotal = 0;
            foreach (var item in lista_item)
            {
                valorTotal += item.ValorTotal;
            }

            return $@"
                <tr>
                    <td colspan='3' style='text-align:right;'>Valor Total:</td>
					<td>{valorTotal.ToString("C", new CultureInfo("pt-BR"))}</td>
                </tr>
            ";
        }
    }
}
