/*
 * Holds a decimal formatter that produces pt-BR text, and a report builder for records that cover
 * a range of invoice numbers with series, model and reason. The builder creates a DefaultPrints
 * and calls GetBody before producing content. For a single record, it merges the record into an
 * embedded detail template and passes that to GetStruct, then reads HTML and PDF. For a list, it
 * streams pages from GetHTMLList into GetListPDF, with 10 rows per page in landscape and 15 in
 * portrait.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.IO;
using System.Linq;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.Modelo5565
{
    /// <summary>
    /// Turns a decimal into pt-BR text, with a comma as the decimal separator, showing at least a
    /// minimum and at most a maximum number of decimal places.
    /// </summary>
    public static class NFModelo5565DecimalFormatter
    {
        private static readonly System.Globalization.CultureInfo CulturaPtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>
        /// Formata com no máximo <paramref name="maximoCasas"/> decimais: completa até
        /// <paramref name="minimoCasas"/> e usa zeros opcionais até o máximo (ex.: 1,25 → "1,25"; 1,50 min. 2 → "1,50").
        /// </summary>
        public static string FormatarSemZerosFinais(decimal valor, int maximoCasas, int minimoCasas = 2)
        {
            // Both limits are clamped to 0–28, the range decimal rounding accepts, and max is
            // raised to min when it is smaller. For example, maximoCasas 1 with minimoCasas 2
            // yields min 2 and max 2.
            int min = Math.Clamp(minimoCasas, 0, 28);
            int max = Math.Clamp(Math.Max(maximoCasas, min), 0, 28);

            // In the pattern, zeros force digits and # drops trailing zeros. Min 2 and max 4 give
            // "0.00##", so 1.5 prints "1,50" and 1.23456 prints "1,2346". With max 0 the pattern
            // has no decimal part at all.
            string formato = max == 0
                ? "0"
                : "0." + new string('0', min) + new string('#', max - min);
            // Rounding first keeps the value within max places. Math.Round on a decimal rounds
            // halves to even, so 0.125 with max 2 becomes "0,12".
            return Math.Round(valor, max).ToString(formato, CulturaPtBr);
        }
    }

    public class Inutilizacao
    {
        /// <summary>
        /// Assigned only by the listing constructor; _item is assigned only by the detail
        /// constructor.
        /// </summary>
        private List<NFModelo5565_Inutilizacao> _lista;
        private Empresas _empresa;
        private NFModelo5565_Inutilizacao _item;
        private DefaultPrints _defaultPrints;
        private bool _landscape = false;
        private int _totalPorPagina = 0;

        public byte[]? PDF;
        private string _titulo = "";
        private string _logoPrints = "";
        /// <summary>
        /// Detail page markup assembled by GetHTMLDetail and then consumed by GetStruct.
        /// </summary>
        private string _bodyFull = "";
        /// <summary>
        /// Only the detail constructor assigns HTML, so it stays empty for a listing, while PDF is
        /// set by both constructors.
        /// </summary>
        public string HTML = "";

        public Inutilizacao(NFModelo5565_Inutilizacao item, Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;

            _item = item;
            _empresa = empresa;

            _titulo = "Dados da Inutilização dos Números da NF 55";

            _logoPrints = logoPrints;
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();
            // Must precede GetStruct, which receives the body this call builds.
            GetHTMLDetail();
            _defaultPrints.GetStruct(_bodyFull);

            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        public Inutilizacao(List<NFModelo5565_Inutilizacao> lista, Empresas empresa, bool landscape, string logoPrints, Action<int, int, string>? progress = null)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;

            _lista = lista;
            _empresa = empresa;

            _titulo = "Listagem de Inutilização de Números de Notas Fiscais Modelo 55";

            _logoPrints = logoPrints;
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();
            if (progress != null) progress(0, _lista.Count, "Preparando as inutilizações da listagem...");
            // The page count is ceil(Count / _totalPorPagina): 31 records in portrait give (31 +
            // 14) / 15 = 3. Zero records give 0, which is lifted to 1 to match the blank page
            // GetHTMLList yields. The iterator runs lazily inside GetListPDF.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), progress);
        }

        /// <summary>
        /// Fills the embedded template for a single range record. TipoAmbiente 2 is shown as
        /// "Homologação" and every other value as "Produção". Motivo and the generation fields are
        /// HTML-encoded, while the numbers are inserted as they are.
        /// </summary>
        void GetHTMLDetail()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();

            string bodyContent = (new StreamReader(assembly.GetManifestResourceStream(
                String.Format("SyriVia.Html.Invoices.Model5565.Disablement.Detail.html")
            ))).ReadToEnd();

            bodyContent = bodyContent
                .Replace("[AMBIENTEENVIO]", _item.TipoAmbiente == 2 ? "Homologação": "Produção")
                .Replace("[NUMEROINICIAL]", _item.NumeroInicial.ToString())
                .Replace("[NUMEROFINAL]", _item.NumeroFinal.ToString())
                .Replace("[SERIE]", _item.Serie.ToString())
                .Replace("[MODELO]", _item.Modelo.ToString())
                .Replace("[MOTIVO]", System.Net.WebUtility.HtmlEncode(_item.Motivo))
                .Replace("[GERADOEM]", System.Net.WebUtility.HtmlEncode(_item.GeradoEm))
                .Replace("[GERADOPOR]", System.Net.WebUtility.HtmlEncode(_item.GeradoPor));

            int pagina = 1;
            _bodyFull = _bodyFull + _defaultPrints.GetBodyContent(bodyContent, pagina.ToString(), false);
            // The detail is a single page, so the total-page placeholder becomes 1.
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
        }

        /// <summary>
        /// Batches rows into tables of _totalPorPagina and yields each full batch as a page, then
        /// any leftover rows as the last page. An empty list yields one blank page instead.
        /// </summary>
        IEnumerable<String> GetHTMLList(Action<int, int, string>? progress = null)
        {
            int count = 0;
            int countReal = 0;
            int pagina = 1;
            StringBuilder HTML = new StringBuilder();

            foreach (var item in _lista)
            {
                // Lets a cancelled render abort at the next record.
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                HTML.AppendLine(GetHTMLListItem(item));

                count++;
                countReal++;
                if (count == _totalPorPagina)
                {
                    string HTMLTabela = String.Format(
                        "<table>\n" +
                            "                            <thead>{0}</thead>\n" +
                            "                            <tbody>{1}</tbody>\n" +
                        "                    </table>", GetHTMLListHeader(), HTML.ToString());

                    // true tells GetListPageContent that more records follow. When the list ends
                    // exactly on a full page the flag is false and pagina is not advanced. The
                    // emptied buffer then prevents an extra page below.
                    yield return _defaultPrints.GetListPageContent(HTMLTabela, pagina.ToString(), countReal < _lista.Count);

                    pagina = countReal < _lista.Count ? pagina + 1 : pagina;
                    HTML = new StringBuilder();
                    count = 0;
                }
            }

            if (!String.IsNullOrEmpty(HTML.ToString()))
            {
                string HTMLTabela = String.Format(
                    "<table>\n" +
                        "                            <thead>{0}</thead>\n" +
                        "                            <tbody>{1}</tbody>\n" +
                    "                    </table>", GetHTMLListHeader(), HTML.ToString());

                yield return _defaultPrints.GetListPageContent(HTMLTabela, pagina.ToString(), false);
            }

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
                    <td width='400px'>Inutilização</td>
                    <td width='250px'>Motivo</td>
                    <td class='text-center' style='width: 120px;'>Gerado</td>
                    <td class='text-center' style='width: 70px;'>Status</td>
                </tr>
            ");
        }

        /// <summary>
        /// ParadaEnvio outranks ComErro, which outranks the Enviada flag, so a single label is
        /// returned even when several flags are set.
        /// </summary>
        private string GetStatusListItem(NFModelo5565_Inutilizacao nf55) {
            if (nf55.ParadaEnvio) return "Envio parado";
            else if (nf55.ComErro) return "Erro no envio";
            else if (!nf55.Enviada) return "Não Enviada";
            else return "Enviada";
        }

        /// <summary>
        /// Shows the start and end numbers of the range, with the environment label appended only
        /// when TipoAmbiente is 2. Motivo and the generation fields are encoded; the numeric fields
        /// are inserted as they are.
        /// </summary>
        private string GetHTMLListItem(NFModelo5565_Inutilizacao nf55)
        {
            return String.Format(
            @"
                <tr>
                    <td><h4 class='dataTable-item-title' style='display: inline;'>Nota Fiscal Inicial&nbsp;Nº&nbsp;{0}</h4>
						<h4 class='dataTable-item-title' style='display: inline;'>&nbsp;e Final&nbsp;Nº&nbsp;{1}</h4>{2}<br />
						<i>Série &nbsp;{3}&nbsp;• Modelo &nbsp;{4}</i>
					</td>
                    <td>{5}</td>                    
                    <td class='text-center dataTable-item-1'><b>{6}</b><br />{7}</td>
					<td class='text-center'><div class='status'>{8}</div></td>
                </tr>
            ",
                nf55.NumeroInicial, nf55.NumeroFinal, nf55.TipoAmbiente == 2 ? " <p class='dataTable-item-1'style='display: inline;'>&nbsp;(" + nf55.TipoAmbiente_Str + ")</p>" : "", nf55.Serie, nf55.Modelo,
                System.Net.WebUtility.HtmlEncode(nf55.Motivo), System.Net.WebUtility.HtmlEncode(nf55.GeradoEm), System.Net.WebUtility.HtmlEncode(nf55.GeradoPor), GetStatusListItem(nf55));
        }
    }
}
