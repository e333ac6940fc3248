/*
 * Plain result objects for manually emailing invoices. The first describes the outcome for one
 * invoice and its recipient; the second summarizes a batch with sent and failed counts plus the
 * per-invoice results.
 */
using System;
using System.Collections.Generic;

namespace SyriVia.Services.Invoices;

public sealed class NFComEmailManualResult
{
    public bool Sucesso { get; set; }
    public string Mensagem { get; set; }
    public long NotaFiscalID { get; set; }
    public Guid? GUID { get; set; }
    public int NumeroNF { get; set; }
    public int Serie { get; set; }
    public string Chave { get; set; }
    public string EmailDestinatario { get; set; }
}

public sealed class NFComEmailManualLoteResult
{
    public int Enviados { get; set; }
    public int Falhas { get; set; }
    public string Mensagem { get; set; }
    public IReadOnlyList<NFComEmailManualResult> Resultados { get; set; }
}
