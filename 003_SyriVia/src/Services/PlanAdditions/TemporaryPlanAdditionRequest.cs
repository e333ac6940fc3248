/*
 * Holds the inputs for a temporary plan addition as settable properties: company and person
 * entities, an optional payer grouping ID, plan ID and name, quantity, value, requester and
 * seller.
 */
using Newtonsoft.Json;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Services.Payments;

namespace SyriVia.Services.PlanAdditions;

public sealed class TemporaryPlanAdditionRequest
{
    public Empresas Empresa { get; set; } = null!;
    public Pessoas Pessoa { get; set; } = null!;
    public long? PessoaPagadoraAgrupamentoID { get; set; }
    public int PlanoID { get; set; }
    public string PlanoNome { get; set; } = null!;
    public int Quantidade { get; set; }
    public decimal Valor { get; set; }
    public string Solicitante { get; set; } = null!;
    public string Vendedor { get; set; } = null!;
}
