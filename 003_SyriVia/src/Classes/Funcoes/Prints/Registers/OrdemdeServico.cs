/*
 * Turns service-order data into printable documents, with one constructor per layout: a paged
 * listing of many orders, a detail sheet for one order with its item table, and a technician-visit
 * sheet filled from its own embedded template. Each constructor stores its inputs in fields,
 * builds HTML pieces and hands them to a DefaultPrints instance, which returns the PDF bytes and,
 * in the two single-order modes, the final HTML. The listing passes DefaultPrints a lazy iterator
 * of page bodies together with a precomputed page count, so rows are rendered while the PDF is
 * being built. The detail mode builds its sections before anything else, because the row count
 * decides the orientation that DefaultPrints and the page-splitting rules depend on.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using OrdemdeServicoCadastro = SyriVia.Classes.AcessoDados.Cadastros.OrdemdeServico;

namespace SyriVia.Classes.Funcoes.Prints.Registers
{
    public class OrdemdeServico
    {
        private string _logoPrints = "";
        /// <summary>
        /// Portrait limit for the detail mode, counting section headers and rows plus the item
        /// table rows; for example 15 detail lines with 3 items give 15 + 6 = 21 and stay portrait,
        /// while 5 items give 15 + 8 = 23 and switch to landscape.
        /// </summary>
        private const int DetailPortraitRowLimit = 22;
        /// <summary>
        /// Listing rows per page: 10 in landscape, 15 in portrait. It is also the divisor for the
        /// listing page count.
        /// </summary>
        private int _totalPorPagina;

        private List<OrdemdeServicoCadastro> _lista;
        private OrdemdeServicoCadastro _item;
        private AcessoDados.Cadastros.Empresas _empresa;
        private AcessoDados.Cadastros.Pessoas _pessoa;
        private List<OrdemdeServicoItens> _listaItens;
        /// <summary>
        /// Starts empty and is filled only by the detail constructor. CountDetailRows and
        /// DetailPrintHelper.BuildContent read it.
        /// </summary>
        private List<DetailPrintSection> _detailSections = new List<DetailPrintSection>();

        private DefaultPrints _defaultPrints;
        private bool _landscape;

        /// <summary>
        /// Page markup accumulated by the detail modes and passed to DefaultPrints.GetStruct before
        /// HTML and PDF are produced.
        /// </summary>
        private string _bodyFull = "";

        private string _titulo = "";

        /// <summary>
        /// Outputs set by the constructors; HTML keeps its empty value in the listing mode, which
        /// only sets PDF.
        /// </summary>
        public byte[] PDF;
        public string HTML = "";

        public OrdemdeServico(List<OrdemdeServicoCadastro> lista, AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints, System.Action<int, int, string> progress = null)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem de Cadastro de Ordens de Serviços";
            _logoPrints = logoPrints;

            // Must exist before GetHTMLList is enumerated, because the iterator calls
            // GetListPageContent on it.
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());

            _defaultPrints.GetBody();

            // Ceiling division of orders by rows per page, e.g. 23 orders at 15 per page gives (23
            // + 14) / 15 = 2. Max(1, …) keeps one page for an empty list, which matches the single
            // blank page the iterator yields in that case. The iterator runs only as GetListPDF
            // enumerates it.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), System.Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), progress, null);
        }

        public OrdemdeServico(OrdemdeServicoCadastro item, List<OrdemdeServicoItens> listaItens, AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints)
        {
            _item = item;
            // A null item list becomes empty, so the counts, totals and row building below can run
            // without null checks.
            _listaItens = listaItens ?? new List<OrdemdeServicoItens>();
            _empresa = empresa;
            _titulo = "Dados da Ordem de Serviço";
            _logoPrints = logoPrints;
            // Sections are built first because ShouldUseLandscapeForDetail counts their rows. A
            // landscape request from the caller is kept, and the row count can only add landscape,
            // never remove it.
            _detailSections = BuildDetailSections();
            _landscape = landscape || ShouldUseLandscapeForDetail();
            _totalPorPagina = _landscape ? 10 : 15;

            // Created only after the orientation is final, since DefaultPrints receives
            // _landscape.
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _listaItens.Count.ToString());

            _defaultPrints.GetBody();

            // Fills _bodyFull, which GetStruct needs on the next line.
            GetHTMLDetailWithItensList();
            _defaultPrints.GetStruct(_bodyFull);
            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// Here listaItens, pessoa, item and empresa are all read directly, so none of them may be
        /// null. GetBody is not called in this mode: the template carries its own company and logo
        /// block.
        /// </summary>
        public OrdemdeServico(AcessoDados.Cadastros.Pessoas pessoa, OrdemdeServicoCadastro item, List<OrdemdeServicoItens> listaItens, AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;
            _item = item;
            _listaItens = listaItens;
            _empresa = empresa;
            _titulo = "Atendimento técnico";
            _logoPrints = logoPrints;
            _pessoa = pessoa;
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _listaItens.Count.ToString());

            GetHTMLDetailWithItensListEspecifica();
            _defaultPrints.GetStruct(_bodyFull);
            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// Lazily groups order rows into tables of _totalPorPagina rows and yields one page per
        /// table. With 23 orders and 15 per page, the 15th order yields page 1 flagged as having
        /// more pages (15 &lt; 23), and the remaining 8 yield page 2 flagged false. With exactly 30
        /// orders, the second full page is flagged false, pagina stays 2 and the buffer is left
        /// empty, so no trailing page follows.
        /// </summary>
        private IEnumerable<string> GetHTMLList(System.Action<int, int, string> progress = null)
        {
            int or = 0;
            int countReal = 0;
            int pagina = 1;
            StringBuilder corpo = new StringBuilder();

            foreach (OrdemdeServicoCadastro item in _lista)
            {
                // Checked once per order, so a cancelled render stops by throwing
                // OperationCanceledException in the middle of enumeration.
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                corpo.AppendLine(GetHTMLListItem(item));
                or++;
                countReal++;
                if (or == _totalPorPagina)
                {
                    // Full pages get a "pagina-N" class on the table; the trailing partial table
                    // below does not.
                    string list = string.Format(@"<table class='os-list pagina-" + pagina + @"'>" + GetHTMLListColGroup() + @"
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", GetHTMLListHeader(), corpo.ToString());

                    yield return _defaultPrints.GetListPageContent(list, pagina.ToString(), (countReal < _lista.Count));

                    // The page number advances only when more orders remain, so after the last
                    // full page it still holds that page's number.
                    pagina = (countReal < _lista.Count) ? pagina + 1 : pagina;
                    corpo = new StringBuilder();
                    or = 0;
                }
            }

            // Emits the leftover rows that did not fill a whole page.
            if (!string.IsNullOrEmpty(corpo.ToString()))
            {
                string list = string.Format(@"<table class='os-list'>" + GetHTMLListColGroup() + @"
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", GetHTMLListHeader(), corpo.ToString());

                yield return _defaultPrints.GetListPageContent(list, pagina.ToString(), false);
            }

            // An empty list produces no rows, so neither branch above yields. One blank page is
            // emitted so the PDF still has the single page counted in the constructor.
            if (_lista.Count == 0)
            {
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        private string GetHTMLListColGroup()
        {
            // Eight widths that add up to 100%, one for each cell in the header and in each row.
            return @"<colgroup>
                <col style='width:20%;' />
                <col style='width:17%;' />
                <col style='width:9%;' />
                <col style='width:14%;' />
                <col style='width:12%;' />
                <col style='width:11%;' />
                <col style='width:11%;' />
                <col style='width:6%;' />
            </colgroup>";
        }

        private string GetHTMLListHeader()
        {
            return $@"
                <tr>
                    <td>OS e Cliente</td>
                    <td>Descrição do Problema</td>
                    <td class='text-center'>Início</td>
                    <td class='text-center'>Agendamento e Responsável</td>
                    <td class='text-center'>Pagamento</td>
                    <td class='text-center'>Situação</td>
                    <td class='text-center'>Gerado</td>
                    <td class='text-center'>Status</td>
                </tr>
            ";
        }

        private string GetHTMLListItem(OrdemdeServicoCadastro item)
        {
            string problema = item.DescricaoProblema;
            // Trims long descriptions to 150 characters before encoding, so an encoded entity is
            // never cut in half. Null or empty text is left unchanged.
            if (!string.IsNullOrEmpty(problema) && problema.Length > 150)
            {
                problema = problema.Substring(0, 150);
            }

            // Text values are HTML-encoded, the amount is formatted as pt-BR currency, and the
            // last column shows CANCELADO or ATIVO from the Cancelado flag.
            return $@"
                <tr>
                    <td><h4 class='dataTable-item-title os-clip'>Ordem de serviço N⁰ {item.NumeroOS}</h4><span class='os-clip'><i>{WebUtility.HtmlEncode(item.RazaoSocial)}</i></span></td>
                    <td><span class='os-clip-2'>{WebUtility.HtmlEncode(problema)}</span></td>
                    <td class='text-center'><span class='os-clip'>{WebUtility.HtmlEncode(item.InicioDataStr)}</span></td>
                    <td class='text-center'><span class='os-clip'>{WebUtility.HtmlEncode(item.AgendamentoDataStr)}</span><span class='os-clip'><i>{WebUtility.HtmlEncode(item.Responsavel)}</i></span></td>
                    <td class='text-center'><span class='os-clip'>{WebUtility.HtmlEncode(item.FormaPagamentoDesc)}</span><span class='os-clip'><i>{WebUtility.HtmlEncode(item.ValorTotal.ToString("C", new CultureInfo("pt-BR")))}</i></span></td>
                    <td class='text-center'><div class='status'>{WebUtility.HtmlEncode(item.StatusOrdemDesc)}</div></td>
                    <td class='text-center'><span class='os-clip'><b>{WebUtility.HtmlEncode(item.GeradoEm)}</b></span><span class='os-clip'>{WebUtility.HtmlEncode(item.GeradoPor)}</span></td>
                    <td class='text-center dataTable-item-1'><div class='status'>{(item.Cancelado ? "CANCELADO" : "ATIVO")}</div></td>
                </tr>
            ";
        }

        /// <summary>
        /// Same as the variant below but without the item table, so only the section page is
        /// emitted.
        /// </summary>
        private void GetHTMLDetail()
        {
            AppendDetailPages(BuildDetailPages(false));
        }

        private void GetHTMLDetailWithItensList()
        {
            AppendDetailPages(BuildDetailPages(true));
        }

        /// <summary>
        /// Reads the embedded Detail template and replaces [DETAIL_CONTENT] with the section markup
        /// to form the first page. Item pages, when requested, are appended to or after it. The
        /// resource name must match the embedded resource path, or the stream is null and the
        /// reader throws.
        /// </summary>
        private List<string> BuildDetailPages(bool includeItems)
        {
            var assembly = Assembly.GetExecutingAssembly();
            string root = $"SyriVia.Html.Registers.OrdemdeServico.Detail.html";
            StreamReader dRead = new StreamReader(assembly.GetManifestResourceStream(root));
            string htmlBase = dRead.ReadToEnd();
            string detailContent = DetailPrintHelper.BuildContent(_detailSections, _landscape);
            List<string> pages = new List<string>();
            pages.Add(htmlBase.Replace("[DETAIL_CONTENT]", detailContent));
            if (includeItems)
            {
                AppendItensPages(pages);
            }
            return pages;
        }

        /// <summary>
        /// Wraps each page with GetBodyContent, using its 1-based number and a flag that is true
        /// for every page except the last. An empty list still yields one blank page. [PAGINATOTAL]
        /// is replaced only after the loop because the total is known only then; for 3 pages the
        /// flags are true, true, false and the token becomes "3".
        /// </summary>
        private void AppendDetailPages(List<string> pages)
        {
            pages = pages ?? new List<string>();
            if (pages.Count == 0)
            {
                pages.Add(string.Empty);
            }

            for (int i = 0; i < pages.Count; i++)
            {
                string pagina = (i + 1).ToString(CultureInfo.InvariantCulture);
                _bodyFull += _defaultPrints.GetBodyContent(pages[i], pagina, i < pages.Count - 1);
            }

            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pages.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Splits the item rows into tables. The first chunk is small (4 rows portrait, 6
        /// landscape) because it shares the page with the detail sections; later chunks get 7 or 10
        /// rows. For example, 8 portrait items plus the total row give 9 rows: 4 go onto the detail
        /// page and 5 onto a new page. Each chunk repeats the table header.
        /// </summary>
        private void AppendItensPages(List<string> pages)
        {
            List<string> rows = BuildItensRows();
            int firstPageRows = _landscape ? 6 : 4;
            int continuationPageRows = _landscape ? 10 : 7;
            int index = 0;
            bool firstItensPage = true;

            while (index < rows.Count)
            {
                int pageRows = firstItensPage ? firstPageRows : continuationPageRows;
                // Keeps the loop moving if the first-page count is ever set to zero, which would
                // otherwise produce empty tables forever.
                if (pageRows <= 0)
                {
                    pageRows = continuationPageRows;
                }

                StringBuilder builder = new StringBuilder();
                for (int rowCount = 0; index < rows.Count && rowCount < pageRows; index++, rowCount++)
                {
                    builder.AppendLine(rows[index]);
                }

                string itensSection = BuildItensTableSection(builder.ToString());
                // The first chunk is concatenated onto the detail page; every later chunk becomes
                // a page of its own.
                if (firstItensPage && pages.Count > 0)
                {
                    pages[pages.Count - 1] += itensSection;
                }
                else
                {
                    pages.Add(itensSection);
                }

                firstItensPage = false;
            }
        }

        /// <summary>
        /// Always returns at least two rows: either the item rows or a four-column placeholder,
        /// followed by the total row. The total row is counted when pages are split, so it can land
        /// alone on a continuation page.
        /// </summary>
        private List<string> BuildItensRows()
        {
            List<string> rows = new List<string>();
            List<OrdemdeServicoItens> itens = _listaItens ?? new List<OrdemdeServicoItens>();

            if (itens.Count == 0)
            {
                rows.Add("<tr><td colspan='4' class='text-center'>Nenhum serviço/equipamento cadastrado.</td></tr>");
            }
            else
            {
                foreach (OrdemdeServicoItens item in itens)
                {
                    rows.Add(GetHTMLDetailsItensListItem(item));
                }
            }

            rows.Add(GetHTMLDetailsTotalItensListItem(itens));
            return rows;
        }

        private string BuildItensTableSection(string rowsHtml)
        {
            return string.Format(CultureInfo.InvariantCulture, @"<br /><table><thead><tr><td colspan='4'>Serviços/Equipamentos</td></tr>{0}</thead><tbody>{1}</tbody></table>", GetHTMLDetailsItensListHeader(), rowsHtml);
        }

        private string GetHTMLDetailsItensListHeader()
        {
            return $@"
                <tr>
                    <td>Discriminação</td>
                    <td>Quantidade</td>
                    <td class='text-right'>Valor Unitário</td>
                    <td class='text-right'>Total</td>
                </tr>
            ";
        }

        /// <summary>
        /// Each value goes through Html, so blank text prints "-". Quantities use two pt-BR
        /// decimals, e.g. 1.5 becomes "1,50".
        /// </summary>
        private string GetHTMLDetailsItensListItem(OrdemdeServicoItens item)
        {
            return string.Format(CultureInfo.InvariantCulture, @"
                <tr>
                    <td>{0}</td>
					<td>{1}</td>
					<td class='text-right'>{2}</td>
					<td class='text-right'>{3}</td>
                </tr>
            ", Html(item.Discriminacao), Html(FormatQuantity(item.Quantidade)), Html(FormatMoney(item.ValorUnit)), Html(FormatMoney(item.ValorTotal)));
        }

        /// <summary>
        /// The amount comes from GetValorTotal, not from the list argument, so it matches the
        /// "Valor total" row in the Pagamento section.
        /// </summary>
        private string GetHTMLDetailsTotalItensListItem(List<OrdemdeServicoItens> lista_item)
        {
            return string.Format(CultureInfo.InvariantCulture, @"
                <tr>
                    <td colspan='3' style='text-align:right;'><b>Valor Total:</b></td>
					<td class='text-right'><b>{0}</b></td>
                </tr>
            ", Html(FormatMoney(GetValorTotal())));
        }

        private List<DetailPrintSection> BuildDetailSections()
        {
            List<DetailPrintSection> sections = new List<DetailPrintSection>();
            // A null order is replaced by an empty instance, so the detail sheet still renders
            // with default values.
            OrdemdeServicoCadastro item = _item ?? new OrdemdeServicoCadastro();

            DetailPrintSection dados = DetailPrintHelper.AddSection(sections, "Dados gerais");
            DetailPrintHelper.AddRow(dados, "Número OS", item.NumeroOS.ToString(CultureInfo.InvariantCulture));
            DetailPrintHelper.AddRow(dados, "Cliente", item.RazaoSocial);
            DetailPrintHelper.AddRow(dados, "Situação da OS", item.StatusOrdemDesc);
            DetailPrintHelper.AddRow(dados, "Cancelada", DetailPrintHelper.FormatBool(item.Cancelado));

            DetailPrintSection atendimento = DetailPrintHelper.AddSection(sections, "Atendimento");
            DetailPrintHelper.AddRow(atendimento, "Data de início", FormatDate(item.DataInicio, "dd/MM/yyyy"));
            DetailPrintHelper.AddRow(atendimento, "Previsão de entrega", FormatDate(item.DataEntrega, "dd/MM/yyyy"));
            DetailPrintHelper.AddRow(atendimento, "Agendamento", FormatDate(item.DataAgendamento, "dd/MM/yyyy HH:mm"));
            DetailPrintHelper.AddRow(atendimento, "Responsável", item.Responsavel);
            DetailPrintHelper.AddRow(atendimento, "Descrição do problema", item.DescricaoProblema);

            DetailPrintSection equipamento = DetailPrintHelper.AddSection(sections, "Equipamento");
            DetailPrintHelper.AddRow(equipamento, "Equipamento", item.Equipamento);
            DetailPrintHelper.AddRow(equipamento, "Nº de série", item.NumeroSerie);
            DetailPrintHelper.AddRow(equipamento, "Marca", item.Marca);
            DetailPrintHelper.AddRow(equipamento, "Modelo", item.Modelo);
            DetailPrintHelper.AddRow(equipamento, "Observações", item.Observacao);

            DetailPrintSection pagamento = DetailPrintHelper.AddSection(sections, "Pagamento");
            DetailPrintHelper.AddRow(pagamento, "Forma de pagamento", item.FormaPagamentoDesc);
            DetailPrintHelper.AddRow(pagamento, "Valor total", FormatMoney(GetValorTotal()));
            DetailPrintHelper.AddRow(pagamento, "Quantidade de itens", GetItensCount().ToString(CultureInfo.InvariantCulture));

            // The Cancelamento section exists only for cancelled orders, which also raises the row
            // count used for orientation.
            if (item.Cancelado)
            {
                DetailPrintSection cancelamento = DetailPrintHelper.AddSection(sections, "Cancelamento");
                DetailPrintHelper.AddRow(cancelamento, "Cancelado por", item.Cancelador);
                DetailPrintHelper.AddRow(cancelamento, "Cancelado em", FormatDate(item.DataCancelado, "dd/MM/yyyy HH:mm:ss"));
            }

            DetailPrintSection auditoria = DetailPrintHelper.AddSection(sections, "Auditoria");
            DetailPrintHelper.AddRow(auditoria, "Gerado em", item.GeradoEm);
            DetailPrintHelper.AddRow(auditoria, "Gerado por", item.GeradoPor);

            return sections;
        }

        private bool ShouldUseLandscapeForDetail()
        {
            return CountDetailRows(_detailSections) + GetItensTableRowCount() > DetailPortraitRowLimit;
        }

        private static int CountDetailRows(List<DetailPrintSection> sections)
        {
            if (sections == null)
            {
                return 0;
            }

            int count = 0;
            foreach (DetailPrintSection section in sections)
            {
                // Each section counts as one header line plus its rows.
                count += 1 + section.Rows.Count;
            }
            return count;
        }

        private int GetItensTableRowCount()
        {
            int itensCount = GetItensCount();
            // Two header rows (the title row and the column row), then one row per item or a
            // single placeholder row, then the total row. For 3 items that is 6; with no items it
            // is 4.
            return 2 + (itensCount == 0 ? 1 : itensCount) + 1;
        }

        private int GetItensCount()
        {
            return _listaItens == null ? 0 : _listaItens.Count;
        }

        private static string FormatQuantity(decimal value)
        {
            // Two decimals in pt-BR style, e.g. 1234.5 becomes "1.234,50".
            return value.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
        }

        private static string FormatMoney(decimal value)
        {
            // Currency in pt-BR style, e.g. 1234.5 becomes an R$ amount of 1.234,50.
            return value.ToString("C", CultureInfo.GetCultureInfo("pt-BR"));
        }

        /// <summary>
        /// Reads the DetailSpecific template and fills each bracketed token. Plain values go
        /// through Html (trimmed, encoded, "-" when blank). [LOGOBLOCK], [DETALHES] and
        /// [MOTIVOCHAMADO] get markup that was already built or encoded, and [ANOATUAL] is a bare
        /// year. [GERADOEM] uses the local clock at print time, so two prints of the same order can
        /// differ.
        /// </summary>
        private void GetHTMLDetailWithItensListEspecifica()
        {
            var assembly = Assembly.GetExecutingAssembly();
            string root = $"SyriVia.Html.Registers.OrdemdeServico.DetailSpecific.html";
            StreamReader dRead = new StreamReader(assembly.GetManifestResourceStream(root));
            string htmlBase = dRead.ReadToEnd();

            htmlBase = htmlBase
                .Replace("[LOGOBLOCK]", GetLogoBlock())
                .Replace("[EMPRESARAZASOCIAL]", Html(_empresa.RazaoSocial))
                .Replace("[EMPRESACNPJ]", Html(_empresa.CNPJ))
                .Replace("[EMPRESAENDERECO]", Html(GetEmpresaEndereco()))
                .Replace("[EMPRESATELEFONE]", Html(_empresa.Telefones))
                .Replace("[EMPRESAEMAIL]", Html(_empresa.EmailContato))
                .Replace("[PROTOCOLO]", Html(GetProtocolo()))
                .Replace("[GERADOEM]", Html(System.DateTime.Now.ToString("dd/MM/yyyy HH:mm")))
                .Replace("[NUMEROOS]", Html(_item.NumeroOS.ToString()))
                .Replace("[DATAABERTURA]", Html(FormatDate(_item.DataInicio, "dd/MM/yyyy HH:mm")))
                .Replace("[NOMEIMPRESSAO]", Html(_titulo))
                .Replace("[RESPONSAVEL]", Html(_item.Responsavel))
                .Replace("[MOTIVOCHAMADO]", HtmlMultiline(_item.DescricaoProblema))
                .Replace("[TIPOCHAMADO]", Html("Serviço"))
                .Replace("[STATUSCHAMADO]", Html(GetStatusChamado()))
                .Replace("[PRIORIDADE]", Html("-"))
                .Replace("[DATAVISITA]", Html(_item.AgendamentoDataStr))
                .Replace("[SOLUCAOADOTADA]", Html(GetSolucaoAdotada()))
                .Replace("[VALORTOTAL]", Html(GetValorTotal().ToString("C", new CultureInfo("pt-BR"))))
                .Replace("[DETALHES]", GetDetalhesAtendimento())
                .Replace("[CLIENTE]", Html(_pessoa.RazaoSocial))
                .Replace("[DOCUMENTO]", Html(_pessoa.CNPJCPF))
                .Replace("[ENDERECOCLIENTE]", Html(GetEnderecoCliente()))
                .Replace("[CEPCLIENTE]", Html(_pessoa.CEP))
                .Replace("[CIDADECLIENTE]", Html(GetCidadeUFCliente()))
                .Replace("[NOMECONTATO]", Html(GetNomeContato()))
                .Replace("[CONTATOCLIENTE]", Html(GetContatoCliente()))
                .Replace("[DESCRICAOSISTEMA]", Html(Utils.DescricaoSistema))
                .Replace("[SITE]", Html(Utils.pathSite))
                .Replace("[NOMESISTEMA]", Html(Utils.NomeSistema))
                .Replace("[ANOATUAL]", System.DateTime.Today.Year.ToString());

            _bodyFull = htmlBase;
        }

        private static string Html(string valor)
        {
            // Blank or whitespace-only text becomes "-"; anything else is trimmed and then
            // encoded.
            if (string.IsNullOrWhiteSpace(valor))
            {
                return "-";
            }

            return WebUtility.HtmlEncode(valor.Trim());
        }

        private static string HtmlMultiline(string valor)
        {
            // Encoding runs first so the inserted <br /> tags are not escaped. \r\n is replaced
            // before \n so a Windows line end gives one break and no stray \r; "a\r\nb" becomes
            // "a<br />b".
            return Html(valor).Replace("\r\n", "<br />").Replace("\n", "<br />");
        }

        private static bool HasValue(string valor)
        {
            return !string.IsNullOrWhiteSpace(valor);
        }

        /// <summary>
        /// Skips null and blank values, trims the rest and joins them, so no doubled separators
        /// appear; (", ", "Rua X", "", " Centro ") gives "Rua X, Centro". If every value is blank
        /// the result is an empty string.
        /// </summary>
        private static string JoinNonEmpty(string separador, params string[] valores)
        {
            List<string> itens = new List<string>();
            foreach (string valor in valores)
            {
                if (HasValue(valor))
                {
                    itens.Add(valor.Trim());
                }
            }

            return string.Join(separador, itens);
        }

        /// <summary>
        /// A missing date prints "-". The "/" and ":" in the format are culture-sensitive, so the
        /// current culture decides the separators.
        /// </summary>
        private static string FormatDate(System.DateTime? data, string formato)
        {
            return data.HasValue ? data.Value.ToString(formato) : "-";
        }

        /// <summary>
        /// Uses the logo source as an img tag when one is set. Otherwise it shows the first letter
        /// of the trade name, or of the corporate name if the trade name is blank, in upper case ("
        /// acme" gives "A"). If both names are blank it shows "S".
        /// </summary>
        private string GetLogoBlock()
        {
            if (HasValue(_logoPrints))
            {
                return string.Format("<img src=\"{0}\" alt=\"Logo\" />", WebUtility.HtmlEncode(_logoPrints));
            }

            string nome = HasValue(_empresa.NomeFantasia) ? _empresa.NomeFantasia : _empresa.RazaoSocial;
            string letra = HasValue(nome) ? nome.Trim().Substring(0, 1).ToUpperInvariant() : "S";
            return string.Format("<div class=\"os-logo-fallback\">{0}</div>", Html(letra));
        }

        /// <summary>
        /// Protocol code: "CH" plus the registration timestamp when DataCadastro is set; otherwise
        /// "CH" plus the start date and the order number padded to six digits (order 42 becomes
        /// 000042); otherwise "OS" plus the bare number.
        /// </summary>
        private string GetProtocolo()
        {
            if (_item.DataCadastro != System.DateTime.MinValue)
            {
                return "CH" + _item.DataCadastro.ToString("yyyyMMddHHmmss");
            }
            if (_item.DataInicio.HasValue)
            {
                return "CH" + _item.DataInicio.Value.ToString("yyyyMMdd") + _item.NumeroOS.ToString("D6");
            }

            return "OS" + _item.NumeroOS.ToString();
        }

        /// <summary>
        /// Nested joins leave out blank parts. Street "Rua A", number "10", district "Centro", city
        /// "Cidade", UF "SP" and a blank CEP give "Rua A, Nº 10, Centro - Cidade - SP".
        /// </summary>
        private string GetEmpresaEndereco()
        {
            string localidade = JoinNonEmpty(", ", _empresa.Logradouro, HasValue(_empresa.Numero) ? "Nº " + _empresa.Numero : "");
            string cidadeUf = JoinNonEmpty(" - ", _empresa.NomeMunicipio, _empresa.UF);
            string cep = HasValue(_empresa.CEP) ? "CEP: " + _empresa.CEP : "";
            return JoinNonEmpty(" - ", JoinNonEmpty(", ", localidade, _empresa.Bairro), cidadeUf, cep);
        }

        /// <summary>
        /// Street, number and district joined by commas, with the complement added after " - " when
        /// present.
        /// </summary>
        private string GetEnderecoCliente()
        {
            string localidade = JoinNonEmpty(", ", _pessoa.Logradouro, HasValue(_pessoa.Numero) ? "Nº " + _pessoa.Numero : "");
            return JoinNonEmpty(" - ", JoinNonEmpty(", ", localidade, _pessoa.Bairro), _pessoa.Complemento);
        }

        private string GetCidadeUFCliente()
        {
            return JoinNonEmpty(" / ", _pessoa.Municipio, _pessoa.UF);
        }

        private string GetContatoCliente()
        {
            return JoinNonEmpty(" / ", _pessoa.Telefones, _pessoa.Email);
        }

        private string GetNomeContato()
        {
            // Falls back to the client's corporate name when no contact name is set.
            return HasValue(_pessoa.NomeContato) ? _pessoa.NomeContato : _pessoa.RazaoSocial;
        }

        private string GetStatusChamado()
        {
            // Cancellation overrides the status code. Codes outside 1 to 4 print as "Orçamento
            // pendente", the same as code 1.
            if (_item.Cancelado)
            {
                return "Cancelado";
            }

            switch (_item.StatusOrdem)
            {
                case 1:
                    return "Orçamento pendente";
                case 2:
                    return "Serviço pendente";
                case 3:
                    return "Em andamento";
                case 4:
                    return "Concluído";
                default:
                    return "Orçamento pendente";
            }
        }

        private string GetSolucaoAdotada()
        {
            if (_item.Cancelado)
            {
                return "Cancelado";
            }

            // A completed order (code 4) prints "Finalizado" here instead of "Concluído"; other
            // codes reuse the status text.
            return _item.StatusOrdem == 4 ? "Finalizado" : GetStatusChamado();
        }

        /// <summary>
        /// Sums the item totals. If that sum is not positive, for example with no items, it uses
        /// the order's own ValorTotal, or 0 when there is no order. Items of 100 and 50 give 150;
        /// no items and an order total of 80 give 80.
        /// </summary>
        private decimal GetValorTotal()
        {
            decimal total = 0;
            if (_listaItens != null)
            {
                foreach (OrdemdeServicoItens itemServico in _listaItens)
                {
                    total += itemServico.ValorTotal;
                }
            }

            return total > 0 ? total : (_item == null ? 0 : _item.ValorTotal);
        }

        /// <summary>
        /// Builds up to three blocks, each already encoded: the observations with line breaks kept,
        /// an equipment line, and the services summary. They are joined with &lt;br /&gt;, and "-"
        /// is returned when all three are empty.
        /// </summary>
        private string GetDetalhesAtendimento()
        {
            List<string> partes = new List<string>();

            if (HasValue(_item.Observacao))
            {
                partes.Add(HtmlMultiline(_item.Observacao));
            }

            string equipamento = JoinNonEmpty(" / ", _item.Equipamento, _item.Marca, _item.Modelo, _item.NumeroSerie);
            if (HasValue(equipamento))
            {
                partes.Add("<b>Equipamento:</b> " + Html(equipamento));
            }

            string servicos = GetServicosResumo();
            if (HasValue(servicos))
            {
                partes.Add("<b>Serviços:</b><br />" + servicos);
            }

            return partes.Count > 0 ? string.Join("<br />", partes) : "-";
        }

        /// <summary>
        /// One line per item in the form "description - quantity x unit = total", using the items'
        /// own preformatted _Str values rather than FormatMoney. Returns an empty string when there
        /// are no items, so the "Serviços" heading is left out.
        /// </summary>
        private string GetServicosResumo()
        {
            if (_listaItens == null || _listaItens.Count == 0)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();
            foreach (OrdemdeServicoItens item in _listaItens)
            {
                if (sb.Length > 0)
                {
                    sb.Append("<br />");
                }

                sb.Append(Html(item.Discriminacao));
                sb.Append(" - ");
                sb.Append(Html(item.Quantidade_Str));
                sb.Append(" x ");
                sb.Append(Html(item.ValorUnit_Str));
                sb.Append(" = ");
                sb.Append(Html(item.ValorTotal_Str));
            }

            return sb.ToString();
        }
    }
}
