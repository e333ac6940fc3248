/*
 * Describes the outcome of an A1 certificate installation as a status, together with a
 * customer-facing message, technical details and the identity of the certificate involved.
 * Instances come from the static factories: Success after a certificate is installed, and
 * ValidationFailure or TechnicalFailure otherwise. The two failure factories differ only in the
 * status they pass to the shared Failure builder. An existing result can be passed as
 * validatedCertificate to carry its subject, CNPJ, thumbprint and validity dates into the new
 * result.
 */
using System;

namespace SyriVia.Classes.Funcoes.Certificados
{
    public sealed class CertificadoA1InstallationResult
    {
        public CertificadoA1InstallationStatus Status { get; set; }

        /// <summary>
        /// Each flag is computed from Status on every read, so changing Status afterwards changes
        /// the flags too.
        /// </summary>
        public bool Installed => Status == CertificadoA1InstallationStatus.Installed;
        public bool IsValidationFailure => Status == CertificadoA1InstallationStatus.ValidationFailed;
        public bool IsTechnicalFailure => Status == CertificadoA1InstallationStatus.TechnicalFailure;

        public string FailureType { get; set; } = string.Empty;
        public string CustomerMessage { get; set; } = string.Empty;
        public string TechnicalDetails { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string CertificateCnpj { get; set; } = string.Empty;
        public string Thumbprint { get; set; } = string.Empty;
        public DateTime? NotBefore { get; set; }
        public DateTime? NotAfter { get; set; }

        /// <summary>
        /// Both arguments are dereferenced, so neither may be null. Subject and Thumbprint prefer
        /// the installed certificate, CertificateCnpj comes only from the validated result, and the
        /// validity dates come only from the installed certificate.
        /// </summary>
        public static CertificadoA1InstallationResult Success(System.Security.Cryptography.X509Certificates.X509Certificate2 installedCertificate, CertificadoA1InstallationResult validatedCertificate)
        {
            return new CertificadoA1InstallationResult
            {
                Status = CertificadoA1InstallationStatus.Installed,
                Subject = installedCertificate.Subject ?? validatedCertificate.Subject,
                CertificateCnpj = validatedCertificate.CertificateCnpj,
                Thumbprint = NormalizeThumbprint(installedCertificate.Thumbprint ?? validatedCertificate.Thumbprint),
                NotBefore = installedCertificate.NotBefore,
                NotAfter = installedCertificate.NotAfter
            };
        }

        public static CertificadoA1InstallationResult ValidationFailure(string failureType, string customerMessage, string technicalDetails, CertificadoA1InstallationResult validatedCertificate = null)
        {
            return Failure(CertificadoA1InstallationStatus.ValidationFailed, failureType, customerMessage, technicalDetails, validatedCertificate);
        }

        public static CertificadoA1InstallationResult TechnicalFailure(string failureType, string customerMessage, string technicalDetails, CertificadoA1InstallationResult validatedCertificate = null)
        {
            return Failure(CertificadoA1InstallationStatus.TechnicalFailure, failureType, customerMessage, technicalDetails, validatedCertificate);
        }

        /// <summary>
        /// Null strings become empty. Without a validated result the identity strings are empty and
        /// both dates are null. The thumbprint is copied unchanged here, whereas Success normalizes
        /// it.
        /// </summary>
        private static CertificadoA1InstallationResult Failure(CertificadoA1InstallationStatus status, string failureType, string customerMessage, string technicalDetails, CertificadoA1InstallationResult validatedCertificate)
        {
            return new CertificadoA1InstallationResult
            {
                Status = status,
                FailureType = failureType ?? string.Empty,
                CustomerMessage = customerMessage ?? string.Empty,
                TechnicalDetails = CertificadoA1Installer.SanitizeErrorDetails(technicalDetails),
                Subject = validatedCertificate?.Subject ?? string.Empty,
                CertificateCnpj = validatedCertificate?.CertificateCnpj ?? string.Empty,
                Thumbprint = validatedCertificate?.Thumbprint ?? string.Empty,
                NotBefore = validatedCertificate?.NotBefore,
                NotAfter = validatedCertificate?.NotAfter
            };
        }

        /// <summary>
        /// Strips spaces and uppercases, so "ab cd 12" becomes "ABCD12"; null or blank input gives
        /// an empty string.
        /// </summary>
        private static string NormalizeThumbprint(string thumbprint)
        {
            return string.IsNullOrWhiteSpace(thumbprint) ? string.Empty : thumbprint.Replace(" ", string.Empty).ToUpperInvariant();
        }
    }
}
