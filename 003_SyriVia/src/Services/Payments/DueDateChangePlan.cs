namespace SyriVia.Services.Payments;

/// <summary>
/// One open instalment touched by a due-date change: what it was when read, and what it becomes.
/// ContasReceber.ApplyDueDateChangePlan matches the row on the old values before writing the new.
/// </summary>
public sealed class DueDateChangeRow
{
    public int ContaReceberID { get; set; }
    public long PessoaID { get; set; }
    public string Empresa { get; set; }
    public string Parcela { get; set; }
    public DateTime VencimentoAnterior { get; set; }
    public decimal ValorAnterior { get; set; }
    public DateTime NovoVencimento { get; set; }
    public decimal Ajuste { get; set; }
    public decimal ValorFinal { get; set; }
}

/// <summary>
/// The instalments of one due-date change, applied together or not at all.
/// </summary>
public sealed class DueDateChangePlan
{
    public bool PagadorAgrupado { get; set; }
    public List<DueDateChangeRow> Parcelas { get; set; } = new();
}
