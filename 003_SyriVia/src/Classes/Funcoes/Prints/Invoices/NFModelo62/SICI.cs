/*
 * Builds printable reports for model 62 SICI records, either as a paginated listing or as a
 * one-page detail of one record. The listing shows description, month, year, generation data and
 * an active or cancelled state. Both paths create a Prints.DefaultPrints and call GetBody first.
 * The listing streams pages from GetHTMLList into GetListPDF. The detail builds its table inline
 * rather than from an embedded resource, merges the record into it, and passes the result to
 * GetStruct before reading HTML and PDF.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.NFModelo62
{
    public class SICI
    {
        /// <summary>
        /// Rows per listing page, 10 in landscape or 15 in portrait, used both for batching and for
        /// the page count.
        /// </summary>
        private int _totalPorPagina;
        private List<NFModelo62_SICI> _lista;
        private NFModelo62_SICI _item;
        private Empresas _empresa;
        private Prints.DefaultPrints _defaultPrints;
        private bool _landscape = false;

        private string _logoPrints = "";
        /// <summary>
        /// Receives the detail body and stays empty for a listing.
        /// </summary>
        private string _bodyFull = "";

        private string _titulo = "";

        public byte[]? PDF;
        /// <summary>
        /// Only the detail constructor fills HTML; PDF is set by both constructors.
        /// </summary>
        public string HTML = "";

        public SICI(List<NFModelo62_SICI> lista, Empresas empresa, bool landscape, string logoPrints, Action<int, int, string>? progress = null)
        {
            _totalPorPagina = landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;

            _landscape = landscape;
            _titulo = "Listagem dos Arquivos SICI (Modelo 62)";

            _logoPrints = logoPrints;
            _defaultPrints = new Prints.DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();
            if (progress != null) progress(0, _lista.Count, "Preparando os arquivos SICI da listagem...");
            // A ceiling division gives the page count: 16 records in portrait give (16 + 14) / 15
            // = 2. An empty list gives 1 through Math.Max, matching the one blank page GetHTMLList
            // yields.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), progress);

        }

        public SICI(NFModelo62_SICI item, Empresas empresa, bool landscape, string logoPrints)
        {
            _totalPorPagina = landscape ? 10 : 15;
            _item = item;
            _empresa = empresa;

            _landscape = landscape;
            _titulo = "Dados do SICI (Modelo 62)";

            _logoPrints = logoPrints;
            _defaultPrints = new Prints.DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();
            // Must run before GetStruct, because it fills _bodyFull.
            GetHTMLDetail();
            _defaultPrints.GetStruct(_bodyFull);

            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// Lazy page generator consumed by GetListPDF. Each full batch gets a table classed by its
        /// page number, while the leftover batch gets an unclassed table. An empty list yields a
        /// single blank page.
        /// </summary>
        IEnumerable<String> GetHTMLList(Action<int, int, string>? progress = null)
        {
            int count = 0;
            int countReal = 0;
            int pagina = 1;
            StringBuilder HTML = new StringBuilder();

            foreach (var item in _lista)
            {
                // Stops at the next record once the current render is cancelled.
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                HTML.AppendLine(GetHTMLListItem(item));

                count++;
                countReal++;
                if (count == _totalPorPagina)
                {
                    string HTMLTabela = String.Format(
                        "<table class='pagina-{0}'><thead>{1}</thead><tbody>{2}</tbody></table>",
                        pagina, GetHTMLListHeader(), HTML.ToString());

                    // The flag is true while records remain. A list that ends exactly on a full
                    // page therefore marks that page as last and creates no further page.
                    yield return _defaultPrints.GetListPageContent(HTMLTabela, pagina.ToString(), countReal < _lista.Count);

                    pagina = countReal < _lista.Count ? pagina + 1 : pagina;
                    HTML = new StringBuilder();
                    count = 0;
                }
            }

            if (!String.IsNullOrEmpty(HTML.ToString()))
            {
                string HTMLTabela = String.Format(
                    "<table><thead>{0}</thead><tbody>{1}</tbody></table>",
                    GetHTMLListHeader(), HTML.ToString());

                yield return _defaultPrints.GetListPageContent(HTMLTabela, pagina.ToString(), false);
            }

            if (_lista.Count == 0)
            {
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        private string GetHTMLListHeader()
        {
            return "<tr>" +
                "<td>Descrição</td>" +
                "<td class='text-center' width='80px'>Mês</td>" +
                "<td class='text-center' width='80px'>Ano</td>" +
                "<td class='text-center' width='120px'>Gerado</td>" +
                "<td class='text-center' width='50px'>Status</td>" +
            "</tr>";
        }

        private string GetHTMLListItem(NFModelo62_SICI item)
        {
            // Null descriptions become empty. Truncation to 50 characters plus "..." happens
            // before encoding, so an entity such as &amp; is never cut in half.
            string descricao = item.Descricao ?? "";
            if (descricao.Length > 50) descricao = descricao.Substring(0, 50) + "...";
            // The last column is derived from Cancelado alone: "Cancelado" when set, "Ativo"
            // otherwise.
            return String.Format(
                "<tr>" +
                    "<td>{0}</td>" +
                    "<td class='text-center'>{1}</td>" +
                    "<td class='text-center'>{2}</td>" +
                    "<td class='text-center'><b>{3}</b><br />{4}</td>" +
                    "<td class='text-center'><div class='status'>{5}</div></td>" +
                "</tr>",
                System.Net.WebUtility.HtmlEncode(descricao), item.Mes_Str, item.Ano,
                System.Net.WebUtility.HtmlEncode(item.GeradoEm), System.Net.WebUtility.HtmlEncode(item.GeradoPor),
                item.Cancelado ? "Cancelado" : "Ativo");
        }

        /// <summary>
        /// The table carries a [CANCELADA_DATA] slot that becomes a "Cancelado em" row for
        /// cancelled records and is removed otherwise.
        /// </summary>
        void GetHTMLDetail()
        {
            string bodyContent = "<table style='width:100%; border-collapse:collapse;'>" +
                "<tr><td style='padding:8px; font-weight:bold;'>Descrição</td><td style='padding:8px;'>[DESCRICAO]</td></tr>" +
                "<tr><td style='padding:8px; font-weight:bold;'>Referência</td><td style='padding:8px;'>[REFERENCIA]</td></tr>" +
                "<tr><td style='padding:8px; font-weight:bold;'>Gerado em</td><td style='padding:8px;'>[GERADO_EM]</td></tr>" +
                "<tr><td style='padding:8px; font-weight:bold;'>Gerado por</td><td style='padding:8px;'>[GERADO_POR]</td></tr>" +
                "<tr><td style='padding:8px; font-weight:bold;'>Status</td><td style='padding:8px;'>[STATUS]</td></tr>" +
                "[CANCELADA_DATA]" +
            "</table>";

            bodyContent = bodyContent
                .Replace("[DESCRICAO]", System.Net.WebUtility.HtmlEncode(_item.Descricao ?? ""))
                .Replace("[REFERENCIA]", _item.Mes_Str + "/" + _item.Ano)
                .Replace("[GERADO_EM]", System.Net.WebUtility.HtmlEncode(_item.GeradoEm))
                .Replace("[GERADO_POR]", System.Net.WebUtility.HtmlEncode(_item.GeradoPor))
                .Replace("[STATUS]", _item.Cancelado ? "Cancelado" : "Ativo");

            if (_item.Cancelado)
            {
                bodyContent = bodyContent.Replace("[CANCELADA_DATA]",
                    "<tr><td style='padding:8px; font-weight:bold;'>Cancelado em</td><td style='padding:8px;'>" + _item.DataCancelada_Str + "</td></tr>");
            }
            else
            {
                bodyContent = bodyContent.Replace("[CANCELADA_DATA]", "");
            }

            // Both the page number and the page total are 1 because the detail is a single page.
            _bodyFull = _bodyFull + _defaultPrints.GetBodyContent(bodyContent, "1", false);
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", "1");
        }
    }
}
