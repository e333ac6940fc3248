/*
 * Builds a printable report of correction-letter records, either as a paginated listing of many
 * records or as a one-page detail of a single record. Both constructors create a DefaultPrints
 * with the company, orientation, logo and title, and call its GetBody before any content is
 * produced. The listing constructor passes the lazily generated page sequence from GetHTMLList to
 * GetListPDF. The detail constructor fills an embedded HTML template in GetHTMLDetail and hands it
 * to GetStruct before reading HTML and PDF. All work happens inside the constructors, so the
 * public PDF and HTML fields are the only output.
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
    public class CartaCorrecao
    {
        /// <summary>
        /// Rows per listing page: 8 in landscape and 13 in portrait. It drives both the batching in
        /// GetHTMLList and the page count given to GetListPDF.
        /// </summary>
        private int _totalPorPagina;
        /// <summary>
        /// Only one of _lista and _item is assigned, depending on which constructor ran; the other
        /// stays null.
        /// </summary>
        private List<NFModelo5565_CartaCorrecao> _lista;
        private NFModelo5565_CartaCorrecao _item;
        private Empresas _empresa;
        private DefaultPrints _defaultPrints;
        private bool _landscape = false;

        private string _logoPrints = "";
        /// <summary>
        /// Collects the detail page markup built by GetHTMLDetail until it is handed to GetStruct.
        /// </summary>
        private string _bodyFull = "";

        private string _titulo = "";

        /// <summary>
        /// Both constructors set PDF, but only the detail constructor assigns HTML, so it stays
        /// empty for a listing.
        /// </summary>
        public byte[]? PDF;
        public string HTML = "";

        public CartaCorrecao(List<NFModelo5565_CartaCorrecao> lista, Empresas empresa, bool landscape, string logoPrints, Action<int, int, string>? progress = null)
        {
            _totalPorPagina = landscape ? 8 : 13;
            _lista = lista;
            _empresa = empresa;

            _landscape = landscape;
            _titulo = "Listagem das Cartas de Correções";

            _logoPrints = logoPrints;
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();
            if (progress != null) progress(0, _lista.Count, "Preparando as cartas de correção da listagem...");
            // GetHTMLList is an iterator, so its pages are built only as GetListPDF enumerates
            // them. The page count is a ceiling division: 20 records in portrait give (20 + 12) /
            // 13 = 2 pages. An empty list gives 0, which Math.Max raises to 1 to match the single
            // blank page GetHTMLList yields.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), progress);

        }

        public CartaCorrecao(NFModelo5565_CartaCorrecao item, Empresas empresa, bool landscape, string logoPrints)
        {
            _totalPorPagina = landscape ? 10 : 15;
            _item = item;
            _empresa = empresa;

            _landscape = landscape;
            _titulo = "Dados da Carta de Correção";

            _logoPrints = logoPrints;
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();
            // GetHTMLDetail must run before GetStruct, because it is what fills _bodyFull.
            GetHTMLDetail();
            _defaultPrints.GetStruct(_bodyFull);

            // HTML and PDF are read only after GetStruct has received the body.
            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// Yields one page each time _totalPorPagina rows have accumulated, then a partial last
        /// page if rows remain. When the list is empty it yields a single blank page instead.
        /// </summary>
        IEnumerable<String> GetHTMLList(Action<int, int, string>? progress = null)
        {
            int count = 0;
            int countReal = 0;
            int pagina = 1;
            StringBuilder HTML = new StringBuilder();

            foreach (var item in _lista)
            {
                // Checked once per record, so a cancelled render stops at the next row rather than
                // after the whole list.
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

                    // The last argument is true only while records remain after this page. With
                    // exactly 13 records in portrait, countReal equals Count here, so false is
                    // passed and pagina stays 1. The buffer is also cleared, so no trailing page
                    // follows.
                    yield return _defaultPrints.GetListPageContent(HTMLTabela, pagina.ToString(), countReal < _lista.Count);

                    pagina = countReal < _lista.Count ? pagina + 1 : pagina;
                    HTML = new StringBuilder();
                    count = 0;
                }
            }

            // A non-empty buffer means a partial last page remains, and that page is always passed
            // false for the following-page flag.
            if (!String.IsNullOrEmpty(HTML.ToString()))
            {
                string HTMLTabela = String.Format(
                    "<table>\n" +
                        "                            <thead>{0}</thead>\n" +
                        "                            <tbody>{1}</tbody>\n" +
                    "                    </table>", GetHTMLListHeader(), HTML.ToString());

                yield return _defaultPrints.GetListPageContent(HTMLTabela, pagina.ToString(), false);
            }

            // An empty list produces no rows at all, so one blank page keeps the output consistent
            // with the page count of 1.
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
                    <td width='400px'>Carta de Correção</td>
                    <td width='400px'>Correção</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='70px'>Status</td>
                </tr>
            ");
        }

        /// <summary>
        /// The flags are checked in order, so a stopped send shows "Envio parado" even when Erro is
        /// also set. "Enviada" appears only when no other case applies.
        /// </summary>
        private string GetStatusListItem(NFModelo5565_CartaCorrecao item)
        {
            if (item.ParadaEnvio) return "Envio parado";
            else if (item.Erro) return "Erro no envio";
            else if (!item.Enviada) return "Não Enviada";
            else return "Enviada";
        }

        /// <summary>
        /// Numeric fields are formatted directly and text fields are HTML-encoded. A TipoAmbiente
        /// of 2 appends TipoAmbiente_Str in parentheses after the invoice number; any other value
        /// adds nothing.
        /// </summary>
        private string GetHTMLListItem(NFModelo5565_CartaCorrecao item)
        {
            return String.Format(
            @"
                <tr>
                    <td>
						<h4 class='dataTable-item-title' style='display: inline;'>Nota Fiscal&nbsp;Nº&nbsp;{0}</h4>{1}<br />
						<i>Série: &nbsp;{2}&nbsp;• Modelo: &nbsp;{3}&nbsp;• Sequência: &nbsp;{4}</i><br/>
						<i>Chave: &nbsp;{5}</i>
						<p class='dataTable-item-1'>{6}</p>
					</td>
					<td>{7}</td>
                    <td class='text-center dataTable-item-1'><b>{8}</b><br />{9}</td>
                    <td class='text-center'><div class='status'>{10}</div></td>
                </tr>
            ",
                item.Numero.ToString(),item.TipoAmbiente == 2 ? "<p class='dataTable-item-1'style='display: inline;'>&nbsp;(" + item.TipoAmbiente_Str + ")</p>" : "",
                item.Serie.ToString(),item.Modelo.ToString(), item.SequenciaEvento.ToString(), System.Net.WebUtility.HtmlEncode(item.Chave), System.Net.WebUtility.HtmlEncode(item.Nome),
                System.Net.WebUtility.HtmlEncode(item.Correcao_Str), System.Net.WebUtility.HtmlEncode(item.GeradoEm), System.Net.WebUtility.HtmlEncode(item.GeradoPor), GetStatusListItem(item));
        }

        /// <summary>
        /// Loads the detail template from an embedded resource and replaces each bracketed
        /// placeholder with the record's value. The result is appended as page 1, and [PAGINATOTAL]
        /// is then set to 1 because this report has a single page.
        /// </summary>
        void GetHTMLDetail()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();

            string bodyContent = (new StreamReader(assembly.GetManifestResourceStream(
                String.Format("SyriVia.Html.Invoices.Model5565.CartaCorrecao.Detail.html")
            ))).ReadToEnd();

            bodyContent = bodyContent
                .Replace("[CHAVE]", System.Net.WebUtility.HtmlEncode(_item.Chave))
                .Replace("[NOME]", System.Net.WebUtility.HtmlEncode(_item.Nome))
                .Replace("[NUMERONF]", _item.Numero.ToString())
                .Replace("[SERIE]", _item.Serie.ToString())
                .Replace("[MODELO]", _item.Modelo.ToString())
                .Replace("[AMBIENTE]", _item.TipoAmbiente_Str)
                .Replace("[SEQUENCIA]", _item.SequenciaEvento.ToString())
                .Replace("[CORRECAO]", System.Net.WebUtility.HtmlEncode(_item.Correcao_Str))
                .Replace("[ENVIADA]", _item.Enviada ? "Sim" : "Não")
                .Replace("[COM_ERRO]", _item.Erro ? "Sim" : "Não")
                .Replace("[GERADO_EM]", System.Net.WebUtility.HtmlEncode(_item.GeradoEm))
                .Replace("[GERADO_POR]", System.Net.WebUtility.HtmlEncode(_item.GeradoPor));

            int pagina = 1;
            _bodyFull = _bodyFull + _defaultPrints.GetBodyContent(bodyContent, pagina.ToString(), false);
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
        }
    }
}
