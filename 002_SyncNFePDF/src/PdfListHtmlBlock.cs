/*
 * One HTML chunk of a paginated listing, with its page position, page counts and preparation time.
 */
namespace SyncNFe_PDF
{
    public sealed class PdfListHtmlBlock
    {
        public string Html { get; set; }
        public int FirstPage { get; set; }
        public int PageCount { get; set; }
        public int TotalPages { get; set; }
        public long PreparationMilliseconds { get; set; }
    }
}
