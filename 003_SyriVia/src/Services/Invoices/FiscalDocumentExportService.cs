/*
 * Turns lists of fiscal document GUIDs for model 55 or 62 into PDFs. IDs are cleaned and split
 * into SQL batches of 100, and each batch's data is loaded in one call. Each document's HTML is
 * then built, at most two at a time, and PreparePdfDocumentsAsync returns the prepared documents.
 * GeneratePdfBatchesAsync reuses that preparation and renders the prepared documents in groups of
 * two, yielding each group as it completes. Rendering prefers a prevalidated PDF, falls back to
 * HTML conversion, and turns failures other than cancellation into error results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using Modelo55Print = SyriVia.Classes.Funcoes.Prints.Invoices.Modelo5565.NotaFiscal;
using Modelo62Print = SyriVia.Classes.Funcoes.Prints.Invoices.NFModelo62.NFCom;
using SyriVia.Services.XmlFiscal;

namespace SyriVia.Services.Invoices
{
    public static class FiscalDocumentExportService
    {
        public const int SqlBatchSize = 100;
        public const int MaximumConcurrentRenders = 2;

        /// <summary>
        /// Example: 250 distinct non-empty GUIDs become three batches of 100, 100 and 50.
        /// </summary>
        public static IReadOnlyList<IReadOnlyList<Guid>> CreateSqlBatches(IReadOnlyList<Guid> guids)
            => Normalize(guids).Chunk(SqlBatchSize).Select(batch => (IReadOnlyList<Guid>)batch).ToArray();

        public static async Task<IReadOnlyList<FiscalDocumentPreparedPdf>> PreparePdfDocumentsAsync(
            FiscalDocumentPrintContext context,
            int model,
            IReadOnlyList<Guid> guids,
            Action<int, int> progress,
            CancellationToken cancellationToken)
        {
            // Validation runs before the list is normalized, so a bad context or model throws even
            // when no GUIDs are given.
            ValidateContext(context, model);
            var ids = Normalize(guids);
            if (ids.Length == 0) return Array.Empty<FiscalDocumentPreparedPdf>();

            var documents = new List<FiscalDocumentPreparedPdf>(ids.Length);
            var completed = 0;
            var generated = 0;
            foreach (var batch in CreateSqlBatches(ids))
            {
                cancellationToken.ThrowIfCancellationRequested();
                IReadOnlyDictionary<Guid, InvoicePrintData55> data55 = null;
                IReadOnlyDictionary<Guid, InvoicePrintData62> data62 = null;
                // Only the dictionary for the requested model is loaded and the other stays null,
                // which is why the lambda tests the model before calling TryGetValue.
                if (model == 55) data55 = await InvoicePrintDataBatchShared.Load55Async(context.User, batch, cancellationToken).ConfigureAwait(false);
                else data62 = await InvoicePrintDataBatchShared.Load62Async(context.User, batch, cancellationToken).ConfigureAwait(false);

                // Results are stored by index, so output order follows batch order despite
                // parallel work. Slots left null by missing data or a handled failure are dropped
                // after the batch.
                var prepared = new FiscalDocumentPreparedPdf[batch.Count];
                await Parallel.ForEachAsync(Enumerable.Range(0, batch.Count), new ParallelOptions
                {
                    MaxDegreeOfParallelism = MaximumConcurrentRenders,
                    CancellationToken = cancellationToken
                }, async (index, token) =>
                {
                    // Each document is prepared inside a child PdfRenderScope that is disposed
                    // when its iteration ends.
                    using var child = SyncNFe_PDF.PdfRenderScope.BeginChild(token);
                    try
                    {
                        token.ThrowIfCancellationRequested();
                        var guid = batch[index];
                        if (model == 55 && data55.TryGetValue(guid, out var data)) prepared[index] = Prepare55(context, guid, data);
                        else if (model == 62 && data62.TryGetValue(guid, out var loaded62)) prepared[index] = Prepare62(context, guid, loaded62);
                    }
                    catch (Exception ex) when (SyncNFe_PDF.PdfRenderScope.CanFallback(ex))
                    {
                        // Exceptions that CanFallback accepts skip only this document and go to
                        // the optional logger; a throwing logger is ignored. Exceptions it rejects
                        // are not caught here and end the whole ForEachAsync call.
                        try { context.PreparationFailureLogger?.Invoke(batch[index], ex); } catch { }
                    }
                    finally
                    {
                        // Both counters span all batches, and every attempt counts toward done,
                        // successful or not. For example, three finished documents with one
                        // skipped report (3, 2). The callback can run from two threads at once.
                        var done = Interlocked.Increment(ref completed);
                        if (prepared[index] is not null) Interlocked.Increment(ref generated);
                        progress?.Invoke(done, Volatile.Read(ref generated));
                    }
                }).ConfigureAwait(false);
                documents.AddRange(prepared.Where(document => document is not null));
            }
            return documents;
        }

        /// <summary>
        /// EnumeratorCancellation lets a token supplied through WithCancellation reach this method.
        /// </summary>
        public static async IAsyncEnumerable<IReadOnlyList<FiscalDocumentPdfResult>> GeneratePdfBatchesAsync(
            FiscalDocumentPrintContext context,
            int model,
            IReadOnlyList<Guid> guids,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var ids = Normalize(guids);
            foreach (var batch in CreateSqlBatches(ids))
            {
                // Each batch already holds at most 100 IDs, so it is loaded in one call, with no
                // progress reporting. An empty list yields nothing and never validates the
                // context.
                var prepared = await PreparePdfDocumentsAsync(context, model, batch, null, cancellationToken).ConfigureAwait(false);
                foreach (var renderBatch in prepared.Chunk(MaximumConcurrentRenders))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var tasks = renderBatch
                        .Select(document => Task.Run(() => RenderPdf(document, cancellationToken), cancellationToken))
                        .ToArray();
                    // WhenAll keeps input order, so each yielded list holds one or two results in
                    // prepared order. Failures appear as results with Error rather than
                    // exceptions, except for cancellation.
                    yield return await Task.WhenAll(tasks).ConfigureAwait(false);
                }
            }
        }

        public static byte[] RenderHtmlToPdf(int model, string html, bool landscape, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only the model 62 renderer receives a document title. Any other model number throws.
            return model == 55
                ? Modelo55Print.RenderHtmlToPdf(html, landscape)
                : model == 62
                    ? SyriVia.Classes.Funcoes.Prints.Invoices.NFModelo62.DefaultPrints.RenderHtmlToPdf(html, "SyncNFe - Impressão da Nota Fiscal Modelo 62" + Utils.TituloFiles, landscape)
                    : throw new ArgumentOutOfRangeException(nameof(model));
        }

        public static FiscalDocumentPdfResult RenderPdf(FiscalDocumentPreparedPdf document, CancellationToken cancellationToken = default)
        {
            if (document is null) throw new ArgumentNullException(nameof(document));
            using var child = SyncNFe_PDF.PdfRenderScope.BeginChild(cancellationToken);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Prepare55 never sets ValidatedPdf, so model 55 documents from it are always
                // rendered from HTML.
                var content = document.ValidatedPdf;
                if (content is null || content.Length == 0)
                    content = RenderHtmlToPdf(document.Model, document.Html, document.Landscape, cancellationToken);
                // An empty render is raised as an exception so that it ends up in the error result
                // below.
                if (content is null || content.Length == 0) throw new InvalidDataException("O gerador não produziu conteúdo.");
                return new FiscalDocumentPdfResult
                {
                    Guid = document.Guid,
                    Model = document.Model,
                    FileName = document.FileName,
                    Content = content
                };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Cancellation was rethrown above. Any other failure yields a result with Error
                // set and no Content.
                return new FiscalDocumentPdfResult
                {
                    Guid = document.Guid,
                    Model = document.Model,
                    FileName = document.FileName,
                    Error = SafeMessage(ex.Message)
                };
            }
        }

        /// <summary>
        /// A null reference gives null; an unknown model throws from ToXmlModel.
        /// </summary>
        public static string ResolveXml(FiscalDocumentXmlReference document, string contentRoot, params string[] additionalRoots)
            => document is null ? null : XmlFiscalPathResolver.Resolve(ToXmlModel(document.Model), document.Cnpj, document.Key, contentRoot, additionalRoots);

        public static string ResolveCancellationXml(FiscalDocumentXmlReference document, string contentRoot, params string[] additionalRoots)
            => document is null ? null : XmlFiscalPathResolver.ResolveCancellation(ToXmlModel(document.Model), document.Cnpj, document.Key, contentRoot, additionalRoots);

        private static FiscalDocumentPreparedPdf Prepare55(FiscalDocumentPrintContext context, Guid guid, InvoicePrintData55 loaded)
        {
            // Missing data, or a note belonging to another company, throws. Inside
            // PreparePdfDocumentsAsync this is caught only if CanFallback accepts it.
            if (loaded?.Note is null || loaded.Note.EmpresaID != context.Company.EmpresaID) throw new UnauthorizedAccessException();
            // The timer covers only the print object's construction, where the HTML and page count
            // are produced.
            var htmlWatch = Stopwatch.StartNew();
            var print = new Modelo55Print(context.Configuration55, loaded.Note, loaded.Items ?? new List<NFModelo5565_Itens>(), context.Company, context.Landscape55, context.Logo ?? string.Empty, context.BarcodePath, context.ImagePath, loaded.Charges ?? new List<NFModelo5565_Cobranca>(), false);
            htmlWatch.Stop();
            // The file name uses the note number when it is positive and otherwise the GUID in N
            // format. For example, number 1234 gives NotaFiscal_1234.pdf.
            return new FiscalDocumentPreparedPdf
            {
                Guid = guid,
                Model = 55,
                FileName = "NotaFiscal_" + (loaded.Note.Numero > 0 ? loaded.Note.Numero.ToString(CultureInfo.InvariantCulture) : guid.ToString("N")) + ".pdf",
                Html = print.HTML,
                PageCount = print.PageCount,
                Landscape = context.Landscape55,
                DatabaseMilliseconds = loaded.DatabaseMilliseconds,
                HtmlMilliseconds = htmlWatch.ElapsedMilliseconds
            };
        }

        private static FiscalDocumentPreparedPdf Prepare62(FiscalDocumentPrintContext context, Guid guid, InvoicePrintData62 loaded)
        {
            // Same guard as Prepare55. Model 62 additionally passes the user to the printer and
            // carries over its ValidatedPdf.
            if (loaded?.Note is null || loaded.Note.EmpresaID != context.Company.EmpresaID) throw new UnauthorizedAccessException();
            var htmlWatch = Stopwatch.StartNew();
            var print = new Modelo62Print(context.Configuration62, loaded.Note, loaded.Items ?? new List<NFModelo62_Itens>(), context.Company, context.User, context.Landscape62, context.Logo ?? string.Empty, context.ImagePath, false, false);
            htmlWatch.Stop();
            return new FiscalDocumentPreparedPdf
            {
                Guid = guid,
                Model = 62,
                FileName = "NotaFiscal_" + (loaded.Note.NumeroNF > 0 ? loaded.Note.NumeroNF.ToString(CultureInfo.InvariantCulture) : guid.ToString("N")) + ".pdf",
                Html = print.HTML,
                ValidatedPdf = print.ValidatedPdf,
                PageCount = print.PageCount,
                Landscape = context.Landscape62,
                DatabaseMilliseconds = loaded.DatabaseMilliseconds,
                HtmlMilliseconds = htmlWatch.ElapsedMilliseconds
            };
        }

        private static void ValidateContext(FiscalDocumentPrintContext context, int model)
        {
            // The user must have a positive EmpresaID and the company must match it. A null
            // context, user or company fails here.
            if (context?.User?.EmpresaID is not > 0 || context.Company?.EmpresaID != context.User.EmpresaID)
                throw new UnauthorizedAccessException("A empresa da impressão é inválida.");
            if (model == 55 && context.Configuration55 is null) throw new InvalidDataException("A configuração de impressão da NFe 55 não foi encontrada.");
            if (model == 62 && context.Configuration62 is null) throw new InvalidDataException("A configuração de impressão da NFCom 62 não foi encontrada.");
            // The configuration checks apply only to 55 and 62, so another model such as 57
            // reaches this throw.
            if (model != 55 && model != 62) throw new ArgumentOutOfRangeException(nameof(model));
        }

        /// <summary>
        /// Empty GUIDs and repeats are removed while first-seen order is kept. A null input gives
        /// an empty array.
        /// </summary>
        private static Guid[] Normalize(IEnumerable<Guid> guids) => (guids ?? Array.Empty<Guid>()).Where(guid => guid != Guid.Empty).Distinct().ToArray();

        private static XmlFiscalModelo ToXmlModel(int model) => model switch
        {
            55 => XmlFiscalModelo.NFe55,
            62 => XmlFiscalModelo.NFCom62,
            _ => throw new ArgumentOutOfRangeException(nameof(model))
        };

        private static string SafeMessage(string message)
        {
            var result = string.IsNullOrWhiteSpace(message) ? "Falha não detalhada." : message.Trim();
            // Blank messages get a fixed text. Longer ones keep their first 300 characters, so a
            // 450-character message is cut to 300.
            return result.Length <= 300 ? result : result[..300];
        }
    }
}
