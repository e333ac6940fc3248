/*
 * Groups deduction or reduction documents with an optional percentage and an optional value.
 */
namespace NFModeloServicoNacional_lib.DPS;

[Serializable]
public sealed class DeducaoReducao : BlocoDps
{
    public List<DocumentoDeducaoReducao> Documentos { get; set; } = [];
    public decimal? Percentual { get; set; }
    public decimal? Valor { get; set; }
}
