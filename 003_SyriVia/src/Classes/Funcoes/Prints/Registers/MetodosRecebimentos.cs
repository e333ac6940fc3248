/*
 * Turns receipt-method records into printable output through DefaultPrints, in one of two modes
 * chosen by the constructor. The single-record constructor reads an embedded HTML template, fills
 * its bracketed placeholders from the record and wraps it as page 1. It then asks DefaultPrints
 * for the assembled structure, the HTML and the PDF, in that order. The list constructor instead
 * hands DefaultPrints a lazily produced sequence of page fragments, one table per page, plus a
 * precomputed page count, and gets back only a PDF, so HTML stays empty in that mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.Funcoes.Prints.Registers
{
    public class MetodosRecebimentos
    {
        /// <summary>
        /// Rows per list page: 10 in landscape and 15 in portrait. It is also the divisor for the
        /// page count.
        /// </summary>
        private int _totalPorPagina;
        private List<SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento> _lista;
        private SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento _item;
        private SyriVia.Classes.AcessoDados.Cadastros.Empresas _empresa;
        private DefaultPrints _defaultPrints;
        private bool _landscape = false;
        public byte[] PDF;

        private string _logoPrints = "";

        /// <summary>
        /// Holds the wrapped detail page until GetStruct receives it, after GetHTMLDetail has
        /// filled it.
        /// </summary>
        private string _bodyFull = "";
        private string _titulo = "";
        public string HTML = "";

        public MetodosRecebimentos(SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento item, SyriVia.Classes.AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = landscape == true ? 10 : 15;
            _item = item;
            _empresa = empresa;
            _titulo = "Dados do Método de Recebimento";

            _logoPrints = logoPrints;

            // GetBody runs before the detail body is built, and GetStruct only after GetHTMLDetail
            // has filled _bodyFull. GetHTML and GetPDF then read that assembled structure.
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();

            this.GetHTMLDetail();

            _defaultPrints.GetStruct(_bodyFull);

            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        public MetodosRecebimentos(System.Collections.Generic.List<SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento> lista, SyriVia.Classes.AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints, System.Action<int, int, string> progress = null)
        {
            _landscape = landscape;
            _totalPorPagina = landscape == true ? 10 : 15;
            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem dos Métodos de Recebimento";

            _logoPrints = logoPrints;

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();

            // Ceiling division with a floor of one. 23 portrait rows give (23 + 14) / 15 = 2
            // pages. An empty list gives 0, which is raised to 1 to match the single blank page
            // GetHTMLList yields.
            var listTotalPages = Math.Max(1, ((_lista.Count + _totalPorPagina - 1) / _totalPorPagina));
            // GetHTMLList is an iterator, so its pages are built only as GetListPDF enumerates
            // them, and its per-row cancellation check runs during that enumeration.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), listTotalPages, progress, null);
        }

        private void GetHTMLDetail()
        {
            // Percentages are stored as whole numbers and divided by 100 for the P2 format. A
            // stored 2 becomes 0.02, which prints as two percent with two decimals, while zero
            // selects the no-charge text below.
            decimal multaAposVencimento = _item.MultaPagamentoAtrasado / 100m;
            decimal jurosAposVencimento = _item.JurosPagamentoAtrasado / 100m;

            string Lb1 = "";
            string Lb2 = "";
            string divNone = "";
            // The ID picks the two credential labels. An empty Lb1 hides the token-ID block
            // through [DIVTOKENID], and any ID outside 1 to 4 also hides the [DIVASAAS] block.
            if (_item.MetodoPagamentoID == 1L)
            {
                Lb2 = "Token";
            }
            else if (_item.MetodoPagamentoID == 2L)
            {
                Lb1 = "Login";
                Lb2 = "Token";
            }
            else if (_item.MetodoPagamentoID == 3L)
            {
                Lb1 = "ClientID";
                Lb2 = "ClientSecret";
            }
            else if (_item.MetodoPagamentoID == 4L)
            {
                Lb1 = "GalaxID";
                Lb2 = "Galax Hash";
            }
            else
            {
                Lb2 = "API Key";
                divNone = "style='display: none;'";
            }

            string multaString = "";
            string jurosString = "";
            if (multaAposVencimento == 0)
            {
                multaString = "Não cobrar multa por atraso";
            }
            else
            {
                multaString = multaAposVencimento.ToString("P2") + " do valor";
            }
            if (jurosAposVencimento == 0)
            {
                jurosString = "Não cobrar juro por atraso";
            }
            else
            {
                jurosString = jurosAposVencimento.ToString("P2") + " ao mês";
            }

            StreamReader isBody = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(String.Format("SyriVia.Html.Registers.MetodosRecebimento.Detail.html")));

            string bodyContent = isBody.ReadToEnd();

            bodyContent = bodyContent.Replace("[SANDBOX]", _item.Sandbox ? "Sandbox" : "Produção");

            bodyContent = bodyContent.Replace("[DIVTOKENID]", !string.IsNullOrEmpty(Lb1) ? "" : "style='display: none;'");
            bodyContent = bodyContent.Replace("[LBLTOKENID]", Lb1);
            // Record values pass through Encode so markup characters print literally; the fixed
            // label strings go in as they are.
            bodyContent = bodyContent.Replace("[TOKENID]", Encode(_item.TokenID));

            bodyContent = bodyContent.Replace("[LBLTOKENVALOR]", Lb2);
            bodyContent = bodyContent.Replace("[TOKENVALOR]", Encode(_item.TokenValor));

            bodyContent = bodyContent.Replace("[METODOPAGAMENTO]", Encode(_item.MetodoPgtoStr));
            bodyContent = bodyContent.Replace("[DESCRICAO]", Encode(_item.Descricao));

            bodyContent = bodyContent.Replace("[DIVASAAS]", divNone);

            // Optional blocks are hidden with an inline style rather than removed, so their
            // placeholders are still filled. The day count uses the singular dia only when it is
            // exactly 1.
            bodyContent = bodyContent.Replace("[DIVVENCIMENTO]", _item.AceitarPagamentoAposVencimento ? "" : "style='display: none;'");
            bodyContent = bodyContent.Replace("[PRAZOMAXAPOSVENC]", "Até " + _item.PrazoAposVencimento.ToString() + (_item.PrazoAposVencimento == 1 ? " dia" : " dias"));
            bodyContent = bodyContent.Replace("[MULTAAPOSVENC]", multaString);
            bodyContent = bodyContent.Replace("[JUROSAPOSVENC]", jurosString);

            bodyContent = bodyContent.Replace("[DIVDESCONTO]", _item.ConcederDescontoAteVencimento ? "" : "style='display: none;'");
            bodyContent = bodyContent.Replace("[PRAZOMAXDESCONTO]", "Até " + _item.PrazoDesconto.ToString() + (_item.PrazoDesconto == 1 ? " dia" : " dias") + " antes do vencimento");
            bodyContent = bodyContent.Replace("[VALORDESCONTO]", _item.ValorDesconto.ToString("C2"));

            bodyContent = bodyContent.Replace("[GERADOEM]", Encode(_item.GeradoEm));
            bodyContent = bodyContent.Replace("[GERADOPOR]", Encode(_item.GeradoPor));
            bodyContent = bodyContent.Replace("[STATUS]", _item.Ativo ? "Ativo" : "Desativado");


            int pagina = 1;
            // The detail print is a single page, so page 1 is also the total written into
            // [PAGINATOTAL].
            _bodyFull += _defaultPrints.GetBodyContent(bodyContent, pagina.ToString(), false);

            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
        }

        /// <summary>
        /// Buffers row HTML and yields one table for each full page. The flag passed to
        /// GetListPageContent is true only when rows remain after that page. With 30 portrait rows,
        /// page 1 yields true and page 2 yields false, and the empty buffer then prevents a third
        /// page.
        /// </summary>
        private IEnumerable<string> GetHTMLList(Action<int, int, string> progress = null)
        {
            int i = 0;
            int countReal = 0;
            int pagina = 1;
            StringBuilder htmlList = new StringBuilder();

            foreach (var item in _lista)
            {
                // Checked once per row; a requested cancellation throws here and ends the
                // enumeration.
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();

                htmlList.AppendLine(GetHTMLListItem(item));
                i++;
                countReal++;

                if (i == _totalPorPagina)
                {
                    string tabelaHTML = String.Format(@"<table>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", GetHTMLListHeader(), htmlList.ToString());

                    yield return _defaultPrints.GetListPageContent(tabelaHTML, pagina.ToString(), (countReal < _lista.Count));

                    // The counter advances only when more rows follow, so the leftover-rows page
                    // below gets the next number.
                    pagina = countReal < _lista.Count ? pagina += 1 : pagina;

                    htmlList = new StringBuilder();
                    i = 0;
                }
            }

            // Flushes a partial last page, for example the 8 rows left from 23 in portrait, and
            // flags it as the last page.
            if (!string.IsNullOrEmpty(htmlList.ToString()))
            {
                string tabelaHTML = String.Format(@"<table>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", GetHTMLListHeader(), htmlList.ToString());

                yield return _defaultPrints.GetListPageContent(tabelaHTML, pagina.ToString(), false);
            }

            // An empty list still yields one page without a table, matching the page count of 1.
            if (_lista.Count == 0)
            {
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        private string GetHTMLListHeader()
        {
            // The format string has no placeholders, so the empty argument array leaves the header
            // text unchanged.
            return String.Format(@"
                <tr>
                    <td>Descrição</td>
                    <td>Método de Pagamento</td>
                    <td>Ambiente</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='50px'>Status</td>
                </tr>
            ", new object[] { });
        }

        private string GetHTMLListItem(SyriVia.Classes.AcessoDados.Cadastros.MetodosRecebimento mr)
        {
            // Encoded fields fill the cells, and the Gerado cell stacks GeradoEm in bold over
            // GeradoPor.
            return String.Format(@"
                <tr>
                    <td>{0}</td>
                    <td>{1}</td>
                    <td>{2}</td>
                    <td class='text-center dataTable-item-1'><b>{3}</b><br />{4}</td>
                    <td class='text-center'><div class='status'>{5}</div></td>
                </tr>
            ", Encode(mr.Descricao), Encode(mr.MetodoPgtoStr), (mr.Sandbox) ? "Sandbox" : "Produção", Encode(mr.GeradoEm), Encode(mr.GeradoPor), (mr.Ativo) ? "Ativo" : "Desativado");
        }

        /// <summary>
        /// Null becomes an empty string before HTML encoding, so missing fields print as blank.
        /// </summary>
        private static string Encode(string value)
        {
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }
    }
}
