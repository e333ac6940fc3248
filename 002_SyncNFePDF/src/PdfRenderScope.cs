/*
 * Carries per-operation rendering context through async calls in an AsyncLocal: a cancellation
 * token, progress and metric callbacks, an operation id, a list-generation flag and a PDF cache
 * keyed by content hash. Creating an owning scope makes it current and remembers the previous one,
 * and disposing it restores that one, so scopes are disposed in reverse order of creation. Values
 * not given explicitly are inherited from the enclosing scope, while every scope starts with an
 * empty cache. CanFallback rejects exception chains that contain cancellation, time-out, memory,
 * access, converter or I/O failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SyncNFe_PDF
{
    public sealed class PdfRenderScope : IDisposable
    {
        /// <summary>
        /// AsyncLocal passes the value on to awaits and tasks started afterwards. A value set
        /// inside an awaited async method does not flow back to its caller.
        /// </summary>
        private static readonly AsyncLocal<PdfRenderScope> CurrentScope = new AsyncLocal<PdfRenderScope>();
        private readonly PdfRenderScope previous;
        private readonly Dictionary<string, byte[]> cache;
        private readonly object sync;
        private long cacheBytes;
        private readonly bool ownsScope;
        private readonly bool ownsListGeneration;
        public System.Threading.CancellationToken CancellationToken { get; }
        public Action<long, long> ConversionCompleted { get; }
        public Action<PdfConversionMetrics> ConversionDiagnostic { get; }
        internal Action<bool> ConverterWaiting { get; }
        public Guid OperationId { get; }
        public Action<int, int, string> ListProgress { get; }
        public Action<int, int> ListRecords { get; }
        public Action<PdfListStageMetrics> ListDiagnostic { get; }
        public static bool HasListGenerationSlot { get { return Current?.ownsListGeneration == true; } }
        internal static PdfRenderScope Current { get { return CurrentScope.Value; } }
        public static System.Threading.CancellationToken CurrentCancellationToken { get { return Current?.CancellationToken ?? default(System.Threading.CancellationToken); } }
        public static Guid CurrentOperationId { get { return Current?.OperationId ?? Guid.Empty; } }
        private PdfRenderScope(
            System.Threading.CancellationToken token,
            Action<long, long> completed, bool reuse,
            Action<PdfConversionMetrics> diagnostic = null,
            Guid operationId = default(Guid),
            Action<bool> converterWaiting = null,
            Action<int, int, string> listProgress = null,
            Action<int, int> listRecords = null,
            Action<PdfListStageMetrics> listDiagnostic = null,
            bool ownsListGeneration = false)
        {
            cache = new Dictionary<string, byte[]>();
            sync = new object();
            previous = CurrentScope.Value;
            // With reuse and an existing scope, that scope stays current and this instance is
            // detached: it never becomes current, and its Dispose does nothing.
            ownsScope = !reuse || previous == null;
            CancellationToken = token;
            ConversionCompleted = completed;
            // The token and ConversionCompleted are not inherited here. BeginChild and
            // OwnListGenerationSlot pass the current completion callback explicitly.
            ConversionDiagnostic = diagnostic ?? previous?.ConversionDiagnostic;
            ConverterWaiting = converterWaiting ?? previous?.ConverterWaiting;
            // An explicit id wins, then the enclosing scope's id, then a new Guid, so nested
            // scopes report under one operation id.
            OperationId = operationId != Guid.Empty ? operationId : (previous?.OperationId ?? Guid.NewGuid());
            ListProgress = listProgress ?? previous?.ListProgress;
            ListRecords = listRecords ?? previous?.ListRecords;
            ListDiagnostic = listDiagnostic ?? previous?.ListDiagnostic;
            // Once set, the list-generation flag stays true in every nested scope.
            this.ownsListGeneration = ownsListGeneration || previous?.ownsListGeneration == true;
            if (ownsScope) CurrentScope.Value = this;
        }
        public static PdfRenderScope Begin(System.Threading.CancellationToken token = default(System.Threading.CancellationToken), Action<long, long> completed = null, Action<PdfConversionMetrics> diagnostic = null, Guid operationId = default(Guid), Action<int, int, string> listProgress = null, Action<int, int> listRecords = null, Action<PdfListStageMetrics> listDiagnostic = null) { return new PdfRenderScope(token, completed, false, diagnostic, operationId, null, listProgress, listRecords, listDiagnostic); }
        public static PdfRenderScope Begin(System.Threading.CancellationToken token, Action<long, long> completed, Action<PdfConversionMetrics> diagnostic, Guid operationId) { return new PdfRenderScope(token, completed, false, diagnostic, operationId); }
        public static void ReportListProgress(int current, int total, string detail) { Current?.ListProgress?.Invoke(current, total, detail); }
        public static void ReportListRecords(int records, int pages) { Current?.ListRecords?.Invoke(records, pages); }
        public static void ReportListStage(PdfListStageMetrics metrics) { Current?.ListDiagnostic?.Invoke(metrics); }
        public static IDisposable OwnListGenerationSlot()
        {
            return new PdfRenderScope(CurrentCancellationToken, Current?.ConversionCompleted, false, null, default(Guid), null, null, null, null, true);
        }
        /// <summary>
        /// Without an enclosing scope, this installs a scope that cannot be cancelled. With one,
        /// the returned scope is detached, and conversions keep using the enclosing scope's cache.
        /// </summary>
        public static PdfRenderScope Ensure() { return new PdfRenderScope(default(System.Threading.CancellationToken), null, true); }
        public static PdfRenderScope BeginChild(System.Threading.CancellationToken token, Action<bool> converterWaiting = null)
        {
            return new PdfRenderScope(token, Current?.ConversionCompleted, false, null, default(Guid), converterWaiting);
        }
        internal byte[] Find(string key)
        {
            CancellationToken.ThrowIfCancellationRequested();
            // Returns the stored array itself, so repeated hits share one instance.
            lock (sync) return cache.TryGetValue(key, out var value) ? value : null;
        }
        internal void Remember(string key, byte[] bytes)
        {
            // Documents above 16 MiB are never cached. If adding a document would push the total
            // past 16 MiB, the whole cache is emptied first: with 10 MiB cached, adding 7 MiB
            // clears it and leaves only the new 7 MiB. A key already present keeps its first
            // value.
            if (bytes.Length > 16 * 1024 * 1024) return;
            lock (sync)
            {
                if (cache.ContainsKey(key)) return;
                if (cacheBytes + bytes.Length > 16 * 1024 * 1024) { cache.Clear(); cacheBytes = 0; }
                cache[key] = bytes;
                cacheBytes += bytes.Length;
            }
        }
        public void Dispose() { if (ownsScope) CurrentScope.Value = previous; }
        /// <summary>
        /// An AggregateException passes only if every inner exception passes. IOException
        /// subclasses are rejected, except InvalidDataException, which the list builder throws for
        /// page-count mismatches. Otherwise the check recurses through InnerException, so an
        /// InvalidOperationException wrapping a TimeoutException returns false.
        /// </summary>
        public static bool CanFallback(System.Exception exception)
        {
            if (exception is AggregateException aggregate)
                foreach (var inner in aggregate.InnerExceptions)
                    if (!CanFallback(inner)) return false;
            if (exception is OperationCanceledException || exception is TimeoutException ||
                exception is OutOfMemoryException || exception is PdfConverterException ||
                exception is UnauthorizedAccessException || (exception is IOException && !(exception is InvalidDataException))) return false;
            return exception.InnerException == null || CanFallback(exception.InnerException);
        }
    }
    /// <summary>
    /// Derives from IOException, so catch blocks for IOException also catch converter failures.
    /// </summary>
    public sealed class PdfConverterException : IOException
    {
        public PdfConverterException(string message, Exception inner = null) : base(message, inner) { }
    }
    public sealed class PdfConversionMetrics
    {
        public long WaitMilliseconds { get; set; }
        public long RenderMilliseconds { get; set; }
        public long PeakWorkingSetBytes { get; set; }
        /// <summary>
        /// Null when the process never started or had not exited when the metrics were gathered.
        /// </summary>
        public int? ExitCode { get; set; }
    }
}
