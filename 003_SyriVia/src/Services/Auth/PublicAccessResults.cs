/*
 * Data-only result types. PublicPendingAccess carries two flags, and PublicAccessCompany carries a
 * company's ID, names, Cnpj and TokenEmpresa.
 */
namespace SyriVia.Services.Auth;

public sealed class PublicPendingAccess
{
    public bool Sent { get; set; }
    public bool IsActivation { get; set; }
}

public sealed class PublicAccessCompany
{
    public int EmpresaID { get; set; }
    public string? NomeFantasia { get; set; }
    public string? RazaoSocial { get; set; }
    public string? Cnpj { get; set; }
    public string TokenEmpresa { get; set; }
}
