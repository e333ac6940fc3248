/*
 * Turns certificate failures seen during transmission into cleanup requests. An expired
 * certificate, or a cStat of 284 or 281 read from a response, becomes a "Revoked" or "Expired"
 * request. Publish updates the runtime state for the thumbprint and enqueues the request for the
 * cleanup processor. Errors raised while updating state or enqueuing are only logged.
 */
using System;
using System.Xml;
using System.Security.Cryptography.X509Certificates;

namespace SyriVia.Classes.Funcoes.Certificados
{
    public static class CertificateFailureReporter
    {
        public static void Expired(CertificateSelectionContext context, X509Certificate2 certificate)
        {
            // Reports only when NotAfter is already past the local clock.
            if (context != null && certificate != null && certificate.NotAfter < DateTime.Now)
                Publish(context, certificate, "Expired", null);
        }

        public static void FromResponse(CertificateSelectionContext context, X509Certificate2 transmitter, string response)
        {
            if (string.IsNullOrWhiteSpace(response)) return;
            try
            {
                // With a null XmlResolver, external resources are not fetched. local-name()
                // matches cStat in any namespace, and malformed XML is ignored. Each parsable
                // cStat is reported, so one response can publish more than once.
                var xml = new XmlDocument { XmlResolver = null };
                xml.LoadXml(response);
                foreach (XmlNode node in xml.SelectNodes("//*[local-name()='cStat']"))
                    if (int.TryParse(node.InnerText, out var code)) Report(context, transmitter, code);
            }
            catch (XmlException) { }
        }

        public static void Report(CertificateSelectionContext context, X509Certificate2 transmitter, int code)
        {
            // Code 284 passes this check; 281 passes only if the transmitter has already expired
            // by the local clock; every other code stops here.
            if (context == null || transmitter == null || (code != 284 && !(code == 281 && transmitter.NotAfter < DateTime.Now))) return;
            // The classifier must also attribute the code to the transmitter certificate.
            if (CertificateErrorClassifier.Classify(null, code).Kind != CertificateErrorKind.Transmitter) return;
            Publish(context, transmitter, code == 284 ? "Revoked" : "Expired", code);
        }

        private static void Publish(CertificateSelectionContext context, X509Certificate2 transmitter, string reason, int? code)
        {
            // The checked cast throws OverflowException when EmpresaID does not fit in an int.
            // This happens before the try, so that error reaches the caller.
            var request = new CertificateReplacementCleanupRequest
            {
                EmpresaId = checked((int)context.EmpresaID),
                Model = context.Model,
                NotaFiscalId = context.NotaFiscalID,
                Operation = context.Operation,
                SefazCode = code,
                Reason = reason,
                TargetThumbprint = CertificateSafety.NormalizeThumbprint(transmitter.Thumbprint),
                ExpectedCertificateCnpj = CertificateSafety.ExtractCnpj(transmitter.Subject)
            };
            try
            {
                // Revoked blocks the thumbprint, while Expired only invalidates it; enqueueing
                // follows in both cases.
                if (code == 284) CertificateRuntimeState.Block(request);
                else CertificateRuntimeState.Invalidate(request.TargetThumbprint);
                if (!CertificateReplacementCleanupQueue.TryEnqueue(request, out var error))
                    CertificateDiagnostics.Write("Falha na fila de certificados: empresa={0} correlação={1} erro={2}", request.EmpresaId, request.CorrelationId, error);
            }
            catch (Exception ex)
            {
                CertificateDiagnostics.Write("Falha ao registrar certificado indisponível: empresa={0} thumbprint={1} tipo={2}", request.EmpresaId, request.TargetThumbprint, ex.GetType().Name);
            }
        }
    }
}
