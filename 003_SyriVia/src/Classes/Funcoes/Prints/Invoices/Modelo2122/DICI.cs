/*
 * Builds either a printable listing of DICI records or a one-page detail sheet for a single
 * record, and hands the markup to a DefaultPrints helper for PDF output. The list constructor
 * passes a lazily produced sequence of per-page tables, plus a page count, to GetListPDF, so rows
 * are rendered only as that sequence is read. The single-item constructor fills an embedded HTML
 * template and wraps it as page 1. It then calls GetStruct, GetHTML and GetPDF on the helper, in
 * that order. In both paths GetBody runs on the helper before any page content is requested.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.Modelo2122
{
    public class DICI
    {
        private int _totalPorPagina;
        /// <summary>
        /// Only the list constructor sets _lista and only the detail constructor sets _item, and
        /// each mode reads just its own field.
        /// </summary>
        private List<NFModelo2122_DICI> _lista;
        private NFModelo2122_DICI? _item;
        private Empresas _empresa;
        private DefaultPrints _defaultPrints;
        private bool _landscape = false;

        private string _logoPrints = "";
        private string _bodyFull = "";
        private string _titulo = "";

        /// <summary>
        /// Only the detail constructor fills this; the list constructor leaves it empty and sets
        /// only PDF.
        /// </summary>
        public string HTML = "";
        public byte[] PDF;

        public DICI(List<NFModelo2122_DICI> lista, Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            // Rows per list page: 10 in landscape, 15 in portrait. The detail path also sets this
            // value but never reads it.
            _totalPorPagina = landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem dos Arquivos DICIs";
            _logoPrints = logoPrints;

            _defaultPrints = new(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();

            // The page count is a ceiling division held at a minimum of 1. For example, 23
            // portrait rows give (23+14)/15 = 2, and an empty list gives 1, which matches the
            // single blank page that GetHTMLList yields.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina));
        }

        public DICI(NFModelo2122_DICI item, Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;
            _item = item;
            _empresa = empresa;
            _titulo = "Dados do DICI";
            _logoPrints = logoPrints;

            _defaultPrints = new(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();
            GetHTMLDetail();
            _defaultPrints.GetStruct(_bodyFull);
            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        #region "Lista"
        /// <summary>
        /// Yields one HTML page per _totalPorPagina rows, then one for any leftover rows, or one
        /// blank page when the list is empty. Because this is an iterator, its body runs only as
        /// the caller reads it.
        /// </summary>
        private IEnumerable<string> GetHTMLList()
        {
            int qtd = 0;
            int countReal = 0;
            int pagina = 1;
            StringBuilder conteudo = new();

            foreach (var r in _lista)
            {
                // This check runs once per row, so a cancelled render stops between rows rather
                // than after the whole list has been built.
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                conteudo.AppendLine(GetHTMLListItem(r));
                qtd++;
                countReal++;

                if (qtd == _totalPorPagina)
                {
                    string conteudoDados = string.Format(@"<table class='pagina-" + pagina.ToString() + @"'>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", GetHTMLListHeader(), conteudo.ToString());

                    // The third argument tells the helper whether more rows follow. With 30
                    // portrait rows, the page at row 15 passes true and the counter moves to 2.
                    // The page at row 30 passes false, the counter stays at 2, and nothing is left
                    // over.
                    yield return _defaultPrints.GetListPageContent(conteudoDados, pagina.ToString(), countReal < _lista.Count);

                    pagina = countReal < _lista.Count ? pagina + 1 : pagina;
                    conteudo = new();
                    qtd = 0;
                }
            }

            // This holds the rows that did not fill a whole page. Unlike the full pages, this
            // table gets no pagina-N class.
            if (!string.IsNullOrEmpty(conteudo.ToString()))
            {
                string conteudoDados = string.Format(@"<table>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", GetHTMLListHeader(), conteudo.ToString());

                yield return _defaultPrints.GetListPageContent(conteudoDados, pagina.ToString(), false);
            }

            // An empty list never enters the loop or the leftover branch, so this yields one blank
            // page numbered 1.
            if (_lista.Count == 0)
            {
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        private string GetHTMLListHeader()
        {
            string html = string.Format(@"
                <tr>
                    <td>Descrição</td>
                    <td class='text-center' width='80px'>Mês</td>
                    <td class='text-center' width='80px'>Ano</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='50px'>Status</td>
                </tr>
            ");

            return html;
        }

        private string GetHTMLListItem(NFModelo2122_DICI item)
        {
            string descricao = item.Descricao;

            // Descriptions longer than 50 characters are cut to their first 50 plus an ellipsis;
            // null or empty values skip this check.
            if (!string.IsNullOrEmpty(descricao) && descricao.Length > 50)
            {
                descricao = descricao.Substring(0, 50) + "...";
            }

            // Every text field is HTML-encoded before it goes into the row; the status cell is one
            // of two fixed literals.
            string temp = string.Format(@"
                <tr>
                    <td>{0}</td>
                    <td class='text-center'>{1}</td>
                    <td class='text-center'>{2}</td>
                    <td class='text-center dataTable-item-1'><b>{3}</b><br />{4}</td>
                    <td class='text-center'><div class='status'>{5}</div></td>
                </tr>
            ", WebUtility.HtmlEncode(descricao), WebUtility.HtmlEncode(item.Mes_Str), WebUtility.HtmlEncode(item.Ano.ToString()), WebUtility.HtmlEncode(item.GeradoEm), WebUtility.HtmlEncode(item.GeradoPor), item.Cancelado ? "Cancelado" : "Ativo");

            return temp;
        }
        #endregion

        #region "Detail"
        private void GetHTMLDetail()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = $"SyriVia.Html.Invoices.Model2122.DICI.Detail.html";
            // Reads the detail template from a resource embedded in this assembly.
            string html = new StreamReader(assembly.GetManifestResourceStream(resourceName)!)!.ReadToEnd();

            html = html.Replace("[DESCRICAO]", WebUtility.HtmlEncode(_item.Descricao))
                       .Replace("[GERADO_EM]", WebUtility.HtmlEncode(_item.GeradoEm))
                       .Replace("[GERADO_POR]", WebUtility.HtmlEncode(_item.GeradoPor))
                       .Replace("[STATUS]", _item.Cancelado ? "Cancelado" : "Ativo")
                       .Replace("[REFERENCIA]", WebUtility.HtmlEncode(_item.Mes_Str + "/" + _item.Ano));

            // Each placeholder is first replaced with a table row that contains the same
            // placeholder, and the next Replace fills that inner copy with the value. Doing these
            // in the opposite order would put the bare value where the row belongs.
            if (_item.Cancelado)
            {
                html = html.Replace("[CANCELADA_DATA]", @"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Cancelado Em:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[CANCELADA_DATA]</td>
</tr>
").Replace("[CANCELADA_DATA]", WebUtility.HtmlEncode(_item.DataCancelada_Str))
                .Replace("[CANCELADA_RESPONSAVEL]", @"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Cancelado Por:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[CANCELADA_RESPONSAVEL]</td>
</tr>
").Replace("[CANCELADA_RESPONSAVEL]", WebUtility.HtmlEncode(_item.Cancelador));
            }
            else
            {
                // For active records both placeholders are removed, so no cancellation rows
                // appear.
                html = html.Replace("[CANCELADA_DATA]", "")
                    .Replace("[CANCELADA_RESPONSAVEL]", "");
            }

            int pagina = 1;
            // The detail sheet is one page, so the body is built as page 1 with no following page,
            // and the total-pages marker is set to 1.
            _bodyFull += _defaultPrints.GetBodyContent(html, pagina.ToString(), false);
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
        }
        #endregion
    }
}
