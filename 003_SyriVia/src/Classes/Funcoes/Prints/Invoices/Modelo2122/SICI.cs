/*
 * Produces printable output for SICI records using DefaultPrints: either a paged list PDF from a
 * collection, or an HTML and PDF detail sheet for one record. The list path feeds GetListPDF a
 * lazily built sequence of page HTML. The single-record path fills an embedded template into
 * _bodyFull, then calls GetStruct, GetHTML and GetPDF in that order. The code fills no Finalidade
 * value in either the list or the detail.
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
    public class SICI
    {
        private string _logoPrints = "";
        private int _totalPorPagina;
        /// <summary>
        /// Set only by the list constructor; the single-record constructor works from _item
        /// instead.
        /// </summary>
        private List<NFModelo2122_SICI> _lista;
        private NFModelo2122_SICI _item;
        private Empresas _empresa;
        private DefaultPrints _defaultPrints;
        private bool _landscape;
        private string _bodyFull = "";
        private string _titulo = "";

        public byte[]? PDF;
        public string HTML = "";

        public SICI(List<NFModelo2122_SICI> lista, Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            // 10 rows per landscape page and 15 per portrait page; GetHTMLList and the page count
            // below both depend on this value.
            _totalPorPagina = landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem dos Arquivos SICIs";
            _logoPrints = logoPrints;

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();

            // The page count is rounded up and never below 1: 15 portrait rows give (15 + 14) / 15
            // = 1, 16 rows give 2, and 0 rows give 1 for the placeholder page.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(), Math.Max(1, ((_lista.Count + _totalPorPagina - 1) / _totalPorPagina)));
        }

        public SICI(NFModelo2122_SICI item, Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;
            _item = item;
            _empresa = empresa;
            _titulo = "Dados do SICI";
            _logoPrints = logoPrints;

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();

            // Builds _bodyFull, which GetStruct consumes on the next line.
            GetHTMLDetail();

            _defaultPrints.GetStruct(_bodyFull);

            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        #region GetHTML

        #region GetHTML - List


        /// <summary>
        /// Pages are yielded on demand while GetListPDF enumerates, so rows are formatted only as
        /// pages are requested.
        /// </summary>
        private IEnumerable<string> GetHTMLList()
        {
            var countPagina = 0;
            var countReal = 0;
            var pagina = 1;
            StringBuilder sb = new StringBuilder();

            foreach (var item in _lista)
            {
                // Throws once cancellation is requested on the current render scope's token, which
                // aborts the PDF mid-list.
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                sb.AppendLine(GetHTMLListItem(item));
                countPagina++;
                countReal++;

                // When the buffer holds a full page, it is wrapped in a table tagged with the page
                // number (pagina-1, pagina-2 and so on), and the header row is repeated.
                if (countPagina == _totalPorPagina)
                {
                    var headerListPaginated = string.Format(@"<table class='pagina-" + pagina.ToString() + @"'>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", GetHTMLListHeader(), sb.ToString());

                    // Passes whether any rows follow this page; the value is false for the last
                    // full page.
                    yield return _defaultPrints.GetListPageContent(headerListPaginated, pagina.ToString(), (countReal < _lista.Count));
                    pagina = ((countReal < _lista.Count) ? (pagina + 1) : pagina);
                    sb = new StringBuilder();
                    countPagina = 0;
                }
            }

            // Remainder page for a list whose length is not a multiple of the page size. For
            // example, rows 16 to 18 of 18 in portrait are shown as page 2.
            if (!string.IsNullOrEmpty(sb.ToString()))
            {
                var headerListPaginated = string.Format(@"<table>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", GetHTMLListHeader(), sb.ToString());

                yield return _defaultPrints.GetListPageContent(headerListPaginated, pagina.ToString());
            }

            // Keeps an empty list from producing no pages at all.
            if (_lista.Count == 0)
            {
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        /// <summary>
        /// Five columns, matching the five cells GetHTMLListItem writes per row.
        /// </summary>
        private string GetHTMLListHeader()
        {
            return string.Format(@"
                <tr>
                    <td>Descrição</td>
                    <td class='text-center' width='80px'>Mês</td>
                    <td class='text-center' width='80px'>Ano</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='50px'>Status</td>
                </tr>
            ");
        }

        private string GetHTMLListItem(NFModelo2122_SICI item)
        {
            var descricao = item.Descricao;
            // Descriptions over 50 characters are cut to 50 and end in "...", so a 60-character
            // text shows 53 characters. Truncation happens before encoding, so no entity is split.
            if (!string.IsNullOrEmpty(descricao) && descricao.Length > 50)
            {
                descricao = descricao.Substring(0, 50) + "...";
            }

            return string.Format(@"
                <tr>
                    <td>{0}</td>
                    <td class='text-center'>{1}</td>
                    <td class='text-center'>{2}</td>
                    <td class='text-center dataTable-item-1'><b>{3}</b><br />{4}</td>
                    <td class='text-center'><div class='status'>{5}</div></td>
                </tr>
            ",
                WebUtility.HtmlEncode(descricao),
                WebUtility.HtmlEncode(item.Mes_Str),
                item.Ano,
                WebUtility.HtmlEncode(item.GeradoEm),
                WebUtility.HtmlEncode(item.GeradoPor),
                item.Cancelado ? "Cancelado" : "Ativo"
            );
        }

        #endregion

        #region GetHTML - Detail
        private void GetHTMLDetail()
        {
            // Reads the SICI detail template from the assembly's embedded resources by its fixed
            // name.
            var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("SyriVia.Html.Invoices.Model2122.SICI.Detail.html"))).ReadToEnd();

            // Every occurrence of each placeholder is replaced with the encoded value;
            // [REFERENCIA] combines the month text and year as Mes_Str/Ano.
            reader = reader
                .Replace("[DESCRICAO]", WebUtility.HtmlEncode(_item.Descricao))
                .Replace("[GERADO_EM]", WebUtility.HtmlEncode(_item.GeradoEm))
                .Replace("[GERADO_POR]", WebUtility.HtmlEncode(_item.GeradoPor))
                .Replace("[STATUS]", _item.Cancelado ? "Cancelado" : "Ativo")
                .Replace("[REFERENCIA]", WebUtility.HtmlEncode(_item.Mes_Str + "/" + _item.Ano.ToString()));

            if (_item.Cancelado)
            {
                // Two-step replace: the placeholder becomes a labelled table row carrying the same
                // placeholder, which the following Replace then fills, so each pair must stay in
                // this order.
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
                // An active record has both cancellation placeholders removed.
                reader = reader
                    .Replace("[CANCELADA_DATA]", "")
                    .Replace("[CANCELADA_RESPONSAVEL]", "");
            }

            var pagina = 1;
            // The detail is treated as a single page, 1 of 1, and [PAGINATOTAL] is resolved only
            // after the body is appended.
            _bodyFull += _defaultPrints.GetBodyContent(reader, pagina.ToString(), false);
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
        }


        #endregion
        #endregion
    }
}
