/*
 * Holds the outcome of creating a test account: the created user, its IDs and login, or the failed
 * step and message.
 */
namespace SyriVia.Services.Auth;

/// <summary>Resultado da criação da conta de teste.</summary>
public sealed class TestAccessProvisioningResult
{
    public BusinessObject.UsuarioBO Usuario { get; set; }
    public string FailedStep { get; set; }
    public string FailureMessage { get; set; }
    public int? EmpresaID { get; set; }
    public int? UserID { get; set; }
    public string GeneratedLogin { get; set; }
}
