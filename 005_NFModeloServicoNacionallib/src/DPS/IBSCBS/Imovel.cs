/*
 * Property data for the IBS/CBS block: fiscal property registration, CIB code and an optional
 * address.
 */
namespace NFModeloServicoNacional_lib.DPS.IBSCBS;

[Serializable]
public sealed class Imovel : BlocoDps
{
    public string? InscricaoImobiliariaFiscal { get; set; }
    public string? CodigoCIB { get; set; }
    public Endereco? Endereco { get; set; }
}
