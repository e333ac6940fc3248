/*
 * Timing, size and page figures reported for one stage of building a listing PDF.
 */
namespace SyncNFe_PDF
{
    public sealed class PdfListStageMetrics
    {
        public string Stage { get; set; }
        public long Milliseconds { get; set; }
        public long HtmlBytes { get; set; }
        public int Pages { get; set; }
        public int TotalPages { get; set; }
    }
}
