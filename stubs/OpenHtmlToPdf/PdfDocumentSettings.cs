// Stand-in for the OpenHtmlToPdf package (served by no registry): the builder calls 002_SyncNFePDF
// makes on an IPdfDocument, each stored as the wkhtmltopdf global setting it stands for.
using System.Globalization;

namespace OpenHtmlToPdf
{
    public static class PdfDocumentSettings
    {
        public static IPdfDocument WithTitle(this IPdfDocument document, string title) =>
            document.WithGlobalSetting("documentTitle", title);

        public static IPdfDocument WithoutOutline(this IPdfDocument document) =>
            document.WithGlobalSetting("outline", "false");

        /// <summary>The same margin on all four sides, as LengthConversion writes it.</summary>
        public static IPdfDocument WithMargins(this IPdfDocument document, string margin) =>
            document.WithGlobalSetting("margin.top", margin)
                .WithGlobalSetting("margin.bottom", margin)
                .WithGlobalSetting("margin.left", margin)
                .WithGlobalSetting("margin.right", margin);

        public static IPdfDocument OfSize(this IPdfDocument document, PaperSize size) =>
            document.WithGlobalSetting("size.paperSize", size.Name);

        public static IPdfDocument Landscape(this IPdfDocument document) =>
            document.WithGlobalSetting("orientation", "Landscape");

        public static IPdfDocument Portrait(this IPdfDocument document) =>
            document.WithGlobalSetting("orientation", "Portrait");

        public static IPdfDocument Comressed(this IPdfDocument document) =>
            document.WithGlobalSetting("useCompression", "true");
    }

    /// <summary>Fixed paper sizes, by the name wkhtmltopdf knows them.</summary>
    public sealed class PaperSize
    {
        private PaperSize(string name) { Name = name; }
        public string Name { get; }
        public static PaperSize A4 { get; } = new PaperSize("A4");
    }

    public static class LengthConversion
    {
        /// <summary>A length in centimetres as wkhtmltopdf reads it, e.g. "1.5cm".</summary>
        public static string Centimeters(double value) =>
            value.ToString("0.####", CultureInfo.InvariantCulture) + "cm";
    }

    /// <summary>
    /// Marks the assembly that carries the converter program (resource
    /// "OpenHtmlToPdf.Assets.OpenHtmlToPdf.WkHtmlToPdf.exe", built from Converter/).
    /// </summary>
    public static class Pdf
    {
    }
}
