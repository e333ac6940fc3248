/*
 * Carries one realtime payment update for a company, optionally tied to a person and a receivable,
 * with a message and a redirect link.
 */
using System;

namespace SyriVia.Services.Payments
{
    public sealed class PaymentRealtimeNotification
    {
        public int EmpresaID { get; set; }
        public long? PessoaID { get; set; }
        public int? ContaReceberID { get; set; }
        public string Type { get; set; }
        public string Message { get; set; }
        public string RedirectUrl { get; set; }
        /// <summary>
        /// Set to local server time when the object is built, not UTC.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
