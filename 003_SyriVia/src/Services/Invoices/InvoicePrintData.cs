/*
 * Carries the data loaded to print an invoice: InvoicePrintData55 holds note, items and charges
 * from the NFModelo5565 types, and InvoicePrintData62 holds note and items for model 62. Each also
 * records database time in milliseconds.
 */
using System;
using System.Collections.Generic;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;

namespace SyriVia.Services.Invoices;

public sealed class InvoicePrintData55
{
    public Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 Note { get; init; }
    public List<NFModelo5565_Itens> Items { get; init; }
    public List<NFModelo5565_Cobranca> Charges { get; init; }
    public long DatabaseMilliseconds { get; set; }
}

public sealed class InvoicePrintData62
{
    public Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62 Note { get; init; }
    public List<NFModelo62_Itens> Items { get; init; }
    public long DatabaseMilliseconds { get; set; }
}

/// <summary>
/// Derives from IOException, so IOException handlers catch it too.
/// </summary>
public sealed class InvoicePrintDataBatchException : System.IO.IOException
{
    public InvoicePrintDataBatchException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
