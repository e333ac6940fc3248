/*
 * Construction-work data: fiscal property registration, work code, CIB code and an optional
 * address.
 */
namespace NFModeloServicoNacional_lib.DPS;

[Serializable]
public sealed class Obra : BlocoDps
{
    public string? InscricaoImobiliariaFiscal { get; set; }
    public string? CodigoObra { get; set; }
    public string? CodigoCIB { get; set; }
    public Endereco? Endereco { get; set; }
}
