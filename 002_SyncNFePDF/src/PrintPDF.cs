/*
 * Converts HTML to PDF through OpenHtmlToPdf and reshapes or joins the results with PdfSharp.
 * GetListPDF renders a paginated listing block by block. It first writes embedded base64 images to
 * files in a per-operation work folder, then renders each block and checks its page count. Each
 * block's PDF is saved to disk, and finally every page is imported into one document whose bytes
 * are returned; the work folder is deleted afterwards. The GetPDF overloads and the A4 helpers all
 * end in RenderA4. RenderA4 produces either a plain A4 page or a page shrunk by a render scale.
 * Scaled and supersampled renders are redrawn onto A4-sized pages by ScalePagesToA4.
 */
using OpenHtmlToPdf;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SyncNFe_PDF
{
    public class PrintPDF
    {
        /// <summary>
        /// Matches a src attribute whose value is a base64 data URI of one of the listed image
        /// types. The closing quote must equal the opening one (backreference \1), and the data may
        /// span CR/LF. Named groups capture the whole URI, the type and the payload.
        /// </summary>
        private static readonly Regex ListImageSource = new Regex(
            "\\bsrc\\s*=\\s*([\"'])(?<uri>data:image/" +
            "(?<type>png|jpeg|jpg|gif|bmp|webp);base64,(?<data>[A-Za-z0-9+/=\\r\\n]+))\\1",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// The blocks are enumerated once, lazily, as rendering proceeds. They must start at page
        /// 1, follow on without gaps, hold 1 to 32 pages each and agree on TotalPages. When
        /// fitPageHeightPx is given, each block is rendered with a zoom that fits that pixel height
        /// to one A4 page.
        /// </summary>
        public static byte[] GetListPDF(
            IEnumerable<PdfListHtmlBlock> blocks,
            string title,
            bool landscape,
            Action<int, int, string> progress = null,
            Action<PdfListStageMetrics> diagnostic = null,
            decimal? fitPageHeightPx = null)
        {
            // Cancellation and an optional shared progress callback come from the ambient
            // PdfRenderScope. When a shared callback exists, both callbacks receive every update,
            // the caller's first.
            var cancellation = PdfRenderScope.CurrentCancellationToken;
            var suppliedProgress = progress;
            var sharedProgress = PdfRenderScope.Current?.ListProgress;
            if (sharedProgress != null)
            {
                progress = (current, total, detail) =>
                {
                    suppliedProgress?.Invoke(current, total, detail);
                    sharedProgress(current, total, detail);
                };
            }

            diagnostic = diagnostic ?? PdfRenderScope.ReportListStage;

            cancellation.ThrowIfCancellationRequested();

            // Cada operação usa uma pasta separada, permitindo que várias listagens
            // preparem blocos em paralelo sem apagar ou unir arquivos umas das outras.
            var work = Path.Combine(
                PdfTemporaryStorage.EnsureDirectory("ListOperations"),
                Guid.NewGuid().ToString("N"));
            // The work folder gets a fresh GUID name under ListOperations and is removed in the
            // finally block, whatever the outcome.
            Directory.CreateDirectory(work);
            // Source streams and imported documents stay open until after the merged output is
            // saved, and are disposed in the finally block.
            var streams = new List<FileStream>();
            var documents = new List<PdfDocument>();

            try
            {
                // Cada bloco recebido já tem 32 páginas ou menos. Nunca há uma chamada
                // do conversor para a listagem inteira: a memória depende da página,
                // não da quantidade de registros informada pelo usuário.
                var files = new List<string>();
                // Keyed by the whole data URI across all blocks, so an image repeated on many
                // pages is written to disk once and reused.
                var assets = new Dictionary<string, string>(StringComparer.Ordinal);
                var completedPages = 0;
                var totalPages = 0;
                foreach (var block in blocks)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // The first block sets totalPages. For example, blocks starting at pages 1, 33
                    // and 65 with 32, 32 and 6 pages and TotalPages 70 pass. A block starting at
                    // 34, a block of 33 pages or a block claiming 71 total pages throws.
                    if (block.PageCount < 1 || block.PageCount > 32 ||
                        block.FirstPage != completedPages + 1 ||
                        (totalPages != 0 && block.TotalPages != totalPages))
                    {
                        throw new InvalidDataException("Sequência de páginas inválida na listagem.");
                    }
                    totalPages = block.TotalPages;

                    var preparation = Stopwatch.StartNew();
                    // The reported html time adds the caller's own preparation time to the image
                    // extraction time.
                    var html = MaterializeListImages(block.Html, work, assets);
                    if (diagnostic != null)
                    {
                        diagnostic(new PdfListStageMetrics
                        {
                            Stage = "html",
                            Milliseconds = block.PreparationMilliseconds +
                                preparation.ElapsedMilliseconds,
                            HtmlBytes = Encoding.UTF8.GetByteCount(html),
                            Pages = block.PageCount,
                            TotalPages = totalPages
                        });
                    }
                    // While the child scope is open, the converter reports either a queue wait or
                    // the range being converted. For example, FirstPage 33 with PageCount 32 out
                    // of 70 reports "Convertendo páginas 33 a 64 de 70...".
                    using (PdfRenderScope.BeginChild(cancellation, waiting =>
                        progress?.Invoke(
                            completedPages,
                            totalPages,
                            waiting
                                ? "Aguardando vaga no conversor de PDF..."
                                : $"Convertendo páginas {block.FirstPage} a {block.FirstPage + block.PageCount - 1} de {totalPages}...")))
                    {
                        var render = Stopwatch.StartNew();
                        var pdf = fitPageHeightPx.HasValue
                            ? GetPDFFitPageHeight(
                                html, title, landscape, fitPageHeightPx.Value)
                            : GetPDF(html, title, landscape);
                        cancellation.ThrowIfCancellationRequested();
                        // The produced bytes are reopened to count pages. If a block came out with
                        // more or fewer pages, later FirstPage values would no longer match the
                        // real page numbers, so this throws instead.
                        if (GetPageCount(pdf) != block.PageCount)
                        {
                            throw new InvalidDataException(
                                "O conversor alterou a quantidade de páginas do bloco da listagem.");
                        }
                        // Zero-padded names 0000.pdf, 0001.pdf and so on follow the order of the
                        // files list used when merging.
                        var file = Path.Combine(work, files.Count.ToString("D4") + ".pdf");
                        File.WriteAllBytes(file, pdf);
                        files.Add(file);
                        // completedPages is updated before the render metric, so its Pages figure
                        // is cumulative.
                        completedPages += block.PageCount;
                        if (diagnostic != null)
                        {
                            diagnostic(new PdfListStageMetrics
                            {
                                Stage = "render",
                                Milliseconds = render.ElapsedMilliseconds,
                                Pages = completedPages,
                                TotalPages = totalPages
                            });
                        }
                        progress?.Invoke(
                            completedPages,
                            totalPages,
                            $"Páginas convertidas: {completedPages} de {totalPages}.");
                    }
                }
                // Catches an empty block sequence and a listing that stops short, such as blocks
                // ending at page 64 when TotalPages is 70.
                if (completedPages == 0 || completedPages != totalPages)
                {
                    throw new InvalidDataException("A listagem não gerou todas as páginas esperadas.");
                }

                progress?.Invoke(
                    completedPages,
                    totalPages,
                    "Unindo as páginas e finalizando o PDF...");
                var merge = Stopwatch.StartNew();
                using (var output = new PdfDocument())
                {
                    output.Info.Title = title;
                    output.PageMode = PdfPageMode.UseThumbs;
                    foreach (var file in files)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                        streams.Add(stream);
                        // Import mode is what allows these pages to be added to another document.
                        var input = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
                        documents.Add(input);
                        foreach (var page in input.Pages)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            output.AddPage(page);
                        }
                    }
                    // The merged document is saved into the work folder and read back as the
                    // returned bytes; the file is deleted along with the folder.
                    var merged = Path.Combine(work, "listagem.pdf");
                    cancellation.ThrowIfCancellationRequested();
                    output.Save(merged);
                    cancellation.ThrowIfCancellationRequested();
                    var finalPdf = File.ReadAllBytes(merged);
                    if (diagnostic != null)
                    {
                        diagnostic(new PdfListStageMetrics
                        {
                            Stage = "merge",
                            Milliseconds = merge.ElapsedMilliseconds,
                            Pages = completedPages,
                            TotalPages = totalPages
                        });
                    }
                    progress?.Invoke(
                        completedPages,
                        totalPages,
                        "PDF finalizado. Enviando ao navegador...");
                    return finalPdf;
                }
            }
            finally
            {
                // Documents are disposed before the streams they were read from; the folder is
                // deleted last.
                foreach (var input in documents) input.Dispose();
                foreach (var stream in streams) stream.Dispose();
                // Uma falha de limpeza não invalida o PDF gerado.
                try { Directory.Delete(work, true); }
                catch (Exception exception)
                {
                    // Only I/O and access errors during cleanup become trace warnings; any other
                    // exception propagates, and one thrown here replaces an exception already
                    // leaving the try block.
                    if (exception is IOException || exception is UnauthorizedAccessException)
                    {
                        Trace.TraceWarning(
                            "Falha ao limpar a operação de listagem '" + work + "': " + exception.Message);
                    }
                    else throw;
                }
            }
        }

        /// <summary>
        /// Rewrites each matching src to a file URI in directory and returns the new HTML. Payloads
        /// that are not valid base64 are left as they were. Files are numbered by the cache size,
        /// so the first becomes image-0 with the lowercased type as its extension.
        /// </summary>
        private static string MaterializeListImages(
            string html,
            string directory,
            Dictionary<string, string> assets)
        {
            return ListImageSource.Replace(html, match =>
            {
                var cancellation = PdfRenderScope.CurrentCancellationToken;
                cancellation.ThrowIfCancellationRequested();
                var encoded = match.Groups["uri"].Value;
                if (!assets.TryGetValue(encoded, out var uri))
                {
                    byte[] bytes;
                    try
                    {
                        // Apenas data:image é aceito. Assim o conversor não sai para rede
                        // nem lê arquivos por meio de uma referência em HTML.
                        bytes = Convert.FromBase64String(match.Groups["data"].Value);
                    }
                    catch (FormatException)
                    {
                        return match.Value;
                    }
                    var local = Path.Combine(
                        directory,
                        "image-" + assets.Count + "." +
                        match.Groups["type"].Value.ToLowerInvariant());
                    File.WriteAllBytes(local, bytes);
                    assets[encoded] = uri = new Uri(local).AbsoluteUri;
                }
                var quote = match.Groups[1].Value;
                // The original quote character is kept so the attribute stays well formed.
                return "src=" + quote + uri + quote;
            });
        }

        /// <summary>
        /// Opens the bytes in import mode only to read the page count.
        /// </summary>
        public static int GetPageCount(byte[] pdf)
        {
            using (var stream = new MemoryStream(pdf))
            using (var document = PdfReader.Open(stream, PdfDocumentOpenMode.Import))
            {
                return document.PageCount;
            }
        }

        /// <summary>
        /// This and the following GetPDF overloads only fill in defaults: intelligent shrinking on,
        /// no zoom, no render scale, zero margin. They then call RenderA4 with the standard-DPI
        /// flag off.
        /// </summary>
        public static byte[] GetPDF(string html, string title, bool landscape)
        {
            return GetPDF(html, title, landscape, false, null);
        }

        public static byte[] GetPDF(
            string html,
            string title,
            bool landscape,
            bool disableIntelligentShrinking,
            decimal? zoomFactor)
        {
            return GetPDF(html, title, landscape, disableIntelligentShrinking, zoomFactor, null);
        }

        // Renderiza o layout de uma versão maior para reduzir serrilhado em fontes e
        // documentos raster. Antes de adicionar a página ao documento final, ela é
        // reamostrada com alta qualidade e encaixada no A4 com as proporções originais.
        public static byte[] GetPDFA4Supersampled(
            string html,
            string title,
            bool landscape,
            decimal zoomFactor,
            int scale = 4)
        {
            // Scales outside 2 to 6 are rejected before any rendering.
            if (scale < 2 || scale > 6) throw new ArgumentOutOfRangeException(nameof(scale), "A escala deve estar entre 2 e 6.");

            // The title makes an ISO-8859-8 byte round trip that is read back as UTF-8; only ASCII
            // characters are certain to come through unchanged.
            var titleBytes = Encoding.GetEncoding("ISO-8859-8").GetBytes(title);
            var titleAscii = Encoding.UTF8.GetString(titleBytes);

            // For example, scale 4 in portrait gives an 840 by 1188 mm page with the zoom also
            // multiplied by 4, so the layout matches A4 at four times the size.
            var width = (landscape ? 297m : 210m) * scale;
            var height = (landscape ? 210m : 297m) * scale;
            var supersampledZoom = zoomFactor * scale;
            var builder = IsolatedPdfDocument.From(html, false)
                .WithTitle(titleAscii)
                .WithoutOutline()
                .WithMargins(OpenHtmlToPdf.LengthConversion.Centimeters(0))
                .WithObjectSetting("web.defaultEncoding", "utf-8")
                .WithObjectSetting("web.enableIntelligentShrinking", "false")
                .WithObjectSetting("load.zoomFactor", supersampledZoom.ToString(CultureInfo.InvariantCulture))
                .WithGlobalSetting(
                    "size.width",
                    width.ToString("0.###", CultureInfo.InvariantCulture) + "mm")
                .WithGlobalSetting(
                    "size.height",
                    height.ToString("0.###", CultureInfo.InvariantCulture) + "mm");

            // Portrait is always used because width and height are already swapped for landscape;
            // ScalePagesToA4 then shrinks each page back to A4.
            return ScalePagesToA4(builder.Portrait().Comressed().Content().ToArray(), landscape);
        }

        public static byte[] GetPDF(
            string html,
            string title,
            bool landscape,
            bool disableIntelligentShrinking,
            decimal? zoomFactor,
            decimal? renderScale)
        {
            return GetPDF(
                html,
                title,
                landscape,
                disableIntelligentShrinking,
                zoomFactor,
                renderScale,
                0m);
        }

        public static byte[] GetPDF(
            string html,
            string title,
            bool landscape,
            bool disableIntelligentShrinking,
            decimal? zoomFactor,
            decimal? renderScale,
            decimal marginMm)
        {
            return RenderA4(
                html,
                title,
                landscape,
                disableIntelligentShrinking,
                zoomFactor,
                renderScale,
                marginMm,
                false);
        }

        /// <summary>
        /// Like the margin overload of GetPDF, but passes true for the standard-DPI flag, with
        /// shrinking on and no zoom or scale.
        /// </summary>
        public static byte[] GetA4PdfAt96Dpi(
            string html,
            string title,
            bool landscape,
            decimal marginMm)
        {
            return RenderA4(
                html,
                title,
                landscape,
                false,
                null,
                null,
                marginMm,
                true);
        }

        /// <summary>
        /// Renders on plain A4 with no margin, the standard-DPI flag on, intelligent shrinking off
        /// and the zoom from GetZoomToFitPageHeight.
        /// </summary>
        public static byte[] GetPDFFitPageHeight(
            string html,
            string title,
            bool landscape,
            decimal pageHeightPx)
        {
            return RenderA4(
                html,
                title,
                landscape,
                true,
                GetZoomToFitPageHeight(landscape, pageHeightPx),
                null,
                0m,
                true);
        }

        public static decimal GetZoomToFitPageHeight(
            bool landscape,
            decimal pageHeightPx)
        {
            // Zero and negative heights are rejected.
            if (pageHeightPx <= 0) throw new ArgumentOutOfRangeException(nameof(pageHeightPx));

            var pageHeightInches = (landscape ? 210m : 297m) / 25.4m;
            // Page height in inches times 100, divided by one more than the pixel height, rounded
            // to six places. For example, portrait with 1122 px gives 1169.2913 / 1123, which is
            // about 1.041221.
            return Math.Round(pageHeightInches * 100m / (pageHeightPx + 1m), 6);
        }

        private static byte[] RenderA4(
            string html,
            string title,
            bool landscape,
            bool disableIntelligentShrinking,
            decimal? zoomFactor,
            decimal? renderScale,
            decimal marginMm,
            bool useStandardScreenDpi)
        {
            // The margin must be at least 0 mm and below 105 mm, which is half of A4's 210 mm
            // short side.
            if (marginMm < 0m || marginMm >= 105m)
            {
                throw new ArgumentOutOfRangeException(nameof(marginMm));
            }

            var titleBytes = Encoding.GetEncoding("ISO-8859-8").GetBytes(title);
            var titleAscii = Encoding.UTF8.GetString(titleBytes);

            // A render scale counts only above 1. The margin is divided by the same factor as the
            // page, so it returns to its full size when the page is redrawn on A4. For example,
            // scale 2 with 10 mm gives a 105 by 148.5 mm page with a 5 mm margin.
            var useRenderScale = renderScale.HasValue && renderScale.Value > 1m;
            var wkhtmlMarginMm = useRenderScale ? marginMm / renderScale.Value : marginMm;
            // The margin is converted from millimetres to centimetres for the library.
            var builder = IsolatedPdfDocument.From(html, useStandardScreenDpi)
                .WithTitle(titleAscii)
                .WithoutOutline()
                .WithMargins(OpenHtmlToPdf.LengthConversion.Centimeters((double)wkhtmlMarginMm / 10.0))
                .WithObjectSetting("web.defaultEncoding", "utf-8");

            if (useRenderScale)
            {
                var pageWidth = (landscape ? 297m : 210m) / renderScale.Value;
                var pageHeight = (landscape ? 210m : 297m) / renderScale.Value;
                // OpenHTMLToPDF usa PaperSize/OfSize para escolher um entre seis
                // tamanhos fixos. Por isso deve passar por size.width/size.height
                // para conseguir exatamente o A4 dividido pela escala em cada dimensão.
                builder = builder
                    .WithGlobalSetting(
                        "size.width",
                        pageWidth.ToString("0.###", CultureInfo.InvariantCulture) + "mm")
                    .WithGlobalSetting(
                        "size.height",
                        pageHeight.ToString("0.###", CultureInfo.InvariantCulture) + "mm");
            }
            else
            {
                builder = builder.OfSize(OpenHtmlToPdf.PaperSize.A4);
            }

            if (disableIntelligentShrinking)
            {
                builder = builder.WithObjectSetting("web.enableIntelligentShrinking", "false");
            }

            // A zoom is applied only when it is positive; null or zero leaves the converter's
            // default.
            if (zoomFactor.HasValue && zoomFactor.Value > 0)
            {
                var textZoom = zoomFactor.Value.ToString(CultureInfo.InvariantCulture);
                builder = builder.WithObjectSetting("load.zoomFactor", textZoom);
            }

            // Landscape is set only for plain A4; a scaled page already has its dimensions
            // swapped, so it stays portrait.
            builder = !useRenderScale && landscape ? builder.Landscape() : builder.Portrait();

            var rendered = builder.Comressed().Content().ToArray();
            // Scaled renders are redrawn at full A4 size; plain renders are returned as produced.
            return useRenderScale ? ScalePagesToA4(rendered, landscape) : rendered;
        }

        /// <summary>
        /// Redraws every page of the given PDF onto a new A4 page, 595 by 842 points, or the
        /// reverse for landscape. Each source page is stretched to fill the whole page, so its
        /// proportions are kept only when the source page is A4 scaled evenly in both dimensions,
        /// as both callers produce.
        /// </summary>
        private static byte[] ScalePagesToA4(byte[] pdf, bool landscape)
        {
            using (var input = new MemoryStream(pdf))
            {
                var rendered = XPdfForm.FromStream(input);
                using (var output = new PdfDocument())
                {
                    var pageCount = rendered.PageCount;
                    for (var index = 0; index < pageCount; index++)
                    {
                        // Setting PageIndex selects which source page the next DrawImage draws.
                        rendered.PageIndex = index;
                        var page = output.AddPage();
                        page.Width = XUnit.FromPoint(landscape ? 842 : 595);
                        page.Height = XUnit.FromPoint(landscape ? 595 : 842);
                        using (var graphics = XGraphics.FromPdfPage(page))
                        {
                            // XPdfForm.PdfPage é 1-based, mas PageIndex já usa base zero.
                            graphics.DrawImage(rendered, 0, 0, page.Width.Point, page.Height.Point);
                        }
                    }
                    using (var outputStream = new MemoryStream())
                    {
                        // Passing false keeps the memory stream open so its bytes can be taken
                        // after the save.
                        output.Save(outputStream, false);
                        return outputStream.ToArray();
                    }
                }
            }
        }
    }
}
