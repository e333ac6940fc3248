/*
 * Produces the printable NATOP report through DefaultPrints, either as a paginated list or as a
 * single-record detail sheet. The list constructor streams one table per page from GetHTMLList
 * into GetListPDF, together with a ceiling-divided page count, and produces only a PDF. The detail
 * constructor first builds the field sections from the record. GetHTMLDetail then combines those
 * sections with a summary panel through DetailPrintHelper into the single [DETAIL_CONTENT]
 * placeholder of an embedded template, and DefaultPrints turns that page into HTML and PDF. List
 * cells and the detail panel both read the CFOP code and text out of the NaturezaOperacao string
 * through SplitCfop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyncNFe_PDF;

namespace SyriVia.Classes.Funcoes.Prints.Registers
{
    public class NATOP
    {
        private int _totalPorPagina;
        private List<SyriVia.Classes.AcessoDados.Cadastros.NATOP> _lista;
        private SyriVia.Classes.AcessoDados.Cadastros.NATOP _item;
        private SyriVia.Classes.AcessoDados.Cadastros.Empresas _empresa;
        private DefaultPrints _defaultPrints;
        private bool _landscape;
        public byte[] PDF;

        private string _logoPrints = "";
        /// <summary>
        /// Filled by the detail constructor before GetHTMLDetail reads it; it stays empty in list
        /// mode.
        /// </summary>
        private List<DetailPrintSection> _detailSections = new List<DetailPrintSection>();

        private string _bodyFull = "";
        private string _titulo = "";
        public string HTML = "";

        /// <summary>
        /// Rows per page are 10 in landscape and 15 in portrait. The page count is a ceiling
        /// division floored at 1, so 31 portrait rows give (31 + 14) / 15 = 3 pages, and an empty
        /// list gives 1.
        /// </summary>
        public NATOP(List<SyriVia.Classes.AcessoDados.Cadastros.NATOP> lista, SyriVia.Classes.AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints, Action<int, int, string> progress = null)
        {
            _landscape = landscape;
            _totalPorPagina = _landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem das NATOPs Modelo 55";
            _logoPrints = logoPrints;

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();

            var listTotalPages = Math.Max(1, ((_lista.Count + _totalPorPagina - 1) / _totalPorPagina));
            // Pages are produced only as GetListPDF enumerates the iterator, so the per-row
            // cancellation check runs inside this call.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), listTotalPages, progress, null);
        }

        public NATOP(SyriVia.Classes.AcessoDados.Cadastros.NATOP item, SyriVia.Classes.AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints)
        {
            _item = item;
            _empresa = empresa;
            _titulo = "Dados da NATOP Modelo 55";
            _logoPrints = logoPrints;
            // Sections depend only on _item, so they are built before DefaultPrints exists. They
            // must be in place before GetHTMLDetail runs.
            _detailSections = BuildDetailSections();
            // The detail sheet is laid out in portrait.
            _landscape = false;
            _totalPorPagina = _landscape ? 10 : 15;

            // A count of 1 is passed because only one record is printed. GetBody runs before the
            // body is built and GetStruct after it, and then GetHTML and GetPDF read the result.
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();

            GetHTMLDetail();

            _defaultPrints.GetStruct(_bodyFull);

            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// Buffers rows and yields one table for each full page. A page is flagged as followed by
        /// more only while rows remain. Leftover rows form an unflagged last page, and an empty
        /// list yields one blank page. With 20 portrait rows, page 1 holds 15 rows and is flagged,
        /// and page 2 holds the other 5.
        /// </summary>
        private IEnumerable<string> GetHTMLList(Action<int, int, string> progress = null)
        {
            int i = 0;
            int countReal = 0;
            int pagina = 1;
            StringBuilder htmlList = new StringBuilder();

            foreach (var item in _lista)
            {
                PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();

                htmlList.AppendLine(GetHTMLListItem(item));
                i++;
                countReal++;

                if (i == _totalPorPagina)
                {
                    // Full-page tables carry a pagina-N class; the trailing partial table below
                    // has none.
                    string tabelaHTML = String.Format(@"<table class='pagina-" + pagina.ToString() + @"'>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", GetHTMLListHeader(), htmlList.ToString());

                    yield return _defaultPrints.GetListPageContent(tabelaHTML, pagina.ToString(), (countReal < _lista.Count));

                    // The counter advances only when more rows follow, so the next yielded page
                    // uses the new number.
                    pagina = countReal < _lista.Count ? pagina += 1 : pagina;

                    htmlList = new StringBuilder();
                    i = 0;
                }
            }

            if (!string.IsNullOrEmpty(htmlList.ToString()))
            {
                string tabelaHTML = String.Format(@"<table>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>", GetHTMLListHeader(), htmlList.ToString());

                yield return _defaultPrints.GetListPageContent(tabelaHTML, pagina.ToString(), false);
            }

            if (_lista.Count == 0)
            {
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        private string GetHTMLListHeader()
        {
            // Eight columns, matching in order the eight cells of GetHTMLListItem.
            return @"
                <tr>
                    <td class='text-center' style='width: 60px;'>Cód.</td>
                    <td>Natureza de Operação</td>
                    <td class='text-center' style='width: 95px;'>CST ICMS</td>
                    <td class='text-center' style='width: 85px;'>CST IPI</td>
                    <td class='text-center' style='width: 85px;'>CST PIS</td>
                    <td class='text-center' style='width: 100px;'>CST COFINS</td>
                    <td class='text-center' style='width: 150px;'>Gerado</td>
                    <td class='text-center' style='width: 110px;'>Status</td>
                </tr>
            ";
        }

        private string GetHTMLListItem(SyriVia.Classes.AcessoDados.Cadastros.NATOP item)
        {
            // Codes and names are HTML-encoded. The registration date is formatted day-first with
            // 24-hour time and shown above GeradoPor in the Gerado cell.
            return String.Format(@"
                <tr>
                    <td class='text-center'><span class='cell-codigo'>{0}</span></td>
                    <td>{1}</td>
                    <td class='text-center'><span class='cell-forte'>{2}</span></td>
                    <td class='text-center'>{3}</td>
                    <td class='text-center'><span class='cell-forte'>{4}</span></td>
                    <td class='text-center'><span class='cell-forte'>{5}</span></td>
                    <td class='text-center'><span class='cell-forte'>{6}</span><span class='cell-sub'>{7}</span></td>
                    <td class='text-center'><div class='status'>{8}</div></td>
                </tr>
            ",
            Encode(item.Codigo),
            GetNaturezaOperacaoListDisplay(item),
            Encode(item.ICMS_CST),
            GetIPIListDisplay(item),
            Encode(item.PIS_CST),
            Encode(item.COFINS_CST),
            item.DataCadastro.ToString("dd/MM/yyyy HH:mm"),
            Encode(item.GeradoPor),
            item.Ativo ? "Ativo" : "Desativado");
        }

        private static string Encode(string value)
        {
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }

        private static string GetNaturezaOperacaoListDisplay(SyriVia.Classes.AcessoDados.Cadastros.NATOP item)
        {
            // A null record or null text falls back to an empty string. When SplitCfop separates a
            // code, the code is shown as a chip followed by the description; otherwise the whole
            // text is shown as the title.
            var naturezaOperacao = item?.NaturezaOperacao ?? string.Empty;
            if (!DetailPrintHelper.SplitCfop(naturezaOperacao, out var cfopCodigo, out var descricao))
            {
                return "<span class='dataTable-item-title'>" + Encode(naturezaOperacao) + "</span>";
            }

            return "<span class='cell-chip'>" + Encode(cfopCodigo) + "</span> <span class='dataTable-item-title'>" + Encode(descricao) + "</span>";
        }

        private string GetIPIListDisplay(SyriVia.Classes.AcessoDados.Cadastros.NATOP item)
        {
            // Shows the IPI CST only when the record is subject to IPI and the CST is not blank.
            // Every other case, including a null record, prints Sem IPI.
            if (item != null && item.IPI_Sujeito && !string.IsNullOrWhiteSpace(item.IPI_CST))
            {
                return "<span class='cell-forte'>" + Encode(item.IPI_CST) + "</span>";
            }

            return "<span class='cell-sub'>Sem IPI</span>";
        }

        private void GetHTMLDetail()
        {
            // The template carries only [DETAIL_CONTENT], which DetailPrintHelper fills from the
            // panel and the sections. The single page number also fills [PAGINATOTAL].
            StreamReader isBody = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(String.Format("SyriVia.Html.Registers.NATOP.Detail.html")));
            string bodyContent = isBody.ReadToEnd();
            bodyContent = bodyContent.Replace("[DETAIL_CONTENT]", DetailPrintHelper.BuildPanelContent(BuildDetailPanel(), _detailSections));

            int pagina = 1;
            _bodyFull += _defaultPrints.GetBodyContent(bodyContent, pagina.ToString(), false);
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
        }

        private DetailPrintPanel BuildDetailPanel()
        {
            // A null record is replaced by a blank one so the panel still renders. The title names
            // the CFOP code when the natureza text splits and the NATOP code otherwise. The note
            // adds the author only when GeradoPor has a value.
            var item = _item ?? new SyriVia.Classes.AcessoDados.Cadastros.NATOP();
            var isCfop = DetailPrintHelper.SplitCfop(item.NaturezaOperacao ?? string.Empty, out var cfopCodigo, out var naturezaTexto);

            return new DetailPrintPanel
            {
                Title = isCfop ? "CFOP " + cfopCodigo : "NATOP " + item.Codigo,
                Summary = "Código " + item.Codigo + " · " + naturezaTexto,
                Status = item.Ativo ? "Ativo" : "Desativado",
                Note = "Cadastrado em " + item.DataCadastro.ToString("dd/MM/yyyy HH:mm") + (DetailPrintHelper.HasValue(item.GeradoPor) ? " por " + item.GeradoPor : string.Empty)
            };
        }

        private List<DetailPrintSection> BuildDetailSections()
        {
            var sections = new List<DetailPrintSection>();
            var item = _item ?? new SyriVia.Classes.AcessoDados.Cadastros.NATOP();
            // Optional rows depend on these flags. The benefit-code row appears only when that
            // code has a value, and the RTC rows appear when either the IBS/CBS CST or cClassTrib
            // is filled.
            var hasBeneficio = DetailPrintHelper.HasValue(item.Codigo_Beneficio);
            var hasIbsCbs = DetailPrintHelper.HasValue(item.IBSCBS_CST) || DetailPrintHelper.HasValue(item.IBSCBS_ClassTrib);

            // Sections are appended in print order, each with a title, a key and a subtitle, and
            // rows are then added to the value AddSection returns.
            var dadosGerais = DetailPrintHelper.AddSection(sections, "Dados gerais", "geral", "Identificação e situação da NATOP.");
            DetailPrintHelper.AddRow(dadosGerais, "Status", item.Ativo ? "Ativa" : "Desativada");
            DetailPrintHelper.AddRow(dadosGerais, "Código", item.Codigo);
            DetailPrintHelper.AddRow(dadosGerais, "Natureza de Operação", item.NaturezaOperacao);

            var icms = DetailPrintHelper.AddSection(sections, "ICMS", "icms", "Tributação do ICMS e benefício fiscal.");
            DetailPrintHelper.AddRow(icms, "CST de ICMS", item.ICMS_CST_Descricao);
            DetailPrintHelper.AddRow(icms, "Possui Código Benefício Fiscal", DetailPrintHelper.FormatBool(hasBeneficio));
            if (hasBeneficio)
            {
                DetailPrintHelper.AddRow(icms, "Código Benefício Fiscal", item.Codigo_Beneficio);
            }
            DetailPrintHelper.AddRow(icms, "Possui cálculo interestadual", DetailPrintHelper.FormatBool(item.ICMS_Calc_INTerestadualPossui));
            // The yes/no interstate row above is always printed; the automatic interstate row
            // follows only when interstate calculation is enabled.
            if (item.ICMS_Calc_INTerestadualPossui)
            {
                DetailPrintHelper.AddRow(icms, "ICMS automático para operações interestaduais", DetailPrintHelper.FormatBool(item.ICMS_Calc_INTerestadual));
            }

            var ipi = DetailPrintHelper.AddSection(sections, "IPI", "ipi", "Incidência e enquadramento do IPI.");
            DetailPrintHelper.AddRow(ipi, "Possui IPI", DetailPrintHelper.FormatBool(item.IPI_Sujeito));
            // The CST description and enquadramento rows follow only for records subject to IPI.
            if (item.IPI_Sujeito)
            {
                DetailPrintHelper.AddRow(ipi, "CST de IPI", item.IPI_CST_Descricao);
                DetailPrintHelper.AddRow(ipi, "Enquadramento do IPI", item.IPI_CodEnquadramento);
            }

            var piscofins = DetailPrintHelper.AddSection(sections, "PIS/COFINS", "pis", "Tributação de PIS e COFINS aplicada às notas.");
            DetailPrintHelper.AddRow(piscofins, "CST de PIS", item.PIS_CST_Descricao);
            DetailPrintHelper.AddRow(piscofins, "CST de COFINS", item.COFINS_CST_Descricao);

            var rtc = DetailPrintHelper.AddSection(sections, "RTC (IBS/CBS)", "rtc", "Reforma tributária do consumo.");
            DetailPrintHelper.AddRow(rtc, "Deseja preencher campos da RTC", DetailPrintHelper.FormatBool(hasIbsCbs));
            if (hasIbsCbs)
            {
                DetailPrintHelper.AddRow(rtc, "CST IBS/CBS", item.IBSCBS_CST);
                DetailPrintHelper.AddRow(rtc, "Classificação Tributária (cClassTrib)", item.IBSCBS_ClassTrib);
            }

            return sections;
        }

    }
}
