/*
 * Types for accounting document deliveries: which content is delivered, how a queue request ended,
 * the status strings stored for a delivery, and the realtime notification type used when delivery
 * history changes.
 */
namespace SyriVia.Services.Accounting
{
    public enum AccountingDeliveryContentType : byte
    {
        Xml = 1,
        Pdf = 2,
        /// <summary>
        /// Value 3 equals Xml | Pdf, although the enum has no Flags attribute.
        /// </summary>
        XmlAndPdf = 3
    }

    public enum AccountingDeliveryQueueState
    {
        Queued,
        AlreadyQueued,
        ConfirmationRequired
    }

    public static class AccountingDeliveryStatus
    {
        public const string Pending = "Pendente";
        public const string Processing = "Processando";
        public const string Completed = "Concluido";
        public const string Partial = "Parcial";
        public const string Empty = "SemDocumentos";
        public const string Failed = "Falha";
        public const string Cancelled = "Cancelado";
    }

    public static class AccountingDeliveryRealtimeNotificationTypes
    {
        public const string HistoryChanged = "history-changed";
    }
}
