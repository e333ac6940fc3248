/*
 * Builds printable output for model 21/22 invoices as HTML and PDF, and does all of its work
 * inside the constructors. Each constructor stores its inputs and creates a DefaultPrints
 * renderer. It then either streams list pages from GetHTMLList into GetListPDF, or fills _bodyFull
 * and passes it through GetStruct before reading HTML and PDF. The configuration path loads a
 * template chosen by ConfiguracoesNF2122.ModeloImpressao, fills issuer, client and date tokens,
 * and hands the text to one model builder that pages the items, sums taxes and stamps a dotted MD5
 * key. Bracketed tokens are filled with string Replace, and totals are filled only after all pages
 * are joined.
 */
using QRCoder;
using System;
using System.Collections.Generic;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using SyriVia.Classes.AcessoDados.Cadastros;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using SyriVia.Classes.AcessoDados.Configuracoes;
using System.Globalization;
using SyncNFe_PDF;
using System.Linq;
using System.Collections;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.Modelo2122
{
    /// <summary>
    /// Per-call state shared between a constructor and the helper methods it calls. Every field is
    /// assigned by a constructor, and the PDF and HTML outputs are complete when construction
    /// returns, so an instance serves exactly one print.
    /// </summary>
    public class NotaFiscal
    {
        /// <summary>
        /// _bodyFull collects page markup. The item-list detail path appends one GetBodyContent
        /// block per page, while GetHTMLDetailsV1 overwrites it with the joined model pages. In the
        /// configuration constructor _logoPrints holds an img tag wrapping the logo source; in the
        /// others it holds the value passed in. _titulo is the heading handed to DefaultPrints.
        /// </summary>
        private string _bodyFull = "", _logoPrints = "", _titulo = "";
        /// <summary>
        /// Row limit for list pages only. The detail paths use their own fixed limits, 5 and 7 rows
        /// or 20 for the model layouts, and do not read this value.
        /// </summary>
        private int _totalPorPagina;

        /// <summary>
        /// Final document bytes from DefaultPrints; every constructor sets it.
        /// </summary>
        public byte[] PDF;
        /// <summary>
        /// Rendered HTML. It stays empty for the list constructor, which produces only the PDF.
        /// </summary>
        public string HTML = "";

        /// <summary>
        /// _lista feeds the list constructor, while _item and _listaItens feed both detail
        /// constructors. _empresa supplies issuer data on every path and, in the model builders,
        /// its CNPJ for the key of newer notes.
        /// </summary>
        private List<NFModelo2122_Importada> _lista;
        private NFModelo2122_Importada _item;
        private List<NFModelo2122_Importada_Itens> _listaItens;
        private Empresas _empresa;
        private Pessoas _pessoa;
        /// <summary>
        /// Layout settings, set only by the configuration constructor and read by GetHTMLDetailsV1
        /// and the model builders. ModeloImpressao picks the template, wrap widths and row markup.
        /// ImpressaoSemLinhasItens, DataPrestacaoInicialFinal, DiscriminacaoServicosPadrao and
        /// TelefonesIMP switch individual parts. It is null on the other two paths, so those paths
        /// must not reach code that reads it.
        /// </summary>
        private ConfiguracoesNF2122 _config2122;

        /// <summary>
        /// Renderer shared by the whole instance. It wraps pages with GetListPageContent or
        /// GetBodyContent, merges the body through GetStruct and produces the final HTML and PDF.
        /// It has to exist before any page content is built, because the page builders call it
        /// while assembling each page.
        /// </summary>
        DefaultPrints _defaultPrints;

        bool _landscape;

        #region Constructors

        /// <summary>
        /// Builds the list print, and only its PDF. The page count passed to GetListPDF is a
        /// ceiling division kept at least 1. For 23 notes in landscape, (23 + 10 - 1) / 10 = 3
        /// pages. An empty list gives Math.Max(1, 0) = 1, which matches the single empty page that
        /// GetHTMLList yields in that case.
        /// </summary>
        public NotaFiscal(List<NFModelo2122_Importada> lista, Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            // List tables hold 10 rows in landscape and 15 in portrait. The ceiling division below
            // uses the same value.
            _totalPorPagina = landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem das Notas Fiscais";
            _logoPrints = logoPrints;

            // The renderer receives the number of notes as its count text. GetBody is called here,
            // before the page sequence is handed to GetListPDF and enumerated.
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();

            //Gerando PDF...
            this.PDF = _defaultPrints.GetListPDF(GetHTMLList(), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina));
        }

        /// <summary>
        /// Builds the print for a single note together with its item table.
        /// GetHTMLDetailWithItensList fills _bodyFull first. GetStruct must then receive that text
        /// before GetHTML and GetPDF are read, and both outputs come from the same structure.
        /// </summary>
        public NotaFiscal(NFModelo2122_Importada item, List<NFModelo2122_Importada_Itens> listaItens, Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;
            _item = item;
            _listaItens = listaItens;
            _empresa = empresa;
            _titulo = "Dados da Nota Fiscal";
            _logoPrints = logoPrints;

            // Here the count text passed to the renderer is the fixed string "1", not a list size.
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();

            GetHTMLDetailWithItensList();

            // By this point _bodyFull holds every page block, and [PAGINATOTAL] has already been
            // replaced by the last page number.
            _defaultPrints.GetStruct(_bodyFull);

            //Gerando HTML...
            this.HTML = _defaultPrints.GetHTML();

            //Gerando PDF...
            this.PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// Builds the configurable layout print. Paging happens inside the model builders rather
        /// than through GetBodyContent, and the complete page text is passed to GetStruct once.
        /// GetBody is not called on this path.
        /// </summary>
        public NotaFiscal(ConfiguracoesNF2122 config2122, Pessoas pessoa, NFModelo2122_Importada item, List<NFModelo2122_Importada_Itens> listaItens, Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;
            _item = item;
            _listaItens = listaItens;
            _empresa = empresa;
            _titulo = "Dados da Nota Fiscal";
            _pessoa = pessoa;
            _config2122 = config2122;
            // The renderer receives the item count as its count text. Reading _listaItens.Count
            // means this constructor needs a non-null item list.
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _listaItens.Count.ToString());

            // An empty logo argument leaves _logoPrints at its initial empty string, so the [LOGO]
            // token disappears from the template. Otherwise the value becomes the src of a
            // 60px-high img tag. This must run before GetHTMLDetailsV1, which reads the field for
            // [LOGO].
            if (logoPrints != "")
            {
                _logoPrints = string.Format("<img id='img1' src='{0}' style='border-width: 0px;' height='60px' />", logoPrints);
            }

            // Replaces _bodyFull with every page of the chosen model; it does not append.
            GetHTMLDetailsV1();
            _defaultPrints.GetStruct(_bodyFull);

            //Gerando HTML...
            this.HTML = _defaultPrints.GetHTML();

            //Gerando PDF...
            this.PDF = _defaultPrints.GetPDF();
        }

        #endregion

        #region Listagem

        /// <summary>
        /// Iterator that yields one page of list HTML at a time, so pages are built only as
        /// GetListPDF pulls them. Trace in portrait with 20 notes: the 15th note closes page 1 with
        /// the more-pages flag true, and pagina becomes 2. The remaining 5 rows are emitted after
        /// the loop as page 2 with the flag false.
        /// </summary>
        private IEnumerable<string> GetHTMLList()
        {
            // countPagina counts rows in the current table, countReal counts rows overall, and
            // pagina is the number of the page being filled.
            int countPagina = 0, countReal = 0, pagina = 1;
            var html = new StringBuilder();
            foreach (var item in _lista)
            {
                // The token from PdfRenderScope is checked before each note. A cancelled render
                // raises OperationCanceledException inside the enumeration, so no further rows are
                // built.
                PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();

                html.AppendLine(GetHTMLListItem(item));

                countPagina++;
                countReal++;

                // A full page is emitted here. When the list size is an exact multiple, the last
                // page is emitted here too. With 30 notes in portrait, the 30th row gives
                // countReal == Count, so the flag is false and pagina stays 2. The reset builder
                // is then empty, so the remainder block after the loop is skipped.
                if (countPagina == _totalPorPagina)
                {
                    // Full tables get a pagina-N class concatenated into the format string, and
                    // the header and rows go in through {0} and {1}. The remainder table built
                    // after the loop carries no class.
                    string tabela = string.Format(@"<table class='pagina-" + pagina + @"'>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", GetHTMLListHeader(), html.ToString());

                    // The third argument tells the renderer whether more pages follow. It is true
                    // unless this page holds the last note.
                    yield return _defaultPrints.GetListPageContent(tabela, pagina.ToString(), countReal < _lista.Count);

                    // pagina advances only while notes remain, so it ends as the number of the
                    // last page produced.
                    pagina = (countReal < _lista.Count) ? pagina + 1 : pagina;

                    // A new builder and a zeroed row counter start the next page.
                    html = new StringBuilder();
                    countPagina = 0;
                }
            }

            //Querys com total de registros diferente de múltiplo exato do total por página
            if (!string.IsNullOrEmpty(html.ToString()))
            {
                // Remainder page for a partial last page, for example notes 16 to 20 of 20 in
                // portrait. It is always the final page, so the more-pages flag is false.
                string tabela = string.Format(@"<table>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", GetHTMLListHeader(), html.ToString());

                yield return _defaultPrints.GetListPageContent(tabela, pagina.ToString(), false);
            }

            //Quando o resultado não retorna nenhum item
            if (_lista.Count == 0)
            {
                // With no notes, neither block above yields anything. This yields one page with
                // empty content, keeping the output to the single page that the constructor's
                // Math.Max(1, …) count expects.
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        /// <summary>
        /// Column header row placed at the top of every list table. string.Format gets no arguments
        /// and the text has no braces, so the text comes back unchanged.
        /// </summary>
        private string GetHTMLListHeader()
        {
            return string.Format(@"
                <tr>
                    <td>Nota Fiscal</td>
                    <td class='text-center'>Data de Emissão</td>
                    <td style='text-align: right;'>Total NF.</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='50px'>Status</td>
                </tr>
            ");
        }

        /// <summary>
        /// Builds one list row. The first cell stacks the note number, then a line with series,
        /// model and CFOP joined by &amp;nbsp;• separators, then the company name. Only RazaoSocial
        /// goes through WebUtility.HtmlEncode; the other values are inserted as they come. Status
        /// shows Cancelada when Cancelado is true, and Ativa when it is false or null, since
        /// GetValueOrDefault turns null into false.
        /// </summary>
        private string GetHTMLListItem(NFModelo2122_Importada item)
        {
            return string.Format(@"
                <tr>
                    <td><h4 class='dataTable-item-title'>{0}</h4>
                        <i>{1}</i><br />
                        <p class='dataTable-item-1'>{2}</p>
                    </td>
                    <td class='text-center'>{3}</td>
                    <td style='text-align: right;'>{4}</td>
                    <td class='text-center dataTable-item-1'><b>{5}</b><br />{6}</td>
                    <td class='text-center'><div class='status'>{7}</div></td>
                </tr>
            ", 
                "Nota Fiscal &nbsp;N⁰&nbsp;" + item.NumeroNF,
                "Série &nbsp;" + item.Serie + "&nbsp;• Modelo &nbsp;" + item.Modelo + "&nbsp;• CFOP &nbsp;" + item.CFOP,
                WebUtility.HtmlEncode(item.RazaoSocial),
                item.DataEmissao_Str,
                item.Total_Str,
                item.GeradoEm,
                item.GeradoPor,
                (item.Cancelado.GetValueOrDefault() == true) ? "Cancelada" : "Ativa"
                                        );
        }

        #endregion

        #region Detalhe

        /// <summary>
        /// Fills the embedded Detail.html template for _item without items and adds it as one page.
        /// GetManifestResourceStream returns null when the name is not embedded, and the
        /// StreamReader constructor then throws ArgumentNullException. The resource must therefore
        /// be built into the assembly under this exact name.
        /// </summary>
        private void GetHTMLDetail()
        {
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("SyriVia.Html.Invoices.Model2122.NotaFiscal.Detail.html"));
            var reader = new StreamReader(stream);
            string notafiscalhtml = reader.ReadToEnd();

            // Each Replace runs over the whole text, so every occurrence of a token is filled.
            // Only RazaoSocial is HTML-encoded here. The cancelled flag reads Sim only when
            // Cancelado is true, and Não for false or null.
            notafiscalhtml = notafiscalhtml.Replace("[NUMERO_NF]", _item.NumeroNF.ToString())
                                        .Replace("[SERIE]", _item.Serie)
                                        .Replace("[MODELO]", _item.Modelo)
                                        .Replace("[CFOP]", _item.CFOP)
                                        .Replace("[RAZAO_SOCIAL]", WebUtility.HtmlEncode(_item.RazaoSocial))
                                        .Replace("[DATA_EMISSAO]", _item.DataEmissao_Str)
                                        .Replace("[DATA_PRESTACAO]", _item.DataPrestacao_Str)
                                        .Replace("[TOTAL]", _item.Total_Str)
                                        .Replace("[CANCELADO]", (_item.Cancelado.GetValueOrDefault() == true) ? "Sim" : "Não")
                                        .Replace("[GERADO_EM]", _item.GeradoEm)
                                        .Replace("[GERADO_POR]", _item.GeradoPor);

            //Informações de cancelamento
            if (_item.Cancelado.GetValueOrDefault() == true)
            {
                // The token is first replaced by a table row that contains the same token, and the
                // next Replace fills that inner copy with the cancellation date. Without the
                // second step the cell would show the literal [CANCELADA_DATA].
                // [CANCELADA_RESPONSAVEL] follows the same two-step pattern with Cancelador.
                notafiscalhtml = notafiscalhtml.Replace("[CANCELADA_DATA]", @"<tr>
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
                                       .Replace("[CANCELADA_RESPONSAVEL]", _item.Cancelador);
            }
            else
            {
                // For a note that is not cancelled, both tokens are removed, so no cancellation
                // rows appear.
                notafiscalhtml = notafiscalhtml.Replace("[CANCELADA_DATA]", "")
                                               .Replace("[CANCELADA_RESPONSAVEL]", "");
            }

            // DataPrestacaoFinal is a nullable date, and ToString on an empty nullable returns an
            // empty string. This test is therefore true only when a final service date exists. The
            // row is then inserted with the same two-step token replacement used for the
            // cancellation rows.
            if (!string.IsNullOrEmpty(_item.DataPrestacaoFinal.ToString()))
            {
                notafiscalhtml = notafiscalhtml.Replace("[DATA_PRESTACAO_FINAL]", @"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Data Prestação Final:</td>
    <td style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[DATA_PRESTACAO_FINAL]</td>
</tr>
")
                                               .Replace("[DATA_PRESTACAO_FINAL]", _item.DataPrestacaoFinal_Str);
            }
            else
            {
                notafiscalhtml = notafiscalhtml.Replace("[DATA_PRESTACAO_FINAL]", "");
            }

            // Single page: GetBodyContent receives page 1 with the more-pages flag false, and
            // [PAGINATOTAL] becomes 1.
            int pagina = 1;
            _bodyFull += _defaultPrints.GetBodyContent(notafiscalhtml, pagina.ToString(), false);
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
        }

        /// <summary>
        /// Método utilizado para gerar impressão de resumo (versão 2).
        /// </summary>
        private void GetHTMLDetailWithItensList()
        {
            // Uses the same template as GetHTMLDetail, plus client fields: document, registration,
            // address, e-mail, phone, billing day, consumer code and the subscriber, usage and
            // client types. An empty or null IERG shows ISENTO. Client text fields are
            // HTML-encoded, while dates, codes and the generated-by values are inserted as they
            // are.
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("SyriVia.Html.Invoices.Model2122.NotaFiscal.Detail.html"));
            var reader = new StreamReader(stream);
            string notafiscalhtml = reader.ReadToEnd();

            notafiscalhtml = notafiscalhtml.Replace("[NUMERO_NF]", _item.NumeroNF.ToString())
                                        .Replace("[SERIE]", _item.Serie)
                                        .Replace("[MODELO]", _item.Modelo)
                                        .Replace("[CFOP]", _item.CFOP)
                                        .Replace("[RAZAO_SOCIAL]", WebUtility.HtmlEncode(_item.RazaoSocial))
                                        .Replace("[CNPJCPF]", WebUtility.HtmlEncode(_item.CNPJCPF))
                                        .Replace("[IERG]", string.IsNullOrEmpty(_item.IERG) ? "ISENTO" : WebUtility.HtmlEncode(_item.IERG))
                                        .Replace("[ENDERECO]", WebUtility.HtmlEncode(_item.LogradouroCompleto))
                                        .Replace("[EMAIL]", WebUtility.HtmlEncode(_item.Email))
                                        .Replace("[TELEFONE]", WebUtility.HtmlEncode(_item.Telefone))
                                        .Replace("[DATA_EMISSAO]", _item.DataEmissao_Str)
                                        .Replace("[DATA_PRESTACAO]", _item.DataPrestacao_Str)
                                        .Replace("[DIA_VENCIMENTO]", _item.DiaVencimento)
                                        .Replace("[COD_CONSUMIDOR]", _item.CodigoConsumidor)
                                        .Replace("[TIPO_ASSINANTE]", _item.TipoAssinanteStr)
                                        .Replace("[TIPO_UTILIZACAO]", _item.TipoUtilizacaoStr)
                                        .Replace("[TIPO_CLIENTE]", _item.TipoCliente_Str)
                                        .Replace("[CANCELADO]", (_item.Cancelado.GetValueOrDefault() == true) ? "Sim" : "Não")
                                        .Replace("[GERADO_EM]", _item.GeradoEm)
                                        .Replace("[GERADO_POR]", _item.GeradoPor);

            //Informações de cancelamento
            if (_item.Cancelado.GetValueOrDefault() == true)
            {
                // Same two-step row insertion as in GetHTMLDetail, except that each value cell
                // here has colspan 3.
                notafiscalhtml = notafiscalhtml.Replace("[CANCELADA_DATA]", @"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Cancelado Em:</td>
    <td colspan=""3"" style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[CANCELADA_DATA]</td>
</tr>
")
                                       .Replace("[CANCELADA_DATA]", _item.DataCancelada_Str)
                                       .Replace("[CANCELADA_RESPONSAVEL]", @"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Cancelado Por:</td>
    <td colspan=""3"" style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[CANCELADA_RESPONSAVEL]</td>
</tr>
")
                                       .Replace("[CANCELADA_RESPONSAVEL]", _item.Cancelador);
            }
            else
            {
                notafiscalhtml = notafiscalhtml.Replace("[CANCELADA_DATA]", "")
                                               .Replace("[CANCELADA_RESPONSAVEL]", "");
            }

            // True only when the nullable final service date has a value, as explained for
            // GetHTMLDetail.
            if (!string.IsNullOrEmpty(_item.DataPrestacaoFinal.ToString()))
            {
                notafiscalhtml = notafiscalhtml.Replace("[DATA_PRESTACAO_FINAL]", @"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Data Prestação Final:</td>
    <td colspan=""3"" style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[DATA_PRESTACAO_FINAL]</td>
</tr>
")
                                               .Replace("[DATA_PRESTACAO_FINAL]", _item.DataPrestacaoFinal_Str);
            }
            else
            {
                notafiscalhtml = notafiscalhtml.Replace("[DATA_PRESTACAO_FINAL]", "");
            }

            // The discrimination row appears only for non-empty text. The text is HTML-encoded
            // before it fills the inner token, and null or empty text removes the token
            // completely.
            if (!string.IsNullOrEmpty(_item.DiscriminacaoServicosNF21))
            {
                notafiscalhtml = notafiscalhtml.Replace("[DISCRIMINACAO]", @"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Discriminação:</td>
    <td colspan=""3"" style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[DISCRIMINACAO]</td>
</tr>
")
                                               .Replace("[DISCRIMINACAO]", WebUtility.HtmlEncode(_item.DiscriminacaoServicosNF21));
            }
            else
            {
                notafiscalhtml = notafiscalhtml.Replace("[DISCRIMINACAO]", "");
            }

            // Same rule for Observacao: null or empty removes the token, otherwise the encoded
            // text fills a new row.
            if (!string.IsNullOrEmpty(_item.Observacao))
            {
                notafiscalhtml = notafiscalhtml.Replace("[OBSERVACAO]", @"<tr>
    <td style=""font-weight: bolder; text-align: left; color: #fff; background-color: #3056D3 !important; -webkit-print-color-adjust: exact; padding: 10px; border: 1px solid white; width: 100px;"">Observação:</td>
    <td colspan=""3"" style=""padding: 10px; border: 1px solid #dee2e6; color: #3e5569;"">[OBSERVACAO]</td>
</tr>
")
                                               .Replace("[OBSERVACAO]", WebUtility.HtmlEncode(_item.Observacao));
            }
            else
            {
                notafiscalhtml = notafiscalhtml.Replace("[OBSERVACAO]", "");
            }

            // countPagina counts rows on the current page and countReal counts all rows. pagina only
            // advances while rows remain, so after the loop it is the last page number used for
            // [PAGINATOTAL].
            int countPagina = 0, countReal = 0, pagina = 1;
            // Collects the item rows of the current page; it is replaced by a new builder each
            // time the loop closes a page.
            var html = new StringBuilder();
            // Each item adds one row. _listaItens must not be null, because foreach over a null
            // list throws NullReferenceException.
            foreach (var item in _listaItens)
            {
                html.AppendLine(GetHTMLDetailsItensListItem(item));

                countPagina++;
                countReal++;

                // The first page holds the summary block too, so it takes only 5 items. Later
                // pages take 7. For 12 items, page 1 closes at 5, and page 2 holds the last 7
                // items and is emitted after the loop with the total row.
                if ((((pagina == 1) && countPagina == 5) || ((pagina != 1) && countPagina == 7)) && countReal < _listaItens.Count)
                {
                    // The page-1 table is prefixed with the filled summary template through {2},
                    // and later pages get an empty prefix. With 6 items, the 5th item closes page
                    // 1 holding the summary and 5 rows. The 6th item then goes onto page 2
                    // together with the total row.
                    string tabela = string.Format(@"{2}
					 <table class='pagina-" + pagina + @"'>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>",
                    GetHTMLDetailsItensListHeader(), html.ToString(),
                    (pagina == 1) ? notafiscalhtml : "");

                    // The enclosing condition requires countReal < Count, so every page closed
                    // inside the loop reports that more pages follow.
                    _bodyFull += _defaultPrints.GetBodyContent(tabela, pagina.ToString(), countReal < _listaItens.Count);
                    // For the same reason pagina always advances here.
                    pagina = (countReal < _listaItens.Count) ? pagina + 1 : pagina;

                    // Reset for the next page; the following item becomes its first row.
                    html = new StringBuilder();
                    countPagina = 0;
                }
            }

            // The total row is always appended after the loop. The final block below therefore
            // always runs, and it emits the last page, which the loop never closes.
            html.AppendLine(GetHTMLDetailsTotalItensListItem(_listaItens));

            // The builder holds at least the total row here, so this block always runs. When the
            // items fit on page 1 (5 or fewer), pagina is still 1 and the summary is prefixed
            // here. An empty item list gives one page with the summary, the header and a total row
            // of R$ 0,00.
            if (!string.IsNullOrEmpty(html.ToString()))
            {
                string tabela = string.Format(@"{2}
					<table>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>",
                    GetHTMLDetailsItensListHeader(), html.ToString(),
                    (pagina == 1) ? notafiscalhtml : "");

                // Last page, so the more-pages flag is false.
                _bodyFull += _defaultPrints.GetBodyContent(tabela, pagina.ToString(), false);
            }

            // Fills [PAGINATOTAL] in every page block appended so far with the last page number,
            // for example 2 for 12 items.
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
        }

        /// <summary>
        /// Five-column header for the detail item table, lined up with the cells written by
        /// GetHTMLDetailsItensListItem and the four-column label of the total row.
        /// </summary>
        private string GetHTMLDetailsItensListHeader()
        {
            return string.Format(@"
                <tr>
                    <td>Descrição</td>
                    <td class='text-right'>Qtde. Fornecida</td>
                    <td class='text-right'>Qtde. Contratada</td>
                    <td class='text-right'>Valor Unitário</td>
                    <td class='text-right'>Total</td>
                </tr>
            ");
        }

        /// <summary>
        /// Description is HTML-encoded. Quantities use F2, which always gives two decimals with the
        /// current culture's separator, so 10 prints as 10.00 or 10,00. Unit and total values come
        /// already formatted from the item.
        /// </summary>
        private string GetHTMLDetailsItensListItem(NFModelo2122_Importada_Itens item)
        {
            return string.Format(@"
                <tr>
                    <td>{0}</td>
					<td class='text-right'>{1}</td>
					<td class='text-right'>{2}</td>
					<td class='text-right'>{3}</td>
					<td class='text-right'>{4}</td>
                </tr>
            ",
                WebUtility.HtmlEncode(item.Descricao),
                item.QtdeFornecida.ToString("F2"), // Necessário formatar neste formato para os itens ficarem ex: 10 casas, 10 tubos etc... para folha de pagamento não é necessário.
                item.QtdeContratada.ToString("F2"),
                item.ValorUnit_Str,
                item.ValorTotal_Str
                                        );
        }

        /// <summary>
        /// Sums ValorTotal over all items, not QtdeFornecida × ValorUnit as the model builders do,
        /// and formats the result as pt-BR currency. A sum of 1234.5 prints as R$ 1.234,50, and an
        /// empty list gives R$ 0,00. A null list makes foreach throw. The label cell spans four
        /// columns so the value sits under Total.
        /// </summary>
        private string GetHTMLDetailsTotalItensListItem(List<NFModelo2122_Importada_Itens> lista_item)
        {
            decimal valortotal = 0;

            foreach (var item in lista_item)
            {
                valortotal += item.ValorTotal;
            }

            return string.Format(@"
                <tr>
                    <td colspan='4' style='text-align:right;'>Valor Total:</td>
					<td>{0}</td>
                </tr>
            ",
                     valortotal.ToString("C", new CultureInfo("pt-BR"))
                                        );
        }

        /// <summary>
        /// Builds the model-specific print in stages. It prepares the observation, service
        /// description and service dates, then loads the template for ModeloImpressao. It fills
        /// issuer, client and note tokens, and finally lets the model builder add paged items,
        /// totals and the key. DataPrestacao must have a value, because .Value on an empty nullable
        /// throws InvalidOperationException.
        /// </summary>
        private void GetHTMLDetailsV1()
        {
            // Encoding happens before wrapping, so entities such as &amp; count toward the line
            // width. Blank-line pairs become a single <br /> before wrapping, so they are not
            // split.
            string observacao = WebUtility.HtmlEncode(_item.Observacao ?? "").Replace("\r\n\r\n", "<br />");

            // Wrap width by layout: models 1, 3, 5 and 6 wrap at 115 characters, models 2 and 4 at
            // 135. Any other value leaves the text unwrapped.
            if (_config2122.ModeloImpressao == 1)
            {
                observacao = Utils.WordWrap(observacao, 115);
            }
            if (_config2122.ModeloImpressao == 2)
            {
                observacao = Utils.WordWrap(observacao, 135);
            }
            if (_config2122.ModeloImpressao == 3)
            {
                observacao = Utils.WordWrap(observacao, 115);
            }
            if (_config2122.ModeloImpressao == 4)
            {
                observacao = Utils.WordWrap(observacao, 135);
            }
            if (_config2122.ModeloImpressao == 5)
            {
                observacao = Utils.WordWrap(observacao, 115);
            }
            if (_config2122.ModeloImpressao == 6)
            {
                observacao = Utils.WordWrap(observacao, 115);
            }

            // Every CRLF left after wrapping becomes <br />, including single line breaks from the
            // original text. This runs after WordWrap, so the wrap sees CRLFs and not <br /> tags.
            observacao = observacao.Replace("\r\n", "<br />");

            // Null or empty service description gives an empty string. Otherwise the text is
            // encoded and blank-line pairs become <br />. Single CRLFs remain until the
            // model-specific step below, and stay CRLFs when that step does not run.
            string discriminacao_servico = (!string.IsNullOrEmpty(_item.DiscriminacaoServicosNF21)) ? WebUtility.HtmlEncode(_item.DiscriminacaoServicosNF21).Replace("\r\n\r\n", "<br />") : "";

            // Start date as dd/MM/yyyy under pt-BR.
            string data_prestacao = _item.DataPrestacao.Value.ToString("dd/MM/yyyy", new CultureInfo("pt-BR"));
            // Month text comes from Utils.getMesPorExtenso for the two-digit month, followed by
            // the year. In .NET custom date formats "/" stands for the culture's date separator,
            // and this call uses the current culture. The separator therefore follows that culture
            // rather than always being a slash.
            string periodo_prestacao = Utils.getMesPorExtenso((_item.DataPrestacao.Value.ToString("MM"))) + _item.DataPrestacao.Value.ToString("/yyyy");

            //Datas de prestacao inicial/final
            //1 - Nova visao impressao 1
            //3 - Nova visao impressao 3
            //5 - Nova visao impressao 5
            //6 - Nova visao impressao 6
            if (_config2122.ModeloImpressao == 1 && _config2122.DataPrestacaoInicialFinal)
            {
                // For models 1, 3, 5 and 6 with DataPrestacaoInicialFinal set, " a " and the final
                // date are appended, giving a start-to-end range. A null DataPrestacaoFinal leaves
                // the start date alone. The final date is formatted with the current culture,
                // while the start date uses pt-BR.
                data_prestacao += (_item.DataPrestacaoFinal == null) ? "" : " a " + _item.DataPrestacaoFinal.Value.ToString("dd/MM/yyyy");
            }
            else if (_config2122.ModeloImpressao == 3 && _config2122.DataPrestacaoInicialFinal)
            {
                data_prestacao += (_item.DataPrestacaoFinal == null) ? "" : " a " + _item.DataPrestacaoFinal.Value.ToString("dd/MM/yyyy");
            }
            else if (_config2122.ModeloImpressao == 5 && _config2122.DataPrestacaoInicialFinal)
            {
                data_prestacao += (_item.DataPrestacaoFinal == null) ? "" : " a " + _item.DataPrestacaoFinal.Value.ToString("dd/MM/yyyy");
            }
            else if (_config2122.ModeloImpressao == 6 && _config2122.DataPrestacaoInicialFinal)
            {
                data_prestacao += (_item.DataPrestacaoFinal == null) ? "" : " a " + _item.DataPrestacaoFinal.Value.ToString("dd/MM/yyyy");
            }

            // The boxed service-description block is built only when the text is non-empty,
            // DiscriminacaoServicosPadrao is set, and the model is 1, 3, 5 or 6. Each branch wraps
            // at 115, turns CRLFs into <br /> and puts the text in its model's box. In every other
            // case [DISCRIMINACAO] receives the plain encoded text.
            if (!string.IsNullOrEmpty(discriminacao_servico) && _config2122.DiscriminacaoServicosPadrao)
            {
                if (_config2122.ModeloImpressao == 1)
                {
                    discriminacao_servico = Utils.WordWrap(discriminacao_servico, 115);
                    discriminacao_servico = discriminacao_servico.Replace("\r\n", "<br />");
                    discriminacao_servico = GetServiceDiscrimination_Model1(discriminacao_servico);
                }
                else if (_config2122.ModeloImpressao == 3)
                {
                    discriminacao_servico = Utils.WordWrap(discriminacao_servico, 115);
                    discriminacao_servico = discriminacao_servico.Replace("\r\n", "<br />");
                    discriminacao_servico = GetServiceDiscrimination_Model3(discriminacao_servico);
                }
                else if (_config2122.ModeloImpressao == 5)
                {
                    discriminacao_servico = Utils.WordWrap(discriminacao_servico, 115);
                    discriminacao_servico = discriminacao_servico.Replace("\r\n", "<br />");
                    discriminacao_servico = GetServiceDiscrimination_Model5(discriminacao_servico);
                }
                else if (_config2122.ModeloImpressao == 6)
                {
                    discriminacao_servico = Utils.WordWrap(discriminacao_servico, 115);
                    discriminacao_servico = discriminacao_servico.Replace("\r\n", "<br />");
                    discriminacao_servico = GetServiceDiscrimination_Model6(discriminacao_servico);
                }
            }

            // Stays null for any ModeloImpressao other than 1, 3, 5 or 6, in which case the
            // StreamReader below throws ArgumentNullException. The same happens when the named
            // resource is not embedded.
            Stream manifestResourceStream = null;

            //Seleção de modelo usado na impressão...
            if (_config2122.ModeloImpressao == 1)
            {
                manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("SyriVia.Html.Invoices.Model2122.NotaFiscal.Modelo_1.Detail.html"));
            }
            else if (_config2122.ModeloImpressao == 3)
            {
                manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("SyriVia.Html.Invoices.Model2122.NotaFiscal.Modelo_3.Detail.html"));
            }
            else if (_config2122.ModeloImpressao == 5)
            {
                manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("SyriVia.Html.Invoices.Model2122.NotaFiscal.Modelo_5.Detail.html"));
            }
            else if (_config2122.ModeloImpressao == 6)
            {
                manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("SyriVia.Html.Invoices.Model2122.NotaFiscal.Modelo_6.Detail.html"));
            }

            // The whole template is read into memory, and every later step is a string replacement
            // on this text.
            var reader = new StreamReader(manifestResourceStream);
            string notafiscalhtml = reader.ReadToEnd();

            string tipocliente = "";

            // Maps the two-digit TipoCliente code to its label. Codes outside 01 to 08, and null,
            // match no case and leave the label empty, so the [CLITIPO] token is removed.
            switch (_item.TipoCliente)
            {
                case "01":
                    tipocliente = "Tipo: Comercial";
                    break;
                case "02":
                    tipocliente = "Tipo: Industrial";
                    break;
                case "03":
                    tipocliente = "Tipo: Residencial/Pessoa Física";
                    break;
                case "04":
                    tipocliente = "Tipo: Produtor Rural";
                    break;
                case "05":
                    tipocliente = "Tipo: Órgão da administração pública estadual direta e suas fundações e autarquias, quando mantidas pelo poder público estadual e regidas por normas de direito público, nos termos do Convênio ICMS 107/95";
                    break;
                case "06":
                    tipocliente = "Tipo: Prestador de serviço de telecomunicação responsável pelo recolhimento do imposto incidente sobre a cessão dos meios de rede do prestador do serviço ao usuário final, nos termos do Convênio ICMS 17/13";
                    break;
                case "07":
                    tipocliente = "Tipo: Missões Diplomáticas, Repartições Consulares e Organismos Internacionais, nos termos do Convênio ICMS 158/94";
                    break;
                case "08":
                    tipocliente = "Tipo: Igrejas e Templos de qualquer natureza";
                    break;
            }

            // Wraps the label in the row markup of the selected layout. Models 1, 3, 5 and 6 use a
            // two-column cell with class op7, and models 2 and 4 use a centered cell spanning five
            // columns.
            if (!string.IsNullOrEmpty(tipocliente))
            {
                if (_config2122.ModeloImpressao == 1)
                {
                    tipocliente = "<tr><td width='760' scope='row' colspan='2'><div class='op7'>" + tipocliente + "</div></td></tr>";
                }
                else if (_config2122.ModeloImpressao == 2)
                {
                    tipocliente = "<tr><td class=\"tabletdtodas\" colspan=\"5\" align=\"center\">" + tipocliente + "</td></tr>";
                }
                else if (_config2122.ModeloImpressao == 3)
                {
                    tipocliente = "<tr><td width='760' scope='row' colspan='2'><div class='op7'>" + tipocliente + "</div></td></tr>";
                }
                else if (_config2122.ModeloImpressao == 4)
                {
                    tipocliente = "<tr><td class='tabletdtodas' colspan='5' align='center'>" + tipocliente + "</td></tr>";
                }
                else if (_config2122.ModeloImpressao == 5)
                {
                    tipocliente = "<tr><td width='760' scope='row' colspan='2'><div class='op7'>" + tipocliente + "</div></td></tr>";
                }
                else if (_config2122.ModeloImpressao == 6)
                {
                    tipocliente = "<tr><td width='760' scope='row' colspan='2'><div class='op7'>" + tipocliente + "</div></td></tr>";
                }
            }

            // Modelo is compared as text: "22" selects the telecommunication labels, and every
            // other value the model 21 labels. Status treats a null Cancelado the same as false,
            // showing ACEITA.
            string tipo = _item.Modelo.ToString() == "22" ? "Telecomunicação" : "Comunicação";
            string modelo = _item.Modelo.ToString() == "22" ? "MODELO 22" : "MODELO 21";
            string status = (_item.Cancelado == true) ? "CANCELADA" : "ACEITA";

            // TelefonesIMP 0, and any value outside 0 to 2, give "Fone:" with Telefone, or with
            // Celular when Telefone is null or empty. A value of 1 gives only the SAC number, and
            // 2 gives both, as "Fone: x - SAC: y".
            string telefones = "Fone: " + ((!string.IsNullOrEmpty(_empresa.Telefone)) ? _empresa.Telefone : _empresa.Celular);

            if (_config2122.TelefonesIMP == 0)
                telefones = "Fone: " + ((!string.IsNullOrEmpty(_empresa.Telefone)) ? _empresa.Telefone : _empresa.Celular);
            else if (_config2122.TelefonesIMP == 1)
                telefones = "SAC: " + _empresa.Sac;
            else if (_config2122.TelefonesIMP == 2)
                telefones = "Fone: " + ((!string.IsNullOrEmpty(_empresa.Telefone)) ? _empresa.Telefone : _empresa.Celular) + " - SAC: " + _empresa.Sac;

            // Fills the template tokens in one chain. Issuer values go in as stored, and client
            // values go through WebUtility.HtmlEncode. Address lines join street and number, plus
            // the complement after a space unless it is an empty string. [ITENS], [PAG], [PAGTOT],
            // the totals and [CHAVE] are left for the model builder.
            notafiscalhtml = notafiscalhtml.Replace("[LOGO]", _logoPrints)
                                           .Replace("[TITULO]", "SyncNF-e - Impressão da Nota Fiscal Modelo 21 / 22")
                                           .Replace("[EMPRESA]", _empresa.RazaoSocial)
                                           .Replace("[EMPENDREÇO]", _empresa.Logradouro + ", " + _empresa.Numero + ((_empresa.Complemento == "") ? "" : " " + _empresa.Complemento))
                                           .Replace("[EMPENDREÇO2]", _empresa.Bairro + " - " + _empresa.CEP + " - " + _empresa.NomeMunicipio + "/" + _empresa.UF)
                                           .Replace("[EMPCNPJ]", _empresa.CNPJ)
                                           .Replace("[EMPIE]", _empresa.IE)
                                           .Replace("[EMPFONE]", telefones)
                                           .Replace("[EMPSITE]", _empresa.Site)
                                           .Replace("[EMPEMAIL]", _empresa.EmailContato)
                                           .Replace("[NUMERONF]", _item.NumeroNF.ToString())
                                           .Replace("[TIPO]", tipo)
                                           .Replace("[MODELO]", modelo)
                                           .Replace("[SERIE]", _item.Serie)
                                           .Replace("[CFOP]", _item.CFOP)
                                           .Replace("[NATUREZAOPER]", Utils.getNatureza(_item.CFOP))
                                           .Replace("[DATAEMISSAO]", _item.DataEmissao_Str)
                                           .Replace("[DATAPRESTA]", data_prestacao)
                                           .Replace("[PERIODOPRESTA]", periodo_prestacao)
                                           .Replace("[CLITIPO]", tipocliente)
                                           .Replace("[CLIENTE]", WebUtility.HtmlEncode(_item.RazaoSocial))
                                           .Replace("[CLILOGRADOURO]", WebUtility.HtmlEncode(_item.Endereco + ", " + _item.Numero + ((_item.Complemento == "") ? "" : " " + _item.Complemento)))
                                           .Replace("[CLICEP]", WebUtility.HtmlEncode(_item.CEP))
                                           .Replace("[CLIBAIRRO]", WebUtility.HtmlEncode(_item.Bairro))
                                           .Replace("[CLICIDADE]", WebUtility.HtmlEncode(_item.Cidade))
                                           .Replace("[CLIUF]", WebUtility.HtmlEncode(_item.Estado))
                                           .Replace("[CLIFONE]", WebUtility.HtmlEncode(_item.Telefone))
                                           .Replace("[CLICNPJ]", WebUtility.HtmlEncode(_item.CNPJCPF))
                                           .Replace("[CLIIE]", WebUtility.HtmlEncode(_item.IERG))
                                           .Replace("[STATUS]", status)
                                           .Replace("[DISCRIMINACAO]", discriminacao_servico)
                                           .Replace("[OBS]", observacao);

            // Each model builder returns the complete multi-page text. Only these four models get
            // this far, because only they load a template above.
            if (_config2122.ModeloImpressao == 1)
            {
                notafiscalhtml = GetHTML(_item, _listaItens, notafiscalhtml);
            }
            else if (_config2122.ModeloImpressao == 3)
            {
                notafiscalhtml = GetHTMLModel3(_item, _listaItens, notafiscalhtml);
            }
            else if (_config2122.ModeloImpressao == 5)
            {
                notafiscalhtml = GetHTMLModel5(_item, _listaItens, notafiscalhtml);
            }
            else if (_config2122.ModeloImpressao == 6)
            {
                notafiscalhtml = GetHTMLModel6(_item, _listaItens, notafiscalhtml);
            }

            // Overwrites _bodyFull; the constructor then passes it to GetStruct.
            _bodyFull = notafiscalhtml;
        }

        #region Modelo 1

        /// <summary>
        /// Splits the items across copies of the model 1 template and fills the note totals. Each
        /// template copy receives its own [ITENS] and [PAG]. The joined pages then get totals, page
        /// count and key in one pass, so every page shows the grand totals of the whole note.
        /// </summary>
        private string GetHTML(NFModelo2122_Importada nf, List<NFModelo2122_Importada_Itens> itens, string notafiscalhtml)
        {
            /*
		    ***NOTAS***
		    Existem 3 campos que guardam o valor do produto, servindo para validações.
		    "ValorUnitario" -> Valor unitario do produto digitado pelo usuario, esse campo estava sendo usado para a impressão erroneamente.
		    "ValorTotal" -> ValorUnitario * QtdeFornecida, esse campo tambem estava sendo usado erroneamente.
		    "QtdeFornecida * ValorUnit" -> QtdeFornecida * ValorUnit(ValorUnit é o valor que veio do arquivo .csv), esse campo é o unico certo para ser usado na impressão.
		    */

            string pag = "";
            // contador is the page number, i the sequence counter, and j the number of rows on the
            // current page, discount rows included. A page is closed when j exceeds 20, that is
            // after 21 rows, just before the next row is written.
            int contador = 1, i = 0, j = 0, itensporpagina = 20;
            // Running totals over all items. aliquota is overwritten per item, so it keeps only
            // the last item's ICMS rate, which the key for older notes uses.
            decimal valortotal = 0, servicoisento = 0, aliquota = 0, basecalculo = 0, ValorAproxTribFederais = 0, ValorAproxTribEstaduais = 0, ValorAproxTribMunicipais = 0, OutrosValores = 0, ICMS = 0;

            // The page builder starts with the table header. GetHTMLHeader returns a
            // StringBuilder, so a new page can start from it directly.
            StringBuilder listahtml = new StringBuilder();
            listahtml.Append(GetHTMLHeader());

            // A null item list skips the loop. The single page is then padded with blank rows, and
            // every total is zero.
            if (itens != null)
            {
                foreach (NFModelo2122_Importada_Itens item in itens)
                {
                    // Closes the page before a row that would exceed the limit. It appends the
                    // footer, fills this template copy with the rows and page number, and adds a
                    // page-break paragraph. It then restarts from a fresh header.
                    if (j > itensporpagina)
                    {
                        listahtml.Append(GetHTMLFooter());
                        pag += notafiscalhtml.Replace("[ITENS]", listahtml.ToString()).Replace("[PAG]", contador.ToString());
                        pag += "<p style='page-break-before: always;'>&nbsp;</p>";
                        j = 0;
                        contador++;
                        listahtml = GetHTMLHeader();
                    }

                    // Always true at this point, because j was either reset to 0 or was already at
                    // most 20.
                    if (j <= itensporpagina)
                    {
                        i++;
                        // The item value shown is gross: QtdeFornecida × ValorUnit plus both
                        // discounts. For example, 2 × 45.00 with a conditional discount of 10.00
                        // shows 100.00, followed by a discount row of 10.00, while the running
                        // total gets the net 90.00. BC ICMS adds the discounts back only when the
                        // base equals the net value; otherwise the stored base is shown.
                        listahtml.Append(
                            GetHTMLItens(
                                            i.ToString(),
                                            WebUtility.HtmlEncode(item.Descricao),
                                            nf.CFOP,
                                            ((item.QtdeFornecida * item.ValorUnit) + (item.Desconto + item.DescontoIncondicional)).ToString("#,##0.#0"),
                                            ((item.QtdeFornecida * item.ValorUnit == item.BaseCalculo) ? item.BaseCalculo + (item.Desconto + item.DescontoIncondicional) : item.BaseCalculo).ToString("#,##0.#0"),
                                            item.AliquotaICMS.ToString("#,##0.#0")
                                            ));
                        j++;

                        // A conditional discount gets its own row: blank SEQ, CFOP, base and rate,
                        // with the amount in the total column. It passes the same page-full check,
                        // so a discount row can start the next page.
                        if (item.Desconto > 0)
                        {
                            if (j > itensporpagina)
                            {
                                listahtml.Append(GetHTMLFooter());
                                pag += notafiscalhtml.Replace("[ITENS]", listahtml.ToString()).Replace("[PAG]", contador.ToString());
                                pag += "<p style='page-break-before: always;'>&nbsp;</p>";
                                j = 0;
                                contador++;
                                listahtml = GetHTMLHeader();
                            }
                            if (j <= itensporpagina)
                            {
                                i++;
                                listahtml.Append(
                                    GetHTMLItens(
                                                    "",
                                                    "Desconto Condicional: (" + WebUtility.HtmlEncode(item.Descricao) + ")",
                                                    "",
                                                    (item.Desconto).ToString("#,##0.#0"),
                                                    "",
                                                    ""
                                                    ));
                                j++;
                            }
                        }
                        // Same treatment for the unconditional discount, so an item with both
                        // discounts takes three rows.
                        if (item.DescontoIncondicional > 0)
                        {
                            if (j > itensporpagina)
                            {
                                listahtml.Append(GetHTMLFooter());
                                pag += notafiscalhtml.Replace("[ITENS]", listahtml.ToString()).Replace("[PAG]", contador.ToString());
                                pag += "<p style='page-break-before: always;'>&nbsp;</p>";
                                j = 0;
                                contador++;
                                listahtml = GetHTMLHeader();
                            }

                            if (j <= itensporpagina)
                            {
                                i++;
                                listahtml.Append(
                                    GetHTMLItens(
                                            "",
                                            "Desconto Incondicional: (" + WebUtility.HtmlEncode(item.Descricao) + ")",
                                            "",
                                            (item.DescontoIncondicional).ToString("#,##0.#0"),
                                            "",
                                            ""));
                                j++;
                            }
                        }
                    }

                    // Totals use the net value QtdeFornecida × ValorUnit, not the gross value
                    // shown in the row. Exempt amount, base, ICMS, other values and the
                    // approximate tax amounts are plain sums.
                    OutrosValores += item.OutrosValores;
                    servicoisento += item.ServIsento;
                    basecalculo += item.BaseCalculo;
                    valortotal += (item.QtdeFornecida * item.ValorUnit);
                    aliquota = item.AliquotaICMS;
                    ICMS += item.ICMS;
                    ValorAproxTribFederais += item.ValorAproxTribFederais;
                    ValorAproxTribEstaduais += item.ValorAproxTribEstaduais;
                    ValorAproxTribMunicipais += item.ValorAproxTribMunicipais;
                }
            }

            // Unless ImpressaoSemLinhasItens is set, the last page is padded with blank rows up to
            // 20. With 3 items and no discounts, 17 blank rows follow. A page already holding 20
            // or 21 rows gets none.
            if (_config2122.ImpressaoSemLinhasItens == false)
            {
                while (j < itensporpagina)
                {
                    // AppendFormat treats the row as a format string. Blank rows contain only
                    // &nbsp; and fixed markup without braces, so the row is copied unchanged.
                    listahtml.AppendFormat(GetHTMLItens("&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;"));
                    j++;
                }
            }

            // The last page is closed without a trailing page-break paragraph.
            listahtml.Append(GetHTMLFooter());
            pag += notafiscalhtml.Replace("[ITENS]", listahtml.ToString()).Replace("[PAG]", contador.ToString());

            // Key text: an MD5 digest from Utils.GetMD5 over concatenated note fields, later split
            // into dotted groups.
            string chave = "";
            // Notes issued up to 2016 hash the client document, note number, total, base and an
            // ICMS value computed from the base and the last rate; base 90.00 at rate 18 gives
            // 16.20. Later notes hash the summed ICMS, the emission date and the issuer CNPJ as
            // well, passing ISO-8859-1 to GetMD5. DataEmissao must have a value.
            if (nf.DataEmissao.Value.Year <= 2016)
            {
                chave = Utils.GetMD5(string.Format("{0}{1}{2}{3}{4}",
                    Utils.GetNumeros(nf.CNPJCPF, 14).ToString(), //CNPJ do cliente
                    Utils.GetNumeros(nf.NumeroNF.ToString(), 9).ToString(), //Número da Nota Fiscal
                    Utils.GetDecimal(valortotal, 2, 12),
                    Utils.GetDecimal(basecalculo, 2, 12),
                    Utils.GetDecimal(basecalculo * (aliquota / 100), 2, 12)
                ));
            }
            else
            {
                chave = Utils.GetMD5(string.Format("{0}{1}{2}{3}{4}{5}{6}",
                    Utils.GetNumeros(nf.CNPJCPF, 14), //CNPJ do cliente
                    Utils.GetNumeros(nf.NumeroNF.ToString(), 9), //Número da Nota Fiscal
                    Utils.GetDecimal(valortotal, 2, 12),
                    Utils.GetDecimal(basecalculo, 2, 12),
                    Utils.GetDecimal(ICMS, 2, 12),
                    Utils.GetData(nf.DataEmissao.Value),
                    Utils.GetNumeros(_empresa.CNPJ, 14)), Encoding.GetEncoding("iso-8859-1"));
            }

            // [TOTAL] sits in every page footer, so this single replacement puts the grand net
            // total on every page. Each dot index counts the dots already inserted, so a
            // 32-character digest becomes eight groups of four joined by seven dots. A key shorter
            // than 28 characters would make Insert throw. The text "Paginas 1 / 1", if present
            // after the page replacements, becomes Via Unica.
            return pag.Replace("[BCICMSTOTAL]", basecalculo.ToString("#,##0.#0"))
                                .Replace("[ICMSTOTAL]", ICMS.ToString("#,##0.#0"))
                                .Replace("[VALORAPROXI]", (ValorAproxTribFederais + ValorAproxTribEstaduais + ValorAproxTribMunicipais).ToString("#,##0.#0"))
                                .Replace("[TOTALISENTO]", servicoisento.ToString("#,##0.#0"))
                                .Replace("[TOTALOUTROS]", OutrosValores.ToString("#,##0.#0"))
                                .Replace("[TOTAL]", valortotal.ToString("#,##0.#0"))
                                .Replace("[CHAVE]", chave.Insert(4, ".")
                                    .Insert(9, ".")
                                    .Insert(14, ".")
                                    .Insert(19, ".")
                                    .Insert(24, ".")
                                    .Insert(29, ".")
                                    .Insert(34, "."))
                                .Replace("[PAG]", contador.ToString())
                                .Replace("[PAGTOT]", contador.ToString())
                                .Replace("Paginas 1 / 1", "Via Unica");
        }

        /// <summary>
        /// Opens the item table with a grey header row of six columns. Its widths match the cells
        /// written by GetHTMLItens and the footer.
        /// </summary>
        private StringBuilder GetHTMLHeader()
        {
            StringBuilder listahtml = new StringBuilder();

            listahtml.Append("<table width='100%' border='0' align='center' class='borda'>");
            listahtml.Append(@"<tr bgcolor='#A7A7A7'>
                               <td width='40px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        SEQ
                                    </div>
                                </td>
                                <td width='280px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        DISCRIMINAÇÃO DOS SERVIÇOS
                                    </div>
                                </td>
                                <td width='57px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        CFOP</div>
                                </td>
                                <td width='90px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        BC ICMS</div>
                                </td>
                                <td width='83px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        %ALIQ ICMS</div>
                                </td>
                                <td width='100px' class='style2' style='border-bottom: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        VALOR TOTAL</div>
                                </td>
                            </tr>");
            return listahtml;
        }

        /// <summary>
        /// Parameter order differs from column order. valortotal is the fourth argument but fills
        /// the last cell through {5}, while bc and aliq fill cells four and five, matching the
        /// header. Callers pass a discount amount as valortotal so it shows under VALOR TOTAL.
        /// </summary>
        private string GetHTMLItens(string sequencia, string produto, string cfop, string valortotal, string bc, string aliq)
        {
            StringBuilder listahtml = new StringBuilder();
            listahtml.AppendFormat(@"<tr>
                            <td width='40px' align='center' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {0}
                            </td>
                            <td width='280px' align='left' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {1}
                            </td>
                            <td width='57px' align='center' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {2}
                            </td>
                            <td width='90px' align='right' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {3}
                            </td>
                            <td width='83px' align='center' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {4}
                            </td>
                            <td width='100px' align='right' style='font-size: 9pt;'>
                                {5}
                            </td>
                        </tr>", sequencia, produto, cfop, bc, aliq, valortotal);
            return listahtml.ToString();
        }

        /// <summary>
        /// Closes the table with a Valor Total row whose value cell holds R$ [TOTAL]; the token is
        /// filled later for all pages at once. AppendFormat with no arguments copies the text,
        /// which contains no braces.
        /// </summary>
        private StringBuilder GetHTMLFooter()
        {
            StringBuilder listahtml = new StringBuilder();
            listahtml.AppendFormat(@"<tr>
                            <td width='320px' align='left' class='espcam' colspan='2' style='border-top: solid 1px #333; font-size: 11pt;'>
                                Valor Total
                            </td>
                            <td width='57px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='90px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='83px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='100px' align='right' style='border-top: solid 1px #333; font-size: 11pt;'>
                                R$ [TOTAL]
                            </td>
                        </tr></table>");
            return listahtml;
        }

        /// <summary>
        /// Places the already wrapped, &lt;br /&gt;-separated text in a bordered box under a fixed
        /// heading. The text is inserted without further encoding, since it was encoded before
        /// wrapping.
        /// </summary>
        private string GetServiceDiscrimination_Model1(string texto)
        {
            return
                        @"<table width='100%' height='39' border='1' align='center' class='borda1'>
                    <tr>
                        <td width='100%'>
                            <div class='op8' style='width: 100%;' >
                                Discriminação dos Serviços:</div>
                            <div class='op7' style='width: 100%;'>
                                <div align='left' style='font-size: 9px;width: 100%;'>
                                    " + texto + @"
                                </div>
                            </div>
                        </td>
                    </tr>
                </table>";
        }

        #endregion

        #region Modelo 3

        /// <summary>
        /// Model 3 builder, using the same paging, totals and key as GetHTML but with eight columns
        /// that add quantity and unit value. The limits are identical: a page closes after 21 rows,
        /// and the last page is padded to 20 unless ImpressaoSemLinhasItens is set.
        /// </summary>
        private string GetHTMLModel3(NFModelo2122_Importada nf, List<NFModelo2122_Importada_Itens> itens, string notafiscalhtml)
        {
            /*
		    ***NOTAS***
		    Existem 3 campos que guardam o valor do produto, servindo para validações.
		    "ValorUnitario" -> Valor unitario do produto digitado pelo usuario, esse campo estava sendo usado para a impressão erroneamente.
		    "ValorTotal" -> ValorUnitario * QtdeFornecida, esse campo tambem estava sendo usado erroneamente.
		    "QtdeFornecida * ValorUnit" -> QtdeFornecida * ValorUnit(ValorUnit é o valor que veio do arquivo .csv), esse campo é o unico certo para ser usado na impressão.
		    */

            StringBuilder pags = new StringBuilder();
            // pagina numbers the pages, contITens is the SEQ counter, and contITensPorPag counts
            // rows on the current page, discount rows included.
            int pagina = 1, contITens = 0, contITensPorPag = 0, itensporpagina = 20;
            // Grand totals over all items. aliquotaTotal is overwritten per item, so it ends as
            // the last item's ICMS rate rather than a sum.
            decimal valorTotal = 0;
            decimal totalIsento = 0;
            decimal aliquotaTotal = 0;
            decimal baseTotalIcms = 0;
            decimal ValorAproxTribFederais = 0;
            decimal ValorAproxTribEstaduais = 0;
            decimal ValorAproxTribMunicipais = 0;
            decimal OutrosValores = 0;
            decimal ICMS = 0;

            StringBuilder listaItensPag = new StringBuilder();
            listaItensPag.Append(GetHTMLHeader_Model3());

            if (itens != null)
            {
                foreach (NFModelo2122_Importada_Itens item in itens)
                {
                    // Closes the full page before writing a 22nd row, in the same way as the model
                    // 1 builder.
                    if (contITensPorPag > itensporpagina)
                    {
                        listaItensPag.Append(GetHTMLFooter_Model3());
                        pags.Append(notafiscalhtml.Replace("[ITENS]", listaItensPag.ToString()).Replace("[PAG]", pagina.ToString()));
                        pags.Append("<p style='page-break-before: always;'>&nbsp;</p>");
                        contITensPorPag = 0;
                        pagina++;
                        listaItensPag = GetHTMLHeader_Model3();
                    }

                    if (contITensPorPag <= itensporpagina)
                    {
                        contITens++;
                        // QTDE shows QtdeContratada. VL UNIT spreads both discounts over the
                        // supplied quantity: 45.00 with 10.00 of discount on 2 units shows 45 + 10
                        // / 2 = 50.00. When QtdeFornecida is zero the plain ValorUnit is shown,
                        // which keeps the decimal division from throwing DivideByZeroException.
                        listaItensPag.Append(
                            GetHTMLItens_Model3(
                                                contITens.ToString(),
                                                WebUtility.HtmlEncode(item.Descricao),
                                                item.QtdeContratada.ToString("#,##0.#0"),
                                                (item.QtdeFornecida == 0 ? item.ValorUnit : (item.ValorUnit + ((item.Desconto + item.DescontoIncondicional) / item.QtdeFornecida))).ToString("#,##0.#0"),
                                                nf.CFOP,
                                                ((item.QtdeFornecida * item.ValorUnit) + (item.Desconto + item.DescontoIncondicional)).ToString("#,##0.#0"),
                                                ((item.QtdeFornecida * item.ValorUnit == item.BaseCalculo) ? item.BaseCalculo + (item.Desconto + item.DescontoIncondicional) : item.BaseCalculo).ToString("#,##0.#0"),
                                                item.AliquotaICMS.ToString("#,##0.#0")
                            ));
                        contITensPorPag++;

                        // Discount rows leave quantity, unit value, CFOP, base and rate empty. The
                        // amount is passed as the sixth argument, valortotal, which
                        // GetHTMLItens_Model3 places in the last column.
                        if (item.Desconto > 0)
                        {
                            if (contITensPorPag > itensporpagina)
                            {
                                listaItensPag.Append(GetHTMLFooter_Model3());
                                pags.Append(notafiscalhtml.Replace("[ITENS]", listaItensPag.ToString()).Replace("[PAG]", pagina.ToString()));
                                pags.Append("<p style='page-break-before: always;'>&nbsp;</p>");
                                contITensPorPag = 0;
                                pagina++;
                                listaItensPag = GetHTMLHeader_Model3();
                            }
                            if (contITensPorPag <= itensporpagina)
                            {
                                contITens++;
                                listaItensPag.Append(
                                    GetHTMLItens_Model3(
                                                    "",
                                                    "Desconto Condicional: (" + WebUtility.HtmlEncode(item.Descricao) + ")",
                                                    "",
                                                    "",
                                                    "",
                                                    (item.Desconto).ToString("#,##0.#0"),
                                                    "",
                                                    ""
                                                    ));
                                contITensPorPag++;
                            }
                        }
                        if (item.DescontoIncondicional > 0)
                        {
                            if (contITensPorPag > itensporpagina)
                            {
                                listaItensPag.Append(GetHTMLFooter_Model3());
                                pags.Append(notafiscalhtml.Replace("[ITENS]", listaItensPag.ToString()).Replace("[PAG]", pagina.ToString()));
                                pags.Append("<p style='page-break-before: always;'>&nbsp;</p>");
                                contITensPorPag = 0;
                                pagina++;
                                listaItensPag = GetHTMLHeader_Model3();
                            }
                            if (contITensPorPag <= itensporpagina)
                            {
                                contITens++;
                                listaItensPag.Append(
                                    GetHTMLItens_Model3(
                                                    "",
                                                    "Desconto Incondicional: (" + WebUtility.HtmlEncode(item.Descricao) + ")",
                                                    "",
                                                    "",
                                                    "",
                                                    (item.DescontoIncondicional).ToString("#,##0.#0"),
                                                    "",
                                                    ""
                                                    ));
                                contITensPorPag++;
                            }
                        }
                    }
                    // Accumulation matches GetHTML: the net value goes into valorTotal, and the
                    // tax fields are summed.
                    OutrosValores += item.OutrosValores;
                    totalIsento += item.ServIsento;
                    baseTotalIcms += item.BaseCalculo;
                    valorTotal += (item.QtdeFornecida * item.ValorUnit);
                    aliquotaTotal = item.AliquotaICMS;
                    ICMS += item.ICMS;
                    ValorAproxTribFederais += item.ValorAproxTribFederais;
                    ValorAproxTribEstaduais += item.ValorAproxTribEstaduais;
                    ValorAproxTribMunicipais += item.ValorAproxTribMunicipais;
                }
            }

            // Pads the last page to 20 rows unless ImpressaoSemLinhasItens is set. Each blank row
            // fills all eight cells with &nbsp;.
            if (_config2122.ImpressaoSemLinhasItens == false)
            {
                while (contITensPorPag < itensporpagina)
                {
                    listaItensPag.AppendFormat(GetHTMLItens_Model3("&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;"));
                    contITensPorPag++;
                }
            }

            listaItensPag.Append(GetHTMLFooter_Model3());
            pags.Append(notafiscalhtml.Replace("[ITENS]", listaItensPag.ToString()).Replace("[PAG]", pagina.ToString()));

            string chave = "";
            // The key rule matches GetHTML: the hashed fields depend on whether the emission year
            // is at most 2016.
            if (nf.DataEmissao.Value.Year <= 2016)
            {
                chave = Utils.GetMD5(string.Format("{0}{1}{2}{3}{4}",
                    Utils.GetNumeros(nf.CNPJCPF, 14).ToString(), //CNPJ do cliente
                    Utils.GetNumeros(nf.NumeroNF.ToString(), 9).ToString(), //Número da Nota Fiscal
                    Utils.GetDecimal(valorTotal, 2, 12),
                    Utils.GetDecimal(baseTotalIcms, 2, 12),
                    Utils.GetDecimal(baseTotalIcms * (aliquotaTotal / 100), 2, 12)));
            }
            else
            {
                chave = Utils.GetMD5(string.Format("{0}{1}{2}{3}{4}{5}{6}",
                    Utils.GetNumeros(nf.CNPJCPF, 14), //CNPJ do cliente
                    Utils.GetNumeros(nf.NumeroNF.ToString(), 9), //Número da Nota Fiscal
                    Utils.GetDecimal(valorTotal, 2, 12),
                    Utils.GetDecimal(baseTotalIcms, 2, 12),
                    Utils.GetDecimal(ICMS, 2, 12),
                    Utils.GetData(nf.DataEmissao.Value),
                    Utils.GetNumeros(_empresa.CNPJ, 14)), Encoding.GetEncoding("iso-8859-1"));
            }

            // Joined once, so the totals and key replacements below run over every page together.
            string pagstring = pags.ToString();

            // Same final replacements as GetHTML: grand totals on every page, the dotted key, the
            // page count, and the Via Unica substitution for a one-page note.
            return pagstring.Replace("[BCICMSTOTAL]", baseTotalIcms.ToString("#,##0.#0"))
                                .Replace("[ICMSTOTAL]", ICMS.ToString("#,##0.#0"))
                                .Replace("[VALORAPROXI]", (ValorAproxTribFederais + ValorAproxTribEstaduais + ValorAproxTribMunicipais).ToString("#,##0.#0"))
                                .Replace("[TOTALISENTO]", totalIsento.ToString("#,##0.#0"))
                                .Replace("[TOTALOUTROS]", OutrosValores.ToString("#,##0.#0"))
                                .Replace("[TOTAL]", valorTotal.ToString("#,##0.#0"))
                                .Replace("[CHAVE]", chave.Insert(4, ".")
                                    .Insert(9, ".")
                                    .Insert(14, ".")
                                    .Insert(19, ".")
                                    .Insert(24, ".")
                                    .Insert(29, ".")
                                    .Insert(34, "."))
                                .Replace("[PAG]", pagina.ToString())
                                .Replace("[PAGTOT]", pagina.ToString())
                                .Replace("Paginas 1 / 1", "Via Unica");
        }

        /// <summary>
        /// Eight-column header for model 3, with widths matching the cells written by
        /// GetHTMLItens_Model3.
        /// </summary>
        private StringBuilder GetHTMLHeader_Model3()
        {
            StringBuilder listahtml = new StringBuilder();

            listahtml.Append("<table width='100%' border='0' align='center' class='borda'>");
            listahtml.Append(@"<tr bgcolor='#A7A7A7'>
                               <td width='40px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        SEQ
                                    </div>
                                </td>
                                <td width='320px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        DISCRIMINAÇÃO DOS SERVIÇOS
                                    </div>
                                </td>
                                <td width='35px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        QTDE</div>
                                </td>
                                <td width='90px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        VL UNIT</div>
                                </td>
                                <td width='57px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        CFOP</div>
                                </td>
                                <td width='90px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        BC ICMS</div>
                                </td>
                                <td width='53px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        %ALIQ</div>
                                </td>
                                <td width='115px' class='style2' style='border-bottom: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        VL TOTAL</div>
                                </td>
                            </tr>");
            return listahtml;
        }

        /// <summary>
        /// Placeholders {5}, {6} and {7} take bc, aliq and valortotal. The sixth argument,
        /// valortotal, therefore ends up in the VL TOTAL column, not the sixth cell.
        /// </summary>
        private string GetHTMLItens_Model3(string sequencia, string produto, string qtd, string valorunit, string cfop, string valortotal, string bc, string aliq)
        {
            StringBuilder listahtml = new StringBuilder();
            listahtml.AppendFormat(@"<tr>
                            <td width='40px' align='center' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {0}
                            </td>
                            <td width='320px' align='left' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {1}
                            </td>
                            <td width='35px' align='right' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {2}
                            </td>
                            <td width='90px' align='right' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {3}
                            </td>
                            <td width='57px' align='center' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {4}
                            </td>
                            <td width='90px' align='right' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {5}
                            </td>
                            <td width='53px' align='center' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {6}
                            </td>
                            <td width='115px' align='right' style='font-size: 9pt;'>
                                {7}
                            </td>
                        </tr>", sequencia, produto, qtd, valorunit, cfop, bc, aliq, valortotal);
            return listahtml.ToString();
        }

        /// <summary>
        /// Model 3 footer: the first cell spans two columns, and R$ [TOTAL] is filled after all
        /// pages are joined.
        /// </summary>
        private StringBuilder GetHTMLFooter_Model3()
        {
            StringBuilder listahtml = new StringBuilder();
            listahtml.AppendFormat(@"<tr>
                            <td width='380px' align='left' class='espcam' colspan='2' style='border-top: solid 1px #333; font-size: 10pt;'>
                                Valor Total
                            </td>
                            <td width='35px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='90px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='57px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='90px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='53px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='95px' align='right' style='border-top: solid 1px #333; font-size: 10pt;'>
                                R$ [TOTAL]
                            </td>
                        </tr></table>");
            return listahtml;
        }

        /// <summary>
        /// Same bordered box as model 1, used for the wrapped service description in the model 3
        /// template.
        /// </summary>
        private string GetServiceDiscrimination_Model3(string texto)
        {
            return
                        @"<table width='100%' height='39' border='1' align='center' class='borda1'>
                    <tr>
                        <td width='100%'>
                            <div class='op8' style='width: 100%;'>
                                Discriminação dos Serviços:</div>
                            <div class='op7' style='width: 100%;'>
                                <div align='left' style='font-size: 9px; width: 100%;'>
                                    " + texto + @"
                                </div>
                            </div>
                        </td>
                    </tr>
                </table>";
        }

        #endregion

        #region Modelo 5

        /// <summary>
        /// Model 5 builder. It adds a VL ICMS column with each item's ICMS and fills [ALIQ] with
        /// the last item's rate. Paging, totals and key follow GetHTMLModel3.
        /// </summary>
        private string GetHTMLModel5(NFModelo2122_Importada nf, List<NFModelo2122_Importada_Itens> itens, string notafiscalhtml)
        {
            /*
		    ***NOTAS***
		    Existem 3 campos que guardam o valor do produto, servindo para validações.
		    "ValorUnitario" -> Valor unitario do produto digitado pelo usuario, esse campo estava sendo usado para a impressão erroneamente.
		    "ValorTotal" -> ValorUnitario * QtdeFornecida, esse campo tambem estava sendo usado erroneamente.
		    "QtdeFornecida * ValorUnit" -> QtdeFornecida * ValorUnit(ValorUnit é o valor que veio do arquivo .csv), esse campo é o unico certo para ser usado na impressão.
		    */

            StringBuilder pags = new StringBuilder();
            int pagina = 1, contITens = 0, contITensPorPag = 0, itensporpagina = 20;
            decimal valorTotal = 0;
            decimal totalIsento = 0;
            decimal aliquotaTotal = 0;
            decimal baseTotalIcms = 0;
            decimal ValorAproxTribFederais = 0;
            decimal ValorAproxTribEstaduais = 0;
            decimal ValorAproxTribMunicipais = 0;
            decimal OutrosValores = 0;
            decimal ICMS = 0;

            StringBuilder listaItensPag = new StringBuilder();
            listaItensPag.Append(GetHTMLHeader_Model5());

            if (itens != null)
            {
                foreach (NFModelo2122_Importada_Itens item in itens)
                {
                    if (contITensPorPag > itensporpagina)
                    {
                        listaItensPag.Append(GetHTMLFooter_Model5());
                        pags.Append(notafiscalhtml.Replace("[ITENS]", listaItensPag.ToString()).Replace("[PAG]", pagina.ToString()));
                        pags.Append("<p style='page-break-before: always;'>&nbsp;</p>");
                        contITensPorPag = 0;
                        pagina++;
                        listaItensPag = GetHTMLHeader_Model5();
                    }

                    if (contITensPorPag <= itensporpagina)
                    {
                        contITens++;
                        // Same values as model 3, plus item.ICMS as the ninth argument, which is
                        // shown in the VL ICMS column.
                        listaItensPag.Append(
                            GetHTMLItens_Model5(
                                                contITens.ToString(),
                                                WebUtility.HtmlEncode(item.Descricao),
                                                item.QtdeContratada.ToString("#,##0.#0"),
                                                (item.QtdeFornecida == 0 ? item.ValorUnit : (item.ValorUnit + ((item.Desconto + item.DescontoIncondicional) / item.QtdeFornecida))).ToString("#,##0.#0"),
                                                nf.CFOP,
                                                ((item.QtdeFornecida * item.ValorUnit) + (item.Desconto + item.DescontoIncondicional)).ToString("#,##0.#0"),
                                                ((item.QtdeFornecida * item.ValorUnit == item.BaseCalculo) ? item.BaseCalculo + (item.Desconto + item.DescontoIncondicional) : item.BaseCalculo).ToString("#,##0.#0"),
                                                item.AliquotaICMS.ToString("#,##0.#0"),
                                                item.ICMS.ToString("#,##0.#0")
                            ));
                        contITensPorPag++;

                        // Discount rows fill only the description and the valortotal argument,
                        // leaving VL ICMS blank.
                        if (item.Desconto > 0)
                        {
                            if (contITensPorPag > itensporpagina)
                            {
                                listaItensPag.Append(GetHTMLFooter_Model5());
                                pags.Append(notafiscalhtml.Replace("[ITENS]", listaItensPag.ToString()).Replace("[PAG]", pagina.ToString()));
                                pags.Append("<p style='page-break-before: always;'>&nbsp;</p>");
                                contITensPorPag = 0;
                                pagina++;
                                listaItensPag = GetHTMLHeader_Model5();
                            }
                            if (contITensPorPag <= itensporpagina)
                            {
                                contITens++;
                                listaItensPag.Append(
                                    GetHTMLItens_Model5(
                                                    "",
                                                    "Desconto Condicional: (" + WebUtility.HtmlEncode(item.Descricao) + ")",
                                                    "",
                                                    "",
                                                    "",
                                                    (item.Desconto).ToString("#,##0.#0"),
                                                    "",
                                                    "",
                                                    ""
                                                    ));
                                contITensPorPag++;
                            }
                        }
                        if (item.DescontoIncondicional > 0)
                        {
                            if (contITensPorPag > itensporpagina)
                            {
                                listaItensPag.Append(GetHTMLFooter_Model5());
                                pags.Append(notafiscalhtml.Replace("[ITENS]", listaItensPag.ToString()).Replace("[PAG]", pagina.ToString()));
                                pags.Append("<p style='page-break-before: always;'>&nbsp;</p>");
                                contITensPorPag = 0;
                                pagina++;
                                listaItensPag = GetHTMLHeader_Model5();
                            }
                            if (contITensPorPag <= itensporpagina)
                            {
                                contITens++;
                                listaItensPag.Append(
                                    GetHTMLItens_Model5(
                                                    "",
                                                    "Desconto Incondicional: (" + WebUtility.HtmlEncode(item.Descricao) + ")",
                                                    "",
                                                    "",
                                                    "",
                                                    (item.DescontoIncondicional).ToString("#,##0.#0"),
                                                    "",
                                                    "",
                                                    ""
                                                    ));
                                contITensPorPag++;
                            }
                        }
                    }
                    OutrosValores += item.OutrosValores;
                    totalIsento += item.ServIsento;
                    baseTotalIcms += item.BaseCalculo;
                    valorTotal += (item.QtdeFornecida * item.ValorUnit);
                    aliquotaTotal = item.AliquotaICMS;
                    ICMS += item.ICMS;
                    ValorAproxTribFederais += item.ValorAproxTribFederais;
                    ValorAproxTribEstaduais += item.ValorAproxTribEstaduais;
                    ValorAproxTribMunicipais += item.ValorAproxTribMunicipais;
                }
            }

            if (_config2122.ImpressaoSemLinhasItens == false)
            {
                while (contITensPorPag < itensporpagina)
                {
                    // Blank padding rows fill all nine cells with &nbsp;.
                    listaItensPag.AppendFormat(GetHTMLItens_Model5("&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;"));
                    contITensPorPag++;
                }
            }

            listaItensPag.Append(GetHTMLFooter_Model5());
            pags.Append(notafiscalhtml.Replace("[ITENS]", listaItensPag.ToString()).Replace("[PAG]", pagina.ToString()));

            string chave = "";
            if (nf.DataEmissao.Value.Year <= 2016)
            {
                chave = Utils.GetMD5(string.Format("{0}{1}{2}{3}{4}",
                    Utils.GetNumeros(nf.CNPJCPF, 14).ToString(), //CNPJ do cliente
                    Utils.GetNumeros(nf.NumeroNF.ToString(), 9).ToString(), //Número da Nota Fiscal
                    Utils.GetDecimal(valorTotal, 2, 12),
                    Utils.GetDecimal(baseTotalIcms, 2, 12),
                    Utils.GetDecimal(baseTotalIcms * (aliquotaTotal / 100), 2, 12)));
            }
            else
            {
                chave = Utils.GetMD5(string.Format("{0}{1}{2}{3}{4}{5}{6}",
                    Utils.GetNumeros(nf.CNPJCPF, 14), //CNPJ do cliente
                    Utils.GetNumeros(nf.NumeroNF.ToString(), 9), //Número da Nota Fiscal
                    Utils.GetDecimal(valorTotal, 2, 12),
                    Utils.GetDecimal(baseTotalIcms, 2, 12),
                    Utils.GetDecimal(ICMS, 2, 12),
                    Utils.GetData(nf.DataEmissao.Value),
                    Utils.GetNumeros(_empresa.CNPJ, 14)), Encoding.GetEncoding("iso-8859-1"));
            }

            string pagstring = pags.ToString();

            // Adds [ALIQ], the last item's ICMS rate, to the replacements the other models make.
            // The remaining steps match GetHTMLModel3.
            return pagstring.Replace("[BCICMSTOTAL]", baseTotalIcms.ToString("#,##0.#0"))
                                .Replace("[ICMSTOTAL]", ICMS.ToString("#,##0.#0"))
                                .Replace("[ALIQ]", aliquotaTotal.ToString("#,##0.#0"))
                                .Replace("[VALORAPROXI]", (ValorAproxTribFederais + ValorAproxTribEstaduais + ValorAproxTribMunicipais).ToString("#,##0.#0"))
                                .Replace("[TOTALISENTO]", totalIsento.ToString("#,##0.#0"))
                                .Replace("[TOTALOUTROS]", OutrosValores.ToString("#,##0.#0"))
                                .Replace("[TOTAL]", valorTotal.ToString("#,##0.#0"))
                                .Replace("[CHAVE]", chave.Insert(4, ".")
                                    .Insert(9, ".")
                                    .Insert(14, ".")
                                    .Insert(19, ".")
                                    .Insert(24, ".")
                                    .Insert(29, ".")
                                    .Insert(34, "."))
                                .Replace("[PAG]", pagina.ToString())
                                .Replace("[PAGTOT]", pagina.ToString())
                                .Replace("Paginas 1 / 1", "Via Unica");
        }

        /// <summary>
        /// Nine-column header for model 5, with widths matching GetHTMLItens_Model5 and its footer.
        /// </summary>
        private StringBuilder GetHTMLHeader_Model5()
        {
            StringBuilder listahtml = new StringBuilder();

            listahtml.Append("<table width='100%' border='0' align='center' class='borda'>");
            listahtml.Append(@"<tr bgcolor='#A7A7A7'>
                               <td width='40px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        SEQ
                                    </div>
                                </td>
                                <td width='240px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        DISCRIMINAÇÃO DOS SERVIÇOS
                                    </div>
                                </td>
                                <td width='35px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        QTDE</div>
                                </td>
                                <td width='90px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        VL UNIT</div>
                                </td>
                                <td width='57px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        CFOP</div>
                                </td>
                                <td width='90px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        BC ICMS</div>
                                </td>
                                <td width='53px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                       %ALIQ</div>
                                </td>
                                <td width='80px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        VL ICMS</div>
                                </td>
                                <td width='115px' class='style2' style='border-bottom: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        VL TOTAL</div>
                                </td>
                            </tr>");
            return listahtml;
        }

        /// <summary>
        /// Output order is seq, description, quantity, unit value, CFOP, base, rate, ICMS, and
        /// finally valortotal, even though valortotal is the sixth parameter.
        /// </summary>
        private string GetHTMLItens_Model5(string sequencia, string produto, string qtd, string valorunit, string cfop, string valortotal, string bc, string aliq, string icms)
        {
            StringBuilder listahtml = new StringBuilder();
            listahtml.AppendFormat(@"<tr>
                            <td width='40px' align='center' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {0}
                            </td>
                            <td width='240px' align='left' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {1}
                            </td>
                            <td width='35px' align='right' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {2}
                            </td>
                            <td width='90px' align='right' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {3}
                            </td>
                            <td width='57px' align='center' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {4}
                            </td>
                            <td width='90px' align='right' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {5}
                            </td>
                            <td width='53px' align='center' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {6}
                            </td>
                            <td width='80px' align='right' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {7}
                            </td>
                            <td width='115px' align='right' style='font-size: 9pt;'>
                                {8}
                            </td>
                        </tr>", sequencia, produto, qtd, valorunit, cfop, bc, aliq, icms, valortotal);
            return listahtml.ToString();
        }

        /// <summary>
        /// Model 5 footer with nine cells; R$ [TOTAL] receives the grand net total after the pages
        /// are joined.
        /// </summary>
        private StringBuilder GetHTMLFooter_Model5()
        {
            StringBuilder listahtml = new StringBuilder();
            listahtml.AppendFormat(@"<tr>
                            <td width='300px' align='left' class='espcam' colspan='2' style='border-top: solid 1px #333; font-size: 10pt;'>
                                Valor Total
                            </td>
                            <td width='35px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='90px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='57px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='90px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='53px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='80px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='115px' align='right' style='border-top: solid 1px #333; font-size: 10pt;'>
                                R$ [TOTAL]
                            </td>
                        </tr></table>");
            return listahtml;
        }

        /// <summary>
        /// Bordered box for the wrapped service description in the model 5 template.
        /// </summary>
        private string GetServiceDiscrimination_Model5(string texto)
        {
            return
                        @"<table width='100%' height='39' border='1' align='center' class='borda1'>
                    <tr>
                        <td width='100%'>
                            <div class='op8' style='width: 100%;'>
                                Discriminação dos Serviços:</div>
                            <div class='op7' style='width: 100%;'>
                                <div align='left' style='font-size: 9px;width: 100%;'>
                                    " + texto + @"
                                </div>
                            </div>
                        </td>
                    </tr>
                </table>";
        }

        #endregion

        #region Modelo 6

        /// <summary>
        /// Model 6 builder with thirteen columns, adding PIS/PASEP and COFINS rates and amounts
        /// beside ICMS. Paging follows the other models. PIS and COFINS amounts are summed, their
        /// rates come from the last item, and the joined pages are widened at the end.
        /// </summary>
        private string GetHTMLModel6(NFModelo2122_Importada nf, List<NFModelo2122_Importada_Itens> itens, string notafiscalhtml)
        {
            /*
		    ***NOTAS***
		    Existem 3 campos que guardam o valor do produto, servindo para validações.
		    "ValorUnitario" -> Valor unitario do produto digitado pelo usuario, esse campo estava sendo usado para a impressão erroneamente.
		    "ValorTotal" -> ValorUnitario * QtdeFornecida, esse campo tambem estava sendo usado erroneamente.
		    "QtdeFornecida * ValorUnit" -> QtdeFornecida * ValorUnit(ValorUnit é o valor que veio do arquivo .csv), esse campo é o unico certo para ser usado na impressão.
		    */

            StringBuilder pags = new StringBuilder();
            int pagina = 1, contITens = 0, contITensPorPag = 0, itensporpagina = 20;
            decimal valorTotal = 0;
            decimal totalIsento = 0;
            decimal baseTotalIcms = 0;
            decimal ValorAproxTribFederais = 0;
            decimal ValorAproxTribEstaduais = 0;
            decimal ValorAproxTribMunicipais = 0;
            decimal OutrosValores = 0;


            // Rates are overwritten per item, so they end as the last item's values, while the
            // amounts below are summed.
            decimal aliquotaIcms = 0, aliquotaPis = 0, aliquotaCofins = 0;
            decimal icms = 0, pis = 0, cofins = 0;

            StringBuilder listaItensPag = new StringBuilder();
            listaItensPag.Append(GetHTMLHeader_Model6());

            if (itens != null)
            {
                foreach (NFModelo2122_Importada_Itens item in itens)
                {
                    if (contITensPorPag > itensporpagina)
                    {
                        listaItensPag.Append(GetHTMLFooter_Model6());
                        pags.Append(notafiscalhtml.Replace("[ITENS]", listaItensPag.ToString()).Replace("[PAG]", pagina.ToString()));
                        pags.Append("<p style='page-break-before: always;'>&nbsp;</p>");
                        contITensPorPag = 0;
                        pagina++;
                        listaItensPag = GetHTMLHeader_Model6();
                    }

                    if (contITensPorPag <= itensporpagina)
                    {
                        contITens++;
                        // Each item's rates and amounts for ICMS, PIS/PASEP and COFINS fill the
                        // four tax column pairs. Value, unit value and base follow the model 3
                        // rules.
                        listaItensPag.Append(
                            GetHTMLItens_Model6(
                                                contITens.ToString(),
                                                WebUtility.HtmlEncode(item.Descricao),
                                                item.QtdeContratada.ToString("#,##0.#0"),
                                                (item.QtdeFornecida == 0 ? item.ValorUnit : (item.ValorUnit + ((item.Desconto + item.DescontoIncondicional) / item.QtdeFornecida))).ToString("#,##0.#0"),
                                                nf.CFOP,
                                                ((item.QtdeFornecida * item.ValorUnit) + (item.Desconto + item.DescontoIncondicional)).ToString("#,##0.#0"),
                                                ((item.QtdeFornecida * item.ValorUnit == item.BaseCalculo) ? item.BaseCalculo + (item.Desconto + item.DescontoIncondicional) : item.BaseCalculo).ToString("#,##0.#0"),
                                                item.AliquotaICMS.ToString("#,##0.#0"),
                                                item.ICMS.ToString("#,##0.#0"),
                                                item.AliquotaPISPASEP.ToString("#,##0.#0"),
                                                item.PISPASEP.ToString("#,##0.#0"),
                                                item.AliquotaCOFINS.ToString("#,##0.#0"),
                                                item.COFINS.ToString("#,##0.#0")
                            ));
                        contITensPorPag++;

                        // Discount rows leave every tax cell empty and fill only the description
                        // and the valortotal argument.
                        if (item.Desconto > 0)
                        {
                            if (contITensPorPag > itensporpagina)
                            {
                                listaItensPag.Append(GetHTMLFooter_Model6());
                                pags.Append(notafiscalhtml.Replace("[ITENS]", listaItensPag.ToString()).Replace("[PAG]", pagina.ToString()));
                                pags.Append("<p style='page-break-before: always;'>&nbsp;</p>");
                                contITensPorPag = 0;
                                pagina++;
                                listaItensPag = GetHTMLHeader_Model6();
                            }
                            if (contITensPorPag <= itensporpagina)
                            {
                                contITens++;
                                listaItensPag.Append(
                                    GetHTMLItens_Model6(
                                                    "",
                                                    "Desconto Condicional: (" + WebUtility.HtmlEncode(item.Descricao) + ")",
                                                    "",
                                                    "",
                                                    "",
                                                    (item.Desconto).ToString("#,##0.#0"),
                                                    "",
                                                    "",
                                                    "",
                                                    "",
                                                    "",
                                                    "",
                                                    ""
                                                    ));
                                contITensPorPag++;
                            }
                        }
                        if (item.DescontoIncondicional > 0)
                        {
                            if (contITensPorPag > itensporpagina)
                            {
                                listaItensPag.Append(GetHTMLFooter_Model6());
                                pags.Append(notafiscalhtml.Replace("[ITENS]", listaItensPag.ToString()).Replace("[PAG]", pagina.ToString()));
                                pags.Append("<p style='page-break-before: always;'>&nbsp;</p>");
                                contITensPorPag = 0;
                                pagina++;
                                listaItensPag = GetHTMLHeader_Model6();
                            }
                            if (contITensPorPag <= itensporpagina)
                            {
                                contITens++;
                                listaItensPag.Append(
                                    GetHTMLItens_Model6(
                                                    "",
                                                    "Desconto Incondicional: (" + WebUtility.HtmlEncode(item.Descricao) + ")",
                                                    "",
                                                    "",
                                                    "",
                                                    (item.DescontoIncondicional).ToString("#,##0.#0"),
                                                    "",
                                                    "",
                                                    "",
                                                    "",
                                                    "",
                                                    "",
                                                    ""
                                                    ));
                                contITensPorPag++;
                            }
                        }
                    }
                    OutrosValores += item.OutrosValores;
                    totalIsento += item.ServIsento;
                    baseTotalIcms += item.BaseCalculo;
                    valorTotal += (item.QtdeFornecida * item.ValorUnit);

                    aliquotaIcms = item.AliquotaICMS;
                    aliquotaPis = item.AliquotaPISPASEP;
                    aliquotaCofins = item.AliquotaCOFINS;

                    icms += item.ICMS;
                    pis += item.PISPASEP;
                    cofins += item.COFINS;

                    ValorAproxTribFederais += item.ValorAproxTribFederais;
                    ValorAproxTribEstaduais += item.ValorAproxTribEstaduais;
                    ValorAproxTribMunicipais += item.ValorAproxTribMunicipais;
                }
            }

            if (_config2122.ImpressaoSemLinhasItens == false)
            {
                while (contITensPorPag < itensporpagina)
                {
                    // Blank padding rows fill all thirteen cells with &nbsp;.
                    listaItensPag.AppendFormat(GetHTMLItens_Model6("&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;"));
                    contITensPorPag++;
                }
            }

            listaItensPag.Append(GetHTMLFooter_Model6());
            pags.Append(notafiscalhtml.Replace("[ITENS]", listaItensPag.ToString()).Replace("[PAG]", pagina.ToString()));

            string chave = "";
            if (nf.DataEmissao.Value.Year <= 2016)
            {
                chave = Utils.GetMD5(string.Format("{0}{1}{2}{3}{4}",
                    Utils.GetNumeros(nf.CNPJCPF, 14).ToString(), //CNPJ do cliente
                    Utils.GetNumeros(nf.NumeroNF.ToString(), 9).ToString(), //Número da Nota Fiscal
                    Utils.GetDecimal(valorTotal, 2, 12),
                    Utils.GetDecimal(baseTotalIcms, 2, 12),
                    Utils.GetDecimal(baseTotalIcms * (aliquotaIcms / 100), 2, 12)));
            }
            else
            {
                // Newer notes hash the summed icms, while notes up to 2016 use the base times the
                // last ICMS rate.
                chave = Utils.GetMD5(string.Format("{0}{1}{2}{3}{4}{5}{6}",
                    Utils.GetNumeros(nf.CNPJCPF, 14), //CNPJ do cliente
                    Utils.GetNumeros(nf.NumeroNF.ToString(), 9), //Número da Nota Fiscal
                    Utils.GetDecimal(valorTotal, 2, 12),
                    Utils.GetDecimal(baseTotalIcms, 2, 12),
                    Utils.GetDecimal(icms, 2, 12),
                    Utils.GetData(nf.DataEmissao.Value),
                    Utils.GetNumeros(_empresa.CNPJ, 14)), Encoding.GetEncoding("iso-8859-1"));
            }

            string pagstring = pags.ToString();

            // Also fills the PIS and COFINS totals and rates. Each double-quoted width="800" in
            // the joined pages becomes width="1100", while single-quoted widths such as those in
            // the item tables are untouched. [ALIQ] is replaced before [ALIQPIS] and [ALIQCOFINS],
            // which is harmless because "[ALIQ]" is not a substring of either token.
            return pagstring.Replace("[BCICMSTOTAL]", baseTotalIcms.ToString("#,##0.#0"))
                                .Replace("[ICMSTOTAL]", icms.ToString("#,##0.#0"))
                                .Replace("[PISTOTAL]", pis.ToString("#,##0.#0"))
                                .Replace("[COFINSTOTAL]", cofins.ToString("#,##0.#0"))
                                .Replace("[ALIQ]", aliquotaIcms.ToString("#,##0.#0"))
                                .Replace("[ALIQPIS]", aliquotaPis.ToString("#,##0.#0"))
                                .Replace("[ALIQCOFINS]", aliquotaCofins.ToString("#,##0.#0"))
                                .Replace("[VALORAPROXI]", (ValorAproxTribFederais + ValorAproxTribEstaduais + ValorAproxTribMunicipais).ToString("#,##0.#0"))
                                .Replace("[TOTALISENTO]", totalIsento.ToString("#,##0.#0"))
                                .Replace("[TOTALOUTROS]", OutrosValores.ToString("#,##0.#0"))
                                .Replace("[TOTAL]", valorTotal.ToString("#,##0.#0"))
                                .Replace("[CHAVE]", chave.Insert(4, ".")
                                    .Insert(9, ".")
                                    .Insert(14, ".")
                                    .Insert(19, ".")
                                    .Insert(24, ".")
                                    .Insert(29, ".")
                                    .Insert(34, "."))
                                .Replace("[PAG]", pagina.ToString())
                                .Replace("[PAGTOT]", pagina.ToString())
                                .Replace("width=\"800\"", "width=\"1100\"")
                                .Replace("Paginas 1 / 1", "Via Unica");
        }

        /// <summary>
        /// Thirteen-column header for model 6, with widths matching GetHTMLItens_Model6 and its
        /// footer.
        /// </summary>
        private StringBuilder GetHTMLHeader_Model6()
        {
            StringBuilder listahtml = new StringBuilder();

            listahtml.Append("<table width='100%' border='0' align='center' class='borda'>");
            listahtml.Append(@"<tr bgcolor='#A7A7A7'>
                               <td width='40px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        SEQ
                                    </div>
                                </td>
                                <td width='235px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        DISCRIMINAÇÃO DOS SERVIÇOS
                                    </div>
                                </td>
                                <td width='35px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        QTDE</div>
                                </td>
                                <td width='75px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                       VL UNIT</div>
                                </td>
                                <td width='57px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        CFOP</div>
                                </td>
                                <td width='75px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        BC ICMS</div>
                                </td>
                                <td width='35px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        %ICMS</div>
                                </td>
                                <td width='90px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        VL ICMS</div>
                                </td>

                                <td width='35px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        %PIS</div>
                                </td>
                                <td width='70px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        VL PIS</div>
                                </td>
                                <td width='55px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        %COFINS</div>
                                </td>
                                <td width='80px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        VL COFINS</div>
                                </td>

                                <td width='170px' class='style2' style='border-bottom: solid 1px #333; border-right: solid 1px #333;'>
                                    <div align='center' class='op62'>
                                        VL TOTAL</div>
                                </td>
                            </tr>");
            return listahtml;
        }

        /// <summary>
        /// Output order is seq, description, quantity, unit value, CFOP, base, ICMS rate and
        /// amount, PIS rate and amount, COFINS rate and amount, and finally valortotal, although
        /// valortotal is the sixth parameter.
        /// </summary>
        private string GetHTMLItens_Model6(string sequencia, string produto, string qtd, string valorunit, string cfop, string valortotal, string bc, string aliq, string icms, string aliqpis, string pis, string aliqcofins, string cofins)
        {
            StringBuilder listahtml = new StringBuilder();
            listahtml.AppendFormat(@"<tr>
                            <td width='40px' align='center' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {0}
                            </td>
                            <td width='235px' align='left' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {1}
                            </td>
                            <td width='35px' align='right' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {2}
                            </td>
                            <td width='75px' align='right' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {3}
                            </td>
                            <td width='57px' align='center' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {4}
                            </td>
                            <td width='75px' align='right' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {5}
                            </td>
                            <td width='35px' align='center' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {6}
                            </td>
                            <td width='90px' align='right' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {7}
                            </td>
                            <td width='35px' align='center' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {8}
                            </td>
                            <td width='70px' align='right' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {9}
                            </td>
                            <td width='55px' align='center' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {10}
                            </td>
                            <td width='80px' align='right' style='border-right: solid 1px #333; font-size: 9pt;'>
                                {11}
                            </td>


                            <td width='170px' align='right' style=' font-size: 9pt;'>
                                {12}
                            </td>
                        </tr>", sequencia, produto, qtd, valorunit, cfop, bc, aliq, icms, aliqpis, pis, aliqcofins, cofins, valortotal);
            return listahtml.ToString();
        }

        /// <summary>
        /// Model 6 footer: the first cell spans two columns, and R$ [TOTAL] is filled after all
        /// pages are joined.
        /// </summary>
        private StringBuilder GetHTMLFooter_Model6()
        {
            StringBuilder listahtml = new StringBuilder();
            listahtml.AppendFormat(@"<tr>
                            <td width='275px' align='left' class='espcam' colspan='2' style='border-top: solid 1px #333; font-size: 9.5pt;'>
                                Valor Total
                            </td>
                            <td width='35px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='75px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='57px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='75px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='35px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='90px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='35px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='70px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='55px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='80px' style='border-top: solid 1px #333;'>
                                &nbsp;
                            </td>
                            <td width='170px' align='right' style='border-top: solid 1px #333; font-size: 9pt;'>
                                R$ [TOTAL]
                            </td>
                        </tr></table>");
            return listahtml;
        }

        /// <summary>
        /// Bordered box for the wrapped service description in the model 6 template.
        /// </summary>
        private string GetServiceDiscrimination_Model6(string texto)
        {
            return
                        @"<table width='100%' height='39' border='1' align='center' class='borda1'>
                    <tr>
                        <td width='100%'>
                            <div class='op8' style='width: 100%;'>
                                Discriminação dos Serviços:</div>
                            <div class='op7' style='width: 100%;'>
                                <div align='left' style='font-size: 9px;width: 100%;'>
                                    " + texto + @"
                                </div>
                            </div>
                        </td>
                    </tr>
                </table>";
        }

        #endregion

        #endregion
    }
}
