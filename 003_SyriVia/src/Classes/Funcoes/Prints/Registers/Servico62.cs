/*
 * Renders "Modelo 62" service records to PDF, either as a paged list table or as a one-record
 * detail sheet. The list constructor hands DefaultPrints a lazily built sequence of page fragments
 * plus a precomputed page count. The detail constructor first groups the record's fields into
 * labelled sections, then decides the page orientation from them and fills an embedded HTML
 * template. Both paths rely on the decimal precision being normalized before any currency value is
 * formatted.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.Funcoes.NotaFiscal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace SyriVia.Classes.Funcoes.Prints.Registers
{
    public class Servico62
    {
        /// <summary>
        /// Row count passed to DetailPrintHelper.ShouldUseLandscape when deciding whether the
        /// detail sheet switches to landscape.
        /// </summary>
        const int DetailPortraitRowLimit = 22;
        private int _totalPorPagina;
        private List<ServicosModelo62> _lista;
        private ServicosModelo62 _item;
        private AcessoDados.Cadastros.Empresas _empresa;
        private DefaultPrints _defaultPrints;
        private string _logoPrints = "";
        private bool _landscape;
        private List<DetailPrintSection> _detailSections = new List<DetailPrintSection>();
        private string _bodyFull = "";
        private string _titulo = "";
        private int _valorSugeridoPrecision = 2;
        public byte[] PDF;
        public string HTML = "";

        public Servico62(List<ServicosModelo62> lista, AcessoDados.Cadastros.Empresas empresa, bool landscape,
            string logoPrints, int valorSugeridoPrecision = 2,
            Action<int, int, string>? progress = null)
        {
            _landscape = landscape;
            // Landscape pages hold 10 rows and portrait pages hold 15; GetHTMLList breaks pages on
            // this value, and the page-count formula below must use the same value.
            _totalPorPagina = landscape ? 10 : 15;
            _lista = lista;
            _empresa = empresa;
            _titulo = $"Listagem dos Serviços Modelo 62";
            _logoPrints = logoPrints;
            _valorSugeridoPrecision = NormalizeValorSugeridoPrecision(valorSugeridoPrecision);
            // DefaultPrints receives the record count as text, and GetBody runs before any page
            // content is requested.
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());
            _defaultPrints.GetBody();

            // Integer ceiling of count over page size, with a minimum of one page: 23 portrait
            // rows give (23 + 14) / 15 = 2, and an empty list gives 1, which matches the single
            // empty page GetHTMLList yields.
            PDF = _defaultPrints.GetListPDF(GetHTMLList(progress), Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina),
                progress: progress);
        }

        public Servico62(ServicosModelo62 item, AcessoDados.Cadastros.Empresas empresa, bool landscape, string logoPrints,
            int valorSugeridoPrecision = 2)
        {            
            _item = item;
            _empresa = empresa;
            _titulo = "Dados do Serviço Modelo 62";
            _logoPrints = logoPrints;
            // Precision must be set before BuildDetailSections, because that method formats the
            // suggested value with it.
            _valorSugeridoPrecision = NormalizeValorSugeridoPrecision(valorSugeridoPrecision);
            // Sections are built before orientation is chosen, because
            // DetailPrintHelper.ShouldUseLandscape inspects them; the result is passed to
            // DefaultPrints, so this order cannot be swapped.
            _detailSections = BuildDetailSections();
            _landscape = landscape || DetailPrintHelper.ShouldUseLandscape(_detailSections, DetailPortraitRowLimit);
            _totalPorPagina = _landscape ? 10 : 15;
            _defaultPrints = new DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");
            _defaultPrints.GetBody();

            // Fills _bodyFull, which GetStruct consumes next; HTML and PDF are read only after the
            // structure exists.
            GetHTMLDetail();
            _defaultPrints.GetStruct(_bodyFull);
            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// Iterator, so this body runs only as GetListPDF enumerates it, and each item checks the
        /// current render cancellation token. A page is emitted each time the row count reaches
        /// _totalPorPagina, and a final partial page follows if rows remain. With 23 rows at 15 per
        /// page, page 1 is emitted with "more pages" true, and the remaining 8 rows form page 2
        /// with false.
        /// </summary>
        IEnumerable<string> GetHTMLList(Action<int, int, string>? progress = null)
        {
            int item = 0;
            int countReal = 0;
            int pagina = 1;

            StringBuilder sbListItem = new StringBuilder();

            foreach (var t in _lista)
            {
                SyncNFe_PDF.PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                sbListItem.AppendLine(GetHTMLListItem(t));
                item++;
                countReal++;
                if (item == _totalPorPagina)
                {
                    string tableContent = string.Format(@"<table class='pagina-" + pagina +@"'>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>",
                        GetHTMLListHeader(), sbListItem.ToString());

                    // The third argument tells DefaultPrints whether more rows follow; it is false
                    // when the page ends exactly on the last row.
                    yield return _defaultPrints.GetListPageContent(tableContent, pagina.ToString(), countReal < _lista.Count);

                    // The page number advances only when rows remain, so with exactly 30 rows the
                    // counter stays at 2 after the last full page.
                    pagina = (countReal < _lista.Count) ? (pagina + 1) : pagina;

                    // Resetting the buffer after a full page keeps the trailing-page block below
                    // from emitting a duplicate or empty page.
                    sbListItem = new StringBuilder();
                    item = 0;
                }
            }

            if (!string.IsNullOrEmpty(sbListItem.ToString()))
            {
                string tableContent = string.Format(@"<table>
                            <thead>{0}</thead>
                            <tbody>{1}</tbody>
                    </table>",
                        GetHTMLListHeader(), sbListItem.ToString());

                yield return _defaultPrints.GetListPageContent(tableContent, pagina.ToString(), false);
            }
            
            // An empty list produces no table at all, so one empty page numbered 1 is emitted to
            // keep the sequence non-empty.
            if (_lista.Count == 0)
            {
                yield return _defaultPrints.GetListPageContent("", pagina.ToString(), false);
            }
        }

        string GetHTMLListHeader()
        {
            string html = string.Format(@"
                <tr>
                    <td class='text-center' style='width: 50px;'>Cód.</td>
                    <td>Descrição</td>
                    <td>Unidade</td>
                    <td style='text-align: right;'>Valor Sugerido</td>
                    <td>Categoria do serviço</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='50px'>Status</td>
                </tr>
            ");

            return html;
        }

        /// <summary>
        /// Every text cell passes through Encode. The description is shortened before encoding, so
        /// the 50-character limit counts raw characters. The status cell is one of two fixed
        /// literals.
        /// </summary>
        string GetHTMLListItem(ServicosModelo62 item)
        {
            string html = string.Format(@"
                <tr>
                    <td class='text-center' style='width: 50px;'>{0}</td>
                    <td>{1}</td>
                    <td>{2}</td>
                    <td style='text-align: right;'>{3}</td>
                    <td><b>Tipo de Assinante:</b> {4}<br />
                        <b>Tipo de Utilização:</b> {5}<br />
                        <b>Classificação:</b> {6}</td>
                    <td class='text-center dataTable-item-1'><b>{7}</b><br />{8}</td>
                    <td class='text-center'><div class='status'>{9}</div></td>
                </tr>
            ", Encode(item.Codigo),
            Encode(FormatDescricaoLista(item.Descricao)),
            Encode(item.UnidadeStr),
            Encode(FormatValorSugerido(item.ValorSugerido)),
            Encode(item.TipoAssinanteStr),
            Encode(item.TipoUtilizacaoStr),
            Encode(item.ClassificaoStr),
            Encode(item.GeradoEm),
            Encode(item.GeradoPor),
            item.Ativo ? "Ativo" : "Desativado");

            return html;
        }

        /// <summary>
        /// Convert.ToString turns null into an empty string, so null fields render as empty cells
        /// instead of failing.
        /// </summary>
        private static string Encode(object value)
        {
            return WebUtility.HtmlEncode(Convert.ToString(value));
        }

        /// <summary>
        /// Null or text of up to 50 characters is returned unchanged; a 60-character description
        /// becomes its first 50 characters plus "...".
        /// </summary>
        static string FormatDescricaoLista(string descricao)
        {
            if (string.IsNullOrEmpty(descricao) || descricao.Length <= 50)
            {
                return descricao;
            }

            return descricao.Substring(0, 50) + "...";
        }

        /// <summary>
        /// Accepts 2 through 9 decimals and falls back to 2 otherwise: 1 or 10 become 2, and 4
        /// stays 4.
        /// </summary>
        static int NormalizeValorSugeridoPrecision(int precision)
        {
            if (precision < 2 || precision > 9)
            {
                return 2;
            }

            return precision;
        }

        /// <summary>
        /// Formats as Brazilian currency with the normalized decimal count, so 1234.5 at precision
        /// 3 prints as R$ 1.234,500. The culture is copied before its digit count is changed.
        /// </summary>
        string FormatValorSugerido(decimal valor)
        {
            CultureInfo culture = (CultureInfo)new CultureInfo("pt-BR").Clone();
            culture.NumberFormat.CurrencyDecimalDigits = _valorSugeridoPrecision;

            return valor.ToString("C", culture);
        }

        /// <summary>
        /// Loads the embedded detail template, injects the section markup built for the chosen
        /// orientation, and wraps it as page 1. Because the sheet is always one page, the
        /// total-pages placeholder becomes "1".
        /// </summary>
        void GetHTMLDetail()
        {
            StreamReader sr = new StreamReader(Assembly
                .GetExecutingAssembly()
                .GetManifestResourceStream(string.Format(@"SyriVia.Html.Registers.Servicos62.Detail.html")));

            string html = sr.ReadToEnd();
            html = html.Replace("[DETAIL_CONTENT]", DetailPrintHelper.BuildContent(_detailSections, _landscape));

            int pagina = 1;
            _bodyFull += _defaultPrints.GetBodyContent(html, pagina.ToString(), false);

            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", pagina.ToString());
        }

        /// <summary>
        /// Produces five sections in print order: general data, tax setup, federal withholding,
        /// DICI/provider, and audit, with 27 rows in total. When no item was given, a
        /// default-constructed instance supplies the values, so the sheet still renders.
        /// </summary>
        private List<DetailPrintSection> BuildDetailSections()
        {
            List<DetailPrintSection> sections = new List<DetailPrintSection>();
            ServicosModelo62 data = _item ?? new ServicosModelo62();

            DetailPrintSection general = DetailPrintHelper.AddSection(sections, "Dados gerais");
            DetailPrintHelper.AddRow(general, "Status", data.Ativo ? "Ativo" : "Desativado");
            DetailPrintHelper.AddRow(general, "Tipo de cadastro", FormatTipoCadastro(data));
            DetailPrintHelper.AddRow(general, "Código", data.Codigo);
            DetailPrintHelper.AddRow(general, "Descrição", data.Descricao);
            DetailPrintHelper.AddRow(general, "Unidade", data.UnidadeStr);
            DetailPrintHelper.AddRow(general, "Valor sugerido", FormatValorSugerido(data.ValorSugerido));
            DetailPrintHelper.AddRow(general, "Serviço com ICMS", DetailPrintHelper.FormatBool(data.ServicoTelecom));
            DetailPrintHelper.AddRow(general, "Tipo de assinante", data.TipoAssinanteStr);
            DetailPrintHelper.AddRow(general, "Tipo de utilização", data.TipoUtilizacaoStr);
            DetailPrintHelper.AddRow(general, "Classificação Modelo 62", data.ClassificaoStr);

            DetailPrintSection tax = DetailPrintHelper.AddSection(sections, "Configuração tributária");
            DetailPrintHelper.AddRow(tax, "Categoria de ICMS", data.CategoriaICMSStr);
            DetailPrintHelper.AddRow(tax, "Categoria de CBS/IBS 62", FormatCategoriaCBSIBS(data));
            DetailPrintHelper.AddRow(tax, "Alíquota de PIS/PASEP", FormatPercent(data.AliquotaPISPASEP));
            DetailPrintHelper.AddRow(tax, "Alíquota de COFINS", FormatPercent(data.AliquotaCOFINS));

            DetailPrintSection federalWithholding = DetailPrintHelper.AddSection(sections, "Retenção federal");
            DetailPrintHelper.AddRow(federalWithholding, "Permite retenção federal", DetailPrintHelper.FormatBool(data.PermiteRetencaoFederal));
            DetailPrintHelper.AddRow(federalWithholding, "% padrão do PIS retido", FormatPercent(data.AliquotaPISRetTrib));
            DetailPrintHelper.AddRow(federalWithholding, "% padrão do COFINS retido", FormatPercent(data.AliquotaCOFINSRetTrib));
            DetailPrintHelper.AddRow(federalWithholding, "% padrão da CSLL retida", FormatPercent(data.AliquotaCSLLRetTrib));
            DetailPrintHelper.AddRow(federalWithholding, "% padrão do IRRF retido", FormatPercent(data.AliquotaIRRFRetTrib));

            DetailPrintSection dici = DetailPrintHelper.AddSection(sections, "DICI / Provedor");
            DetailPrintHelper.AddRow(dici, "Tipo de banda", FormatTipoBanda(data.TipoBanda));
            DetailPrintHelper.AddRow(dici, "Banda", FormatQtdeBanda(data));
            DetailPrintHelper.AddRow(dici, "Tipo do produto", FormatTipoProduto(data.TipoProduto));
            DetailPrintHelper.AddRow(dici, "Meio de acesso", FormatMeioAcesso(data.MeioAcesso));
            DetailPrintHelper.AddRow(dici, "Tipo de atendimento", FormatTipoAtendimento(data.TipoAtendimento));
            DetailPrintHelper.AddRow(dici, "Tecnologia", FormatTipoTecnologia(data.TipoTecnologia));

            DetailPrintSection timeline = DetailPrintHelper.AddSection(sections, "Auditoria");
            DetailPrintHelper.AddRow(timeline, "Gerado em", data.GeradoEm);
            DetailPrintHelper.AddRow(timeline, "Gerado por", data.GeradoPor);

            return sections;
        }

        /// <summary>
        /// Maps code 2 to SCM and 3 to SVA; any other value, including 0, prints as "Outro".
        /// </summary>
        private static string FormatTipoCadastro(ServicosModelo62 item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            switch (item.TipoCadastro)
            {
                case 2:
                    return "Provedor de Internet (SCM)";
                case 3:
                    return "Serviço de Valor Adicionado (SVA)";
                default:
                    return "Outro";
            }
        }

        /// <summary>
        /// Prefers the category's text. If that is blank, it falls back to the numeric ID in
        /// invariant culture, so an ID of 5 prints "5". With neither, the cell is empty.
        /// </summary>
        private static string FormatCategoriaCBSIBS(ServicosModelo62 item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(item.CategoriaCBSIBSStr))
            {
                return item.CategoriaCBSIBSStr;
            }

            if (!item.CategoriaCBSIBSID.HasValue)
            {
                return string.Empty;
            }

            return item.CategoriaCBSIBSID.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unlike the other DICI mappers, unknown codes here print "Sem DICI" instead of an empty
        /// string.
        /// </summary>
        private static string FormatTipoBanda(int tipoBanda)
        {
            switch (tipoBanda)
            {
                case 1:
                    return "Kbps - KB";
                case 2:
                    return "Mbps - MB";
                default:
                    return "Sem DICI";
            }
        }

        /// <summary>
        /// The amount shows only when both it and the band type are positive, using pt-BR grouping,
        /// so 1500 prints as "1.500".
        /// </summary>
        private static string FormatQtdeBanda(ServicosModelo62 item)
        {
            if (item == null || item.QtdeBanda <= 0 || item.TipoBanda <= 0)
            {
                return string.Empty;
            }

            return item.QtdeBanda.ToString("N0", CultureInfo.GetCultureInfo("pt-BR"));
        }

        private static string FormatTipoProduto(int tipoProduto)
        {
            switch (tipoProduto)
            {
                case 1:
                    return "Internet";
                case 2:
                    return "Linha Dedicada";
                case 3:
                    return "M2M";
                case 4:
                    return "Outros";
                default:
                    return string.Empty;
            }
        }

        private static string FormatMeioAcesso(int meioAcesso)
        {
            switch (meioAcesso)
            {
                case 1:
                    return "Cabo Coaxial";
                case 2:
                    return "Cabo Metálico";
                case 3:
                    return "Satélite";
                case 4:
                    return "Rádio";
                case 5:
                    return "Fibra";
                default:
                    return string.Empty;
            }
        }

        private static string FormatTipoAtendimento(int tipoAtendimento)
        {
            switch (tipoAtendimento)
            {
                case 1:
                    return "Urbano";
                case 2:
                    return "Rural";
                default:
                    return string.Empty;
            }
        }

        private static string FormatTipoTecnologia(int tipoTecnologia)
        {
            // Technology names come from the lookup kept with the model 62 invoice DICI code.
            return NotaFiscal.DICI_NFModelo62.TecnologiasDici62.Nome(tipoTecnologia);
        }

        /// <summary>
        /// Fixed-point with two decimals and a dot separator regardless of the pt-BR currency used
        /// elsewhere: 7.6 prints as "7.60%".
        /// </summary>
        private static string FormatPercent(decimal value)
        {
            return value.ToString("F", CultureInfo.GetCultureInfo("en-US")) + "%";
        }
    }
}
