/*
 * Settable data holder for one recovery history entry. Its string properties start empty, while
 * number, series, protocol status and authorization date are nullable so absent values stay null
 * rather than zero.
 */
using System;

namespace SyriVia.Services.Invoices
{
    public sealed class FiscalDuplicateRecoveryHistoryData
    {
        public string Documento { get; set; } = string.Empty;
        public int? Numero { get; set; }
        public int? Serie { get; set; }
        public string RetornoOriginal { get; set; } = string.Empty;
        public string MotivoValidacao { get; set; } = string.Empty;
        public int? StatusProtocolo { get; set; }
        public string Chave { get; set; } = string.Empty;
        public string NumeroProtocolo { get; set; } = string.Empty;
        public string MotivoProtocolo { get; set; } = string.Empty;
        public DateTime? DataAutorizacao { get; set; }
    }
}
