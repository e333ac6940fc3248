/*
 * Request and response shapes for a Selectize ajax lookup. The input carries value, text, a
 * reference id and a screen filter id, and the output gives id, text and extra data.
 */
using SyriVia.Classes.AcessoDados;

namespace SyriVia.BusinessObject
{
    public class SelectizeAjaxPostModelBOInput
    {
        public string inputValue { get; set; }
        public string inputText { get; set; }
        public string idReference { get; set; }
        public int idFiltroTela { get; set; }
    }

    public class SelectizeAjaxPostModelBOOutput
    {
        public string ID { get; set; }
        public string Text { get; set; }
        public object Data { get; set; }
    }
}
