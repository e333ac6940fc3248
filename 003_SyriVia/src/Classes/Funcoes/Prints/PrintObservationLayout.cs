/*
 * Checks whether generated PDF pages have room for their text and shortens text until it does. Fit
 * and FitFields binary-search the longest cut that a caller-supplied predicate accepts, adding
 * "..." to each cut. FitsField and FitsPages are predicates of that kind: they open the rendered
 * bytes and apply FitsPage to every page. FitsPage compares the tallest rectangle filled with one
 * marker colour against the tallest filled with another. Prefix cuts strings without leaving a
 * dangling surrogate or carriage return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace SyriVia.Classes.Funcoes.Prints
{
    internal static class PrintObservationLayout
    {
        /// <summary>
        /// Returns the text unchanged when it fits; otherwise returns the longest prefix plus "..."
        /// that fits. Throws if even "..." alone is rejected.
        /// </summary>
        public static string Fit(string text, Func<string, bool> fits)
        {
            text = text ?? string.Empty;
            if (text.Length == 0) return text;
            if (fits(text)) return text;
            if (!fits("..."))
                throw new InvalidOperationException("O leiaute nao comporta o campo de observacoes.");

            // The search assumes that once a prefix fails, every longer prefix also fails. lo
            // always holds a length known to fit, and lo = 0 gives "...", which was already
            // checked.
            int lo = 0, hi = text.Length;
            while (lo < hi)
            {
                // Rounding up keeps the loop moving. With lo = 4 and hi = 5, mid is 5, so either
                // lo or hi reaches 5 and the loop ends.
                int mid = lo + (hi - lo + 1) / 2;
                if (fits(Prefix(text, mid) + "...")) lo = mid; else hi = mid - 1;
            }
            return Prefix(text, lo) + "...";
        }

        public static string[] FitFields(string[] texts, Func<string[], bool> fits)
        {
            texts = texts.Select(t => t ?? string.Empty).ToArray();
            if (texts.All(t => t.Length == 0)) return texts;
            if (fits(texts)) return texts;
            int lo = 0, hi = texts.Max(t => t.Length);
            int maximum = hi;
            // Cuts every non-empty field to the same fraction n/maximum of its own length. Empty
            // fields stay empty without "...". With maximum 200 and n = 100, a 50-character field
            // keeps 25 characters. The long cast keeps length * n from overflowing.
            Func<int, string[]> cut = n => texts.Select(t => t.Length == 0 ? t : Prefix(t, (int)((long)t.Length * n / Math.Max(1, maximum))) + "...").ToArray();
            if (!fits(cut(0))) throw new InvalidOperationException("O leiaute nao comporta os campos finais.");
            while (lo < hi)
            {
                int mid = lo + (hi - lo + 1) / 2;
                if (fits(cut(mid))) lo = mid; else hi = mid - 1;
            }
            return cut(lo);
        }

        public static bool FitsField(byte[] pdf)
        {
            return FitsPages(pdf, 1);
        }

        /// <summary>
        /// Fails unless the page count is exactly expectedPages and every page passes FitsPage;
        /// values below 1 always fail.
        /// </summary>
        public static bool FitsPages(byte[] pdf, int expectedPages)
        {
            using (var stream = new MemoryStream(pdf))
            using (var doc = PdfReader.Open(stream, PdfDocumentOpenMode.Import))
            {
                if (expectedPages < 1 || doc.PageCount != expectedPages) return false;
                foreach (PdfPage page in doc.Pages)
                    if (!FitsPage(page)) return false;
                return true;
            }
        }

        /// <summary>
        /// A page passes only when at least one "0 0 1" rectangle was drawn and no "1 0 0"
        /// rectangle is taller than the tallest "0 0 1" one.
        /// </summary>
        private static bool FitsPage(PdfPage page)
        {
            var content = ContentReader.ReadContent(page);
            double reserved = 0, text = 0;

            // Each call starts with an empty fill and its own q/Q stack, including the recursive
            // calls for form XObjects.
            void Read(CSequence items, PdfSharp.Pdf.PdfDictionary resources)
            {
                string fill = string.Empty;
                var stack = new Stack<string>();
                foreach (CObject obj in items)
                {
                    COperator op = obj as COperator;
                    if (op == null) continue;
                    if (op.Name == "q") stack.Push(fill);
                    else if (op.Name == "Q" && stack.Count > 0) fill = stack.Pop();
                    else if (op.Name == "rg" || op.Name == "scn" && op.Operands.Count == 3)
                        fill = string.Join(" ", op.Operands.Select(o => o.ToString()));
                    else if (op.Name == "re" && op.Operands.Count == 4)
                    {
                        // Heights are taken as absolute values because a rectangle drawn downward
                        // has a negative height operand.
                        double h = Math.Abs(double.Parse(op.Operands[3].ToString(), System.Globalization.CultureInfo.InvariantCulture));
                        if (fill == "0 0 1") reserved = Math.Max(reserved, h);
                        if (fill == "1 0 0") text = Math.Max(text, h);
                    }
                    else if (op.Name == "Do" && resources != null)
                    {
                        var xobjects = resources.Elements.GetDictionary("/XObject");
                        var form = xobjects?.Elements.GetDictionary(op.Operands[0].ToString());
                        // Form XObjects are read with their own /Resources so that rectangles
                        // nested inside them are measured too.
                        if (form?.Stream != null && form.Elements.GetName("/Subtype") == "/Form")
                            Read(ContentReader.ReadContent(form.Stream.UnfilteredValue), form.Elements.GetDictionary("/Resources"));
                    }
                }
            }

            Read(content, page.Elements.GetDictionary("/Resources"));
            return reserved > 0 && text <= reserved;
        }

        /// <summary>
        /// Callers pass a length no greater than text.Length. The cut moves back one character so
        /// it never ends on a high surrogate or a lone carriage return, and trailing whitespace is
        /// then removed.
        /// </summary>
        private static string Prefix(string text, int length)
        {
            if (length > 0 && char.IsHighSurrogate(text[length - 1])) length--;
            if (length > 0 && text[length - 1] == '\r') length--;
            return text.Substring(0, length).TrimEnd();
        }
    }
}
