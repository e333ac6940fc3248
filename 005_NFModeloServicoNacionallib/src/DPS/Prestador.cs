/*
 * Provider party, adding the Simples Nacional option and its regimes to the shared person fields.
 */
namespace NFModeloServicoNacional_lib.DPS;

[Serializable]
public sealed class Prestador : PessoaDps
{
    public int? OpcaoSimplesNacional { get; set; }
    public int? RegimeApuracaoTributosSN { get; set; }
    public string? RegimeTributario { get; set; }
}
