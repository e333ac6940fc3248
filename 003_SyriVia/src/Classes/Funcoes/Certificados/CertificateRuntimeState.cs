/*
 * Keeps cross-process certificate state as small files under an environment-specific root: blocked
 * thumbprints, invalidation markers and lock files. Block records a revocation in memory and on
 * disk, then calls Invalidate. Invalidate rewrites the per-thumbprint marker and the shared
 * catalog marker with fresh GUIDs, so readers can detect a change through Generation and
 * CatalogGeneration. Locks are exclusive FileStreams held until disposed; AcquireMany takes
 * several in ordinal order under one ten-second budget and releases them in reverse.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace SyriVia.Classes.Funcoes.Certificados
{
    public static class CertificateRuntimeState
    {
        /// <summary>
        /// Blocks recorded by this process; the file under "blocked" carries them to other
        /// processes and across restarts. Nothing in this class removes an entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> blockedInProcess =
            new();

        public static string Root => CertificateControlConfiguration.ResolveRoot(
            Utils.NomeAmbiente);

        /// <summary>
        /// Returns Root/directory/THUMBPRINT and creates the directory as a side effect. The
        /// thumbprint is normalized first, so spaced or lowercase input maps to the same file;
        /// anything that is not 40 hex digits throws.
        /// </summary>
        public static string PathFor(string directory, string thumbprint)
        {
            string t = CertificateSafety.NormalizeThumbprint(thumbprint);
            if (!CertificateSafety.IsValidThumbprint(t))
                throw new ArgumentException("Thumbprint inválido.");
            string d = System.IO.Path.Combine(Root, directory);
            Directory.CreateDirectory(d);
            return System.IO.Path.Combine(d, t);
        }

        /// <summary>
        /// Checks memory first and then the file; because the fallback goes through PathFor, an
        /// invalid thumbprint not held in memory throws ArgumentException instead of returning
        /// false.
        /// </summary>
        public static bool IsBlocked(string thumbprint)
        {
            return blockedInProcess.ContainsKey(
                       CertificateSafety.NormalizeThumbprint(thumbprint))
                   || ReadOptional(PathFor("blocked", thumbprint)) != null;
        }

        /// <summary>
        /// Content of the shared catalog marker, or "" before any Invalidate has run; two reads
        /// that differ show that some certificate was invalidated in between.
        /// </summary>
        public static string CatalogGeneration
        {
            get
            {
                return ReadOptional(System.IO.Path.Combine(
                    Root,
                    "invalidations",
                    "catalog")) ?? "";
            }
        }

        /// <summary>
        /// A missing file or folder reads as null; other IO errors still propagate.
        /// </summary>
        private static string ReadOptional(string path)
        {
            try { return File.ReadAllText(path); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }

        /// <summary>
        /// Uses the marker's last write time in UTC ticks as a version number, or 0 if the
        /// thumbprint was never invalidated; the GUID content is not read.
        /// </summary>
        public static long Generation(string thumbprint)
        {
            string p = PathFor("invalidations", thumbprint);
            return File.Exists(p) ? File.GetLastWriteTimeUtc(p).Ticks : 0;
        }

        /// <summary>
        /// Writes the per-thumbprint marker first and then the catalog, each through AtomicWrite,
        /// so a reader never sees a half-written file.
        /// </summary>
        public static void Invalidate(string thumbprint)
        {
            AtomicWrite(
                PathFor("invalidations", thumbprint),
                Guid.NewGuid().ToString("N"));
            AtomicWrite(
                System.IO.Path.Combine(Root, "invalidations", "catalog"),
                Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Accepts only a revocation backed by code 284. Any other reason or code, including a null
        /// code, which reads as 0, throws before anything is recorded. The memory entry is added
        /// before the file write, so this process sees the block even if the write fails.
        /// </summary>
        public static void Block(CertificateReplacementCleanupRequest request)
        {
            if (request.Reason != "Revoked"
                || request.SefazCode.GetValueOrDefault() != 284)
            {
                throw new ArgumentException(
                    "Revogação exige evidência do transmissor (284).");
            }

            blockedInProcess.TryAdd(
                CertificateSafety.NormalizeThumbprint(request.TargetThumbprint),
                1);
            AtomicWrite(
                PathFor("blocked", request.TargetThumbprint),
                JsonSerializer.Serialize(request));
            Invalidate(request.TargetThumbprint);
        }

        /// <summary>
        /// Writes BOM-less UTF-8 to a uniquely named temp file beside the target, then moves it
        /// over the target with overwrite, so the target holds either the old or the new content.
        /// The finally deletes the temp file if the write or the move failed.
        /// </summary>
        public static void AtomicWrite(string path, string content)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            string tmp = path + "."
                + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(
                    tmp,
                    content,
                    new UTF8Encoding(false));
                File.Move(tmp, path, true);
            }
            finally
            {
                if (File.Exists(tmp)) File.Delete(tmp);
            }
        }

        /// <summary>
        /// Releases a set of lock handles once: Interlocked.Exchange gives the list to a single
        /// Dispose call and leaves any later call an empty list. Handles are released in reverse
        /// order of acquisition.
        /// </summary>
        private sealed class HandleGroup : IDisposable
        {
            private List<IDisposable> handles;
            public HandleGroup(List<IDisposable> handles)
            {
                this.handles = handles;
            }

            public void Dispose()
            {
                List<IDisposable> owned = Interlocked.Exchange(
                    ref handles,
                    new List<IDisposable>());
                foreach (IDisposable handle in
                         owned.AsEnumerable().Reverse())
                {
                    handle.Dispose();
                }
            }
        }

        /// <summary>
        /// Per-company lock file locks/configuration_&lt;id&gt;, waited on for up to ten seconds;
        /// an id of zero or below throws.
        /// </summary>
        public static IDisposable AcquireConfiguration(long empresaId)
        {
            if (empresaId <= 0)
                throw new ArgumentException("Empresa inválida.");
            string directory = System.IO.Path.Combine(Root, "locks");
            Directory.CreateDirectory(directory);
            return AcquirePath(
                System.IO.Path.Combine(
                    directory,
                    "configuration_" + empresaId),
                TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Drops invalid or blank thumbprints, merges duplicates after normalization and locks the
        /// rest in ordinal order, so two callers locking the same pair take them in the same
        /// sequence.
        /// </summary>
        public static IDisposable AcquireMany(
            params string[] thumbprints)
        {
            var handles = new List<IDisposable>();
            try
            {
                var timer = Stopwatch.StartNew();
                foreach (string thumbprint in thumbprints
                    .Where(CertificateSafety.IsValidThumbprint)
                    .Select(CertificateSafety.NormalizeThumbprint)
                    .Distinct()
                    .OrderBy(t => t, StringComparer.Ordinal))
                {
                    // Each wait gets only what is left of the ten seconds; once the budget is
                    // spent the remaining time is zero or negative, and a busy file throws on its
                    // first failed attempt.
                    handles.Add(Acquire(
                        thumbprint,
                        TimeSpan.FromSeconds(10) - timer.Elapsed));
                }
                return new HandleGroup(handles);
            }
            catch
            {
                // On a timeout or any other failure, the locks already taken are released before
                // the rethrow, so no partial set stays held.
                foreach (IDisposable handle in handles.AsEnumerable().Reverse())
                    handle.Dispose();
                throw;
            }
        }

        public static IDisposable Acquire(
            string thumbprint,
            TimeSpan? timeout = null)
        {
            return AcquirePath(
                PathFor("locks", thumbprint),
                timeout);
        }

        /// <summary>
        /// Polls every 50 ms until the file opens with FileShare.None. Any IOException, a sharing
        /// violation included, counts as busy until the timeout (ten seconds by default) passes,
        /// and then TimeoutException is thrown. Disposing the stream releases the lock and leaves
        /// the file in place.
        /// </summary>
        private static IDisposable AcquirePath(
            string path,
            TimeSpan? timeout)
        {
            var timer = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    // Exclusive across processes on the same computer.
                    return new FileStream(
                        path,
                        FileMode.OpenOrCreate,
                        FileAccess.ReadWrite,
                        FileShare.None);
                }
                catch (IOException)
                {
                    if (timer.Elapsed >= (timeout ?? TimeSpan.FromSeconds(10)))
                        throw new TimeoutException(
                            "Certificado temporariamente em uso.");
                }
                Thread.Sleep(50);
            }
        }
    }
}
