/*
 * Holds console input for installing an A1 certificate: file path, password and company CNPJ,
 * matrix CNPJ and name, each defaulting to empty.
 */
namespace SyriVia.Classes.Funcoes.Certificados
{
    public sealed class CertificadoA1ConsoleInstallationRequest
    {
        public string CertificatePath { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string CompanyCnpj { get; set; } = string.Empty;
        public string CompanyMatrixCnpj { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
    }
}
