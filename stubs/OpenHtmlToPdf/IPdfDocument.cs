// Stand-in for the OpenHtmlToPdf package (served by no registry): the document interface that
// 002_SyncNFePDF's IsolatedPdfDocument implements. Settings carry wkhtmltopdf's global and object
// setting names; the embedded converter program hands them on to Debian's wkhtmltopdf.
namespace OpenHtmlToPdf
{
    public interface IPdfDocument
    {
        IPdfDocument WithGlobalSetting(string key, string value);
        IPdfDocument WithObjectSetting(string key, string value);
        byte[] Content();
    }
}
