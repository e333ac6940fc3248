/*
 * The replaced note's key, with a required reason code and optional reason text.
 */
namespace NFModeloServicoNacional_lib.DPS;

[Serializable]
public sealed class Substituicao : BlocoDps
{
    public string ChaveSubstituida { get; set; } = string.Empty;
    public string CodigoMotivo { get; set; } = string.Empty;
    public string? Motivo { get; set; }
}
