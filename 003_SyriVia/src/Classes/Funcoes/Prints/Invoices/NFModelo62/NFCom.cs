/*
 * Produces the HTML and PDF printouts for Model 62 invoices in three forms: a paged listing of
 * many invoices, a one-page summary of a single invoice, and the full invoice print with its items
 * table. The listing path splits records into fixed-size pages (10 rows in portrait, 8 in
 * landscape). It builds them in blocks of up to 32 pages through a lazy iterator and stamps each
 * block with active and canceled totals before SyncNFe_PDF renders it. The invoice print path
 * first attaches tax records to the items. It then paginates them by rendering candidate pages and
 * checking the PDF page count, switching to compact filler rows, dropping items and letting
 * PrintObservationLayout.FitFields adjust observation texts until each page fits. Shared state
 * lives in fields: _bodyFull holds the template whose [DETAIL] slot each page fills until it is
 * replaced by the final body, and _compactEmptyRowsPages records which pages use compact filler
 * rows.
 */
using SyriVia.BusinessObject;
using NFModelo62GetNFe = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62.NFModelo62GetNFe;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Configuracoes;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62;
using SyriVia.Classes.Funcoes.Prints;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using SyncNFe_PDF;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.NFModelo62
{
    using NFModelo62 = global::SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62;

    /// <summary>
    /// Each public constructor drives one print path to completion, so an instance serves one
    /// printout; the static list methods use the private constructor and build blocks only when
    /// enumerated.
    /// </summary>
    public class NFCom
    {
        /// <summary>
        /// Maximum item rows per invoice page in portrait; landscape uses the value 12 below, as
        /// chosen by ResolveMaxItensPorPagina.
        /// </summary>
        private const int DefaultMaxItensPorPagina = 6;
        private const int CompactMaxItensPorPagina = 6;
        private const int DefaultLandscapeMaxItensPorPagina = 12;
        private const int CompactLandscapeMaxItensPorPagina = 12;
        /// <summary>
        /// Invoice records per listing page, stored in _totalPorPagina by every constructor: 8 when
        /// landscape, 10 in portrait.
        /// </summary>
        private const int LandscapeRowsPerPage = 8;
        private const int PortraitRowsPerPage = 10;
        /// <summary>
        /// Item rows per invoice page, filler rows included; only the full-print constructor
        /// changes it from 6, and DividirItensPorPagina may place fewer items on a page when its
        /// render overflows.
        /// </summary>
        private int _maxItensPorPagina = DefaultMaxItensPorPagina;
        /// <summary>
        /// Drives the listing page count: 25 invoices in portrait give (25 + 10 - 1) / 10 = 3
        /// pages.
        /// </summary>
        private int _totalPorPagina;
        private string _logoPrints = "";
        private string _pathTempWeb;
        private List<NFModelo62> _lista;
        private NFModelo62 _item;
        private List<NFModelo62_Itens> _servicos;
        private Empresas _empresa;
        private UsuarioBO _usuario;
        /// <summary>
        /// Generic print frame used by the listing and single-invoice summary paths.
        /// </summary>
        private Classes.Funcoes.Prints.DefaultPrints _defaultPrints;
        /// <summary>
        /// Print frame used only by the full invoice path; its GetStruct and GetPDF are called
        /// repeatedly to measure candidate pages.
        /// </summary>
        private DefaultPrints _defaultPrintsNF62;
        /// <summary>
        /// Holds the template from GetBody while pages are built, since GetItemPageBody fills its
        /// [DETAIL] slot, and afterwards the final page HTML.
        /// </summary>
        private string _bodyFull = "";
        private string _titulo = "";
        /// <summary>
        /// Print model from configuration; the value 2 selects the compact layout.
        /// </summary>
        private int _modeloImpressao = 1;
        private bool _landscape;
        public string HTML = "";
        /// <summary>
        /// Left null when the full-print constructor is called with renderPdf false.
        /// </summary>
        public byte[] PDF;
        /// <summary>
        /// Set only when the whole invoice fit on one page during measurement, so the constructor
        /// can reuse that render instead of generating the PDF again.
        /// </summary>
        public byte[] ValidatedPdf { get; private set; }

        /// <summary>
        /// Number of item pages in the full invoice print; stays 1 on the other paths.
        /// </summary>
        public int PageCount { get; private set; } = 1;

        /// <summary>
        /// Zero-based indexes of invoice pages whose blank filler rows get the
        /// nfcom-compact-empty-rows class; filled by DividirItensPorPagina and GetHTMLItemDetail,
        /// read by GetPageHTML.
        /// </summary>
        private readonly HashSet<int> _compactEmptyRowsPages = new();

        /// <summary>
        /// Builds the whole listing PDF at once; the chained private constructor runs first, so
        /// _titulo and _defaultPrints are ready here, and PdfRenderScope.ReportListStage is passed
        /// as the diagnostic callback.
        /// </summary>
        public NFCom(List<NFModelo62> lista, Empresas empresa, bool landscape, string logoPrints,
            Action<int, int, string> progress = null)
            : this(lista, empresa, landscape, logoPrints, true)
        {
            PDF = SyncNFe_PDF.PrintPDF.GetListPDF(
                BuildListBlocks(progress), _titulo + Utils.TituloFiles, landscape, progress, PdfRenderScope.ReportListStage,
                _defaultPrints.PageHeightPx);
        }

        /// <summary>
        /// Instancia a listagem do Modelo 62 sem renderizar o PDF completo. Use PrepareListBlocks para gerar PDF incrementalmente.
        /// </summary>
        private NFCom(List<NFModelo62> lista, Empresas empresa, bool landscape, string logoPrints, bool initializeOnly)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? LandscapeRowsPerPage : PortraitRowsPerPage;

            // A null list becomes empty, so the counts and loops below see zero records and the
            // listing still produces one page.
            _lista = lista ?? new List<NFModelo62>();
            _empresa = empresa;
            _titulo = "Listagem das Notas Fiscais Modelo 62";
            _logoPrints = logoPrints;

            // The record count goes to the frame as text; GetBody is called once here, before
            // BuildListBlocks calls GetStruct for each block.
            _defaultPrints =
                new Classes.Funcoes.Prints.DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, _lista.Count.ToString());

            _defaultPrints.GetBody();
        }

        /// <summary>
        /// Constrói o PDF da listagem 62 processando até 32 páginas por vez.
        /// </summary>
        public static byte[] RenderListInBlocks(List<NFModelo62> lista, Empresas empresa, bool landscape,
            string logoPrints, Action<int, int, string> progress = null, Action<PdfListStageMetrics> diagnostic = null)
        {
            // The private constructor does no rendering, so only this call produces the PDF, with
            // the caller's optional diagnostic callback instead of the default stage reporter.
            var builder = new NFCom(lista, empresa, landscape, logoPrints, true);
            return SyncNFe_PDF.PrintPDF.GetListPDF(
                builder.BuildListBlocks(progress), builder._titulo + Utils.TituloFiles, landscape, progress, diagnostic,
                builder._defaultPrints.PageHeightPx);
        }

        /// <summary>
        /// Prepara os blocos HTML da listagem 62 em páginas lógicas. Use GetListPDF quando possível.
        /// </summary>
        public static IEnumerable<PdfListHtmlBlock> PrepareListBlocks(List<NFModelo62> lista, Empresas empresa, bool landscape,
            string logoPrints, Action<int, int, string> progress = null)
            => new NFCom(lista, empresa, landscape, logoPrints, true).BuildListBlocks(progress);

        /// <summary>
        /// Lazy iterator: nothing runs until the PDF builder enumerates it, and each block is built
        /// only when requested. Example: 70 pages yield blocks starting at pages 1, 33 and 65,
        /// holding 32, 32 and 6 pages.
        /// </summary>
        private IEnumerable<PdfListHtmlBlock> BuildListBlocks(Action<int, int, string> progress = null)
        {
            const int maxPagesPerBlock = 32;
            // Ceiling division with a floor of 1, so an empty list still yields one page.
            int totalPages = Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina);
            PdfRenderScope.ReportListRecords(_lista.Count, totalPages);

            for (int firstPage = 1; firstPage <= totalPages; firstPage += maxPagesPerBlock)
            {
                // Cancellation is checked before each block, and again per page and per record
                // inside BuildListBody.
                PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                var sw = Stopwatch.StartNew();
                int pageCount = Math.Min(maxPagesPerBlock, totalPages - firstPage + 1);
                var body = BuildListBody(firstPage, pageCount, totalPages, progress);
                // GetStruct replaces the frame's structure on every block, so the HTML is captured
                // into the yielded block before the next iteration overwrites it.
                _defaultPrints.GetStruct(body);
                yield return new PdfListHtmlBlock
                {
                    Html = ApplyNotaFiscalListFooterTotals(_defaultPrints.GetHTML()),
                    FirstPage = firstPage,
                    PageCount = pageCount,
                    TotalPages = totalPages,
                    PreparationMilliseconds = sw.ElapsedMilliseconds
                };
            }
        }

        /// <summary>
        /// Summary of one invoice: the body, frame, HTML and PDF are all produced inside the
        /// constructor.
        /// </summary>
        public NFCom(NFModelo62 item, Empresas empresa, bool landscape, string logoPrints)
        {
            _landscape = landscape;
            _totalPorPagina = landscape ? LandscapeRowsPerPage : PortraitRowsPerPage;

            _item = item;
            _empresa = empresa;
            _titulo = "Dados da nota";
            _logoPrints = logoPrints;

            _defaultPrints =
                new Classes.Funcoes.Prints.DefaultPrints(_empresa, _landscape, _logoPrints, _titulo, "1");

            _defaultPrints.GetBody();
            // GetHTMLDetail appends to _bodyFull and relies on the frame prepared by GetBody just
            // above.
            GetHTMLDetail();
            _defaultPrints.GetStruct(_bodyFull);
            HTML = _defaultPrints.GetHTML();
            PDF = _defaultPrints.GetPDF();
        }

        /// <summary>
        /// Full invoice print. The steps run in a fixed order: tax details are attached to the
        /// items, the items are assigned to the invoice, the frame is created with that invoice,
        /// then pages are measured and built.
        /// </summary>
        public NFCom(ConfiguracoesNF62 config62, NFModelo62 item, List<NFModelo62_Itens> servicos, Empresas empresa, UsuarioBO usuario,
                        bool landscape, string logoPrints, string pathTempWeb, bool loadFiscalDetails = true, bool renderPdf = true)
        {
            // The render scope stays open until the constructor returns, covering every measuring
            // render made below.
            using var scope = PdfRenderScope.Ensure();
            _landscape = landscape;
            _totalPorPagina = landscape ? LandscapeRowsPerPage : PortraitRowsPerPage;

            _item = item;
            _servicos = servicos;
            _empresa = empresa;
            _usuario = usuario;
            _titulo = "SyncNFe - Impressão da Nota Fiscal Modelo 62";
            _logoPrints = logoPrints;
            _pathTempWeb = pathTempWeb;
            // Missing configuration falls back to model 1, font 1 and showing the period.
            _modeloImpressao = config62?.ModeloImpressao ?? 1;
            _maxItensPorPagina = ResolveMaxItensPorPagina(_modeloImpressao, _landscape);

            if (loadFiscalDetails)
            {
                AttachFiscalDetailsForPrint();
            }
            // Assigned after enrichment and before the frame is created, so the frame receives the
            // enriched items; a null _servicos is assigned as null.
            _item.Itens = _servicos;

            _defaultPrintsNF62 = new DefaultPrints(
                _empresa, _usuario, _item, _landscape, _logoPrints, _titulo,
                _pathTempWeb, config62?.FonteImpressao ?? 1, config62?.ModeloImpressao ?? 1, config62?.OcultarPeriodoDANFE ?? false);

            // The body template with the [DETAIL] slot; GetItemPageBody reads _bodyFull, so it
            // must hold this template until GetHTMLItemDetail replaces it.
            _bodyFull = _defaultPrintsNF62.GetBody();
            GetHTMLItemDetail();
            // Reloads the frame with the final body, because the measuring renders in
            // GetHTMLItemDetail left it holding a single candidate page.
            _defaultPrintsNF62.GetStruct(_bodyFull, false);
            HTML = _defaultPrintsNF62.GetHTML();
            if (renderPdf)
            {
                // Reuses the one-page render from measurement when there was one; otherwise
                // renders the final structure.
                PDF = ValidatedPdf ?? _defaultPrintsNF62.GetPDF();
            }
        }

        /// <summary>
        /// Returns 12 in landscape and 6 in portrait; the print model does not change the result.
        /// </summary>
        internal static int ResolveMaxItensPorPagina(int modeloImpressao, bool landscape)
        {
            var baseCount = landscape ? DefaultLandscapeMaxItensPorPagina : DefaultMaxItensPorPagina;
            return modeloImpressao == 2 ? baseCount : baseCount;
        }

        /// <summary>
        /// Portrait overload, giving 6.
        /// </summary>
        internal static int ResolveMaxItensPorPagina(int modeloImpressao)
        {
            return ResolveMaxItensPorPagina(modeloImpressao, false);
        }

        /// <summary>
        /// Model 2 turns on pt-BR grouped CFOP numbers, right-aligned row values and, in portrait,
        /// its own column widths.
        /// </summary>
        private bool IsCompactPrintModel()
        {
            return _modeloImpressao == 2;
        }

        /// <summary>
        /// Example: 5307 prints as 5.307 in the compact model (pt-BR group separator) and as 5307
        /// otherwise; zero or negative values print a blank cell.
        /// </summary>
        private string FormatCfopForPrint(int cfop)
        {
            if (cfop <= 0)
            {
                return "&nbsp;";
            }

            return IsCompactPrintModel()
                ? cfop.ToString("N0", new CultureInfo("pt-BR"))
                : cfop.ToString();
        }

        /// <summary>
        /// Loads each set of tax records for the invoice by its NotaFiscalID and hands them to
        /// NFModelo62PrintItemEnricher to attach to the service items; without an invoice or items
        /// it returns before any query.
        /// </summary>
        private void AttachFiscalDetailsForPrint()
        {
            if (_item == null || _servicos == null || _servicos.Count == 0)
                return;

            long notaFiscalId = _item.NotaFiscalID;
            var nf62Itens_icms =
                new AcessoBanco.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS(_usuario).SelectByNotaFiscalID(notaFiscalId);
            var nf62Itens_pis_cofins =
                new AcessoBanco.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS(_usuario).SelectByNotaFiscalID(notaFiscalId);
            var nf62Itens_ret_trib =
                new AcessoBanco.NotasFiscais.NFModelo62.NFModelo62_itens_RetTrib(_usuario).SelectByNotaFiscalID(notaFiscalId);
            var itensIcmsInter =
                new NFModelo62GetNFe().SelectICMSInterEstaduaisByNotaFiscalID(notaFiscalId);
            var itensFust =
                new NFModelo62GetNFe().SelectFustFunttelByNotaFiscalID(notaFiscalId);
            var itensIbsCbs =
                new NFModelo62GetNFe().Select_IBSCBS_ByNotaFiscalID(notaFiscalId);

            NFModelo62PrintItemEnricher.Attach(
                _servicos,
                nf62Itens_icms,
                nf62Itens_pis_cofins,
                itensIcmsInter,
                itensFust,
                nf62Itens_ret_trib,
                itensIbsCbs);
        }

        /// <summary>
        /// Null or empty HTML is returned unchanged; otherwise the footer placeholders are filled
        /// with the totals from GetFooterTotals.
        /// </summary>
        private string ApplyNotaFiscalListFooterTotals(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            return Classes.Funcoes.Prints.DefaultPrints.ReplaceFooterTotals(html, GetFooterTotals());
        }

        /// <summary>
        /// Builds every listing page into one body, with the same page count as BuildListBlocks.
        /// </summary>
        private void GetHTMLList(Action<int, int, string> progress)
        {
            int totalPages = Math.Max(1, (_lista.Count + _totalPorPagina - 1) / _totalPorPagina);
            _bodyFull = BuildListBody(1, totalPages, totalPages, progress);
        }

        /// <summary>
        /// Emits pages firstPage through firstPage + pageCount - 1, each taking the records from
        /// (page - 1) * _totalPorPagina up to the next page boundary. Example: page 3 in portrait
        /// covers indexes 20 to 29, or fewer on the last page.
        /// </summary>
        private string BuildListBody(int firstPage, int pageCount, int totalPages, Action<int, int, string> progress)
        {
            var body = new StringBuilder();
            for (int page = firstPage; page < firstPage + pageCount; page++)
            {
                PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                // Progress reports the pages before this block as done, so the same value is sent
                // for each page of the block.
                progress?.Invoke(firstPage - 1, totalPages,
                    $"Preparando páginas {firstPage} a {firstPage + pageCount - 1} de {totalPages}...");

                var itens = new StringBuilder();
                int skip = (page - 1) * _totalPorPagina;
                int finalItem = Math.Min(skip + _totalPorPagina, _lista.Count);
                for (int i = skip; i < finalItem; i++)
                {
                    PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                    itens.AppendLine(GetHTMLListItem(_lista[i]));
                }

                // The total row goes only on the final page of the whole listing, not on the last
                // page of each block; an empty list gets no table at all.
                var tabela = _lista.Count == 0 ? "" : GetHTMLListTable(itens.ToString(), page == totalPages);

                // The flag is true for every page except the last one of this block.
                body.Append(_defaultPrints.GetBodyContent(tabela, page.ToString(), page < firstPage + pageCount - 1));
            }

            // Page references use the listing's total page count, not the block's.
            return body.ToString().Replace("[PAGINATOTAL]", totalPages.ToString());
        }

        private string GetHTMLListTable(string itens, bool incluirTotal)
        {
            string totalPagina = incluirTotal ? GetHTMLListTotal() : "";
            return
               string.Format(
                        @"<table>
                            <thead>{0}</thead>
                            <tbody>{1}{2}</tbody>
                    </table>",
                    GetHTMLListHeader(),
                    itens,
                    totalPagina
               );
        }

        /// <summary>
        /// Sums every record in the list, not just the current page, through GetValorTotalNF, and
        /// formats the sum as pt-BR currency.
        /// </summary>
        private string GetHTMLListTotal()
        {
            decimal totalNF = 0;
            foreach (var item in _lista)
            {
                totalNF += GetValorTotalNF(item);
            }

            return string.Format(@"<tr>
                    <td colspan='3'></td>
                    <td style='text-align: right; font-weight: bold;'>Total:</td>
                    <td style='text-align: right; font-weight: bold;'>{0}</td>
                    <td colspan='2'></td>
                </tr>", totalNF.ToString("C", new CultureInfo("pt-BR")));
        }

        /// <summary>
        /// Splits the list by Cancelado: true counts as canceled, while false or null counts as
        /// active. All values are formatted for pt-BR, and a null list gives zeros.
        /// </summary>
        private List<KeyValuePair<string, string>> GetFooterTotals()
        {
            int notasAtivas = 0;
            int notasCanceladas = 0;
            decimal totalNFAtivas = 0;
            decimal totalNFCanceladas = 0;
            CultureInfo culture = new CultureInfo("pt-BR");

            if (_lista != null)
            {
                foreach (var item in _lista)
                {
                    decimal valorTotalNF = GetValorTotalNF(item);
                    if (item.Cancelado.GetValueOrDefault())
                    {
                        notasCanceladas++;
                        totalNFCanceladas += valorTotalNF;
                    }
                    else
                    {
                        notasAtivas++;
                        totalNFAtivas += valorTotalNF;
                    }
                }
            }

            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Total de notas", (_lista?.Count ?? 0).ToString(culture)),
                new KeyValuePair<string, string>("Notas ativas", notasAtivas.ToString(culture)),
                new KeyValuePair<string, string>("Total NF ativas", totalNFAtivas.ToString("C", culture)),
                new KeyValuePair<string, string>("Notas canceladas", notasCanceladas.ToString(culture)),
                new KeyValuePair<string, string>("Total NF canceladas", totalNFCanceladas.ToString("C", culture))
            };
        }

        /// <summary>
        /// Takes the first nonzero value in this order: Totais.Total_NF, Totais.Total_Prod_Serv,
        /// then the TotalNF text parsed as pt-BR currency, where "1.234,56" gives 1234.56. Null
        /// items and unparsable text give 0.
        /// </summary>
        private static decimal GetValorTotalNF(NFModelo62 item)
        {
            if (item == null)
            {
                return 0;
            }

            if (item.Totais != null)
            {
                if (item.Totais.Total_NF != 0)
                {
                    return item.Totais.Total_NF;
                }

                if (item.Totais.Total_Prod_Serv != 0)
                {
                    return item.Totais.Total_Prod_Serv;
                }
            }

            decimal valorTotalNF;
            if (decimal.TryParse(item.TotalNF, NumberStyles.Currency, new CultureInfo("pt-BR"), out valorTotalNF))
            {
                return valorTotalNF;
            }

            return 0;
        }

        /// <summary>
        /// Seven columns, matching the cells of GetHTMLListItem and the spans of the total row (3 +
        /// 1 + 1 + 2).
        /// </summary>
        private string GetHTMLListHeader()
        {
            return string.Format(@"
                <tr>
                    <td style='text-align: left;'>Nota Fiscal</td>
                    <td style='text-align: left;' width='190px'>Destinatário da NF</td>
                    <td class='text-center' width='130px'>Cidade</td>
                    <td class='text-center' width='120px'>Data de Emissão</td>
                    <td style='text-align: right;' width='120px'>Total NF.</td>
                    <td class='text-center' width='120px'>Gerado</td>
                    <td class='text-center' width='170px'>Status</td>
                </tr>
            ");
        }

        /// <summary>
        /// The status checks run in order and later branches win: an unsent invoice without error
        /// starts as "Aguardando envio", but the chain below can still overwrite it through the
        /// cancellation branches. A null Cancelado matches neither == false nor == true.
        /// </summary>
        private string GetHTMLListItem(NFModelo62 item)
        {
            // Define o status para exibição
            string status = "";
            if (!item.Enviada && !item.ComErro)
            {
                status = "Aguardando envio";
            }

            if (!item.Enviada && item.ComErro)
            {
                status = "Erro no envio";
            }
            else if (item.Cancelar && item.Cancelado == false)
            {
                status = "Aguardando cancelamento";
            }
            else if (item.Cancelado == false && !string.IsNullOrEmpty(item.MotivoCancelamento))
            {
                status = "Erro cancelamento";
            }
            else if (item.Cancelado == true)
            {
                status = "Cancelada";
            }
            else if (item.Enviada)
            {
                status = "Enviada";
            }

            // Formata o CNPJ/CPF
            string numeroCNPJCPF = Utils.FormatarDocumentoCpfCnpjAlfanumerico(item.CNPJCPF);
            string cfop = string.IsNullOrWhiteSpace(item.CFOP) ? "-" : item.CFOP;
            // Placeholder 12 adds the environment label when TipoAmbiente is 2 and otherwise only
            // a line break. Placeholder 13 appends the SVA value when the invoice has an SVA item.
            // The total cell shows the TotalNF text as stored.
            string cidadeUf = FormatarCidadeUf(item.Municipio, item.UF);

            // Retorna o HTML formatado
            return string.Format(@"
                <tr>
                    <td style='text-align: left;'><h4 class='dataTable-item-title' style='display: inline';>Nota Fiscal &nbsp;N⁰&nbsp;{0}</h4>{12}
                    <i>Série &nbsp;{1}&nbsp;• Modelo &nbsp;{2}&nbsp;• CFOP &nbsp;{3}</i>
                    </td>
                    <td style='text-align: left;'><h4 class='dataTable-item-title' style='display: inline';>{4}</h4><br /><i>{5}</i></td>
                    <td class='text-center'>{6}</td>
                    <td class='text-center'>{7}</td>
                    <td style='text-align: right;'>{8}{13}</td>
                    <td class='text-center dataTable-item-1'><b>{9}</b><br />{10}</td>
                    <td class='text-center'><div class='status'>{11}</div></td>
                </tr>
            ", item.NumeroNF, item.Serie, item.Modelo, cfop, item.RazaoSocialDestinatario, numeroCNPJCPF, cidadeUf,
                        item.DataEmissao.ToString("dd/MM/yyyy"), item.TotalNF, item.GeradoEm, item.GeradoPor, status,
                        item.TipoAmbiente == 2 ? "<p class='dataTable-item-1' style='display: inline';>&nbsp(" + item.TipoAmbiente_Str + ")</p><br />" : "<br />",
                        item.PossuiItemSVA ? "<br /><span style='font-size: 80%; white-space: nowrap;'>" + item.ValorSVA.ToString("N2", new CultureInfo("pt-BR")) + " (SVA)</span>" : string.Empty);
        }

        /// <summary>
        /// Trims both parts and joins them only when both are present: " Recife " and "PE" give
        /// "Recife / PE"; a missing city gives just the UF, and both missing give an empty string.
        /// </summary>
        private static string FormatarCidadeUf(string cidade, string uf)
        {
            cidade = (cidade ?? string.Empty).Trim();
            uf = (uf ?? string.Empty).Trim();

            if (string.IsNullOrEmpty(cidade))
            {
                return uf;
            }

            if (string.IsNullOrEmpty(uf))
            {
                return cidade;
            }

            return cidade + " / " + uf;
        }

        /// <summary>
        /// Loads the embedded Detail.html template and fills its placeholders; the status picks a
        /// colored dot, and unknown statuses get the same blue as pending.
        /// </summary>
        private void GetHTMLDetail()
        {
            // GetManifestResourceStream returns null when the resource name is absent, which makes
            // the StreamReader constructor throw.
            string html = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("SyriVia.Html.Invoices.NFcom.Detail.html"))).ReadToEnd();

            string status_imagem = "";

            switch (_item.Status)
            {
                case "cancelamento pendente":
                    status_imagem = "<div style=\"width:15px;height:15px; background-color:#2962ff;border-radius:15px;border-radius:15px;\"></div>";
                    break;
                case "pendente":
                    status_imagem = "<div style=\"width:15px;height:15px; background-color:#2962ff;border-radius:15px;\"></div>";
                    break;
                case "com erro":
                    status_imagem = "<div style=\"width:15px;height:15px; background-color:#ffbc34;border-radius:15px;\"></div>";
                    break;
                case "cancelada":
                    status_imagem = "<div style=\"width:15px;height:15px; background-color:#f62d51;border-radius:15px;\"></div>";
                    break;
                case "enviada":
                    status_imagem = "<div style=\"width:15px;height:15px; background-color:#36bea6;border-radius:15px;\"></div>";
                    break;
                default:
                    status_imagem = "<div style=\"width:15px;height:15px; background-color:#2962ff;border-radius:15px;\"></div>";
                    break;
            }

            html = html.Replace("[STATUS]", status_imagem).Replace("[NUMERONF]", _item.NumeroNF.ToString())
            .Replace("[SERIE]", _item.Serie.ToString()).Replace("[CFOP]", "CFOP").Replace("[AMBIENTE]", _item.TipoAmbiente.ToString())
            .Replace("[DATAEMISSAO]", _item.DataEmissao.ToString()).Replace("[TOTALPROD]", "10").Replace("[TOTALNF]", "10")
            .Replace("[GERADOEM]", _item.GeradoEm.ToString()).Replace("[GERADOPOR]", _item.GeradoPor.ToString());

            // The summary is a single page, so both the page number and [PAGINATOTAL] are 1.
            int page = 1;

            _bodyFull += _defaultPrints.GetBodyContent(html, page.ToString(), false);

            _bodyFull = _bodyFull.Replace("[PAGINATOTAL]", page.ToString());
        }

        /// <summary>
        /// Builds one page's items table (header, one row per item, blank filler rows up to
        /// _maxItensPorPagina, then the footer) and inserts it into the [DETAIL] slot of the
        /// template in _bodyFull. GetPageHTML later fills the page footer and numbering.
        /// </summary>
        private string GetItemPageBody(List<NFModelo62_Itens> servicosPagina)
        {
            var provider = new CultureInfo("pt-BR");
            var itensPagina = GetHTMLItemHeaderDetail();

            foreach (var itemN2 in servicosPagina)
            {
                // Null items still produce a row, with a blank description and zero values.
                string descricao = (itemN2?.Descricao ?? string.Empty).Trim();
                string cfop = itemN2 != null ? FormatCfopForPrint(itemN2.CFOP) : "&nbsp;";
                string unidade = global::SyriVia.Services.Invoices.NFComUnidadeFormatter.Sigla(itemN2?.Unidade);

                // Sums every PIS/COFINS entry of the item; null entries add 0.
                decimal pis_cofins_tot = 0;
                if (itemN2?.Itens_Pis_Cofins != null)
                {
                    foreach (var pc in itemN2.Itens_Pis_Cofins)
                    {
                        pis_cofins_tot += pc?.Valor ?? 0;
                    }
                }

                // When the ICMS base is zero, the FCP base is shown instead.
                decimal bc_icms_tot = itemN2?.Itens_ICMS?.BaseCalculo ?? 0;
                if (bc_icms_tot == 0)
                {
                    bc_icms_tot = itemN2?.Itens_ICMS?.Base_FCP ?? 0;
                }

                decimal aliq_icms_tot = itemN2?.Itens_ICMS?.Aliquota ?? 0;
                // Rates and values combine ICMS and FCP: 18% plus 2% prints as 20,00%.
                decimal aliq_icms_fcp_tot = aliq_icms_tot + (itemN2?.Itens_ICMS?.Aliquota_FCP ?? 0);

                decimal valor_icms_tot = itemN2?.Itens_ICMS?.Valor ?? 0;
                decimal valor_icms_fcp_tot = valor_icms_tot + (itemN2?.Itens_ICMS?.Valor_FCP ?? 0);
                // For deferred ICMS, the base, combined rate and combined value all print as zero.
                if (itemN2 != null && itemN2.Itens_ICMS?.CST == Enuns.eTributacaoICMS.DIFERIMENTO)
                {
                    valor_icms_fcp_tot = bc_icms_tot = aliq_icms_fcp_tot = 0;
                }
                itensPagina.Append(
                    GetHTMLItensItem(
                        descricao,
                        cfop,
                        unidade,
                        global::SyriVia.Services.Invoices.NFComDecimalFormatter.QuantidadeParaImpressao(itemN2?.QuantidadeFat ?? 0),
                        global::SyriVia.Services.Invoices.NFComDecimalFormatter.ValorItemParaImpressao(itemN2?.ValorUnit ?? 0),
                        global::SyriVia.Services.Invoices.NFComDecimalFormatter.ValorItemParaImpressao(itemN2?.ValorTotal ?? 0),
                        pis_cofins_tot.ToString("C", provider),
                        bc_icms_tot.ToString("C", provider),
                        aliq_icms_fcp_tot.ToString("N2", provider) + "%",
                        valor_icms_fcp_tot.ToString("C", provider)));
            }

            // Pads to the page capacity: 4 items with a capacity of 6 add 2 blank rows, which
            // GetHTMLItensItem marks as empty rows in the compact and landscape layouts.
            for (int i = servicosPagina.Count; i < _maxItensPorPagina; i++)
            {
                itensPagina.AppendFormat(GetHTMLItensItem("&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;"));
            }

            // The footer closes the tbody and table opened by the header.
            var footer = GetHTMLItemFooterDetail().ToString();
            itensPagina.Append(footer);

            // The template in _bodyFull is not modified, so each call starts from the same
            // template.
            return _bodyFull.Replace("[DETAIL]", itensPagina.ToString());
        }

        /// <summary>
        /// Lays out the items so that every page renders as exactly one PDF page. A short list is
        /// first tried as a single page and, if it fits, that PDF is kept in ValidatedPdf.
        /// Otherwise DividirItensPorPagina splits the items, and each page's observation texts are
        /// fitted by rendering candidates.
        /// </summary>
        private void GetHTMLItemDetail()
        {
            // The three texts printed in each page footer, in the order GetPageFooter takes them.
            string[] obsFields =
            {
                _item.Observacao,
                _item.InfoAdFisco,
                _item.InfoAdAnatel
            };

            if ((_servicos?.Count ?? 0) <= _maxItensPorPagina)
            {
                var body = GetPageHTML(
                    GetItemPageBody(_servicos ?? new List<NFModelo62_Itens>()), 0, 1, obsFields);
                _defaultPrintsNF62.GetStruct(body, false);
                var pdf = _defaultPrintsNF62.GetPDF();
                // Rendering is the only measure of fit: if the single page spills onto a second
                // PDF page, the paginated path below runs.
                if (SyncNFe_PDF.PrintPDF.GetPageCount(pdf) == 1)
                {
                    _bodyFull = body;
                    PageCount = 1;
                    ValidatedPdf = pdf;
                    return;
                }
            }

            var itensPorPagina = DividirItensPorPagina(_servicos);
            PageCount = itensPorPagina.Count;

            var fullPages = new List<string>();
            for (int i = 0; i < itensPorPagina.Count; i++)
            {
                var itensPagina = GetItemPageBody(itensPorPagina[i]);
                // [PAG] is numbered from 1 here; GetPageHTML fills [PAGTOT] with the final page
                // count.
                fullPages.Add(itensPagina.Replace("[PAG]", (i + 1).ToString()));
            }

            var sb = new StringBuilder();
            for (int pagina = 0; pagina < fullPages.Count; pagina++)
            {
                var fields = obsFields;
                // A per-iteration copy for the lambda, since a for-loop variable is shared across
                // iterations.
                int page = pagina;
                // A page with spare rows whose full observation texts overflow gets compact filler
                // rows; pages already full of items keep whatever DividirItensPorPagina recorded.
                if (itensPorPagina[pagina].Count < _maxItensPorPagina &&
                    Array.Exists(fields, text => !string.IsNullOrEmpty(text)))
                {
                    _defaultPrintsNF62.GetStruct(GetPageHTML(fullPages[pagina], pagina, fullPages.Count, fields), false);
                    if (SyncNFe_PDF.PrintPDF.GetPageCount(_defaultPrintsNF62.GetPDF()) > 1)
                        _compactEmptyRowsPages.Add(pagina);
                }
                // FitFields receives a predicate that renders the page with candidate texts and
                // reports whether it stays on one PDF page; the fields it returns go into the
                // final page.
                fields = PrintObservationLayout.FitFields(fields, fields => {
                    _defaultPrintsNF62.GetStruct(GetPageHTML(fullPages[page], page, fullPages.Count, fields), false);
                    return SyncNFe_PDF.PrintPDF.GetPageCount(_defaultPrintsNF62.GetPDF()) == 1;
                });
                sb.Append(GetPageHTML(fullPages[pagina], pagina, fullPages.Count, fields));
            }

            // Replacing _bodyFull comes last because GetItemPageBody reads the template from it
            // during all the steps above.
            _bodyFull = sb.ToString();
        }

        /// <summary>
        /// Fills the footer with the three texts, wraps the page in a div whose class marks compact
        /// filler rows, and numbers it as index + 1 of totalPages. An explicit compactEmptyRows
        /// overrides the recorded set, so measurement can try compact rows before the page is
        /// recorded.
        /// </summary>
        private string GetPageHTML(string body, int index, int totalPages, string[] texts, bool? compactEmptyRows = null)
        {
            var completedBody = body.Replace("[PAGE_FOOTER]",
                _defaultPrintsNF62.GetPageFooter(texts[0], texts[1], texts[2]));
            string cssClass = (compactEmptyRows ?? _compactEmptyRowsPages.Contains(index)) ? "nfcom-page nfcom-compact-empty-rows" : "nfcom-page";
            return $"<div class='{cssClass}'>" +
                completedBody.Replace("[PAG]", (index + 1).ToString()).Replace("[PAGTOT]", totalPages.ToString()) +
                "</div>";
        }

        /// <summary>
        /// Greedy split: each page starts at full capacity and, while its render exceeds one PDF
        /// page, first switches to compact filler rows and then drops one item at a time. Example
        /// with 10 items and capacity 6: if 6 overflow even when compact, 5 are tried, and the next
        /// page starts at index 5. Throws if not even one item fits.
        /// </summary>
        private List<List<NFModelo62_Itens>> DividirItensPorPagina(List<NFModelo62_Itens> servicos)
        {
            var paginas = new List<List<NFModelo62_Itens>>();
            // Starts the set afresh, since the indexes recorded here are positions in the new
            // split.
            _compactEmptyRowsPages.Clear();
            if (servicos == null || servicos.Count == 0)
            {
                // No items still gives one empty page, so the invoice prints its header and
                // footer.
                paginas.Add(new List<NFModelo62_Itens>());
                return paginas;
            }

            int start = 0;
            while (start < servicos.Count)
            {
                int count = Math.Min(_maxItensPorPagina, servicos.Count - start);
                bool compactEmptyRows = false;
                // Non-empty observations are measured as "..." so the split does not depend on
                // their length; the real texts are fitted afterwards in GetHTMLItemDetail.
                var fields = new[]
                {
                    _item.Observacao,
                    _item.InfoAdFisco,
                    _item.InfoAdAnatel
                };
                for (int i = 0; i < fields.Length; i++)
                    fields[i] = string.IsNullOrEmpty(fields[i]) ? string.Empty : "...";
                while (true)
                {
                    var pageBody = GetItemPageBody(servicos.GetRange(start, count));
                    // Index 0 of 1 is used only for measuring; the final numbering is applied
                    // later.
                    _defaultPrintsNF62.GetStruct(GetPageHTML(pageBody, 0, 1, fields, compactEmptyRows), false);
                    if (SyncNFe_PDF.PrintPDF.GetPageCount(_defaultPrintsNF62.GetPDF()) == 1)
                        break;
                    if (!compactEmptyRows)
                        compactEmptyRows = true;
                    else
                    {
                        if (count == 1)
                            throw new InvalidOperationException(
                                "O leiaute nao comporta um item completo com o cabecalho e o rodape.");
                        count--;
                    }
                }
                // Recorded under the index this page will take in paginas.
                if (compactEmptyRows)
                    _compactEmptyRowsPages.Add(paginas.Count);
                paginas.Add(servicos.GetRange(start, count));
                start += count;
            }

            return paginas;
        }

        /// <summary>
        /// Opens the items table, adds the title and ten column headers, and leaves tbody open for
        /// the rows and footer. The colgroup is chosen as compact portrait, landscape (any model)
        /// or default portrait; each set of ten widths adds up to 100%, and the fixed table layout
        /// makes the columns follow them.
        /// </summary>
        private StringBuilder GetHTMLItemHeaderDetail()
        {
            var sb = new StringBuilder();
            string tipoLayout = IsCompactPrintModel()
                ? "print-62 items-table compact-items-table"
                : "print-62 items-table";
            string tableWidth = " style='table-layout: fixed;'";

            sb.AppendFormat(@"
                                    <table class='{0}'{1}>
                                      {2}
                                      <tbody>
                                        <tr>
							<th colspan='10' class='print-62-title' style='text-align: center;'>
                                                ITENS DA NOTA FISCAL
                                            </th>
                                        </tr>
                                        <tr>
                                            <th style='text-align: left;'>
                                                ITEM
                                            </th>
                                            <th style='text-align: center;'>
                                                CFOP
                                            </th>
                                            <th class='print-62-unit' style='text-align: center;'>
                                                UN
                                            </th>
                                            <th style='text-align: center;'>
                                                QUANT
                                            </th>
                                            <th style='text-align: center; white-space: nowrap;'>
                                                PREÇO UNIT
                                            </th>
                                            <th style='text-align: center; white-space: nowrap;'>
                                                VALOR TOTAL
                                            </th>
                                            <th style='text-align: center;'>
                                                PIS/COFINS
                                            </th>
                                            <th style='text-align: center;'>
                                                BC ICMS e FCP
                                            </th>
                                            <th style='text-align: center;'>
                                                ALÍQ ICMS + FCP
                                            </th>
                                            <th style='text-align: center;'>
                                                VALOR ICMS + FCP
                                            </th>
                                        </tr>",
                tipoLayout, tableWidth,
                (IsCompactPrintModel() && !_landscape
                    ? @"<colgroup>
                                            <col style='width: 26.1%;' />
                                            <col style='width: 4.5%;' />
                                            <col style='width: 4.5%;' />
                                            <col style='width: 5.4%;' />
                                            <col style='width: 8.4%;' />
                                            <col style='width: 9.6%;' />
                                            <col style='width: 8.2%;' />
                                            <col style='width: 9.8%;' />
                                            <col style='width: 11.3%;' />
                                            <col style='width: 12.2%;' />
                                        </colgroup>"
                    : _landscape
                    ? @"<colgroup>
                                            <col style='width: 40%;' />
                                            <col style='width: 3%;' />
                                            <col style='width: 2.5%;' />
                                            <col style='width: 5%;' />
                                            <col style='width: 8.5%;' />
                                            <col style='width: 9%;' />
                                            <col style='width: 6%;' />
                                            <col style='width: 7.5%;' />
                                            <col style='width: 9.5%;' />
                                            <col style='width: 9%;' />
                                        </colgroup>"
                    : @"<colgroup>
                                            <col style='width: 33.5%;' />
                                            <col style='width: 4.5%;' />
                                            <col style='width: 4.5%;' />
                                            <col style='width: 6%;' />
                                            <col style='width: 9%;' />
                                            <col style='width: 10%;' />
                                            <col style='width: 7.5%;' />
                                            <col style='width: 8%;' />
                                            <col style='width: 8%;' />
                                            <col style='width: 9%;' />
                                        </colgroup>"));

            return sb;
        }

        /// <summary>
        /// Renders one ten-cell row in the same order as the header columns.
        /// </summary>
        private string GetHTMLItensItem(string descricao, string cfop, string unidade, string quantidade, string preço_un, string valor_tot,
            string pis_cofins, string bc_icms, string aliquota, string valor_icms)
        {
            // Compact and landscape rows right-align the numbers and mark filler rows with a
            // class. Filler rows are detected by their description being exactly "&nbsp;".
            if (IsCompactPrintModel() || _landscape)
            {
                return string.Format(@"<tr{10}>
                    <td class='print-62-description' style='text-align: left; white-space: normal; overflow-wrap: break-word;'>
                        {0}
                    </td>
                    <td class='print-62-value' style='text-align: center; white-space: nowrap;'>
                        {1}
                    </td>
                    <td class='print-62-value print-62-unit' style='text-align: center; white-space: nowrap;'>
                        {2}
                    </td>
                    <td class='print-62-value' style='text-align: right; white-space: nowrap;'>
                        {3}
                    </td>
                    <td class='print-62-value-small' style='text-align: right; white-space: nowrap;'>
                        {4}
                    </td>
                    <td class='print-62-value-small' style='text-align: right; white-space: nowrap;'>
                        {5}
                    </td>
                    <td class='print-62-value' style='text-align: right; white-space: nowrap;'>
                        {6}
                    </td>
                    <td class='print-62-value' style='text-align: right; white-space: nowrap;'>
                        {7}
                    </td>
                    <td class='print-62-value' style='text-align: right; white-space: nowrap;'>
                        {8}
                    </td>
                    <td class='print-62-value' style='text-align: right; white-space: nowrap;'>
                        {9}
                    </td>
                </tr>",
            descricao,
            cfop,
            unidade,
            quantidade,
            preço_un,
            valor_tot,
            pis_cofins,
            bc_icms,
            aliquota,
            valor_icms,
            descricao == "&nbsp;" ? " class='print-62-empty-row'" : string.Empty);
            }

            // The default portrait layout centers every cell and adds no class to filler rows.
            var sb = new StringBuilder();

            sb.AppendFormat(@"<tr>
                    <td class='print-62-description' style='text-align: left; white-space: normal; overflow-wrap: break-word;'>
                        {0}
                    </td>
                    <td class='print-62-value' style='text-align: center; white-space: nowrap;'>
                        {1}
                    </td>
                    <td class='print-62-value print-62-unit' style='text-align: center; white-space: nowrap;'>
                        {2}
                    </td>
                    <td class='print-62-value' style='text-align: center; white-space: nowrap;'>
                        {3}
                    </td>
                    <td class='print-62-value-small' style='text-align: center; white-space: nowrap;'>
                        {4}
                    </td>
                    <td class='print-62-value-small' style='text-align: center; white-space: nowrap;'>
                        {5}
                    </td>
                    <td class='print-62-value' style='text-align: center; white-space: nowrap;'>
                        {6}
                    </td>
                    <td class='print-62-value' style='text-align: center; white-space: nowrap;'>
                        {7}
                    </td>
                    <td class='print-62-value' style='text-align: center; white-space: nowrap;'>
                        {8}
                    </td>
                    <td class='print-62-value' style='text-align: center; white-space: nowrap;'>
                        {9}
                    </td>
                </tr>",
            descricao,
            cfop,
            unidade,
            quantidade,
            preço_un,
            valor_tot,
            pis_cofins,
            bc_icms,
            aliquota,
            valor_icms);

            return sb.ToString();
        }

        /// <summary>
        /// Closes the table opened by GetHTMLItemHeaderDetail with a hidden total row. The total
        /// comes from NFModelo62TotalsCalculator over all the invoice's items, not just this
        /// page's, and falls back to Totais.Total_NF, or 0, when it reports no items.
        /// </summary>
        private StringBuilder GetHTMLItemFooterDetail()
        {
            var sb = new StringBuilder();

            sb.AppendFormat(@"<tr style='display:none;'>
                                    <td colspan='9' style='text-align: left; border-right: 0px; font-size: 9.5px !important;'> VALOR TOTAL: </td>
                                    <td style='text-align: right; border-left: 0px; font-size: 9.5px !important;'> [TOT_NOTA] </td>
                                </tr>
                            </tbody>
                          </table>");

            var totals = NFModelo62TotalsCalculator.Calculate(_servicos);
            var provider = new CultureInfo("pt-BR");
            var totalNota = totals.HasItems
                ? totals.TotalNF
                : _item?.Totais?.Total_NF ?? 0;

            // StringBuilder.Replace fills the placeholder in place and returns the same builder.
            return sb
                .Replace("[TOT_NOTA]", totalNota.ToString("C", provider));
        }
    }
}
