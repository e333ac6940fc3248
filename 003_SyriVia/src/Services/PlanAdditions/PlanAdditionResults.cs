using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Services.PlanAdditions;

/// <summary>
/// Outcome of handling a payment notification for a temporary plan addition. Recognized tells
/// whether the notification belonged to an addition at all; Activated whether this call switched it on.
/// </summary>
public sealed class PlanAdditionPaymentProcessResult
{
    public bool Recognized { get; set; }
    public bool Success { get; set; }
    public bool Activated { get; set; }
    public string? Message { get; set; }
    public EmpresasPlanosAdicoes? Addition { get; set; }
}

/// <summary>
/// Counters of one maintenance run over pending temporary additions, with one error line per failure.
/// </summary>
public sealed class TemporaryPlanMaintenanceResult
{
    public int Processed { get; set; }
    public int Activated { get; set; }
    public int Expired { get; set; }
    public int Recovered { get; set; }
    public int Failed { get; set; }
    public List<string> Errors { get; set; } = new();
}
