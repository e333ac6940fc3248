/*
 * Picks the watermark text for a printed document. It returns null outside homologation. Otherwise
 * cancellation is checked first, then not-sent, each adding a status line above the notice; a
 * sent, uncancelled document gets the notice alone.
 */
namespace SyriVia.Classes.Funcoes.Prints.Invoices
{
    public static class HomologationWatermark
    {
        public const string Notice = "HOMOLOGAÇÃO — SEM VALOR FISCAL";

        public static string Resolve(string documentName, bool homologation, bool sent, bool cancelled)
        {
            if (!homologation)
            {
                return null;
            }

            if (cancelled)
            {
                return $"{documentName} CANCELADA\n{Notice}";
            }

            if (!sent)
            {
                return $"{documentName} NÃO ENVIADA\n{Notice}";
            }

            return Notice;
        }
    }
}
