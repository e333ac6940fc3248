/*
 * Holds one selectable item, its display text and value, with two company names alongside.
 */
namespace SyriVia.Classes.AcessoDados.MenuSync
{
    public class SelectOption
    {
        public string RazaoSocial { get; set; }
        public string NomeFantasia { get; set; }
        public string Text { get; set; }
        public string Value { get; set; }
    }
}
