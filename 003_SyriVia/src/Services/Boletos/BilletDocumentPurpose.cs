/*
 * Marks whether a billet document is built for banking or HTML use.
 */
namespace SyriVia.Services.Boletos;

internal enum BilletDocumentPurpose
{
    Banking,
    Html
}
