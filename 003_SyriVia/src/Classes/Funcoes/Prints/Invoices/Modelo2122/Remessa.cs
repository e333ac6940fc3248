/*
 * Renders remessa records into printable output through a DefaultPrints instance. The list
 * constructor splits rows into paged HTML tables that GetListPDF consumes. The item constructor
 * fills an embedded detail template, hands it to GetStruct and then reads back GetHTML and GetPDF.
 * In both paths GetBody is called before any content is built. All the work finishes inside the
 * constructor and leaves the result in the public PDF field, plus HTML for a single record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Classes.AcessoDados.NotasFiscais;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using PdfSharp.Pdf;
using static System.Net.Mime.MediaTypeNames;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.Modelo2122
{
    public class Remessa
    {
        private string _logoPrints = "";
        private int _totalPorPagina;
        private List<NFModelo2122_Remessa> _lista;
        private NFModelo2122_Remessa _item;
        private Empresas _empresa;
        private DefaultPrints _defaultPrints;
        private bool _landscape;
        private string _bodyFull = "";
        private string _titulo = "";

        public byte[]? PDF;
        public string HTML = "";

        public Remessa(List<NFModelo2122_Remessa> lista, Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            // Rows per page are 10 in landscape and 15 in portrait, and this one value drives both
            // the split in GetHTMLList and the page count passed to GetListPDF.
            _totalPorPagina = landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem dos Arquivos Remessas";
            _logoPrints = logoPrints;

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();

            // Ceiling division clamped to one: 23 landscape rows give (23 + 9) / 10 = 3 pages,
            // while an empty list gives 0, raised to 1 to match the single empty page GetHTMLList
            // yields.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(), Math.Max(1, ((_lista.Count + _totalPorPagina - 1) / _totalPorPagina)));
        }

        public Remessa(NFModelo2122_Remessa item, Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;
            _item = item;
            _empresa = empresa;
            _titulo = "Dados da Remessa";
            _logoPrints = logoPrints;

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();

            // Fills _bodyFull, so it has to run before GetStruct reads it.
            GetHTMLDetail();

            _defaultPrints.GetStruct(_bodyFull);

            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        #region GetHTML

        #region GetHTML - List


        /// <summary>
        /// Lazy iterator that yields one page of HTML per _totalPorPagina rows and then any
        /// remainder, so rows are formatted only as GetListPDF pulls pages. With 23 landscape rows,
        /// pages 1 and 2 come from the full-page branch and page 3 holds the last 3 rows.
        /// </summary>
        private IEnumerable<string> GetHTMLList()
        {
            var countPagina = 0;
            var countReal = 0;
            var pagina = 1;
            StringBuilder sb = new StringBuilder();

            foreach (var item in _lista)
            {
                // Checked per row, so a cancelled render throws between rows instead of finishing
                // the list.
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                sb.AppendLine(GetHTMLListItem(item));
                countPagina++;
                countReal++;

                if (countPagina == _totalPorPagina)
                {
                    var headerListPaginated = string.Format(@"<table class='pagina-" + pagina.ToString() + @"'>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", GetHTMLListHeader(), sb.ToString());

                    // The third argument is true only while rows remain, so with exactly 20 rows
                    // at 10 per page the second page gets false.
                    yield return _defaultPrints.GetListPageContent(headerListPaginated, pagina.ToString(), (countReal < _lista.Count));
                    // Advancing only when rows follow keeps pagina equal to the last yielded page
                    // number when the list ends on a page boundary.
                    pagina = ((countReal < _lista.Count) ? (pagina + 1) : pagina);
                    sb = new StringBuilder();
                    countPagina = 0;
                }
            }

            // Rows left over from an incomplete page become the last page; after an exact multiple
            // the builder was just reset, so this branch is skipped.
            if (!string.IsNullOrEmpty(sb.ToString()))
            {
                var headerListPaginated = string.Format(@"<table>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", GetHTMLListHeader(), sb.ToString());

                yield return _defaultPrints.GetListPageContent(headerListPaginated, pagina.ToString());
            }

            // An empty list still yields one page with no table, so the PDF never has zero pages.
            if (_lista.Count == 0)
            {
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        private string GetHTMLListHeader()
        {
            return string.Format(@"
                <tr>
                    <td>Descrição</td>
                    <td class='text-center' width='70px'>Mês</td>
                    <td class='text-center' width='70px'>Ano</td>
                    <td class='text-center' width='70px'>Finalidade</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='50px'>Status</td>
                </tr>
            ");
        }

        /// <summary>
        /// Text is HTML-encoded so characters like &lt; or &amp; in the data cannot break the row.
        /// A Status of "Substituto" shows as "Substituição", and the last column comes from
        /// Cancelado, not Status.
        /// </summary>
        private string GetHTMLListItem(NFModelo2122_Remessa item)
        {
            return string.Format(@"
                <tr>
                    <td>{0}</td>
                    <td class='text-center'>{1}</td>
                    <td class='text-center'>{2}</td>
                    <td class='text-center'>{3}</td>
                    <td class='text-center dataTable-item-1'><b>{4}</b><br />{5}</td>
                    <td class='text-center'><div class='status'>{6}</div></td>
                </tr>
            ",
                WebUtility.HtmlEncode(item.Descricao),
                WebUtility.HtmlEncode(item.Mes_Str),
                item.Ano,
                (item.Status == "Substituto") ? "Substituição" : WebUtility.HtmlEncode(item.Status),
                WebUtility.HtmlEncode(item.GeradoEm),
                WebUtility.HtmlEncode(item.GeradoPor),
                item.Cancelado ? "Cancelado" : "Ativo"
            );
        }

        #endregion

        #region GetHTML - Detail
        private void GetHTMLDetail()
        {
            // The template is an embedded assembly resource looked up by this exact name.
            var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("SyriVia.Html.Invoices.Model2122.Remessa.Detail.html"))).ReadToEnd();

            reader = reader
                .Replace("[DESCRICAO]", WebUtility.HtmlEncode(_item.Descricao))
                .Replace("[GERADO_EM]", WebUtility.HtmlEncode(_item.GeradoEm))
                .Replace("[GERADO_POR]", WebUtility.HtmlEncode(_item.GeradoPor))
                .Replace("[STATUS]", _item.Cancelado ? "Cancelado" : "Ativo")
                .Replace("[FINALIDADE]", (_item.Status == "Substituto") ? "Substituição" : WebUtility.HtmlEncode(_item.Status))
                .Replace("[REFERENCIA]", WebUtility.HtmlEncode(_item.Mes_Str + "/" + _item.Ano.ToString()));

            if (_item.Cancelado)
            {
                // Order matters: each placeholder is first replaced by a table row that contains
                // the same placeholder, and the next Replace fills that inner copy with the
                // encoded value. Reversing the pair would drop the row markup.
                reader = reader
                    .Replace("[CANCELADA_DATA]", @"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Cancelado Em:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[CANCELADA_DATA]</td>
</tr>
")
                    .Replace("[CANCELADA_DATA]", WebUtility.HtmlEncode(_item.DataCancelada_Str))
                    .Replace("[CANCELADA_RESPONSAVEL]", @"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Cancelado Por:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[CANCELADA_RESPONSAVEL]</td>
</tr>
")
                    .Replace("[CANCELADA_RESPONSAVEL]", WebUtility.HtmlEncode(_item.Cancelador));
            }
            else
            {
                // Without a cancellation both placeholders are blanked, so no extra rows appear.
                reader = reader
                    .Replace("[CANCELADA_DATA]", "")
                    .Replace("[CANCELADA_RESPONSAVEL]", "");
            }

            var pagina = 1;
            // The detail sheet is a single page, so it goes in as page 1 and the total-pages
            // placeholder becomes 1.
            _bodyFull += _defaultPrints.GetBodyContent(reader, pagina.ToString(), false);
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
        }


        #endregion
        #endregion
    }
}
