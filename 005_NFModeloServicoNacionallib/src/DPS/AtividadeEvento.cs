/*
 * Holds an event's name, start and end dates, an optional identifier and an optional address as
 * one DPS block.
 */
namespace NFModeloServicoNacional_lib.DPS;

[Serializable]
public sealed class AtividadeEvento : BlocoDps
{
    public string Nome { get; set; } = string.Empty;
    public DateTime DataInicio { get; set; }
    public DateTime DataFim { get; set; }
    public string? IdentificacaoEvento { get; set; }
    public Endereco? Endereco { get; set; }
}
