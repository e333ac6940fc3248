/*
 * Holds the data shapes and small rules shared by the dispatch services: WhatsApp channel state,
 * send rules, campaign progress, e-mail server settings and the financial context of each
 * receivable. Several types also carry pause fields, a code plus a reason, that the protection
 * rules in DisparoProtecaoEnvio fill in. DisparoConfiguracao also owns the test lock that decides
 * whether a WhatsApp destination may be sent to, and DisparosPublicos names the audience filters a
 * campaign can target and their display labels.
 */
using Newtonsoft.Json;

namespace SyriVia.Services.Disparos;

/// <summary>
/// Status starts as "desconectado" until set. EnvioPausadoAte bounds the pause in time, while
/// EnvioPausaCodigo and EnvioPausaMotivo record which protection caused it.
/// </summary>
public sealed class DisparoCanalWhatsapp
{
    public int CanalWhatsappID { get; set; }
    [JsonProperty("guid")] public Guid GUID { get; set; }
    public string Numero { get; set; } = string.Empty;
    public string Status { get; set; } = "desconectado";
    public bool AtivoDisparos { get; set; }
    public DateTime? AtualizadoEm { get; set; }

    // Proteção contra bloqueio do número.
    public bool EnvioPausado { get; set; }
    public string EnvioPausaCodigo { get; set; }
    public string EnvioPausaMotivo { get; set; }
    public DateTime? EnvioPausadoAte { get; set; }
}

/// <summary>
/// Dias lists the days the rule may run on and Horario its time of day. Envios and Falhas count the
/// sends it has made and the ones that failed.
/// </summary>
public sealed class DisparoRegra
{
    public int RegraID { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string Evento { get; set; } = string.Empty;
    public bool Ativa { get; set; }
    public TimeSpan Horario { get; set; }
    public List<int> Dias { get; set; } = [];
    public string MensagemWhatsapp { get; set; } = string.Empty;
    public string AssuntoEmail { get; set; } = string.Empty;
    public string MensagemEmail { get; set; } = string.Empty;
    public int Envios { get; set; }
    public int Falhas { get; set; }

    // Proteção contra bloqueio do número.
    public int? LimiteDiarioWhatsapp { get; set; }
    public int? LimiteDiarioEmail { get; set; }
}

public static class DisparosPublicos
{
    public const string TodosAbertos = "todos_abertos";
    public const string Inadimplentes = "inadimplentes";
    public const string VenceHoje = "vence_hoje";
    public const string Vencendo3Dias = "vencendo_3dias";
    public const string Vencendo7Dias = "vencendo_7dias";

    public static readonly IReadOnlyList<string> Todos =
    [
        TodosAbertos, Inadimplentes, VenceHoje, Vencendo3Dias, Vencendo7Dias
    ];

    public static string Rotulo(string tipoAlvo) => tipoAlvo switch
    {
        Inadimplentes => "Inadimplentes",
        VenceHoje => "Vence hoje",
        Vencendo3Dias => "Vencendo em até 3 dias",
        Vencendo7Dias => "Vencendo em até 7 dias",
        _ => "Todos com fatura em aberto"
    };
}

/// <summary>
/// Enviados, Falhas and TotalDestinatarios track progress against the audience. IniciadoEm and
/// ConcluidoEm stay null until the campaign reaches those stages.
/// </summary>
public sealed class DisparoCampanha
{
    public long CampanhaID { get; set; }
    public string Nome { get; set; }
    public string TipoAlvo { get; set; } = string.Empty;
    public string PublicoRotulo { get; set; } = string.Empty;

    // Público: DiaVencimento ou CanalWhatsappID.
    public int? DiaVencimento { get; set; }
    public int? CanalWhatsappID { get; set; }
    public string Canal { get; set; } = "whatsapp";
    public string Status { get; set; } = string.Empty;
    public int IntervaloSegundos { get; set; }
    public int TotalDestinatarios { get; set; }
    public int Enviados { get; set; }
    public int Falhas { get; set; }
    public DateTime CriadoEm { get; set; }
    public DateTime? IniciadoEm { get; set; }
    public DateTime? ConcluidoEm { get; set; }

    // Pausa por proteção (canal/restrição/limite/falhas repetidas).
    public string PausaCodigo { get; set; }
    public string PausaMotivo { get; set; }

    /// <summary>
    /// Count of failed sends that can still be sent again.
    /// </summary>
    public int FalhasReenviaveis { get; set; }

    public bool MensagemDisponivel { get; set; }
}

public sealed class DisparoConfiguracao
{
    /// <summary>
    /// Both defaults are 30; the daily limit takes its value from
    /// DisparoProtecaoEnvio.LimiteDiarioPadrao, so changing that constant changes it here too.
    /// </summary>
    public int IntervaloDisparoSegundos { get; set; } = 30;
    public int LimiteDiarioWhatsapp { get; set; } = DisparoProtecaoEnvio.LimiteDiarioPadrao;

    /// <summary>
    /// Trava de teste: quando preenchido, o WhatsApp só é liberado para estes
    /// números (comparados pelos últimos dígitos). Null/vazio
    /// não restringe nada.
    /// </summary>
    public string NumerosTeste { get; set; }

    public bool PermiteEnvio(string numeroDestino)
    {
        if (string.IsNullOrWhiteSpace(NumerosTeste))
            return true;

        // Once a test list is set, a destination with no digits is refused outright.
        var alvo = SoDigitos(numeroDestino);
        if (alvo.Length == 0)
            return false;

        // Only the last 11 digits are compared, so a country code in front does not matter: "+55
        // (11) 98765-4321" gives "5511987654321", whose suffix "11987654321" equals an allowed
        // entry of "11987654321".
        var alvoSufixo = alvo.Length <= 11 ? alvo : alvo[^11..];
        // Commas, semicolons, line breaks, spaces and pipes all separate entries, so each piece
        // between them is matched on its own.
        var permitidos = NumerosTeste.Split(
            [',', ';', '\n', '\r', ' ', '|'],
            StringSplitOptions.RemoveEmptyEntries);

        foreach (var permitido in permitidos)
        {
            var p = SoDigitos(permitido);
            if (p.Length == 0)
                continue;

            var pSufixo = p.Length <= 11 ? p : p[^11..];
            // A match in either direction counts: the destination may end with the allowed suffix,
            // or the allowed number may end with the destination's suffix.
            if (pSufixo == alvoSufixo
                || alvo.EndsWith(pSufixo, StringComparison.Ordinal)
                || p.EndsWith(alvoSufixo, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Null becomes an empty string; char.IsDigit keeps Unicode decimal digits as well as ASCII
    /// ones.
    /// </summary>
    private static string SoDigitos(string valor)
        => new((valor ?? string.Empty).Where(char.IsDigit).ToArray());
}

public sealed class DisparoEmailConfiguracao
{
    public string Servidor { get; set; } = string.Empty;
    public int Porta { get; set; }
    public bool SSL { get; set; }
    public string Remetente { get; set; } = string.Empty;
    public string Usuario { get; set; } = string.Empty;
    public string Senha { get; set; }
    public bool SenhaSalva { get; set; }
}

/// <summary>
/// Every value is fixed at creation except LinkBoleto and LinhaDigitavel, which can still be filled
/// in afterwards.
/// </summary>
public sealed class DisparoContextoFinanceiro
{
    public int EmpresaClienteID { get; init; }
    public long PessoaID { get; init; }
    public int ContaReceberID { get; init; }
    public string Cliente { get; init; } = string.Empty;
    public string Email { get; init; }
    public string Whatsapp { get; init; }
    public decimal Valor { get; init; }
    public DateTime Vencimento { get; init; }
    public DateTime? Pagamento { get; init; }
    public string NumeroFatura { get; init; } = string.Empty;
    public bool Bloqueado { get; init; }
    public string LinkBoleto { get; set; }
    public string LinhaDigitavel { get; set; }

    public DateTime? DataReferenciaAtualizacao { get; init; }

    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check unless null is
    /// set explicitly.
    /// </summary>
    public IReadOnlyList<DisparoPendencia> Pendencias { get; init; } = Array.Empty<DisparoPendencia>();
}

public sealed class DisparoPendencia
{
    public string NossoNumero { get; init; } = string.Empty;
    public DateTime Vencimento { get; init; }
    public decimal Valor { get; init; }
    public decimal? ValorOriginal { get; init; }
    /// <summary>
    /// Returns Valor unchanged; ValorOriginal is the separate field for the amount before updating.
    /// </summary>
    public decimal ValorAtualizado => Valor;
    public DateTime? DataAtualizacao { get; init; }
    public string LinkBoleto { get; init; }
    public string LinhaDigitavel { get; init; }
    public int ContaReceberID { get; init; }
    public long BoletoID { get; init; }
}

public sealed class DisparoEventoPendente
{
    public long EventoPendenteID { get; init; }
    public int ContaReceberID { get; init; }
    public DateTime ReferenciaEm { get; init; }
}
