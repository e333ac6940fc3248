using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;

namespace SyriVia.Services.Companies;

/// <summary>
/// Resultado da tentativa de provisionar uma empresa e seus dados padrão.
/// </summary>
public sealed class CompanyProvisioningResult {
    public bool Success { get; set; }

    /// <summary>
    /// Reported separately from Success and defaults to false.
    /// </summary>
    public bool RollbackApplied { get; set; }

    public string Message { get; set; }

    public ErrorComando Error { get; set; }

    /// <summary>
    /// The created records below stay null until assigned.
    /// </summary>
    public Empresas Empresa { get; set; }

    public Pessoas Pessoa { get; set; }

    public ContasReceber ContaReceber { get; set; }

    public Users User { get; set; }
}
