using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Services.Companies;

/// <summary>
/// Dados necessários para provisionar uma empresa e o usuário inicial de acesso.
/// </summary>
public sealed class CompanyProvisioningRequest {
    /// <summary>
    /// No default value; stays null until the caller assigns the company to provision.
    /// </summary>
    public Empresas Empresa { get; set; }

    /// <summary>
    /// Login for the initial user; null unless assigned.
    /// </summary>
    public string Login { get; set; }

    public string VendedorDocumento { get; set; }

    /// <summary>
    /// Forma de pagamento da empresa. Padrão: 1.
    /// </summary>
    public int FormaPagamento { get; set; } = 1;

    public string NomeContato { get; set; }

    /// <summary>
    /// Defaults to false; the other Pendencia properties carry the pending-activation details.
    /// </summary>
    public bool PendenciaAtivacao { get; set; }

    /// <summary>
    /// Defaults to 0 when not set.
    /// </summary>
    public int PendenciaMotivo { get; set; }

    public string PendenciaDescricao { get; set; }

    /// <summary>
    /// Indica se as categorias de transição CBS-IBS devem ser criadas.
    /// Padrão: true.
    /// </summary>
    public bool CriarCategoriasTransicaoCBSIBS { get; set; } = true;

    /// <summary>
    /// Indica se o login já existente deve ser validado.
    /// Padrão: true.
    /// </summary>
    public bool ValidarLoginExistente { get; set; } = true;
}
