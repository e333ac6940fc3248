/*
 * Carries a certificate error's kind and code; any kind other than None marks a certificate error.
 */
namespace SyriVia.Classes.Funcoes.Certificados
{
    public sealed class CertificateErrorClassification
    {
        public CertificateErrorKind Kind { get; set; }
        public bool IsCertificateError => Kind != CertificateErrorKind.None;
        public string Code { get; set; } = string.Empty;
    }
}
