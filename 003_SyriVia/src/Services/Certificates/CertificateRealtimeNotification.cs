/*
 * Holds one certificate notification for a company (type, message, redirect target, subject and
 * validity) and stamps it with the local time when it is constructed.
 */
using System;

namespace SyriVia.Services.Certificates
{
    public sealed class CertificateRealtimeNotification
    {
        public int EmpresaID { get; set; }

        public long? ConfiguracaoCertificadoID { get; set; }

        public string Type { get; set; }

        public string Message { get; set; }

        public string RedirectUrl { get; set; }

        public string Subject { get; set; }

        public DateTime? Validade { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
