/*
 * Creates printable SPED record output through DefaultPrints. Given a list, it lazily builds one
 * HTML table per page and passes that sequence, with a precomputed page count, to GetListPDF.
 * Given one record, it fills the embedded detail template, wraps it as a single page in _bodyFull,
 * and runs GetStruct, GetHTML and GetPDF. Besides the common columns, rows and detail carry Tipo
 * and Perfil, and the detail also shows a Finalidade.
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
    public class SPED
    {
        private string _logoPrints = "";
        private int _totalPorPagina;
        private List<NFModelo2122_SPED> _lista;
        /// <summary>
        /// Only the single-record constructor assigns this; GetHTMLDetail reads it.
        /// </summary>
        private NFModelo2122_SPED _item;
        private Empresas _empresa;
        private DefaultPrints _defaultPrints;
        private bool _landscape;
        private string _bodyFull = "";
        private string _titulo = "";

        public byte[]? PDF;
        public string HTML = "";

        public SPED(List<NFModelo2122_SPED> lista, Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            // Page size follows orientation: 10 rows in landscape, 15 in portrait.
            _totalPorPagina = landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem dos Arquivos SPEDs";
            _logoPrints = logoPrints;

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();

            // Math.Max keeps at least one page: 0 rows give (0 + 9) / 10 = 0 in landscape, raised
            // to 1, and 11 rows give (11 + 9) / 10 = 2.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(), Math.Max(1, ((_lista.Count + _totalPorPagina - 1) / _totalPorPagina)));
        }

        public SPED(NFModelo2122_SPED item, Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;
            _item = item;
            _empresa = empresa;
            _titulo = "Dados do SPED";
            _logoPrints = logoPrints;

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();

            // Must come before GetStruct because it is what fills _bodyFull.
            GetHTMLDetail();

            _defaultPrints.GetStruct(_bodyFull);

            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        #region GetHTML

        #region GetHTML - List


        /// <summary>
        /// Counts rows on the current page (countPagina) and overall (countReal). The first resets
        /// every page; the second decides whether more pages follow. The result is ceil(count /
        /// page size) pages, or one empty page when there are no rows.
        /// </summary>
        private IEnumerable<string> GetHTMLList()
        {
            var countPagina = 0;
            var countReal = 0;
            var pagina = 1;
            StringBuilder sb = new StringBuilder();

            foreach (var item in _lista)
            {
                // A cancellation request on the render scope stops generation with an exception
                // before the next row is added.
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

                    // The third argument is true when rows remain after this page.
                    yield return _defaultPrints.GetListPageContent(headerListPaginated, pagina.ToString(), (countReal < _lista.Count));
                    // Moves to the next page number only if rows follow; otherwise pagina keeps
                    // the last number.
                    pagina = ((countReal < _lista.Count) ? (pagina + 1) : pagina);
                    sb = new StringBuilder();
                    countPagina = 0;
                }
            }

            // Partial last page: for example, row 11 of 11 in landscape becomes page 2. This table
            // lacks the pagina class, and the call leaves the third argument at its default.
            if (!string.IsNullOrEmpty(sb.ToString()))
            {
                var headerListPaginated = string.Format(@"<table>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", GetHTMLListHeader(), sb.ToString());

                yield return _defaultPrints.GetListPageContent(headerListPaginated, pagina.ToString());
            }

            // An empty list yields a single page with blank content.
            if (_lista.Count == 0)
            {
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        /// <summary>
        /// Seven columns; GetHTMLListItem must write its cells in the same order.
        /// </summary>
        private string GetHTMLListHeader()
        {
            return string.Format(@"
                <tr>
                    <td>Descrição</td>
                    <td class='text-center' width='80px'>Mês</td>
                    <td class='text-center' width='80px'>Ano</td>
                    <td class='text-center' width='80px'>Tipo</td>
                    <td class='text-center' width='80px'>Perfil</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='50px'>Status</td>
                </tr>
            ");
        }

        private string GetHTMLListItem(NFModelo2122_SPED item)
        {
            // Descriptions longer than 50 characters become their first 50 characters plus "...".
            var descricao = item.Descricao;
            if (!string.IsNullOrEmpty(descricao) && descricao.Length > 50)
            {
                descricao = descricao.Substring(0, 50) + "...";
            }

            // Tipo text is capped at 10 characters the same way, so "ABCDEFGHIJKL" shows as
            // "ABCDEFGHIJ..."; both cuts happen before HTML encoding.
            var tipo = item.Tipo_Str;
            if (!string.IsNullOrEmpty(tipo) && tipo.Length > 10)
            {
                tipo = tipo.Substring(0, 10) + "...";
            }

            return string.Format(@"
                <tr>
                    <td>{0}</td>
                    <td class='text-center'>{1}</td>
                    <td class='text-center'>{2}</td>
                    <td class='text-center'>{3}</td>
                    <td class='text-center'>{4}</td>
                    <td class='text-center dataTable-item-1'><b>{5}</b><br />{6}</td>
                    <td class='text-center'><div class='status'>{7}</div></td>
                </tr>
            ",
                WebUtility.HtmlEncode(descricao),
                WebUtility.HtmlEncode(item.Mes_Str),
                item.Ano,
                WebUtility.HtmlEncode(tipo),
                WebUtility.HtmlEncode(item.Perfil),
                WebUtility.HtmlEncode(item.GeradoEm),
                WebUtility.HtmlEncode(item.GeradoPor),
                item.Cancelado ? "Cancelado" : "Ativo"
            );
        }

        #endregion

        #region GetHTML - Detail
        private void GetHTMLDetail()
        {
            // Loads the SPED detail template embedded in the assembly under this exact resource
            // name.
            var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("SyriVia.Html.Invoices.Model2122.SPED.Detail.html"))).ReadToEnd();

            // Fills the template. Finalidade maps a Status of "Substituto" to "Substituição",
            // [STATUS] depends only on Cancelado, and Tipo and Perfil are encoded in full, without
            // the list's truncation.
            reader = reader
                .Replace("[DESCRICAO]", WebUtility.HtmlEncode(_item.Descricao))
                .Replace("[GERADO_EM]", WebUtility.HtmlEncode(_item.GeradoEm))
                .Replace("[GERADO_POR]", WebUtility.HtmlEncode(_item.GeradoPor))
                .Replace("[STATUS]", _item.Cancelado ? "Cancelado" : "Ativo")
                .Replace("[FINALIDADE]", (_item.Status == "Substituto") ? "Substituição" : WebUtility.HtmlEncode(_item.Status))
                .Replace("[REFERENCIA]", WebUtility.HtmlEncode(_item.Mes_Str + "/" + _item.Ano.ToString()))
                .Replace("[TIPO]", WebUtility.HtmlEncode(_item.Tipo_Str))
                .Replace("[PERFIL]", WebUtility.HtmlEncode(_item.Perfil));

            if (_item.Cancelado)
            {
                // For a cancelled record, each placeholder first expands into a table row that
                // still holds the placeholder, and the next Replace puts the encoded value inside
                // it. The order of each pair is what makes this work.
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
                // For an active record, both cancellation placeholders vanish from the template.
                reader = reader
                    .Replace("[CANCELADA_DATA]", "")
                    .Replace("[CANCELADA_RESPONSAVEL]", "");
            }

            var pagina = 1;
            // One page only, so the detail enters as page 1 and the [PAGINATOTAL] marker is then
            // set to 1.
            _bodyFull += _defaultPrints.GetBodyContent(reader, pagina.ToString(), false);
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
        }


        #endregion
        #endregion
    }
}
