/*
 * Common base for the DPS parties, holding document type and number, a reason for lacking a NIF,
 * municipal registration, name, address, phone and email, each optional.
 */
namespace NFModeloServicoNacional_lib.DPS;

[Serializable]
public abstract class PessoaDps : BlocoDps
{
    public string? TipoDocumento { get; set; }
    public string? Documento { get; set; }
    public int? MotivoSemNIF { get; set; }
    public string? InscricaoMunicipal { get; set; }
    public string? RazaoSocial { get; set; }
    public Endereco? Endereco { get; set; }
    public string? Telefone { get; set; }
    public string? Email { get; set; }
}
