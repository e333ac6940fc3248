/*
 * Root of a DPS: identification, provider, service and values are created up front, while
 * substitution, taker, intermediary and the IBS/CBS block stay null until set.
 */
using NFModeloServicoNacional_lib.DPS.IBSCBS;

namespace NFModeloServicoNacional_lib.DPS;

[Serializable]
public sealed class InfoDPS
{
    public Identificacao Identificacao { get; set; } = new();
    public Substituicao? Substituicao { get; set; }
    public Prestador Prestador { get; set; } = new();
    public Tomador? Tomador { get; set; }
    public Intermediario? Intermediario { get; set; }
    public Servico Servico { get; set; } = new();
    public Valores Valores { get; set; } = new();
    public IBSCBS.IBSCBS? IBSCBS { get; set; }
}
