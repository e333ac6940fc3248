/*
 * Removes certificates from the machine's personal store in answer to cleanup requests, and drains
 * a file-based queue of those requests. Drain works in folders under CertificateRuntimeState.Root.
 * It resets interrupted items, then moves each due pending file to processing, runs Process on it,
 * rewrites the file with its updated state and moves it to completed, to failed, or back to
 * pending for a retry. Process takes per-thumbprint locks and checks the store and the company
 * references before removing anything. It returns 0 when done, 1 when worth retrying and 2 on a
 * permanent failure, and it records an outcome label in request.Result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace SyriVia.Classes.Funcoes.Certificados
{
    public sealed class CertificateCleanupProcessor
    {
        /// <summary>
        /// Each collaborator is a delegate. A null constructor argument falls back to the store,
        /// repository or runtime-state member, except for acquire.
        /// </summary>
        private readonly Func<IReadOnlyList<X509Certificate2>> readStore;
        private readonly Action<X509Certificate2> remove;
        private readonly Func<System.Data.DataTable> readReferences;
        private readonly Action<CertificateReplacementCleanupRequest> markUnavailable;
        private readonly Func<string, IDisposable> acquire;
        private readonly Action<string> invalidate;
        private readonly Action<CertificateReplacementCleanupRequest> block;

        public CertificateCleanupProcessor(Func<IReadOnlyList<X509Certificate2>> readStore = null, Action<X509Certificate2> remove = null, Func<System.Data.DataTable> readReferences = null, Action<CertificateReplacementCleanupRequest> markUnavailable = null, Func<string, IDisposable> acquire = null, Action<string> invalidate = null, Action<CertificateReplacementCleanupRequest> block = null)
        {
            this.readStore = readStore ?? ReadStore;
            this.remove = remove ?? Remove;
            this.readReferences = readReferences ?? CertificateIdentityRepository.ReadReferences;
            this.markUnavailable = markUnavailable ?? CertificateIdentityRepository.MarkUnavailable;
            // acquire has no default: when null, Process takes all thumbprints in one
            // CertificateRuntimeState.AcquireMany call instead of one call per thumbprint.
            this.acquire = acquire;
            this.invalidate = invalidate ?? CertificateRuntimeState.Invalidate;
            this.block = block ?? CertificateRuntimeState.Block;
        }

        /// <summary>
        /// Reads every certificate in LocalMachine\My. OpenExistingOnly makes the open fail instead
        /// of creating the store. Process disposes the returned certificates.
        /// </summary>
        private static IReadOnlyList<X509Certificate2> ReadStore()
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);
            return store.Certificates.Cast<X509Certificate2>().ToArray();
        }

        private static void Remove(X509Certificate2 target)
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            // ReadWrite is needed for Remove.
            store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
            store.Remove(target);
        }

        public int Process(CertificateReplacementCleanupRequest request)
        {
            // An invalid request returns 2 before any lock or store access.
            if (!CertificateReplacementCleanupQueue.IsValid(request, out _))
            {
                return 2;
            }
            try
            {
                // Valid target and replacement thumbprints are normalized, deduplicated and sorted
                // ordinally. Two Process calls on the same pair therefore lock in the same order,
                // for example A then B. An empty or invalid replacement is left out.
                var thumbprints = new[] { request.TargetThumbprint, request.ReplacementThumbprint }
                    .Where(CertificateSafety.IsValidThumbprint).Select(CertificateSafety.NormalizeThumbprint).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToArray();
                // Locks already added are released in the outer finally even if a later
                // acquisition throws.
                var locks = new List<IDisposable>();
                try
                {
                    if (acquire == null)
                    {
                        locks.Add(CertificateRuntimeState.AcquireMany(thumbprints));
                    }
                    else
                    {
                        foreach (var thumbprint in thumbprints)
                        {
                            locks.Add(acquire(thumbprint));
                        }
                    }
                    // Revoked requests are blocked before the store is read, so the block holds
                    // even when the target is absent or a later check stops removal.
                    if (request.Reason == "Revoked")
                    {
                        block(request);
                    }
                    var certificates = readStore();
                    try
                    {
                        // Both sides are normalized before comparing, so thumbprint formatting
                        // differences do not matter.
                        var target = certificates.FirstOrDefault(c => CertificateSafety.NormalizeThumbprint(c.Thumbprint) == CertificateSafety.NormalizeThumbprint(request.TargetThumbprint));
                        if (target == null)
                        {
                            // The target is already gone. Expired and Revoked requests still mark
                            // it unavailable; a Replacement request is only invalidated. Either
                            // way the result is 0, "Absent".
                            if (request.Reason != "Replacement")
                            {
                                markUnavailable(request);
                            }
                            invalidate(request.TargetThumbprint);
                            request.Result = "Absent";
                            return 0;
                        }
                        // The subject CNPJ must equal the normalized expected CNPJ, ignoring case.
                        // A mismatch is a permanent 2 and nothing is removed.
                        if (!string.Equals(CertificateSafety.ExtractCnpj(target.Subject), CertificadoA1Installer.NormalizeCnpjAlfanumerico(request.ExpectedCertificateCnpj), StringComparison.OrdinalIgnoreCase))
                        {
                            request.Result = "CnpjMismatch";
                            return 2;
                        }
                        // Expired requests are checked again against the certificate's own
                        // NotAfter. One that is still valid is kept, and the request counts as
                        // done.
                        if (request.Reason == "Expired" && target.NotAfter >= DateTime.Now)
                        {
                            request.Result = "PreservedNotExpired";
                            return 0;
                        }
                        // A Replacement removes the old certificate only when all of these hold:
                        // the company now points at the replacement, the replacement is in the
                        // store, and no active company still references the old one.
                        if (request.Reason == "Replacement")
                        {
                            using var references = readReferences();
                            // Rows with Cancelada true are dropped, so cancelled companies neither
                            // confirm a replacement nor keep the target alive.
                            var companies = references.AsEnumerable()
                                .Where(r => !Convert.ToBoolean(r["Cancelada"]))
                                .Select(CertificateSelectionContext.FromRow).ToArray();
                            var improved = companies.FirstOrDefault(c => c.EmpresaID == request.EmpresaId);
                            // The company is found but has no configured thumbprint yet, so the
                            // request returns 1 and is retried later.
                            if (improved != null && string.IsNullOrWhiteSpace(improved.ConfiguredThumbprint))
                            {
                                request.Result = "InstallationPending";
                                return 1;
                            }
                            // The company is missing, the replacement is empty, the configuration
                            // points elsewhere, or the replacement is not installed. The request
                            // is finished without removing anything.
                            if (improved == null || string.IsNullOrWhiteSpace(request.ReplacementThumbprint)
                                || CertificateSafety.NormalizeThumbprint(improved.ConfiguredThumbprint) != CertificateSafety.NormalizeThumbprint(request.ReplacementThumbprint)
                                || !certificates.Any(c => CertificateSafety.NormalizeThumbprint(c.Thumbprint) == CertificateSafety.NormalizeThumbprint(request.ReplacementThumbprint)))
                            {
                                request.Result = "PreservedObsoleteOrPending";
                                return 0;
                            }
                            // Any active company that still matches the target, by the rules in
                            // References, keeps it installed.
                            if (companies.Any(c => References(c, target)))
                            {
                                request.Result = "PreservedShared";
                                return 0;
                            }
                        }
                        // Removal is followed by invalidation of the runtime state for that
                        // thumbprint; only non-Replacement reasons also mark it unavailable.
                        remove(target);
                        invalidate(request.TargetThumbprint);
                        if (request.Reason != "Replacement")
                        {
                            markUnavailable(request);
                        }
                        request.Result = "Removed";
                        return 0;
                    }
                    finally
                    {
                        foreach (var item in certificates)
                        {
                            item.Dispose();
                        }
                    }
                }
                finally
                {
                    // Locks are released in the reverse of their acquisition order.
                    foreach (var item in ((IEnumerable<IDisposable>)locks).Reverse())
                    {
                        item.Dispose();
                    }
                }
            }
            catch (TimeoutException)
            {
                // A TimeoutException from any step gives "Busy" and 1; Drain does not count Busy
                // as an attempt.
                request.Result = "Busy";
                return 1;
            }
            catch (Exception ex)
            {
                // Any other exception stores its type name as the result, is logged with the
                // correlation id, and returns 1 so Drain can retry.
                request.Result = ex.GetType().Name;
                CertificateDiagnostics.Write("Limpeza de certificado falhou: correlação={0} tipo={1}", request.CorrelationId, request.Result);
                return 1;
            }
        }

        /// <summary>
        /// True when the configured thumbprint normalizes to the target's. Otherwise the fallbacks
        /// apply only when the configured thumbprint is not valid: the legacy match, or CNPJ
        /// equality when the configured expiration or subject is missing. A valid configured
        /// thumbprint for another certificate never matches.
        /// </summary>
        public static bool References(CertificateSelectionContext context, X509Certificate2 target)
        {
            return CertificateSafety.NormalizeThumbprint(context.ConfiguredThumbprint) == CertificateSafety.NormalizeThumbprint(target.Thumbprint)
                || (!CertificateSafety.IsValidThumbprint(context.ConfiguredThumbprint)
                    && (InstalledCertificateResolver.MatchesLegacy(target, context)
                        || ((!context.ConfiguredExpiration.HasValue || string.IsNullOrWhiteSpace(context.ConfiguredSubject)) && string.Equals(context.ExpectedCnpj, CertificateSafety.ExtractCnpj(target.Subject), StringComparison.OrdinalIgnoreCase))));
        }

        public bool Drain()
        {
            // All areas are created on each call, so the moves below never hit a missing folder.
            var root = CertificateRuntimeState.Root;
            foreach (var area in new[] { "pending", "processing", "completed", "failed", "blocked", "locks", "invalidations" })
            {
                Directory.CreateDirectory(Path.Combine(root, area));
            }
            FileStream consumer;
            try
            {
                // Opened with FileShare.None. A second concurrent Drain gets an IOException and
                // returns true without processing anything.
                consumer = new FileStream(Path.Combine(root, "locks", "consumer"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                return true;
            }
            using (consumer)
            {
                // Files left in processing by an interrupted run go back to pending. If a file
                // with the same name is already pending, the stale copy is moved to completed with
                // a _superseded suffix.
                foreach (var item in Directory.GetFiles(Path.Combine(root, "processing"), "*.json"))
                {
                    var sibling = Path.Combine(root, "pending", Path.GetFileName(item));
                    if (File.Exists(sibling))
                    {
                        File.Move(item, Path.Combine(root, "completed", Guid.NewGuid().ToString("N") + "_superseded.json"));
                    }
                    else
                    {
                        File.Move(item, sibling);
                    }
                }
                // complete turns false on a parse failure, a null request, or any nonzero result;
                // files that are not due yet leave it unchanged.
                var complete = true;
                foreach (var path in Directory.GetFiles(Path.Combine(root, "pending"), "*.json"))
                {
                    var processing = Path.Combine(root, "processing", Path.GetFileName(path));
                    CertificateReplacementCleanupRequest request;
                    try
                    {
                        request = JsonSerializer.Deserialize<CertificateReplacementCleanupRequest>(File.ReadAllText(path));
                    }
                    catch (JsonException)
                    {
                        // Unparseable JSON goes to failed under a new random name and is not
                        // retried.
                        File.Move(path, Path.Combine(root, "failed", Guid.NewGuid().ToString("N") + ".json"));
                        complete = false;
                        continue;
                    }
                    // A request whose next attempt is still in the future stays in pending
                    // untouched.
                    if (request?.NextAttemptAtUtc > DateTime.UtcNow)
                    {
                        continue;
                    }
                    // The file is moved to processing before Process runs, so an interrupted run
                    // is recovered at the start of the next Drain.
                    File.Move(path, processing);
                    var resultCode = Process(request);
                    CertificateDiagnostics.Write(
                        "Limpeza: empresa={0} thumbprint={1} motivo={2} resultado={3} correlação={4}",
                        request?.EmpresaId,
                        request?.TargetThumbprint,
                        request?.Reason,
                        request?.Result,
                        request?.CorrelationId);
                    if (request == null)
                    {
                        File.Move(processing, Path.Combine(root, "failed", Guid.NewGuid().ToString("N") + ".json"));
                        complete = false;
                        continue;
                    }
                    // Busy results do not use up attempts. Code 2 also increments the count but is
                    // never retried.
                    if (resultCode != 0 && request.Result != "Busy")
                    {
                        request.Attempts++;
                    }
                    // Only code 1 with fewer than 5 counted attempts is retried; the failure that
                    // brings the count to 5 goes to failed.
                    var retry = resultCode == 1 && request.Attempts < 5;
                    if (retry)
                    {
                        // Backoff: Busy waits 1 minute. Otherwise attempts 1, 2, 3 and 4 wait 1,
                        // 5, 15 and 60 minutes, and the clamp keeps the index within 0..3.
                        request.NextAttemptAtUtc = DateTime.UtcNow.AddMinutes(request.Result == "Busy" ? 1 : new[] { 1, 5, 15, 60 }[Math.Clamp(request.Attempts - 1, 0, 3)]);
                    }
                    // The updated request, with Result, Attempts and NextAttemptAtUtc, is written
                    // over the processing file before it is moved.
                    CertificateRuntimeState.AtomicWrite(processing, JsonSerializer.Serialize(request));
                    // A retry returns to its original pending name. Otherwise the file goes to
                    // completed for 0, or to failed for 1 or 2, under a random name.
                    var target = retry ? path : Path.Combine(root, resultCode == 0 ? "completed" : "failed", Guid.NewGuid().ToString("N") + ".json");
                    // If a new request with the same name reached pending meanwhile, the retried
                    // copy is set aside as superseded.
                    if (retry && File.Exists(path))
                    {
                        File.Move(processing, Path.Combine(root, "completed", Guid.NewGuid().ToString("N") + "_superseded.json"));
                    }
                    else
                    {
                        File.Move(processing, target);
                    }
                    complete &= resultCode == 0;
                }
                return complete;
            }
        }
    }
}
