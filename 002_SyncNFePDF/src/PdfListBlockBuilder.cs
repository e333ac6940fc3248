/*
 * Lazily groups a sequence of per-page HTML strings into blocks of at most 32 pages each, reading
 * the page sequence only as the caller asks for blocks. Each block reports progress and honours
 * cancellation through the current PdfRenderScope. The number of pages supplied must equal
 * totalPages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace SyncNFe_PDF
{
    public static class PdfListBlockBuilder
    {
        public static IEnumerable<PdfListHtmlBlock> Build(
            IEnumerable<string> pages, int totalPages, Func<string, string> structure, string separator)
        {
            // Build is an iterator, so this check and all later ones run when enumeration starts,
            // not when Build is called.
            if (totalPages < 1) throw new ArgumentOutOfRangeException("totalPages");
            using (var iterator = pages.GetEnumerator())
            {
                // For totalPages = 70 the blocks start at pages 1, 33 and 65, with counts 32, 32
                // and 6.
                for (int first = 1; first <= totalPages; first += 32)
                {
                    var stage = Stopwatch.StartNew();
                    var source = new StringBuilder();
                    int count = Math.Min(32, totalPages - first + 1);
                    PdfRenderScope.ReportListProgress(first - 1, totalPages, "Preparando páginas " + first + " a " + (first + count - 1) + " de " + totalPages + "...");
                    for (int index = 0; index < count; index++)
                    {
                        PdfRenderScope.CurrentCancellationToken.ThrowIfCancellationRequested();
                        if (!iterator.MoveNext()) throw new InvalidDataException("Faltam páginas na listagem.");
                        if (index > 0) source.Append(separator);
                        source.Append(iterator.Current);
                    }
                    // [PAGINATOTAL] is replaced in the joined pages before structure wraps them.
                    // PreparationMilliseconds is read after Html is set, so it includes the
                    // structure call.
                    yield return new PdfListHtmlBlock
                    {
                        FirstPage = first,
                        PageCount = count,
                        TotalPages = totalPages,
                        Html = structure(source.ToString().Replace("[PAGINATOTAL]", totalPages.ToString())),
                        PreparationMilliseconds = stage.ElapsedMilliseconds
                    };
                }
                // Extra pages are detected only after the last block, so a consumer that stops
                // early never sees this error.
                if (iterator.MoveNext()) throw new InvalidDataException("A listagem contém páginas além do esperado.");
            }
        }
    }
}
