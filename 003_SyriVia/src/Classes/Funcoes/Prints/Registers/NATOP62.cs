/*
 * Builds printable reports for NATOP model 62 records: a paginated listing of many records, or a
 * one-page detail sheet for a single record. Both constructors create a DefaultPrints and call
 * GetBody before any page content is asked for. The list path passes GetHTMLList, an iterator that
 * yields one page at a time, to GetListPDF along with a page count worked out beforehand. The
 * detail path builds the sections, fills an embedded HTML template, hands the body to GetStruct,
 * and only then reads HTML and PDF. Records flagged NFComSVA show fixed SVA text instead of
 * nature/CFOP and ICMS data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace SyriVia.Classes.Funcoes.Prints.Registers
{
    /// <summary>
    /// Each instance does all its work in the constructor and leaves the result in the public PDF
    /// and HTML fields.
    /// </summary>
    public class NATOP62
    {
        private const string NatopSvaTitulo = "NATOP SVA";
        private const string NatopSvaNaturezaComplemento = "Sem Natureza/CFOP";
        private const string NatopSvaIcmsComplemento = "Sem ICMS";

        /// <summary>
        /// Number of rows per listing page; the list constructor sets 10 for landscape and 15 for
        /// portrait.
        /// </summary>
        private int _totalPorPagina = 0;
        private List<AcessoDados.Cadastros.NATOP62> _lista;
        private AcessoDados.Cadastros.NATOP62 _item;
        private AcessoDados.Cadastros.Empresas _empresa;
        private DefaultPrints _defaultPrints;
        private bool _landscape;

        public byte[] PDF;

        private string _logoPrints = "";
        private List<DetailPrintSection> _detailSections = new List<DetailPrintSection>();
        private string _bodyFull = "";
        private string _titulo = "";
        /// <summary>
        /// Only the detail constructor fills this; after the list constructor it stays an empty
        /// string.
        /// </summary>
        public string HTML = "";

        /// <summary>
        /// Lista de NATOPs
        /// </summary>
        /// <param name="lista"></param>
        /// <param name="landscape"></param>
        public NATOP62(List<AcessoDados.Cadastros.NATOP62> lista, AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints, Action<int, int, string> progress = null)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;
            _titulo = "Listagem das NATOPs Modelo 62";
            _logoPrints = logoPrints;
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();

            // The page count is a ceiling division with a minimum of 1. For example, 23 items in
            // portrait give (23 + 14) / 15 = 2 pages. An empty list gives 0, which Math.Max raises
            // to 1, matching the single empty page that GetHTMLList yields for that case.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina), progress, null);
        }

        /// <summary>
        /// Item Individual
        /// </summary>
        /// <param name="item"></param>
        public NATOP62(AcessoDados.Cadastros.NATOP62 item, AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints)
        {
            _item = item;
            _empresa = empresa;
            _titulo = "Dados da NATOP Modelo 62";
            _logoPrints = logoPrints;
            // Sections are built first because GetHTMLDetail reads _detailSections when it fills
            // the template.
            _detailSections = BuildDetailSections();

            // The detail sheet is always portrait, whatever landscape value was passed in.
            _landscape = false;
            _totalPorPagina = 15;

            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();

            GetHTMLDetail();

            // GetStruct must receive the finished body before GetHTML and GetPDF are called, since
            // both read what it assembled.
            _defaultPrints.GetStruct(_bodyFull);

            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        private IEnumerable<string> GetHTMLList(Action<int, int, string> progress = null)
        {
            int count = 0, countReal = 0, pagina = 1;

            StringBuilder corpo = new StringBuilder();
            foreach (var item in _lista)
            {
                // Checked before every row, so a cancellation on the ambient render scope stops
                // generation between rows with an OperationCanceledException.
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                corpo.AppendLine(GetHTMLListItem(item));

                count++;
                countReal++;

                // A full page is flushed here. Its table carries a pagina-N class, which the
                // trailing partial page below does not get.
                if (count == _totalPorPagina)
                {
                    string tabela = @$"<table class='pagina-{pagina}'>
                            <thead>{GetHTMLListHeader()}</thead>
                            <tbody>{corpo.ToString()}</tbody>
                    </table>";

                    // The last argument is true only while rows remain. With 30 items and 15 per
                    // page, page 1 passes true and page 2 passes false.
                    yield return _defaultPrints.GetListPageContent(tabela, pagina.ToString(), countReal < _lista.Count);

                    // The page number advances only when more rows follow. This way a partial or
                    // empty trailing page reuses the correct number, and a list that exactly fills
                    // its pages produces no extra page.
                    pagina = countReal < _lista.Count ? pagina + 1 : pagina;
                    corpo = new StringBuilder();
                    count = 0;
                }
            }

            // Emits the leftover rows that did not fill a whole page, always marked as the final
            // page.
            if (!string.IsNullOrEmpty(corpo.ToString()))
            {
                string tabela = @$"<table>
                            <thead>{GetHTMLListHeader()}</thead>
                            <tbody>{corpo.ToString()}</tbody>
                    </table>";

                yield return _defaultPrints.GetListPageContent(tabela, pagina.ToString(), false);
            }

            // An empty list still yields one page with no table, so the PDF has a first page.
            if (_lista.Count == 0)
            {
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        private string GetHTMLListHeader()
        {
            return @"
                <tr>
                    <td class='text-center' style='width: 60px;'>Cód.</td>
                    <td>Natureza de Operação</td>
                    <td class='text-center' style='width: 95px;'>CST ICMS</td>
                    <td class='text-center' style='width: 85px;'>CST PIS</td>
                    <td class='text-center' style='width: 100px;'>CST COFINS</td>
                    <td class='text-center' style='width: 150px;'>Gerado</td>
                    <td class='text-center' style='width: 110px;'>Status</td>
                </tr>
            ";
        }

        private string GetHTMLListItem(AcessoDados.Cadastros.NATOP62 item)
        {
            return $@"
                <tr>
                    <td class='text-center'><span class='cell-codigo'>{Encode(item.Codigo)}</span></td>
                    <td>{GetNaturezaOperacaoListDisplay(item)}</td>
                    <td class='text-center'>{GetICMSListDisplay(item)}</td>
                    <td class='text-center'><span class='cell-forte'>{Encode(item.PIS_CST)}</span></td>
                    <td class='text-center'><span class='cell-forte'>{Encode(item.COFINS_CST)}</span></td>
                    <td class='text-center'><span class='cell-forte'>{item.DataCadastro:dd/MM/yyyy HH:mm}</span><span class='cell-sub'>{Encode(item.GeradoPor)}</span></td>
                    <td class='text-center'><div class='status'>{(item.Ativo ? "Ativo" : "Desativado")}</div></td>
                </tr>
            ";
        }

        /// <summary>
        /// A null value is encoded as an empty string rather than rendered as missing text.
        /// </summary>
        private static string Encode(string value)
        {
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }

        private void GetHTMLDetail()
        {
            // Reads the detail template from a resource embedded in the executing assembly.
            string corpo = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream($"SyriVia.Html.Registers.NATOP62.Detail.html")).ReadToEnd();
            // The [DETAIL_CONTENT] placeholder receives the summary panel followed by the sections
            // built in the constructor.
            corpo = corpo.Replace("[DETAIL_CONTENT]", DetailPrintHelper.BuildPanelContent(BuildDetailPanel(), _detailSections));

            int paginaCount = 1;
            _bodyFull += _defaultPrints.GetBodyContent(corpo, paginaCount.ToString(), false);

            // The detail sheet is a single page, so the total-pages placeholder becomes 1.
            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", paginaCount.ToString());
        }

        private DetailPrintPanel BuildDetailPanel()
        {
            // A null item falls back to a new empty instance, so every field renders with its
            // default value instead of throwing.
            AcessoDados.Cadastros.NATOP62 item = _item ?? new AcessoDados.Cadastros.NATOP62();
            // SplitCfop reports whether the nature text could be split into a CFOP code and a
            // description. The CFOP is used in the title below.
            bool possuiCfop = DetailPrintHelper.SplitCfop(item.NaturezaOperacao ?? string.Empty, out string cfop, out string descricaoCfop);
            DetailPrintPanel panel = new DetailPrintPanel
            {
                Status = item.Ativo ? "Ativo" : "Desativado",
                Note = $"Cadastrado em {item.DataCadastro:dd/MM/yyyy HH:mm}" + (DetailPrintHelper.HasValue(item.GeradoPor) ? $" por {item.GeradoPor}" : string.Empty)
            };

            if (item.NFComSVA)
            {
                panel.Title = NatopSvaTitulo;
                panel.Summary = $"Código {item.Codigo} · NFCom de SVA, sem natureza de operação e sem ICMS.";
            }
            else
            {
                // When the split succeeds the title reads "CFOP " plus the code; otherwise it
                // reads "NATOP " plus the record code.
                panel.Title = possuiCfop ? "CFOP " + cfop : "NATOP " + item.Codigo;
                panel.Summary = $"Código {item.Codigo} · {descricaoCfop}";
            }

            return panel;
        }

        private List<DetailPrintSection> BuildDetailSections()
        {
            List<DetailPrintSection> sections = new List<DetailPrintSection>();
            AcessoDados.Cadastros.NATOP62 item = _item ?? new AcessoDados.Cadastros.NATOP62();
            // The benefit-code and RTC rows appear only when these flags show that the related
            // fields hold values.
            bool possuiBeneficio = DetailPrintHelper.HasValue(item.Codigo_Beneficio);
            bool possuiRtc = DetailPrintHelper.HasValue(item.IBSCBS_CST) || DetailPrintHelper.HasValue(item.IBSCBS_ClassTrib);

            DetailPrintSection geral = DetailPrintHelper.AddSection(sections, "Dados gerais", "geral", "Identificação e situação da NATOP.");
            DetailPrintHelper.AddRow(geral, "Status", item.Ativo ? "Ativa" : "Desativada");
            DetailPrintHelper.AddRow(geral, "Código", item.Codigo);
            DetailPrintHelper.AddRow(geral, "NFCom de SVA", DetailPrintHelper.FormatBool(item.NFComSVA));
            // SVA records show a fixed complement here instead of their stored nature text.
            DetailPrintHelper.AddRow(geral, "Natureza de Operação", item.NFComSVA ? NatopSvaNaturezaComplemento : item.NaturezaOperacao);

            // SVA records get no ICMS section at all, so the section order becomes general,
            // PIS/COFINS, RTC.
            if (!item.NFComSVA)
            {
                DetailPrintSection icms = DetailPrintHelper.AddSection(sections, "ICMS", "icms", "Tributação do ICMS e benefício fiscal.");
                DetailPrintHelper.AddRow(icms, "CST de ICMS", item.ICMS_CST_Descricao);
                DetailPrintHelper.AddRow(icms, "Possui Código Benefício Fiscal", DetailPrintHelper.FormatBool(possuiBeneficio));
                if (possuiBeneficio)
                {
                    DetailPrintHelper.AddRow(icms, "Código Benefício Fiscal", item.Codigo_Beneficio);
                }
                DetailPrintHelper.AddRow(icms, "Possui cálculo interestadual", DetailPrintHelper.FormatBool(item.ICMS_Calc_INTerestadualPossui));
                // The automatic-interstate row is shown only when the record says it has
                // interstate calculation.
                if (item.ICMS_Calc_INTerestadualPossui)
                {
                    DetailPrintHelper.AddRow(icms, "ICMS automático para operações interestaduais", DetailPrintHelper.FormatBool(item.ICMS_Calc_INTerestadual));
                }
            }

            DetailPrintSection pisCofins = DetailPrintHelper.AddSection(sections, "PIS/COFINS", "pis", "Tributação de PIS e COFINS aplicada às notas.");
            DetailPrintHelper.AddRow(pisCofins, "CST de PIS", item.PIS_CST_Descricao);
            DetailPrintHelper.AddRow(pisCofins, "CST de COFINS", item.COFINS_CST_Descricao);

            // The RTC section is always added. Its CST and cClassTrib rows appear only when at
            // least one of the two fields has a value.
            DetailPrintSection rtc = DetailPrintHelper.AddSection(sections, "RTC (IBS/CBS)", "rtc", "Reforma tributária do consumo.");
            DetailPrintHelper.AddRow(rtc, "Possui dados RTC", DetailPrintHelper.FormatBool(possuiRtc));
            if (possuiRtc)
            {
                DetailPrintHelper.AddRow(rtc, "CST IBS/CBS", item.IBSCBS_CST);
                DetailPrintHelper.AddRow(rtc, "Classificação Tributária (cClassTrib)", item.IBSCBS_ClassTrib);
            }

            return sections;
        }

        private string GetNaturezaOperacaoListDisplay(AcessoDados.Cadastros.NATOP62 item)
        {
            // The null-conditional operator lets a null item fall through to the non-SVA path. The
            // SVA branch returns fixed markup with nothing encoded.
            if (item?.NFComSVA == true)
            {
                return "<span class='cell-chip'>SVA</span> <span class='dataTable-item-title'>NATOP SVA</span><span class='cell-sub'>Sem Natureza/CFOP</span>";
            }

            string natureza = item?.NaturezaOperacao ?? string.Empty;
            // If no CFOP can be split out, the whole nature text is encoded and shown as the title
            // with no chip.
            if (!DetailPrintHelper.SplitCfop(natureza, out string cfop, out string descricao))
            {
                return "<span class='dataTable-item-title'>" + Encode(natureza) + "</span>";
            }

            return "<span class='cell-chip'>" + Encode(cfop) + "</span> <span class='dataTable-item-title'>" + Encode(descricao) + "</span>";
        }

        /// <summary>
        /// Returns plain text for the detail view; the SVA case uses a small markup fragment.
        /// </summary>
        private string GetNaturezaOperacaoDetailDisplay(AcessoDados.Cadastros.NATOP62 item)
        {
            if (item?.NFComSVA == true)
            {
                return "NATOP SVA<br /><small>Sem Natureza/CFOP</small>";
            }

            return item?.NaturezaOperacao ?? string.Empty;
        }

        private string GetICMSListDisplay(AcessoDados.Cadastros.NATOP62 item)
        {
            // A null item also takes this branch, producing an empty cell-forte span because
            // Encode turns null into an empty string.
            if (item?.NFComSVA != true)
            {
                return "<span class='cell-forte'>" + Encode(item?.ICMS_CST) + "</span>";
            }

            return "<span class='cell-sub'>Sem ICMS</span>";
        }

        private string GetICMSDetailDisplay(AcessoDados.Cadastros.NATOP62 item)
        {
            // The null-coalescing operator binds tighter than the conditional operator, so non-SVA
            // items return the ICMS description, or an empty string when it is null.
            return item?.NFComSVA == true ? NatopSvaIcmsComplemento : item?.ICMS_CST_Descricao ?? string.Empty;
        }
    }
}
