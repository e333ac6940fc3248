/*
 * Supplies font bytes to PdfSharp for one custom family name in a regular and a bold face.
 * EnsureRegistered installs the resolver as the global fallback, and GetBytes reads a face
 * directly. Both go through GetFont, which prefers a font file from the system fonts folder and
 * otherwise reads a TrueType file embedded in the assembly.
 */
using System;
using System.IO;
using PdfSharp.Fonts;

namespace SyriVia.Services.Invoices;

internal static class DanfseFontResources
{
    internal const string Family = "ValbeVo DANFSe";
    /// <summary>
    /// Serializes registration so that concurrent callers do not both set the global fallback.
    /// </summary>
    private static readonly object Gate = new();

    internal static byte[] GetBytes(bool bold)
    {
        var resolver = new DanfseFonts();
        return resolver.GetFont(bold ? "danfse-bold" : "danfse-regular");
    }

    internal static void EnsureRegistered()
    {
        lock (Gate)
        {
            // A fallback resolver that is already set is left in place.
            if (GlobalFontSettings.FallbackFontResolver == null)
                GlobalFontSettings.FallbackFontResolver = new DanfseFonts();
        }
    }

    private sealed class DanfseFonts : IFontResolver
    {
        /// <summary>
        /// Only the named family resolves, compared case-insensitively, and any other name returns
        /// null. Italic is ignored.
        /// </summary>
        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
            => !familyName.Equals(Family, StringComparison.OrdinalIgnoreCase)
                ? null
                : new FontResolverInfo(isBold ? "danfse-bold" : "danfse-regular");

        public byte[] GetFont(string faceName)
        {
            var systemPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                faceName == "danfse-bold" ? "arialbd.ttf" : "micross.ttf");
            // Any face name other than the bold one is treated as regular.
            if (File.Exists(systemPath)) return File.ReadAllBytes(systemPath);

            var resourceName = faceName == "danfse-bold" ? "NimbusSans-Campinas-Bold.ttf" : "NimbusSans-Campinas-Regular.ttf";
            using var input = typeof(DanfseFontResources).Assembly
                .GetManifestResourceStream("SyriVia.Assets." + resourceName)
                ?? throw new InvalidOperationException("Fonte do DANFSe indisponível.");
            using var output = new MemoryStream();
            input.CopyTo(output);
            return output.ToArray();
        }
    }
}
