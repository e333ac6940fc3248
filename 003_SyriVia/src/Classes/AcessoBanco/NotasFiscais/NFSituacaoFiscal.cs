/*
 * Outcomes for forcing an invoice release and for stopping its sending; the two enums share values
 * 2 to 4 under matching names.
 */
namespace SyriVia.Classes.AcessoBanco.NotasFiscais
{
    public enum InvoiceForceReleaseStatus
    {
        Released = 1,
        Blocked = 2,
        Ineligible = 3,
        Failed = 4
    }

    public enum InvoiceStopSendingStatus
    {
        Stopped = 1,
        Blocked = 2,
        Ineligible = 3,
        Failed = 4
    }
}
