namespace NFModeloServicoNacional_lib.DPS;

/// <summary>
/// Address of a DPS party, work or event: national (cMun, CEP) or, for a country other than BR,
/// foreign (postal code, city, state). Written by NFSeNacionalSerializer.getEndereco.
/// </summary>
[Serializable]
public sealed class Endereco
{
    public string? CodigoPais { get; set; }
    public string? CEP { get; set; }
    public string? CodigoMunicipio { get; set; }
    public string? Logradouro { get; set; }
    public string? Numero { get; set; }
    public string? Complemento { get; set; }
    public string? Bairro { get; set; }
    public string? CodigoPostalExterior { get; set; }
    public string? CidadeExterior { get; set; }
    public string? EstadoExterior { get; set; }
}
