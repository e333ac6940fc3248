/*
 * Builds printable reports for model 62 Sintegra records, either as a paginated listing or as a
 * single-record detail. The listing constructor hands the lazy page sequence from GetHTMLList to
 * GetListPDF, together with a ceiling-divided page count. The detail constructor loads an embedded
 * HTML template, fills it in GetHTMLDetail, passes it to GetStruct and then reads HTML and PDF. In
 * both views the record's Status is shown as its purpose, with "Substituto" rendered as
 * "Substituição". The active or cancelled state comes from the Cancelado flag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.IO;
using System.Linq;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.NFModelo62
{
    public class Sintegra
    {
        /// <summary>
        /// Rows per listing page, 10 in landscape or 15 in portrait.
        /// </summary>
        private int _totalPorPagina;
        private List<NFModelo62_Sintegra> _lista;
        private NFModelo62_Sintegra _item;
        private Empresas _empresa;
        private Prints.DefaultPrints _defaultPrints;
        private bool _landscape = false;

        private string _logoPrints = "";
        /// <summary>
        /// Detail body built by GetHTMLDetail; stays empty for a listing.
        /// </summary>
        private string _bodyFull = "";

        private string _titulo = "";

        public byte[]? PDF;
        /// <summary>
        /// Only the detail constructor assigns HTML; PDF is set by both constructors.
        /// </summary>
        public string HTML = "";

        public Sintegra(List<NFModelo62_Sintegra> lista, Empresas empresa, bool landscape, string logoPrints, Action<int, int, string>? progress = null)
        {
            _totalPorPagina = landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;

            _landscape = landscape;
            _titulo = "Listagem dos Arquivos Sintegra (Modelo 62)";

            _logoPrints = logoPrints;
            _defaultPrints = new Prints.DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();
            if (progress != null) progress(0, _lista.Count, "Preparando os arquivos Sintegra da listagem...");
            // Pages are the ceiling of Count / _totalPorPagina: 25 records in landscape give (25 +
            // 9) / 10 = 3. An empty list is raised to 1, matching the blank page GetHTMLList
            // yields. GetHTMLList runs only as GetListPDF enumerates it.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), progress);

        }

        public Sintegra(NFModelo62_Sintegra item, Empresas empresa, bool landscape, string logoPrints)
        {
            _totalPorPagina = landscape ? 10 : 15;
            _item = item;
            _empresa = empresa;

            _landscape = landscape;
            _titulo = "Dados do Sintegra (Modelo 62)";

            _logoPrints = logoPrints;
            _defaultPrints = new Prints.DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();
            // Fills _bodyFull, so it has to come before GetStruct.
            GetHTMLDetail();
            _defaultPrints.GetStruct(_bodyFull);

            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// Yields a page per full batch of _totalPorPagina rows, then any leftover rows, or one
        /// blank page for an empty list.
        /// </summary>
        IEnumerable<String> GetHTMLList(Action<int, int, string>? progress = null)
        {
            int count = 0;
            int countReal = 0;
            int pagina = 1;
            StringBuilder HTML = new StringBuilder();

            foreach (var item in _lista)
            {
                // Checked per record so a cancelled render stops at the next row.
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                HTML.AppendLine(GetHTMLListItem(item));

                count++;
                countReal++;
                if (count == _totalPorPagina)
                {
                    string HTMLTabela = String.Format(
                        "<table class='pagina-" + pagina + "'>\n" +
                            "                            <thead>{0}</thead>\n" +
                            "                            <tbody>{1}</tbody>\n" +
                        "                    </table>", GetHTMLListHeader(), HTML.ToString());

                    // true only while records remain after this page. When the list ends exactly
                    // here, pagina is kept and the cleared buffer stops an extra page below.
                    yield return _defaultPrints.GetListPageContent(HTMLTabela, pagina.ToString(), countReal < _lista.Count);

                    pagina = countReal < _lista.Count ? pagina + 1 : pagina;
                    HTML = new StringBuilder();
                    count = 0;
                }
            }

            // A non-empty buffer means a partial last page remains.
            if (!String.IsNullOrEmpty(HTML.ToString()))
            {
                string HTMLTabela = String.Format(
                    "<table>\n" +
                        "                            <thead>{0}</thead>\n" +
                        "                            <tbody>{1}</tbody>\n" +
                    "                    </table>", GetHTMLListHeader(), HTML.ToString());

                yield return _defaultPrints.GetListPageContent(HTMLTabela, pagina.ToString(), false);
            }

            // An empty list reaches neither branch above, so one blank page is produced here.
            if (_lista.Count == 0)
            {
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        private string GetHTMLListHeader()
        {
            return String.Format(
            @"
                <tr>
                    <td>Descrição</td>
                    <td class='text-center' width='80px'>Mês</td>
                    <td class='text-center' width='80px'>Ano</td>
                    <td class='text-center' width='80px'>Finalidade</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='50px'>Status</td>
                </tr>
            ");
        }

        private string GetHTMLListItem(NFModelo62_Sintegra item)
        {
            // Null or empty descriptions skip truncation. Longer ones are cut to 50 characters
            // plus "..." before encoding, so encoding never splits an entity.
            string descricao = item.Descricao;
            if (!string.IsNullOrEmpty(descricao) && descricao.Length > 50) descricao = descricao.Substring(0, 50) + "...";
            // The purpose column shows Status: "Substituto" becomes the fixed "Substituição", and
            // any other value is HTML-encoded as it is.
            return String.Format(
            @"
                <tr>
                    <td>{0}</td>
                    <td class='text-center'>{1}</td>
                    <td class='text-center'>{2}</td>
                    <td class='text-center'>{3}</td>
                    <td class='text-center dataTable-item-1'><b>{4}</b><br />{5}</td>
                    <td class='text-center'><div class='status'>{6}</div></td>
                </tr>
            ",
                System.Net.WebUtility.HtmlEncode(descricao), item.Mes_Str, item.Ano, item.Status == "Substituto" ? "Substituição" : System.Net.WebUtility.HtmlEncode(item.Status), System.Net.WebUtility.HtmlEncode(item.GeradoEm), System.Net.WebUtility.HtmlEncode(item.GeradoPor), 
                item.Cancelado ? "Cancelado" : "Ativo");
        }

        /// <summary>
        /// Fills the embedded Sintegra template. The cancellation rows are added only for cancelled
        /// records.
        /// </summary>
        void GetHTMLDetail()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();

            string bodyContent = (new StreamReader(assembly.GetManifestResourceStream("SyriVia.Html.Invoices.Model62.Sintegra.Detail.html"))).ReadToEnd();
            bodyContent = bodyContent
                .Replace("[DESCRICAO]", System.Net.WebUtility.HtmlEncode(_item.Descricao))
                .Replace("[GERADO_EM]", System.Net.WebUtility.HtmlEncode(_item.GeradoEm))
                .Replace("[GERADO_POR]", System.Net.WebUtility.HtmlEncode(_item.GeradoPor))
                .Replace("[FINALIDADE]", _item.Status == "Substituto" ? "Substituição" : System.Net.WebUtility.HtmlEncode(_item.Status))
                .Replace("[STATUS]", _item.Cancelado ? "Cancelado" : "Ativo")
                .Replace("[REFERENCIA]", _item.Mes_Str + "/" + _item.Ano);

            if (_item.Cancelado)
            {
                // Each cancellation placeholder is replaced twice, in order: first by a row that
                // itself contains the same placeholder, then by the value. For a cancelled record,
                // [CANCELADA_DATA] first becomes the "Cancelado Em" row, and the placeholder
                // inside its cell then becomes DataCancelada_Str. Swapping the two calls would
                // insert the bare value with no row around it.
                bodyContent = bodyContent
                .Replace("[CANCELADA_DATA]", @"<tr>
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
                .Replace("[CANCELADA_RESPONSAVEL]", System.Net.WebUtility.HtmlEncode(_item.Cancelador));
            }
            else
            {
                // Non-cancelled records drop both slots, so no cancellation rows appear.
                bodyContent = bodyContent
                .Replace("[CANCELADA_DATA]", "")
                .Replace("[CANCELADA_RESPONSAVEL]", "");
            }

            // The detail is a single page, so both the page number and [PAGINATOTAL] are 1.
            int pagina = 1;
            _bodyFull = _bodyFull + _defaultPrints.GetBodyContent(bodyContent, pagina.ToString(), false);
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
        }
    }
}
