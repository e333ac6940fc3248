/*
 * Status strings and enums for A1 certificate handling. They cover the audit outcome of an install
 * or upload, where a resolved certificate came from, why resolution failed, which side a
 * certificate error arose on, and the installation result. Each failure and error enum has None as
 * its first, zero value.
 */
using System.Security.Cryptography.X509Certificates;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.Funcoes.Certificados
{
    public static class CertificadoA1AuditoriaStatus
    {
        public const string Instalado = "Instalado";
        public const string ValidacaoFalhou = "ValidacaoFalhou";
        public const string FalhaTecnica = "FalhaTecnica";
        public const string UploadRejeitado = "UploadRejeitado";
    }

    public enum CertificateResolutionSource
    {
        ConfiguredThumbprint,
        LegacyBackfill,
        LegacyRepair
    }

    public enum CertificateResolutionFailure
    {
        None,
        NotFound,
        Ambiguous,
        Expired,
        NotYetValid,
        InvalidKey,
        CnpjMismatch,
        Revoked,
        Deferred
    }

    public enum CertificateErrorKind
    {
        None,
        Local,
        Transmitter,
        Signing
    }

    public enum CertificadoA1InstallationStatus
    {
        Installed,
        ValidationFailed,
        TechnicalFailure
    }
}
