/*
 * Builds the HTML of a printed NF-e invoice (DANFE) from one note, one company and an optional
 * list of charge installments, and decides how the items and the two additional-data texts are
 * split into pages. Each page is assembled from embedded HTML templates. Their bracketed
 * placeholders are replaced with encoded note and company fields, an item table, a charge table
 * and the footer texts. Page breaks are chosen by rendering candidate HTML to PDF through
 * NotaFiscal.RenderHtmlToPdf and checking the result with PrintPDF and PrintObservationLayout.
 * GenerateDanfeMultipage is the entry point, and it sets PageCount, which reads 1 until that call
 * finishes.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Reflection;
using System.Collections.Generic;
using System.Globalization;
using SyncNFe_PDF;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Configuracoes;
using NotaFiscalEntity = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565;
using NotaFiscalEntity_Itens = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens;
using NotaFiscal_Cobranca = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca;
using NFModelo5565IcmsPolicy = SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565.NFModelo5565IcmsPolicy;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.Modelo5565.Modelos
{
    /// <summary>
    /// Each instance holds one note and its print settings in read-only fields, so a new instance
    /// is needed for each note or orientation. Whole documents come only from
    /// GenerateDanfeMultipage, whose page total is then read from PageCount.
    /// </summary>
    public class DefaultPrints
    {
        /// <summary>
        /// Texto fixo exibido nas observações da NF-e emitida em ambiente de Homologação.
        /// </summary>
        internal const string HomologationNotice = "NF-e EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO — SEM VALOR FISCAL";
        /// <summary>
        /// Image source used for the barcode whenever Code128Svg cannot build one, so the header's
        /// barcode placeholder always receives a value.
        /// </summary>
        private const string EmptyImageDataUri = "data:image/gif;base64,R0lGODlhAQABAIAAAAAAAP///ywAAAAAAQABAAACAUwAOw==";
        /// <summary>
        /// Height written into the footer's additional-data placeholders in the normal case. Every
        /// measuring render also starts from this height.
        /// </summary>
        private const int DataAdditionalMinimumHeight = 200;
        /// <summary>
        /// Larger height chosen by GetDataAdditionalHeight when at least one of the two texts does
        /// not fit even on its own at the minimum height.
        /// </summary>
        private const int DataAdditionalExpandedHeight = 340;
        /// <summary>
        /// Subtracted from the chosen height to get the content-area height, leaving room for the
        /// block title; 200 gives 181 and 340 gives 321.
        /// </summary>
        private const int DataAdditionalTitleHeight = 19;
        /// <summary>
        /// Formats a transport weight with exactly three decimals in the pt-BR culture and no group
        /// separator, so 12.5 becomes "12,500" and 1234 becomes "1234,000". A null weight gives an
        /// empty string, not the &amp;nbsp; that EncodeOrBlank gives the other transport cells.
        /// </summary>
        private static string FormatPesoTransporte(decimal? peso)
        {
            if (!peso.HasValue)
            {
                return "";
            }

            return peso.Value.ToString("0.000", CultureInfo.GetCultureInfo("pt-BR"));
        }


        /// <summary>
        /// Computes the ICMS base shown in the totals block. When the note has items, it sums each
        /// item's own base as returned by NFModelo5565IcmsPolicy for that item's CST, so the total
        /// matches the BC ICMS column printed by GetItensHTML, and the stored BaseCalculo_ICMS is
        /// ignored. Without items it falls back to that stored value, or to 0 when the note itself
        /// is null.
        /// </summary>
        internal static decimal ObterBaseIcmsTotal(NotaFiscalEntity nota)
        {
            if (nota?.NotaFiscalItem == null || nota.NotaFiscalItem.Count == 0)
            {
                return nota?.BaseCalculo_ICMS ?? 0m;
            }

            decimal total = 0m;
            foreach (var item in nota.NotaFiscalItem)
            {
                total += NFModelo5565IcmsPolicy.ObterBaseIcmsProprio(item.CST, item.BaseIcms);
            }

            return total;
        }

        /// <summary>
        /// Company whose name, address and registrations fill the issuer placeholders. When it is
        /// null, those fields print empty through the null-conditional accesses in
        /// ReplaceAllCampos.
        /// </summary>
        private readonly Empresas _empresa;
        /// <summary>
        /// The note being printed. Its items, totals, transport data, key and status drive every
        /// page.
        /// </summary>
        private readonly NotaFiscalEntity _item;
        private readonly ConfiguracoesNF55 _config55;
        private readonly bool _landscape;
        /// <summary>
        /// Finished HTML for the logo cell, built once in the constructor and inserted into each
        /// page header.
        /// </summary>
        private readonly string _logoPrints;
        /// <summary>
        /// Charge installments printed on every page by GetHTMLCharge. A null or empty list leaves
        /// that section out.
        /// </summary>
        private readonly List<NotaFiscal_Cobranca> _faturas;
        private readonly string _caminhoTempFisico;
        /// <summary>
        /// Base path for the image watermarks used when the note is not in homologation. An empty
        /// value turns those images off.
        /// </summary>
        private readonly string _caminhoTempWeb;

        /// <summary>
        /// Title written into both title placeholders of the outer template by GetStruct.
        /// </summary>
        private string _titulo = "";
        

        /// <summary>
        /// Quantidade de linhas de itens por página
        /// </summary>
        private int _itensPorPagina = 10;
        
        /// <summary>
        /// Total de páginas gerado
        /// </summary>
        public int PageCount { get; private set; } = 1;

        /// <summary>
        /// Construtor da classe DefaultPrints.
        /// </summary>
        public DefaultPrints(
            ConfiguracoesNF55 config55,
            Empresas empresa,
            NotaFiscalEntity item,
            bool landscape,
            string logoPrints,
            string titulo,
            List<NotaFiscal_Cobranca> faturas = null,
            string caminhoTempFisico = "",
            string caminhoTempWeb = "",
            int itensPorPagina = 10)
        {
            _empresa = empresa;
            _item = item;
            _landscape = landscape;
            _titulo = titulo;
            _config55 = config55;
            // An empty logo becomes "&nbsp;" so the logo cell keeps its size. Otherwise the value
            // is placed as the image source inside a frame.
            _logoPrints = string.IsNullOrWhiteSpace(logoPrints)
                ? "&nbsp;"
                : $"<span class='danfe-logo-frame'><img src='{logoPrints}' alt='Logo empresa' class='danfe-logo-img' /></span>";
            _faturas = faturas;
            _caminhoTempFisico = caminhoTempFisico;
            _caminhoTempWeb = caminhoTempWeb;
            // A zero or negative items-per-page value falls back to 10. This also keeps the
            // page-count division in TryGenerateCompletePages from dividing by zero.
            _itensPorPagina = itensPorPagina > 0 ? itensPorPagina : 10;
        }

        /// <summary>
        /// Gera o documento DANFE com paginação automática (multipage)
        /// </summary>
        public string GenerateDanfeMultipage()
        {
            // The render scope is held for the whole method, so every measuring render below and
            // the final assembly run inside it. It is disposed when the method returns.
            using var _ = PdfRenderScope.Ensure();

            // A null item list is treated as empty, which still yields a single page that holds
            // only padding rows.
            var itensTodos = _item.NotaFiscalItem ?? new List<NotaFiscalEntity_Itens>();
            string fullObservation = _item.Info_ContribuINTe;
            string fullFiscalObservation = _item.Info_Fisco;
            // Portrait documents first try the plain split of a fixed number of items per page,
            // with the full texts on every page. Landscape skips this and always goes through the
            // measured pagination below.
            if (!_landscape &&
                TryGenerateCompletePages(itensTodos, fullObservation, fullFiscalObservation, out string paginaUnica))
            {
                // On success TryGenerateCompletePages has already set PageCount to the plain-split
                // page count.
                return paginaUnica;
            }

            // Divide os itens em chunks, preenchendo cada página até caber no rodapé.
            var paginas = new List<(List<NotaFiscalEntity_Itens> itens, bool observationOverflow, bool dataAdditionalContinuation)>();
            // pos is the index of the first item not yet placed. Each outer pass fixes one page
            // starting at pos and then advances by the number of items chosen for it.
            int pos = 0;
            while (pos < itensTodos.Count)
            {
                // Each page starts from the configured maximum and can only shrink. With 23 items
                // and 10 per page, before any shrinking the first page tries 10 items, the second
                // 10 and the third 3.
                int qtd = Math.Min(_itensPorPagina, itensTodos.Count - pos);
                bool observationOverflow = false;
                bool dataAdditionalContinuation = false;
                // For the test render, a non-empty text is replaced by "..." and an empty one
                // stays empty, so the check only asks whether the items and a minimal footer fit
                // on one sheet. The real texts are fitted later, in the second loop.
                string observation = string.IsNullOrEmpty(fullObservation) ? fullObservation : "...";
                string fiscalObservation = string.IsNullOrEmpty(fullFiscalObservation) ? fullFiscalObservation : "...";

                // Each pass either accepts the current choice or tightens it by one step: first it
                // turns on observationOverflow, then it removes one item at a time.
                while (true)
                {
                    // Page 1 of 1 is used because the final page count is only known after every
                    // chunk has been chosen.
                    int dataAdditionalHeight = GetDataAdditionalHeight(
                        fullObservation,
                        fullFiscalObservation,
                        itensTodos.GetRange(pos, qtd),
                        1,
                        1,
                        observationOverflow,
                        out bool fullFieldsFit);
                    // When both full texts fit in the footer at the minimum height with these
                    // items, the page needs no further test. In landscape this never happens,
                    // because GetDataAdditionalHeight returns early with false.
                    if (fullFieldsFit)
                        break;

                    string testeHtml = GetStruct(
                        GetPageHTML(
                            itensTodos.GetRange(pos, qtd),
                            1,
                            1,
                            observation,
                            fiscalObservation,
                            observationOverflow,
                            dataAdditionalHeight),
                        measureDataAdditionalField: false);

                    // The candidate page is rendered without the measurement class, using the
                    // "..." placeholders and the height just chosen. It is accepted when the PDF
                    // has exactly one page.
                    int pdfPageCount = PrintPDF.GetPageCount(NotaFiscal.RenderHtmlToPdf(testeHtml, _landscape));
                    if (pdfPageCount == 1)
                        break;

                    // On the first failure the item count is kept but observationOverflow is
                    // switched on, which adds the danfe_pagina_itens_extensos class to the page.
                    // Later failures remove one item at a time.
                    if (!observationOverflow)
                    {
                        observationOverflow = true;
                    }
                    else
                    {
                        if (qtd == 1)
                        {
                            // Item único não cabe: a página é gerada com continuação.
                            dataAdditionalContinuation = true;
                            // Leaving here keeps qtd at 1, so the outer loop still advances by one
                            // item and always ends.
                            break;
                        }

                        qtd--;
                    }
                }

                // Each entry records the page's items and both flags. The ranges never overlap,
                // because pos only moves forward by the qtd just stored.
                paginas.Add((itensTodos.GetRange(pos, qtd), observationOverflow, dataAdditionalContinuation));
                pos += qtd;
            }
            // Edge-case: se não tem itens, gera 1 página em branco
            if (paginas.Count == 0)
                paginas.Add((new List<NotaFiscalEntity_Itens>(), false, false));

            // The count is final here. Every page below is rendered with this total in its
            // [PAGTOT] placeholder, and PageCount reports the same value.
            int totalPaginas = paginas.Count;
            PageCount = totalPaginas;

            var htmlCompleto = new StringBuilder();

            for (int i = 0; i < totalPaginas; i++)
            {
                if (i > 0)
                {
                    // Quebra de página entre folhas
                    htmlCompleto.Append("<div style='page-break-before:always'></div>");
                }

                int numPag = i + 1;
                var (itensPagina, observationOverflow, dataAdditionalContinuation) = paginas[i];
                // A continuation page gets the full texts, the minimum height and allowOverflow,
                // which adds the danfe_pagina_continua class. No fitting is attempted for such a
                // page.
                if (dataAdditionalContinuation)
                {
                    htmlCompleto.Append(GetPageHTML(
                        itensPagina,
                        numPag,
                        totalPaginas,
                        fullObservation,
                        fullFiscalObservation,
                        observationOverflow,
                        DataAdditionalMinimumHeight,
                        allowOverflow: true));
                    continue;
                }

                // The height is measured again with the real page number and total, because those
                // now appear in the rendered header.
                int dataAdditionalHeight = GetDataAdditionalHeight(
                    fullObservation, fullFiscalObservation, itensPagina, numPag, totalPaginas,
                    observationOverflow, out bool dataAdditionalFieldsFit);
                // When both full texts fit together, they are used as they are. Otherwise each
                // text is fitted on its own against the chosen height, with the other text left
                // empty during its tests.
                string pageObservation = dataAdditionalFieldsFit
                    ? fullObservation
                    : FitDataAdditionalField(
                        fullObservation, false, itensPagina, numPag, totalPaginas,
                        observationOverflow, dataAdditionalHeight);
                string pageFiscalObservation = dataAdditionalFieldsFit
                    ? fullFiscalObservation
                    : FitDataAdditionalField(
                        fullFiscalObservation, true, itensPagina, numPag, totalPaginas,
                        observationOverflow, dataAdditionalHeight);

                htmlCompleto.Append(GetPageHTML(
                    itensPagina,
                    numPag,
                    totalPaginas,
                    pageObservation,
                    pageFiscalObservation,
                    observationOverflow,
                    dataAdditionalHeight));
            }

            // Pages are joined with page-break divs and wrapped once in the outer template,
            // without the measurement class.
            return GetStruct(htmlCompleto.ToString());
        }

        /// <summary>
        /// Tries the plain split of _itensPorPagina items per page, at the minimum footer height
        /// and with the full texts on every page. For example, 23 items at 10 per page give (23 +
        /// 9) / 10 = 3 pages holding 10, 10 and 3 items, and no items still give one page. The
        /// whole document is rendered once in measurement mode, and
        /// PrintObservationLayout.FitsPages judges that render against totalPages. PageCount and
        /// html are set only on success; on failure html stays null and PageCount is unchanged.
        /// </summary>
        private bool TryGenerateCompletePages(
            List<NotaFiscalEntity_Itens> items,
            string observation,
            string fiscalObservation,
            out string html)
        {
            html = null;
            const int dataAdditionalHeight = DataAdditionalMinimumHeight;
            int totalPages = Math.Max(1, (items.Count + _itensPorPagina - 1) / _itensPorPagina);
            var document = new StringBuilder();
            for (int pageIndex = 0; pageIndex < totalPages; pageIndex++)
            {
                int pos = pageIndex * _itensPorPagina;
                // The count is capped at the remaining items, so GetRange never reads past the
                // end. For an empty list it takes the empty range at index 0.
                var pageItems = items.GetRange(
                    pos,
                    Math.Min(_itensPorPagina, items.Count - pos));
                string pageHtml = GetPageHTML(
                    pageItems,
                    pageIndex + 1,
                    totalPages,
                    observation,
                    fiscalObservation,
                    false,
                    dataAdditionalHeight);
                if (pageIndex > 0)
                    document.Append("<div style='page-break-before:always'></div>");
                document.Append(pageHtml);
            }

            string testHtml = GetStruct(document.ToString(), measureDataAdditionalField: true);
            byte[] pdfBytes = NotaFiscal.RenderHtmlToPdf(testHtml, _landscape);
            // On failure the caller falls back to measured pagination and none of this document is
            // reused.
            if (!PrintObservationLayout.FitsPages(pdfBytes, totalPages))
                return false;

            PageCount = totalPages;
            // The returned document is wrapped again without the measurement class, around the
            // same page bodies that were measured.
            html = GetStruct(document.ToString());
            return true;
        }

        /// <summary>
        /// Returns the version of one text chosen by PrintObservationLayout.Fit. Fit is given a
        /// predicate that renders a candidate on this page, with these items and this height, and
        /// reports whether it fits. Every predicate call renders a full PDF.
        /// </summary>
        private string FitDataAdditionalField(
            string text,
            bool fiscalField,
            List<NotaFiscalEntity_Itens> itensPagina,
            int page,
            int totalPages,
            bool compactEmptyRows,
            int dataAdditionalHeight)
        {
            return PrintObservationLayout.Fit(
                text,
                candidate => FitsDataAdditionalField(
                    candidate, fiscalField, itensPagina, page, totalPages,
                    compactEmptyRows, dataAdditionalHeight));
        }

        /// <summary>
        /// Tests one text in isolation. fiscalField decides whether the text goes into the
        /// observation slot or the fiscal slot, and the other slot is left empty. The page is then
        /// rendered in measurement mode and PrintObservationLayout.FitsField reads the result. For
        /// homologation notes, GetPageHTML still adds the notice to the observation slot, so the
        /// notice is part of every test.
        /// </summary>
        private bool FitsDataAdditionalField(
            string text,
            bool fiscalField,
            List<NotaFiscalEntity_Itens> itensPagina,
            int page,
            int totalPages,
            bool compactEmptyRows,
            int dataAdditionalHeight)
        {
            string observation = fiscalField ? string.Empty : text;
            string fiscalObservation = fiscalField ? text : string.Empty;
            string testHtml = GetStruct(
                GetPageHTML(
                    itensPagina,
                    page,
                    totalPages,
                    observation,
                    fiscalObservation,
                    compactEmptyRows,
                    dataAdditionalHeight),
                measureDataAdditionalField: true);
            byte[] pdfBytes = NotaFiscal.RenderHtmlToPdf(testHtml, _landscape);
            return PrintObservationLayout.FitsField(pdfBytes);
        }

        /// <summary>
        /// Chooses the footer height for one page and reports whether both full texts fit together.
        /// Landscape returns the minimum without rendering, with fullFieldsFit false. Portrait
        /// first renders both texts at the minimum height and, if that fits, returns the minimum
        /// with fullFieldsFit true. Otherwise each text is rendered alone. If both fit separately
        /// the minimum is kept and the caller fits each one; if either does not fit, the expanded
        /// height is returned. A portrait call therefore makes one or three PDF renders.
        /// </summary>
        private int GetDataAdditionalHeight(
            string observation,
            string fiscalObservation,
            List<NotaFiscalEntity_Itens> itensPagina,
            int page,
            int totalPages,
            bool compactEmptyRows,
            out bool fullFieldsFit)
        {
            fullFieldsFit = false;
            if (_landscape)
                return DataAdditionalMinimumHeight;

            string fullTestHtml = GetStruct(
                GetPageHTML(
                    itensPagina,
                    page,
                    totalPages,
                    observation,
                    fiscalObservation,
                    compactEmptyRows,
                    DataAdditionalMinimumHeight),
                measureDataAdditionalField: true);
            byte[] fullPdfBytes = NotaFiscal.RenderHtmlToPdf(fullTestHtml, _landscape);
            fullFieldsFit = PrintObservationLayout.FitsField(fullPdfBytes);
            if (fullFieldsFit)
                return DataAdditionalMinimumHeight;

            bool observationFits = FitsDataAdditionalField(
                observation, false, itensPagina, page, totalPages,
                compactEmptyRows, DataAdditionalMinimumHeight);
            bool fiscalFits = FitsDataAdditionalField(
                fiscalObservation, true, itensPagina, page, totalPages,
                compactEmptyRows, DataAdditionalMinimumHeight);

            if (observationFits && fiscalFits)
                return DataAdditionalMinimumHeight;

            return DataAdditionalExpandedHeight;
        }

        /// <summary>
        /// Wraps page HTML in the Struct.html template. The body class always carries the
        /// orientation class. measureDataAdditionalField adds danfe_dados_adicionais_medicao, which
        /// every fitting render in this class sets and the returned documents leave off. The header
        /// and footer slots are emptied because each page carries its own.
        /// </summary>
        private string GetStruct(string body, bool measureDataAdditionalField = false)
        {
            string html = GetHTMLResource("Struct.html");
            return html
                .Replace("[TITULO]", _titulo)
                .Replace("[TITLE]", _titulo)
                .Replace("[BODY_CLASS]", ResolveOrientationProfileClass(_landscape) +
                    (measureDataAdditionalField ? " danfe_dados_adicionais_medicao" : string.Empty))
                .Replace("[HEADER]", "")
                .Replace("[BODY]", body)
                .Replace("[FOOTER]", "");
        }

        /// <summary>
        /// Constrói o HTML completo de uma página individual.
        /// </summary>
        private string GetPageHTML(List<NotaFiscalEntity_Itens> itensPagina, int pag, int totalPaginas, string observation, string fiscalObservation, bool compactEmptyRows = false, int dataAdditionalHeight = DataAdditionalMinimumHeight, bool allowOverflow = false)
        {
            // An empty key falls back to a fixed string, so the barcode generator always gets
            // input. The printed key text still comes from _item.Chave through FormatChaveAcesso
            // and is blank in that case.
            string chaveAcesso = !string.IsNullOrEmpty(_item.Chave) ? _item.Chave : "00000000000000000000000000000000000000000000";
            string strCodBarUri = EmptyImageDataUri;
            // Any exception from barcode generation is caught and the fallback image is used, so a
            // barcode failure never stops the page from being built.
            try
            {
                strCodBarUri = Code128Svg.CreateDataUri(chaveAcesso, 230, 38);
            }
            catch
            {
                strCodBarUri = EmptyImageDataUri;
            }
            // Homologation applies only to model 55 with environment type 2. It drives both the
            // text watermark and the notice added before the observation.
            bool homologacao = _item.Modelo == 55 && _item.TipoAmbiente == 2;

            // The class tells the templates whether the page stands alone or belongs to a
            // multipage set. It also adds the compact and continuation variants requested by the
            // caller.
            string pageClass = totalPaginas > 1 ? "danfe_pagina_multipagina" : "danfe_pagina_unica";
            if (compactEmptyRows)
                pageClass += " danfe_pagina_itens_extensos";
            if (allowOverflow)
                pageClass += " danfe_pagina_continua";

            // Content placeholders are replaced first and the logo, barcode, watermark and class
            // placeholders afterwards, so that markup is inserted unchanged.
            string cabecalhoHtml = ReplaceAllCampos(GetHTMLResource("Header.html"), pag, totalPaginas);
            cabecalhoHtml = cabecalhoHtml
                .Replace("[LOGO]", _logoPrints)
                .Replace("[BARRA]", strCodBarUri)
                .Replace("[IMAGEMFUNDO]", "")
                .Replace("[MARCA_DAGUA]", GetWatermarkHtml(homologacao))
                .Replace("[CONTINUATION_HEADER]", "")
                .Replace("[PAGE_CLASS]", pageClass);

            // Corpo
            var corpoHtml = ReplaceAllCampos(GetHTMLResource("Body.html"), pag, totalPaginas);
            // Dados dos produtos
            corpoHtml = corpoHtml.Replace("[ITENS]", GetItensHTML(itensPagina, pag, totalPaginas));
            // Faturas (parcelas de cobrança)
            corpoHtml = corpoHtml.Replace("[FATURAS]", GetHTMLCharge(_faturas));
            string observationHtml = EncodeObservation(observation);
            // The notice is prepended in bold, with a line break only when there is observation
            // text after it.
            if (homologacao)
            {
                string homologationNoticeHtml = $"<strong>{HomologationNotice}</strong>";
                observationHtml = observationHtml.Length == 0
                    ? homologationNoticeHtml
                    : homologationNoticeHtml + "<br />" + observationHtml;
            }
            string fiscalObservationHtml = EncodeObservation(fiscalObservation);

            // Rodapé
            string rodapeHtml = ReplaceAllCampos(GetHTMLResource("Footer.html"), pag, totalPaginas);
            // The content height is the chosen height minus the title height, never below 1. Both
            // heights are written with the invariant culture.
            rodapeHtml = rodapeHtml
                .Replace("[OBS]", observationHtml)
                .Replace("[INFO_FISCO]", fiscalObservationHtml)
                .Replace("[DADOS_ADICIONAIS_HEIGHT]", dataAdditionalHeight.ToString(CultureInfo.InvariantCulture))
                .Replace("[DADOS_ADICIONAIS_CONTENT_HEIGHT]",
                    Math.Max(1, dataAdditionalHeight - DataAdditionalTitleHeight)
                        .ToString(CultureInfo.InvariantCulture));
            
            // Monta a página completa
            return cabecalhoHtml + corpoHtml + rodapeHtml;
        }

        /// <summary>
        /// Homologation notes always get a text watermark from HomologationWatermark, with newlines
        /// turned into line breaks. Otherwise an image watermark appears only when a web path is
        /// set and the note is cancelled or not yet sent; a sent note that is not cancelled gets
        /// none. Cancellation takes precedence over the sent state, so a cancelled note always
        /// shows the cancelled image.
        /// </summary>
        private string GetWatermarkHtml(bool homologacao)
        {
            // A null Cancelado counts as not cancelled.
            bool cancelada = _item.Cancelado.GetValueOrDefault();

            if (homologacao)
            {
                string texto = HomologationWatermark.Resolve(
                        "NF-e", true, _item.Enviada, cancelada)
                    .Replace("\n", "<br />");
                return "<div class='danfe_marca_dagua'>" +
                       $"<span class='danfe_marca_dagua_texto'>{texto}</span>" +
                       "</div>";
            }

            if (string.IsNullOrEmpty(_caminhoTempWeb) || (_item.Enviada && !cancelada))
                return string.Empty;

            string nomeImagem = cancelada ? "NFeCancelada.png" : "NFeNaoEnviada.png";
            // Backslashes become forward slashes, so a base of temp\web yields
            // temp/web/NFeCancelada.png whatever separator Path.Combine used.
            string imagemUri = Path.Combine(_caminhoTempWeb, nomeImagem)
                .Replace(@"\", "/");
            return $"<div class='danfe_marca_dagua'><img src='{imagemUri}' /></div>";
        }

        /// <summary>
        /// Null becomes an empty string before encoding, so the placeholder of a missing field is
        /// cleared.
        /// </summary>
        private static string EncodeText(string text)
        {
            return WebUtility.HtmlEncode(text ?? string.Empty);
        }

        /// <summary>
        /// Null or empty text gives a non-breaking space so the table cell keeps its height; other
        /// text is encoded.
        /// </summary>
        private static string EncodeOrBlank(string text)
        {
            return string.IsNullOrEmpty(text) ? "&nbsp;" : WebUtility.HtmlEncode(text);
        }

        /// <summary>
        /// Encodes first and inserts the &lt;br /&gt; tags only afterwards, so the tags are not
        /// escaped. CRLF is folded before a lone CR; in the other order, each CRLF would produce
        /// two breaks.
        /// </summary>
        private static string EncodeObservation(string text)
        {
            return WebUtility.HtmlEncode(text ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Replace("\n", "<br />");
        }

        /// <summary>
        /// Maps the orientation flag to the body class that the outer template uses.
        /// </summary>
        internal static string ResolveOrientationProfileClass(bool landscape)
        {
            return landscape
                ? "orientation-landscape"
                : "orientation-portrait";
        }


        /// <summary>
        /// Substitui variáveis de conteúdo (campos da Nota/Empresa). Não toca em placeholders de tamanho
        /// (ex.: [IMAGEMFUNDO]) — evita quebrar o merge CSS@@@HTML na saída.
        /// </summary>
        private string ReplaceAllCampos(string html, int pagina = 1, int pagTot = 1)
        {
            // The note total is computed once per call. Each page runs this method for its header,
            // body and footer templates, so the total is computed three times per page.
            decimal totalNF = CalcularTotalNF();

            // Text fields go through EncodeText or EncodeOrBlank, while numbers and dates are
            // formatted directly. Money uses "#,##0.#0" in the current culture, which gives group
            // separators and two decimals, so 1234.5 prints as 1.234,50 under pt-BR. When _item is
            // null, expressions such as _item?.Valor_ICMS.ToString(...) yield null, and
            // String.Replace with a null replacement removes the placeholder.
            return html
                .Replace("[EMPRESA]", EncodeText(_empresa?.RazaoSocial))
                .Replace("[EMP_END]", EncodeText($"{_empresa?.Logradouro}, {_empresa?.Numero} {_empresa?.Complemento}"))
                .Replace("[EMP_BAIRRO]", EncodeText(_empresa?.Bairro))
                .Replace("[EMP_CIDADE]", EncodeText(_empresa?.NomeMunicipio + " - " + _empresa?.UF))
                .Replace("[EMP_CEP]", "CEP: " + EncodeText(_empresa?.CEP))
                .Replace("[EMP_FONE]", EncodeText(_empresa?.Telefone))
                .Replace("[CNPJ]", EncodeText(_empresa?.CNPJ))
                .Replace("[IE]", EncodeText(_empresa?.IE))
                .Replace("[IM]", EncodeText(_empresa?.IM))
                .Replace("[DESTINATARIO]", EncodeText(_item?.DestinatarioRazao))
                .Replace("[DEST_CNPJ]", EncodeText(_item?.DestinatarioCNPJ))
                .Replace("[DEST_IE]", EncodeText(_item?.DestinatarioIE))
                .Replace("[DEST_END]", EncodeText($"{_item?.DestinatarioLogradouro} {_item?.DestinatarioNumero} {_item?.DestinatarioComplemento}"))
                .Replace("[DEST_BAIRRO]", EncodeText(_item?.DestinatarioBairro))
                .Replace("[DEST_CEP]", EncodeText(_item?.DestinatarioCEP))
                .Replace("[DEST_MUNI]", EncodeText(_item?.DestinatarioMunicipio))
                .Replace("[DEST_FONE]", EncodeText(_item?.DestinatarioFone))
                .Replace("[DEST_UF]", EncodeText(_item?.DestinatarioUF))
                .Replace("[NF]", _item?.Numero.ToString() ?? "")
                .Replace("[SERIE]", _item?.Serie.ToString() ?? "")
                .Replace("[CHAVE]", FormatChaveAcesso(_item?.Chave))
                .Replace("[PROTOCOLO]", _item?.NumeroProtocolo != null ? EncodeText(_item.NumeroProtocolo) : "&nbsp;")
                .Replace("[NATUREZA]", EncodeText(_item?.NaturezaOperacao))
                .Replace("[D]", _item?.Tipo?.ToString() ?? "")
                .Replace("[PAG]", pagina.ToString())
                .Replace("[PAGTOT]", pagTot.ToString())
                .Replace("[DATA_EMISSAO]", _item?.DataEmissao.ToString("dd/MM/yyyy"))
                .Replace("[DATA_SAIDA]", _item?.DataSaidaOuEntrada?.ToString("dd/MM/yyyy") ?? "&nbsp;")
                .Replace("[HORA_SAIDA]", _item?.DataSaidaOuEntrada?.ToString("HH:mm:ss") ?? "&nbsp;")
                .Replace("[TRANSPORTADORA]", EncodeOrBlank(_item?.TransporteRazao))
                .Replace("[TRANSP_CNPJ]", EncodeOrBlank(_item?.TransporteCNPJ))
                .Replace("[TRANSP_END]", EncodeOrBlank(_item?.TransporteLogradouro))
                .Replace("[TRANSP_MUNI]", EncodeOrBlank(_item?.TransporteMunicipio))
                .Replace("[TRANSP_UF]", EncodeOrBlank(_item?.TransporteUF))
                .Replace("[TRANSP_IE]", EncodeOrBlank(_item?.TransporteIE))
                .Replace("[PLACA]", EncodeOrBlank(_item?.TransporteVeiculoPlaca))
                .Replace("[ANTT]", EncodeOrBlank(_item?.TransporteVeiculoRTNC))
                .Replace("[UF]", EncodeOrBlank(_item?.TransporteVeiculoUF))
                .Replace("[TRANSP_QTD]", _item?.TransporteVolumeQuantidade?.ToString() ?? "&nbsp;")
                .Replace("[TRANSP_ESPECIE]", EncodeOrBlank(_item?.TransporteVolumeEspecie))
                .Replace("[MARCA]", EncodeOrBlank(_item?.TransporteVolumeMarca))
                .Replace("[TRANSP_NUMERO]", EncodeOrBlank(_item?.TransporteVolumeNumeracao))
                .Replace("[TRANSP_PBRUTO]", FormatPesoTransporte(_item?.TransporteVolumeBruto))
                .Replace("[TRANSP_PLIQ]", FormatPesoTransporte(_item?.TransporteVolumeLiquido))
                .Replace("[T]", GetModelTransport())
                .Replace("[BC]", _item == null ? "" : ObterBaseIcmsTotal(_item).ToString("#,##0.#0"))
                .Replace("[ICMSVALOR]", _item?.Valor_ICMS.ToString("#,##0.#0"))
                .Replace("[BCST]", _item?.BaseCalculo_ICMSST.ToString("#,##0.#0"))
                .Replace("[ICMSST]", _item?.Valor_ICMSST.ToString("#,##0.#0"))
                .Replace("[TOTALPROD]", _item?.Total_Prod_Serv.ToString("#,##0.#0"))
                .Replace("[FRETE]", _item?.Frete.ToString("#,##0.#0"))
                .Replace("[SEGURO]", _item?.Seguro.ToString("#,##0.#0"))
                .Replace("[DESCONTO]", _item?.Desconto.ToString("#,##0.#0"))
                .Replace("[OUTRASDESP]", _item?.OUTRO.ToString("#,##0.#0"))
                .Replace("[IPI]", _item?.IPI.ToString("#,##0.#0"))
                .Replace("[TOTALNF]", _item == null ? "" : totalNF.ToString("#,##0.#0"))
                .Replace("[TOTALSERVICOS]", _item?.Total_Servico.ToString("#,##0.#0"))
                .Replace("[BCISSQN]", _item?.Base_Calculo_ISSQN.ToString("#,##0.#0"))
                .Replace("[VALORISSQN]", _item?.Valor_ISSQN.ToString("#,##0.#0"));
        }

        /// <summary>
        /// Formata a chave de acesso em blocos de 4 dígitos separados de forma sutil.
        /// </summary>
        private static string FormatChaveAcesso(string chave)
        {
            // The key is split into groups of 4 characters joined by two thin spaces (&#8201;).
            // For example, a 44-character key gives 11 groups. A shorter last group is kept as is.
            if (string.IsNullOrEmpty(chave))
                return "";

            var sb = new StringBuilder();
            for (int pos = 0; pos < chave.Length; pos += 4)
            {
                if (pos > 0)
                    sb.Append("&#8201;&#8201;");

                // Each group is encoded separately, so the thin-space entities placed between
                // groups are not themselves encoded.
                sb.Append(WebUtility.HtmlEncode(chave.Substring(pos, Math.Min(4, chave.Length - pos))));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Calcula o total da NF
        /// </summary>
        private decimal CalcularTotalNF()
        {
            if (_item == null) return 0;

            // Imported notes flagged to keep their total print the stored Total_NF unchanged and
            // skip the recomputation.
            if (_item.PreservarTotalNFImportacao)
                return _item.Total_NF;

            // The stored product total is used only when the note has no items.
            decimal totalProdutos = _item.Total_Prod_Serv;
            if (_item.NotaFiscalItem != null && _item.NotaFiscalItem.Count > 0)
            {
                totalProdutos = 0m;
                foreach (var item in _item.NotaFiscalItem)
                {
                    // Null items and items not marked CompoeTotalNF are skipped. For example,
                    // items of 100.00 (counted) and 50.00 (not counted) give a product total of
                    // 100.00.
                    if (item != null && item.CompoeTotalNF)
                        totalProdutos += item.ValorTotal;
                }
            }

            // NFModelo5565TotalHelper combines the product sum with the note's other amounts and
            // its purpose; this method only supplies the product sum.
            return SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565.NFModelo5565TotalHelper.CalcularTotalNF(
                totalProdutos,
                _item.IPI,
                _item.Valor_ICMSST,
                _item.Valor_FCP_ST,
                _item.Frete,
                _item.Seguro,
                _item.OUTRO,
                _item.Desconto,
                _item.Valor_IPI_Devolvido,
                _item.Finalidade);
        }




        /// <summary>
        /// Gera o HTML dos itens com paginação
        /// </summary>
        /// <param name="itens">Itens completos da nota</param>
        /// <param name="pagina">Número da página atual (1-based)</param>
        /// <param name="totalPaginas">Total de páginas</param>
        private string GetItensHTML(List<NotaFiscalEntity_Itens> itens, int pagina = 1, int totalPaginas = 1, bool paginaComplementar = false)
        {
            // A null list gives a table that holds only padding rows.
            if (itens == null)
                itens = new List<NotaFiscalEntity_Itens>();

            var produtos = new StringBuilder();

            produtos.Append(@"
                <h3 class='danfe_titulo_externo'>Itens da nota fiscal</h3>
                <table class='danfe_item_cabecalho_tabela'>
                    <colgroup>
                        <col style='width: 4%;' />
                        <col style='width: 32%;' />
                        <col style='width: 6%;' />
                        <col style='width: 3.5%;' />
                        <col style='width: 4.5%;' />
                        <col style='width: 4%;' />
                        <col style='width: 5%;' />
                        <col style='width: 7%;' />
                        <col style='width: 7%;' />
                        <col style='width: 7%;' />
                        <col style='width: 6%;' />
                        <col style='width: 5.5%;' />
                        <col style='width: 4.25%;' />
                        <col style='width: 4.25%;' />
                    </colgroup>
                    <tr>
                        <th class='danfe_item_cabecalho' style='text-align: left;'>C&oacute;digo</th>
                        <th class='danfe_item_cabecalho' style='text-align: left;'>Descri&ccedil;&atilde;o do produto/servi&ccedil;o</th>
                        <th class='danfe_item_cabecalho' style='text-align: left;'>NCM/SH</th>
                        <th class='danfe_item_cabecalho' style='text-align: center;'>CST</th>
                        <th class='danfe_item_cabecalho' style='text-align: center;'>CFOP</th>
                        <th class='danfe_item_cabecalho' style='text-align: center;'>UN</th>
                        <th class='danfe_item_cabecalho' style='text-align: right;'>Qtde</th>
                        <th class='danfe_item_cabecalho' style='text-align: right;'>Pre&ccedil;o un</th>
                        <th class='danfe_item_cabecalho' style='text-align: right;'>Pre&ccedil;o total</th>
                        <th class='danfe_item_cabecalho' style='text-align: right;'>BC ICMS</th>
                        <th class='danfe_item_cabecalho' style='text-align: right;'>Vlr.ICMS</th>
                        <th class='danfe_item_cabecalho' style='text-align: right;'>Vlr.IPI</th>
                        <th class='danfe_item_cabecalho' style='text-align: right;'>%ICMS</th>
                        <th class='danfe_item_cabecalho' style='text-align: right;'>%IPI</th>
                    </tr>
            ");

            // Without configuration, quantities use 4 decimal places and unit prices 2. Both
            // counts go to NFModelo5565DecimalFormatter.FormatarSemZerosFinais together with the
            // fixed argument 2.
            int casasValor = _config55 != null ? _config55.CasasDecimaisQtde : 4;
            int casasUnit = _config55 != null ? _config55.CasasDecimaisValorUnit : 2;

            // Total de linhas visuais por página (configurável)
            int totalLinhasPagina = _itensPorPagina > 0 ? _itensPorPagina : 10;

            // Padding: linhas em branco até completar as linhas visuais da página
            int linhasPreenchidas = paginaComplementar
                ? 0
                : ResolveTotalLinhasVisuais(
                    totalLinhasPagina,
                    itens.Count,
                    pagina,
                    totalPaginas);

            // Counts the item rows already written; the padding loop continues from this count.
            int linhasImpressas = 0;

            // Função auxiliar para adicionar uma linha de item
            Action<string, string, string, string, string, string, string, string, string, string, string, string, string, string>
            addLinha = (cod, desc, ncm, cst, cfop, un, qtde, vUnit, vTotal, bcIcms, vIcms, vIpi, aliqIcms, aliqIpi) =>
            {
                // Argument {14} adds the empty-row class when the code cell is "&nbsp;". Only
                // padding rows pass that value, because real codes are encoded and never produce
                // it.
                produtos.AppendFormat(@"
                    <tr class='danfe_item{14}'>
                        <td align='left' style='border-right: 1px solid black;vertical-align: top;'>{0}</td>
                        <td align='left' style='border-right: 1px solid black;vertical-align: top;'>{1}</td>
                        <td align='left' style='border-right: 1px solid black;vertical-align: top;'>{2}</td>
                        <td style='border-right: 1px solid black; text-align: center;vertical-align: top;'>{3}</td>
                        <td style='border-right: 1px solid black; text-align: center;vertical-align: top;'>{4}</td>
                        <td style='border-right: 1px solid black; text-align: center;vertical-align: top;'>{5}</td>
                        <td style='border-right: 1px solid black; text-align: right;vertical-align: top;'>{6}</td>
                        <td style='border-right: 1px solid black; text-align: right;vertical-align: top;'>{7}</td>
                        <td style='border-right: 1px solid black; text-align: right;vertical-align: top;'>{8}</td>
                        <td style='border-right: 1px solid black; text-align: right;vertical-align: top;'>{9}</td>
                        <td style='border-right: 1px solid black; text-align: right;vertical-align: top;'>{10}</td>
                        <td style='border-right: 1px solid black; text-align: right;vertical-align: top;'>{11}</td>
                        <td style='border-right: 1px solid black; text-align: right;vertical-align: top;'>{12}</td>
                        <td style='border-right: 1px solid black; text-align: right;vertical-align: top;'>{13}</td>
                    </tr>",
                    cod, desc, ncm, cst, cfop, un, qtde, vUnit, vTotal, bcIcms, vIcms, vIpi, aliqIcms, aliqIpi,
                    cod == "&nbsp;" ? " danfe_item_vazio" : string.Empty);
            };

            foreach (var item in itens)
            {
                string descricao = EncodeText(item.Descricao);
                string infAdProd = item.InfAdProd ?? string.Empty;
                // Additional product info is cut to its first 60 characters plus "..." before
                // encoding, so an entity such as &amp; is never split. A 75-character text prints
                // as 60 characters followed by the ellipsis.
                string infAdProdResumo = infAdProd.Length <= 60 ? infAdProd : infAdProd.Substring(0, 60) + "...";
                descricao += string.IsNullOrEmpty(infAdProdResumo) ? string.Empty : "<br/>" + EncodeText(infAdProdResumo);

                // The CST cell joins Origem with the CST, padded to at least two digits by the
                // "###00" format, so origin 0 with CST 0 gives "000" and origin 1 with CST 40
                // gives "140". The BC ICMS cell uses the same NFModelo5565IcmsPolicy rule as
                // ObterBaseIcmsTotal, which keeps rows and totals consistent.
                addLinha(
                    EncodeText(item.Codigo),
                    descricao,
                    EncodeText(item.NCM),
                    item.Origem.ToString() + item.CST.ToString("###00"),
                    EncodeText(item.CFOP),
                    EncodeText(item.Unidade),
                    NFModelo5565DecimalFormatter.FormatarSemZerosFinais(item.Quantidade, casasValor, 2),
                    NFModelo5565DecimalFormatter.FormatarSemZerosFinais(item.ValorUnit, casasUnit, 2),
                    item.ValorTotal.ToString("#,##0.#0"),
                    NFModelo5565IcmsPolicy.ObterBaseIcmsProprio(item.CST, item.BaseIcms).ToString("#,##0.#0"),
                    item.ValorIcms.ToString("#,##0.#0"),
                    item.ValorIpi.ToString("#,##0.#0"),
                    item.AliqIcms.ToString("#,##0.#0"),
                    item.AliqIpi.ToString("#,##0.#0")
                );

                linhasImpressas++;
            }

            // Preenche as linhas vazias restantes para padding visual da página
            for (; linhasImpressas < linhasPreenchidas; linhasImpressas++)
            {
                // Padding rows pass "&nbsp;" as their code, which the lambda marks with
                // danfe_item_vazio. With 10 lines per page and 7 items, 3 padding rows are added;
                // when the items reach the line count, none are.
                addLinha(
                    "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;",
                    "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;", "&nbsp;"
                );
            }

            // A final full-width row closes the table after the items and the padding.
            produtos.Append(@"
                    <tr>
                        <td class='danfe_item_ultimo' colspan='14'>&nbsp;</td>
                    </tr>
                </table>");

            return produtos.ToString();

        }

        /// <summary>
        /// Returns the configured line count as it is, so every page, including the last, is padded
        /// to the same number of rows.
        /// </summary>
        private int ResolveTotalLinhasVisuais(
            int totalLinhasPagina,
            int itensNestaPagina,
            int pagina,
            int totalPaginas)
        {
            return totalLinhasPagina;
        }

        /// <summary>
        /// Gera o HTML das faturas (parcelas de cobrança), 3 por linha
        /// </summary>
        private string GetHTMLCharge(List<NotaFiscal_Cobranca> faturas)
        {
            // A null or empty list returns an empty string, so the [FATURAS] placeholder is
            // cleared and no heading appears.
            if (faturas != null && faturas.Count > 0)
            {
                var ln = new StringBuilder();
                // Counts the installments already placed in the open row. A row opens when the
                // count is 0 and closes when it reaches 3.
                int contTables = 0;

                foreach (NotaFiscal_Cobranca row in faturas)
                {
                    if (contTables == 0)
                        ln.Append("<tr class='danfe_item'>");

                    // A missing due date prints the word "Fatura" in its place. The value uses
                    // group separators and two decimals.
                    ln.AppendFormat(@"
                        <td align='left'>{0}</td>
                        <td align='left'>{1}</td>
                        <td style='border-right: solid black 1px'>{2}</td>",
                        EncodeText(Convert.ToString(row.Numero)),
                        row.Vencimento.HasValue ? row.Vencimento.Value.ToString("dd/MM/yyyy") : "Fatura",
                        row.Valor.Value.ToString("#,##0.#0"));

                    contTables++;
                    if (contTables == 3)
                    {
                        ln.Append("</tr>");
                        contTables = 0;
                    }
                }

                // Fecha <tr> aberto se quantidade de faturas não é múltipla de 3
                if (contTables > 0 && contTables < 3)
                {
                    // Blank cells fill the last row to three slots, so 5 installments give a full
                    // row of 3 and a second row of 2 plus one blank slot.
                    for (; contTables < 3; contTables++)
                    {
                        ln.Append(@"
                            <td align='left'>&nbsp;</td>
                            <td align='left'>&nbsp;</td>
                            <td style='border-right: solid black 1px'>&nbsp;</td>");
                    }
                    ln.Append("</tr>");
                }

                var saida = new StringBuilder();
                saida.Append("<h3 class='danfe_titulo_externo'>Faturas</h3>");
                // The header repeats the three column titles three times to match the three
                // installments per row.
                saida.Append(@"
                        <table class='danfe_tabelas'>
                            <tr class='danfe_item_cabecalho_tabela' align='left'>
                                <th class='danfe_item_cabecalho'>N&uacute;mero</th>
                                <th class='danfe_item_cabecalho'>Vencimento</th>
                                <th class='danfe_item_cabecalho' style='text-align: right;'>Valor</th>
                                <th class='danfe_item_cabecalho'>N&uacute;mero</th>
                                <th class='danfe_item_cabecalho'>Vencimento</th>
                                <th class='danfe_item_cabecalho' style='text-align: right;'>Valor</th>
                                <th class='danfe_item_cabecalho'>N&uacute;mero</th>
                                <th class='danfe_item_cabecalho'>Vencimento</th>
                                <th class='danfe_item_cabecalho' style='text-align: right;'>Valor</th>
                            </tr>");
                saida.Append(ln.ToString());
                saida.Append(@"
                            <tr>
                                <td class='danfe_item_ultimo' colspan='9'>&nbsp;</td>
                            </tr>
                        </table>");

                return saida.ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Reads an embedded template by appending fileName to a fixed resource prefix and returns
        /// its whole text. A resource that cannot be found throws with the full name. Nothing is
        /// cached, so each call reads the resource again: GetPageHTML reads three templates per
        /// page and GetStruct reads one per wrap, including every measuring render.
        /// </summary>
        public static string GetHTMLResource(string fileName)
        {
            
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = $"SyriVia.Html.Invoices.Model5565.NotaFiscal.DefaultPrints.{fileName}";
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new Exception("Recurso HTML não encontrado: " + resourceName);
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }


        /// <summary>
        /// A null or empty modality gives a non-breaking space. A one-character code maps to its
        /// label, and any unlisted single character, such as "5", prints the "9 - Sem Ocorrência de
        /// Transporte" label. Longer values are printed encoded as they are, without mapping.
        /// </summary>
        private string GetModelTransport()
        {
            string retorno = "&nbsp;";

            if (!string.IsNullOrEmpty(_item.TransporteModalidade))
            {
                if (_item.TransporteModalidade.Length == 1)
                {
                    switch (_item.TransporteModalidade)
                    {
                        case "0": retorno = "0 - Contratação do Frete por conta do Remetente (CIF)"; break;
                        case "1": retorno = "1 - Contratação do Frete por conta do Destinatário (FOB)"; break;
                        case "2": retorno = "2 - Contratação do Frete por conta de Terceiros"; break;
                        case "3": retorno = "3 - Transporte Próprio por conta do Remetente"; break;
                        case "4": retorno = "4 - Transporte Próprio por conta do Destinatário"; break;
                        case "9": retorno = "9 - Sem Ocorrência de Transporte"; break;
                        default: retorno = "9 - Sem Ocorrência de Transporte"; break;
                    }
                }
                else
                {
                    retorno = EncodeText(_item.TransporteModalidade);
                }
            }

            return retorno;
        }
    }
}
