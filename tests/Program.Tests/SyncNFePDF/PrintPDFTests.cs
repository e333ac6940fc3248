/*
 * Converts HTML with PrintPDF and checks the PDF bytes in three ways: page count from
 * PrintPDF.GetPageCount, first-page size in points from PdfSharp, and extracted text from
 * PdfTexto. Single documents go through GetPDF. Long lists are cut by PdfListBlockBuilder into
 * blocks, which GetListPDF converts and merges. GetListPDF must refuse a block whose rendered page
 * count disagrees with its declared PageCount.
 */
using System.Diagnostics;
using System.IO;
using PdfSharp.Pdf.IO;
using SyncNFe_PDF;
using Xunit;

namespace Program.Tests.SyncNFePDF;

/// <summary>
/// HTML to PDF through PrintPDF, as 003's prints call it: the conversion goes through the OpenHtmlToPdf
/// stand-in to wkhtmltopdf; the PDF's text is read back with poppler's pdftotext.
/// </summary>
public class PrintPDFTests
{
    /// <summary>
    /// The static constructor runs PdfTexto.Preparar once, before the class is first used, so every
    /// test can call Text without its own setup.
    /// </summary>
    static PrintPDFTests() => PdfTexto.Preparar();

    private static string Text(byte[] pdf) => PdfTexto.Texto(pdf);

    private static (double Width, double Height) FirstPageSize(byte[] pdf)
    {
        // Import mode is enough to read page geometry. Width and Height are read in points, so an
        // A4 portrait page reads back as about 595 by 842.
        using var document = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        return (document.Pages[0].Width.Point, document.Pages[0].Height.Point);
    }

    [Fact]
    public void GetPDF_turns_an_html_page_into_an_A4_pdf_holding_its_words()
    {
        var pdf = PrintPDF.GetPDF(
            "<html><head><meta charset=\"utf-8\"></head><body><h1>Relatório de Vendas</h1><p>Ação concluída em março</p></body></html>",
            "Relatório", false);

        Assert.Equal(1, PrintPDF.GetPageCount(pdf));
        var (width, height) = FirstPageSize(pdf);
        // Precision 0 rounds both sides before comparing, so the fractional A4 sizes in points
        // (about 595.28 and 841.89) match 595 and 842.
        Assert.Equal(595, width, 0);
        Assert.Equal(842, height, 0);
        var text = Text(pdf);
        Assert.Contains("Relatório de Vendas", text);
        Assert.Contains("Ação concluída em março", text);
    }

    [Fact]
    public void GetPDF_with_a_render_scale_draws_the_pages_back_onto_landscape_A4()
    {
        // With the third argument true and a render scale of 2m, the page must come back as
        // landscape A4: width 842, height 595.
        var pdf = PrintPDF.GetPDF("<html><body><p>Listagem de clientes</p></body></html>", "Clientes", true, false, null, 2m);

        var (width, height) = FirstPageSize(pdf);
        Assert.Equal(842, width, 0);
        Assert.Equal(595, height, 0);
        Assert.Contains("Listagem de clientes", Text(pdf));
    }

    /// <summary>
    /// Each page carries its own number and the [PAGINATOTAL] placeholder, which must read back as
    /// the list's total (33).
    /// </summary>
    private static string Page(int number) => "<div class=\"p\">Pagina " + number + " de [PAGINATOTAL]</div>";

    /// <summary>
    /// page-break-after puts each div on its own page, and the :last-child rule keeps a blank page
    /// from trailing the last div, so rendered pages equal divs.
    /// </summary>
    private static string Structure(string pages) =>
        "<html><head><style>.p{page-break-after:always}.p:last-child{page-break-after:auto}</style></head><body>" +
        pages + "</body></html>";

    [Fact]
    public void GetListPDF_converts_blocks_of_32_pages_and_merges_them_in_order()
    {
        const int total = 33;
        // 33 pages is one more than a 32-page block, so the list splits into a full block and a
        // one-page block. Structure wraps each block's pages in the page-break HTML.
        var blocks = PdfListBlockBuilder.Build(Enumerable.Range(1, total).Select(Page), total, Structure, "");

        var pdf = PrintPDF.GetListPDF(blocks, "Listagem", false);

        Assert.Equal(total, PrintPDF.GetPageCount(pdf));
        var text = Text(pdf);
        Assert.Contains("Pagina 1 de 33", text);
        Assert.Contains("Pagina 33 de 33", text);
        // Page 32 ends the first block and page 33 is alone in the second, so this order only
        // holds if the merge keeps block order.
        Assert.True(text.IndexOf("Pagina 32 de 33") < text.IndexOf("Pagina 33 de 33"));
    }

    [Fact]
    public void GetListPDF_refuses_a_block_whose_rendered_pages_differ_from_its_count()
    {
        // Only one div is rendered while PageCount claims 2, so GetListPDF must throw
        // InvalidDataException instead of merging a short block.
        var block = new PdfListHtmlBlock { Html = Structure(Page(1)), FirstPage = 1, PageCount = 2, TotalPages = 2 };

        Assert.Throws<InvalidDataException>(() => PrintPDF.GetListPDF(new[] { block }, "Listagem", false));
    }
}
