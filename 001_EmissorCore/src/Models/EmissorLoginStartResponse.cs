/*
 * Models the login exchange: a start response that can carry an identity and a list of company
 * options, each option with its own selection token, a request that carries one such token, and a
 * flag that reports whether an A1 certificate is configured.
 */
namespace Emissor.Core.Models
{
    public sealed class EmissorIdentityDto
    {
        public int EmpresaID { get; set; }
        public int UsuarioID { get; set; }
        public string RazaoSocial { get; set; } = string.Empty;
        public string NomeFantasia { get; set; } = string.Empty;
        public string Cnpj { get; set; } = string.Empty;
        public string Usuario { get; set; } = string.Empty;
    }

    public sealed class EmissorLoginStartResponse
    {
        /// <summary>
        /// Identidade is nullable and Empresas starts as an empty list, so a response can leave out
        /// either one without the list ever being null.
        /// </summary>
        public bool RequerSelecaoEmpresa { get; set; }
        public EmissorIdentityDto? Identidade { get; set; }
        public List<EmissorEmpresaLoginOptionDto> Empresas { get; set; } = [];
    }

    public sealed class EmissorEmpresaLoginOptionDto
    {
        public int EmpresaID { get; set; }
        public string NomeFantasia { get; set; } = string.Empty;
        public string RazaoSocial { get; set; } = string.Empty;
        public string Cnpj { get; set; } = string.Empty;
        public string TokenSelecao { get; set; } = string.Empty;
    }

    public sealed class EmissorSelecionarEmpresaRequest
    {
        public string TokenSelecao { get; set; } = string.Empty;
    }

    public sealed class CertificadoA1StatusDto
    {
        public bool Configurado { get; set; }
    }
}
