namespace SyriVia.Services.Disparos;

/// <summary>
/// One queued send (e-mail queue or WhatsApp technical record) as listed by the queue screens.
/// </summary>
public sealed class DisparoFilaItem
{
    public long FilaID { get; set; }
    public DateTime Quando { get; set; }
    public string Cliente { get; set; } = string.Empty;
    public string Evento { get; set; } = string.Empty;
    public string Canal { get; set; } = string.Empty;
    public string Destino { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int Tentativas { get; set; }
    public string? Detalhe { get; set; }
    public bool PodeReprocessar { get; set; }
    public bool PodeCancelar { get; set; }
}

/// <summary>
/// One finished send in the history (e-mail history or WhatsApp technical record).
/// </summary>
public sealed class DisparoHistoricoItem
{
    public long HistoricoID { get; set; }
    public DateTime Quando { get; set; }
    public string Cliente { get; set; } = string.Empty;
    public string Evento { get; set; } = string.Empty;
    public string Canal { get; set; } = string.Empty;
    public string Destino { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Detalhe { get; set; }
}

/// <summary>
/// A receivable offered as a recipient of a broadcast, with its slip link and line.
/// </summary>
public sealed class DisparoBroadcastDestinatario
{
    public int ContaReceberID { get; set; }
    public long PessoaID { get; set; }
    public string Cliente { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public string Whatsapp { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public decimal Valor { get; set; }
    public decimal ValorTotal { get; set; }
    public int QuantidadeMensalidades { get; set; }
    public DateTime Vencimento { get; set; }
    public string NumeroFatura { get; set; } = string.Empty;
    public string? LinkBoleto { get; set; }
    public string? LinhaDigitavel { get; set; }
}

/// <summary>
/// One target of a campaign as shown in the campaign detail.
/// </summary>
public sealed class DisparoCampanhaAlvoView
{
    public long AlvoID { get; set; }
    public string Cliente { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Detalhe { get; set; }
    public DateTime? ProcessadoEm { get; set; }
}

/// <summary>
/// A message template offered per event.
/// </summary>
public sealed class DisparoTemplate
{
    public string Evento { get; set; } = string.Empty;
    public string Nome { get; set; } = string.Empty;
    public string Descricao { get; set; } = string.Empty;
}
