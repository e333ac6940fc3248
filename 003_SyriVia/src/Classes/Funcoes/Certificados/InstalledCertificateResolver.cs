/*
 * Picks the installed certificate to use for each company and configuration pair, keeps it cached
 * in a per-pair slot, and hands it out as reference-counted leases. Resolve first tries the cached
 * entry: the context snapshot must match the slot and the runtime generation for its thumbprint
 * must be unchanged. Otherwise it retires the entry, reads the store, and matches by configured
 * thumbprint or by legacy subject, CNPJ and expiration. It then validates the choice, persists an
 * inferred thumbprint and caches the result. The per-thumbprint operation lock moves into the
 * lease and is released when the lease is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;


namespace SyriVia.Classes.Funcoes.Certificados;

public sealed class InstalledCertificateResolver {
    /// <summary>
    /// Uses all default delegates, so it reads the machine store and the shared runtime state.
    /// </summary>
    public static InstalledCertificateResolver Shared { get; } = new();
    /// <summary>
    /// Each delegate falls back to the store reader, the repository or CertificateRuntimeState when
    /// the constructor receives null.
    /// </summary>
    private readonly Func<IReadOnlyList<X509Certificate2>> readStore;
    private readonly Func<CertificateSelectionContext, string, bool> persist;
    private readonly Func<string, IDisposable> acquire;
    private readonly Func<string, bool> blocked;
    private readonly Func<string, long> generation;
    private readonly Func<string> catalogGeneration;
    /// <summary>
    /// Slots are never removed. Each slot is also the lock object, so resolutions for the same pair
    /// run one at a time while different pairs run concurrently.
    /// </summary>
    private readonly ConcurrentDictionary<(long EmpresaID, long ConfiguracaoCertificadoID), Slot> slots = new();

    public InstalledCertificateResolver(Func<IReadOnlyList<X509Certificate2>>? readStore = null, Func<CertificateSelectionContext, string, bool>? persist = null, Func<string, IDisposable>? acquire = null, Func<string, bool>? blocked = null, Func<string, long>? generation = null) {
        this.readStore = readStore ?? ReadStore;
        this.persist = persist ?? CertificateIdentityRepository.TryFillThumbprint;
        this.acquire = acquire ?? (thumb => CertificateRuntimeState.Acquire(thumb));
        this.blocked = blocked ?? CertificateRuntimeState.IsBlocked;
        this.generation = generation ?? CertificateRuntimeState.Generation;
        // The catalog generation is only consulted with the default store reader. With an injected
        // reader it is a constant, so the check after acquiring the lock never defers.
        catalogGeneration = readStore == null ? () => CertificateRuntimeState.CatalogGeneration : () => "";
    }

    public CertificateResolutionResult Resolve(CertificateSelectionContext context) {
        // Incomplete input is deferred rather than failed, and no slot is created for it.
        if (context == null || context.ConfiguracaoCertificadoID <= 0 || context.EmpresaID <= 0) {
            return Fail(CertificateResolutionFailure.Deferred, "Configuração do certificado incompleta no carregamento fiscal.");
        }
        var slot = slots.GetOrAdd((context.EmpresaID, context.ConfiguracaoCertificadoID), _ => new Slot());
        lock (slot) {
            IDisposable? operationLock = null;
            try {
                // An exact ordinal match on this configuration error returns Revoked before the
                // cache or the store is touched.
                if (string.Equals(context.ConfigurationError, "S002 - Certificado transmissor revogado (284).", StringComparison.Ordinal)) return Fail(CertificateResolutionFailure.Revoked, "S002 - Certificado transmissor revogado. Atualize o certificado digital.");
                var snapshot = context.Snapshot;
                // PreviousSnapshot is only set after an inferred choice. If persisting changed
                // context.Snapshot, both the old and the new value then count as cache hits.
                if (slot.Current != null && (snapshot == slot.Snapshot || snapshot == slot.PreviousSnapshot)) {
                    // The lock is taken before the generation is compared. On a hit it passes to
                    // the lease; otherwise it is disposed just below.
                    operationLock = acquire(slot.Current.Thumbprint);
                    // A changed generation means the runtime state for this thumbprint moved since
                    // caching, so the code falls through to a full store read.
                    if (slot.Current.Generation == generation(slot.Current.Thumbprint)) {
                        // The cached path skips the signing probe but still checks block status,
                        // CNPJ, dates and key presence.
                        var lockedValidationFailure = Validate(slot.Current.Certificate, context, false);
                        if (lockedValidationFailure != null) { operationLock.Dispose(); operationLock = null; Retire(slot); return lockedValidationFailure; }
                        context.ConfiguredThumbprint = slot.Current.Thumbprint;
                        LogSelection(context, slot.Current, CertificateResolutionSource.ConfiguredThumbprint);
                        var result = Lease(slot, operationLock, CertificateResolutionSource.ConfiguredThumbprint);
                        // Cleared so the outer finally does not release a lock the lease now owns.
                        operationLock = null;
                        return result;
                    }
                    operationLock.Dispose(); operationLock = null;
                }
                // Every miss retires the cached entry. Its certificate is disposed now only if no
                // lease is outstanding.
                Retire(slot);
                var configured = CertificateSafety.NormalizeThumbprint(context.ConfiguredThumbprint);
                if (CertificateSafety.IsValidThumbprint(configured) && blocked(configured)) return Fail(CertificateResolutionFailure.Revoked, "S002 - Certificado transmissor revogado. Atualize o certificado digital.");
                // Captured before reading the store and compared after the lock is acquired. A
                // change in between defers instead of trusting a stale list.
                var catalogVersion = catalogGeneration();
                var stores = readStore();
                X509Certificate2? chosen = null;
                try {
                    // A missing or malformed configured thumbprint makes the predicate false for
                    // every certificate, forcing inference.
                    chosen = stores.FirstOrDefault(c => CertificateSafety.IsValidThumbprint(configured) && CertificateSafety.NormalizeThumbprint(c.Thumbprint) == configured);
                    bool inferred = chosen == null;
                    if (inferred) {
                        // Grouping by normalized thumbprint counts copies of one certificate as a
                        // single candidate. For example, two copies of the same thumbprint select
                        // it, while two distinct thumbprints give Ambiguous.
                        var legacy = stores.Where(c => MatchesLegacy(c, context)).GroupBy(c => CertificateSafety.NormalizeThumbprint(c.Thumbprint)).ToArray();
                        if (legacy.Length == 0) return Fail(CertificateResolutionFailure.NotFound, "S004 - Certificado configurado não localizado.");
                        if (legacy.Length > 1) return Fail(CertificateResolutionFailure.Ambiguous, "S005 - Mais de um certificado corresponde à configuração.");
                        chosen = legacy[0].First();
                    }
                    var thumb = CertificateSafety.NormalizeThumbprint(chosen!.Thumbprint);
                    operationLock = acquire(thumb);
                    if (catalogVersion != catalogGeneration()) return Fail(CertificateResolutionFailure.Deferred, "Repositório de certificados alterado durante a seleção. A operação será retomada no próximo carregamento.");
                    var validationFailure = Validate(chosen, context);
                    if (validationFailure != null) return validationFailure;
                    // An inferred choice is labelled a legacy backfill when no thumbprint was
                    // configured, and a legacy repair when a configured one existed but was not
                    // found or not valid.
                    var source = inferred ? (string.IsNullOrWhiteSpace(context.ConfiguredThumbprint) ? CertificateResolutionSource.LegacyBackfill : CertificateResolutionSource.LegacyRepair) : CertificateResolutionSource.ConfiguredThumbprint;
                    // If the inferred thumbprint cannot be stored, the result is deferred. Nothing
                    // is cached, since the slot was already retired.
                    if (inferred && !persist(context, thumb)) return Fail(CertificateResolutionFailure.Deferred, "Configuração alterada durante a seleção do certificado. A operação será retomada no próximo carregamento.");
                    if (inferred) CertificateDiagnostics.Write("Certificado {0}: empresa={1} configuração={2} anterior={3} confirmado={4} operação={5}", source, context.EmpresaID, context.ConfiguracaoCertificadoID, CertificateSafety.IsValidThumbprint(configured) ? configured : "[vazio ou malformado]", thumb, context.Operation);
                    context.ConfiguredThumbprint = thumb;
                    slot.PreviousSnapshot = inferred ? snapshot : null;
                    slot.Snapshot = context.Snapshot;
                    // The generation is read after the lock is held, so a later comparison on the
                    // cached path detects any change.
                    slot.Current = new Entry { Certificate = chosen, Thumbprint = thumb, Generation = generation(thumb) };
                    chosen = null;
                    LogSelection(context, slot.Current, source);
                    var success = Lease(slot, operationLock, source);
                    operationLock = null;
                    return success;
                } finally {
                    // Every store certificate except the cached one is disposed. On failure paths
                    // Current is null, so the chosen certificate is disposed too.
                    foreach (var item in stores) if (!object.ReferenceEquals(item, slot.Current?.Certificate)) item.Dispose();
                }
            } catch (CryptographicException) {
                Retire(slot);
                return Fail(CertificateResolutionFailure.InvalidKey, "S002 - Falha ao acessar o certificado instalado.");
            } catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException or InvalidOperationException or System.Data.SqlClient.SqlException or System.Data.DataException) {
                CertificateDiagnostics.Write("Resolução de certificado adiada: empresa={0} configuração={1} tipo={2}", context.EmpresaID, context.ConfiguracaoCertificadoID, ex.GetType().Name);
                return Fail(CertificateResolutionFailure.Deferred, "Certificado temporariamente indisponível. A operação será retomada pelo processamento normal.");
            } finally { operationLock?.Dispose(); }
        }
    }

    /// <summary>
    /// All three context fields must be present. The subject is compared trimmed and
    /// case-insensitively, the CNPJ after normalization, and the expiration to the whole second.
    /// </summary>
    public static bool MatchesLegacy(X509Certificate2 certificate, CertificateSelectionContext context) =>
        !string.IsNullOrWhiteSpace(context.ConfiguredSubject) && !string.IsNullOrWhiteSpace(context.ExpectedCnpj) &&
        context.ConfiguredExpiration.HasValue && string.Equals(certificate.Subject.Trim(), context.ConfiguredSubject.Trim(), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(CertificadoA1Installer.NormalizeCnpjAlfanumerico(CertificateSafety.ExtractCnpj(certificate.Subject)), CertificadoA1Installer.NormalizeCnpjAlfanumerico(context.ExpectedCnpj), StringComparison.OrdinalIgnoreCase) &&
        LocalSeconds(certificate.NotAfter) == LocalSeconds(context.ConfiguredExpiration.Value);
    /// <summary>
    /// UTC values are converted to local time, and other kinds are used as they are. Truncating to
    /// seconds makes 10:00:00.900 and 10:00:00.100 compare equal.
    /// </summary>
    private static long LocalSeconds(DateTime date) => (date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date).Ticks / TimeSpan.TicksPerSecond;

    /// <summary>
    /// Returns null on success, otherwise the first failure in this order: blocked, CNPJ, expired,
    /// not yet valid, private key.
    /// </summary>
    private CertificateResolutionResult? Validate(X509Certificate2 certificate, CertificateSelectionContext context, bool probePrivateKey = true) {
        var thumb = CertificateSafety.NormalizeThumbprint(certificate.Thumbprint);
        if (blocked(thumb)) return Fail(CertificateResolutionFailure.Revoked, "S002 - Certificado transmissor revogado. Atualize o certificado digital.");
        // A blank expected CNPJ fails even when the subject yields no CNPJ either.
        if (!string.Equals(CertificadoA1Installer.NormalizeCnpjAlfanumerico(CertificateSafety.ExtractCnpj(certificate.Subject)), CertificadoA1Installer.NormalizeCnpjAlfanumerico(context.ExpectedCnpj), StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(context.ExpectedCnpj)) return Fail(CertificateResolutionFailure.CnpjMismatch, "S003 - CNPJ do certificado incompatível com a configuração.");
        if (certificate.NotAfter < DateTime.Now) { CertificateFailureReporter.Expired(context, certificate); return Fail(CertificateResolutionFailure.Expired, "S001 - Certificado expirado. Atualize o certificado digital."); }
        if (certificate.NotBefore > DateTime.Now) return Fail(CertificateResolutionFailure.NotYetValid, "S002 - Certificado ainda não válido.");
        // Only RSA keys pass, since GetRSAPrivateKey returns null for other key types. The probe
        // signs the SHA-256 of fixed bytes to prove the key is usable, not just present.
        try { if (!certificate.HasPrivateKey) return Fail(CertificateResolutionFailure.InvalidKey, "S002 - Certificado sem chave privada utilizável."); using var key = certificate.GetRSAPrivateKey(); if (key == null) return Fail(CertificateResolutionFailure.InvalidKey, "S002 - Chave privada do certificado indisponível."); if (probePrivateKey) _ = key.SignHash(SHA256.HashData("SYNC"u8.ToArray()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
        catch (CryptographicException) { return Fail(CertificateResolutionFailure.InvalidKey, "S002 - Não foi possível acessar a chave privada do certificado."); }
        return null;
    }
    private static IReadOnlyList<X509Certificate2> ReadStore() {
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.OpenExistingOnly);
        // The caller owns every returned certificate and must dispose the ones it keeps no
        // reference to.
        return store.Certificates.Cast<X509Certificate2>().ToList();
    }
    private static CertificateResolutionResult Fail(CertificateResolutionFailure kind, string message)
        => new() { FailureKind = kind, CustomerMessage = message };
    private static void LogSelection(CertificateSelectionContext context, Entry entry, CertificateResolutionSource source)
        => CertificateDiagnostics.Write("Seleção: empresa={0} configuração={1} modelo={2} operação={3} nota={4} thumbprint={5} validade={6:O} origem={7}", context.EmpresaID, context.ConfiguracaoCertificadoID, context.Model, context.Operation, context.NotaFiscalID, entry.Thumbprint, entry.Certificate.NotAfter, source);
    /// <summary>
    /// Clears Current and PreviousSnapshot but leaves Snapshot, which cannot produce a hit while
    /// Current is null.
    /// </summary>
    private static void Retire(Slot slot) { if (slot.Current != null) { slot.Current.Retired = true; if (slot.Current.References == 0) slot.Current.Certificate.Dispose(); } slot.Current = null; slot.PreviousSnapshot = null; }
    /// <summary>
    /// Called with the slot lock held. The release callback frees the operation lock first, then
    /// decrements under the slot lock, and disposes the certificate once it is retired and
    /// unreferenced.
    /// </summary>
    private static CertificateResolutionResult Lease(Slot slot, IDisposable operationLock, CertificateResolutionSource source) {
        var entry = slot.Current!; entry.References++;
        return new() { Source = source, ResolvedThumbprint = entry.Thumbprint, CertificateLease = new CertificateLease(entry.Certificate, () => { operationLock.Dispose(); lock (slot) { entry.References--; if (entry.Retired && entry.References == 0) entry.Certificate.Dispose(); } }) };
    }
    private sealed class Slot { public string? Snapshot; public string? PreviousSnapshot; public Entry? Current; }
    /// <summary>
    /// References counts live leases. Retired defers disposal until that count reaches zero.
    /// </summary>
    private sealed class Entry { public required X509Certificate2 Certificate; public required string Thumbprint; public long Generation; public int References; public bool Retired; }
}
