/*
 * Validates cleanup requests for a replaced, expired or revoked certificate and stores each as a
 * JSON file in a pending directory under the runtime state root. TryEnqueue calls IsValid first,
 * writes to a uniquely named temporary file and then moves it into place, so a reader of the
 * pending directory never sees a partially written request. The file name comes from the target
 * thumbprint and the reason, which allows one pending file per pair.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SyriVia.Classes.Funcoes.Certificados
{
    public sealed class CertificateReplacementCleanupRequest
    {
        public int SchemaVersion { get; set; } = 1;
        public string CorrelationId { get; set; } = Guid.NewGuid().ToString("N");
        public string Reason { get; set; } = "Replacement";
        public int EmpresaId { get; set; }
        public string TargetThumbprint { get; set; } = string.Empty;
        /// <summary>
        /// An empty or whitespace value counts as no replacement thumbprint; IsValid checks the
        /// format only when a value is present.
        /// </summary>
        public string? ReplacementThumbprint { get; set; } = string.Empty;
        public string ExpectedCertificateCnpj { get; set; } = string.Empty;
        public string? Model { get; set; }
        public long? NotaFiscalId { get; set; }
        public string? Operation { get; set; }
        public int? SefazCode { get; set; }
        public int Attempts { get; set; }
        public DateTime? NextAttemptAtUtc { get; set; }
        public string? Result { get; set; }
        public DateTime RequestedAtUtc { get; set; } = DateTime.UtcNow;
    }

    public static class CertificateReplacementCleanupQueue
    {
        public const string QueueRootEnvironmentVariable = "SYNCNFE_CERTIFICATE_CLEANUP_QUEUE_ROOT";
        public static bool TryEnqueue(CertificateReplacementCleanupRequest request, out string error)
        {
            if (!IsValid(request, out error))
                return false;

            try
            {
                var pending = Path.Combine(CertificateRuntimeState.Root, "pending");
                Directory.CreateDirectory(pending);
                // The file is keyed by thumbprint and reason only; a second request for the same
                // pair, even with other data, returns true without overwriting the first.
                var name = CertificateSafety.NormalizeThumbprint(request.TargetThumbprint) + "_" + request.Reason + ".json";
                var path = Path.Combine(pending, name);
                if (File.Exists(path))
                    return true;
                var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temp, JsonSerializer.Serialize(request), new System.Text.UTF8Encoding(false));
                    // If another writer created the target first, the move fails but the request
                    // still counts as enqueued.
                    try { File.Move(temp, path); }
                    catch (IOException) when (File.Exists(path)) { /* idempotente: outro consumidor venceu a corrida. */ }
                }
                finally
                {
                    // Removes the temporary file when the move did not happen, including after a
                    // lost race or a write error.
                    if (File.Exists(temp)) File.Delete(temp);
                }
                return true;
            }
            catch (Exception exception)
            {
                // Only the exception type name is reported, not its message.
                error = exception.GetType().Name;
                return false;
            }
        }

        public static bool IsValid(CertificateReplacementCleanupRequest? request, out string error)
        {
            error = "";
            // Accepts only schema 1, a positive EmpresaId, Attempts from 0 to 5, a parseable GUID
            // CorrelationId, a known Reason, a valid target thumbprint, a CNPJ that normalizes to
            // 12 alphanumerics plus 2 digits, and Revoked only with SEFAZ code 284.
            if (request == null || request.SchemaVersion != 1 || request.EmpresaId <= 0 || request.Attempts is < 0 or > 5 || !Guid.TryParse(request.CorrelationId, out _)
                || request.Reason is not ("Replacement" or "Expired" or "Revoked")
                || !CertificateSafety.IsValidThumbprint(request.TargetThumbprint)
                || !System.Text.RegularExpressions.Regex.IsMatch(CertificadoA1Installer.NormalizeCnpjAlfanumerico(request.ExpectedCertificateCnpj), @"^[A-Z0-9]{12}[0-9]{2}$")
                || (!string.IsNullOrWhiteSpace(request.ReplacementThumbprint) && !CertificateSafety.IsValidThumbprint(request.ReplacementThumbprint))
                || (request.Reason == "Revoked" && request.SefazCode.GetValueOrDefault() != 284))
            {
                error = "Solicitação de limpeza inválida ou sem identidade/evidência suficiente.";
                return false;
            }
            return true;
        }
    }
}
