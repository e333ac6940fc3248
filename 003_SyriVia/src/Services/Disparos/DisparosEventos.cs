/*
 * Names the event codes that dispatch rules can react to, from the due-date warning and charge,
 * through overdue and payment confirmation, to scheduled blocking.
 */
namespace SyriVia.Services.Disparos;

public static class DisparosEventos
{
    public const string AvisoVencimento = "aviso_vencimento";
    public const string CobrancaVencimento = "cobranca_vencimento";
    public const string PosVencimento = "pos_vencimento";
    public const string PagamentoConfirmado = "pagamento_confirmado";
    public const string BloqueioProgramado = "bloqueio_programado";

    /// <summary>
    /// Lists all five event codes in a fixed order, for code that needs to go through every event.
    /// </summary>
    public static readonly IReadOnlyList<string> Todos = new[]
    {
        AvisoVencimento,
        CobrancaVencimento,
        PosVencimento,
        PagamentoConfirmado,
        BloqueioProgramado
    };
}
