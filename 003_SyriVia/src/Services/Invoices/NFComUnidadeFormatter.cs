/*
 * Maps an eUnidadeModelo62 value to its short label, returning an em dash for null or any unlisted
 * value.
 */
using SyriVia.Enuns;

namespace SyriVia.Services.Invoices;

public static class NFComUnidadeFormatter
{
    public static string Sigla(eUnidadeModelo62? unidade) =>
        unidade switch
        {
            eUnidadeModelo62.Minuto => "MIN",
            eUnidadeModelo62.MB => "MB",
            eUnidadeModelo62.GB => "GB",
            eUnidadeModelo62.UN => "UN",
            _ => "—"
        };
}
