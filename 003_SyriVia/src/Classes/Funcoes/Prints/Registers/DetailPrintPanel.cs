/*
 * Holds the title, summary, status badge and note that BuildPanelContent encodes into a detail
 * page.
 */
namespace SyriVia.Classes.Funcoes.Prints.Registers
{
    public sealed class DetailPrintPanel
    {
        public string Title { get; set; }
        public string Summary { get; set; }
        public string Status { get; set; }
        public string Note { get; set; }
    }
}
