/*
 * Renders HTML to PDF bytes by running the converter executable embedded in the OpenHtmlToPdf
 * assembly as a child process. Content hashes the DPI flag, both setting dictionaries and the HTML
 * into a cache key, and returns a hit from the current PdfRenderScope. Otherwise it converts in a
 * per-call work directory that is deleted afterwards. The first conversion for an assembly version
 * extracts the executable under a cross-process file lock. Convert sends the document as Base64
 * JSON on standard input, and RunConverterAsync runs the process inside a shared converter slot
 * with a time limit, reporting timings to the scope.
 */
using OpenHtmlToPdf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SyncNFe_PDF
{
    /// <summary>
    /// Built through From and the With methods, which change and return the same instance; a later
    /// call with the same key replaces the earlier value.
    /// </summary>
    internal sealed class IsolatedPdfDocument : IPdfDocument
    {
        /// <summary>
        /// Two minutes, used separately for the wait on the initialization lock and for each
        /// converter run.
        /// </summary>
        private const int TimeoutMilliseconds = 120000;
        private readonly string html;
        private readonly Dictionary<string, string> globalSettings = new Dictionary<string, string>();
        private readonly Dictionary<string, string> objectSettings = new Dictionary<string, string>();
        /// <summary>
        /// When true, the converter process is started with the Windows compatibility layer set to
        /// DPI-unaware. The flag is part of the cache key, so the same HTML rendered both ways gets
        /// separate cache entries.
        /// </summary>
        private readonly bool useStandardScreenDpi;

        private IsolatedPdfDocument(string html, bool useStandardScreenDpi)
        {
            this.html = html;
            this.useStandardScreenDpi = useStandardScreenDpi;
        }
        public static IPdfDocument From(string html, bool useStandardScreenDpi = false) => new IsolatedPdfDocument(html, useStandardScreenDpi);
        public IPdfDocument WithGlobalSetting(string key, string value) { globalSettings[key] = value; return this; }
        public IPdfDocument WithObjectSetting(string key, string value) { objectSettings[key] = value; return this; }
        public byte[] Content()
        {
            // Without a current scope there is no cancellation check and no caching, but the
            // conversion still runs.
            var scope = PdfRenderScope.Current;
            scope?.CancellationToken.ThrowIfCancellationRequested();
            string cacheKey;
            using (SHA256 sha = SHA256.Create())
            {
                // Settings are sorted by key so the order of the With calls does not change the
                // hash. The OBJECT and HTML markers keep the three sections apart inside the
                // hashed text.
                string settings = $"StandardScreenDpi={useStandardScreenDpi}\n" +
                    string.Join("\n", globalSettings.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value)) +
                    "\nOBJECT\n" + string.Join("\n", objectSettings.OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value));
                cacheKey = System.Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(settings + "\nHTML\n" + html)));
            }
            // A hit returns the stored array itself, without touching the disk or taking a
            // converter slot.
            byte[] cached = scope?.Find(cacheKey);
            if (cached != null) return cached;
            // root holds the extracted executable, the slot locks and the converter's TEMP. work
            // is unique per call, so concurrent calls never share an output.pdf.
            string root = PdfTemporaryStorage.EnsureDirectory();
            string work = Path.Combine(PdfTemporaryStorage.EnsureDirectory("Operations"), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                // Keyed by the OpenHtmlToPdf assembly version, so a different package version
                // extracts its own executable instead of reusing an older one.
                string versionDirectory = Path.Combine(root, "OpenHtmlToPdf", typeof(Pdf).Assembly.GetName().Version.ToString());
                Directory.CreateDirectory(versionDirectory);
                string executable = Path.Combine(versionDirectory, "OpenHtmlToPdf.WkHtmlToPdf.exe");
                string marker = Path.Combine(versionDirectory, "initialized");
                string output = Path.Combine(work, "output.pdf");
                // Checked first without the lock and again after acquiring it, because another
                // process may have finished initialization while this one waited.
                if (!File.Exists(marker) || !File.Exists(executable))
                {
                    using (var initialization = AcquireInitializationLock(Path.Combine(versionDirectory, "initialization.lock")))
                    {
                        if (!File.Exists(marker) || !File.Exists(executable))
                        {
                            // The first real conversion also serves as the smoke test. The marker
                            // is written only after it succeeds, so a failed extraction or
                            // conversion leaves no marker and the next call starts initialization
                            // again. The lock is held until this return, so waiting processes
                            // continue only once the marker exists.
                            ExtractExecutable(executable);
                            var bytes = Convert(executable, root, output);
                            File.WriteAllText(marker, "OpenHtmlToPdf 1.12", Encoding.UTF8);
                            scope?.Remember(cacheKey, bytes);
                            return bytes;
                        }
                    }
                }
                // Reached when initialization was already complete, or when another process
                // completed it while this one waited. The lock has already been released here.
                var result = Convert(executable, root, output);
                scope?.Remember(cacheKey, result);
                return result;
            }
            finally
            {
                // Failures to delete the work directory are only traced, so they never replace the
                // conversion result or its exception.
                try { Directory.Delete(work, true); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Trace.TraceWarning("Falha ao excluir temporários de PDF em '" + work + "': " + ex.Message); }
            }
        }
        // Another application instance must wait until the initial extraction
        // and smoke conversion have completed.
        private static FileStream AcquireInitializationLock(string path)
        {
            // Polls every 100 ms. The stream opened with FileShare.None is the lock itself and is
            // held until the caller disposes it. Only IOExceptions whose HResult low 16 bits are
            // 32 or 33 are retried; any other error propagates at once.
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                PdfRenderScope.Current?.CancellationToken.ThrowIfCancellationRequested();
                try
                {
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException exception) when ((exception.HResult & 0xFFFF) == 32 || (exception.HResult & 0xFFFF) == 33)
                {
                    // After 120000 ms of waiting, gives up with a TimeoutException that carries
                    // the last sharing error as its inner exception.
                    if (stopwatch.ElapsedMilliseconds >= TimeoutMilliseconds) throw new TimeoutException("Tempo limite aguardando a inicialização do conversor de PDF em '" + path + "'.", exception);
                    Thread.Sleep(100);
                }
            }
        }
        private static void ExtractExecutable(string destination)
        {
            using (Stream source = typeof(Pdf).Assembly.GetManifestResourceStream("OpenHtmlToPdf.Assets.OpenHtmlToPdf.WkHtmlToPdf.exe"))
            {
                // A missing embedded resource is reported as an error instead of writing an empty
                // executable.
                if (source == null) throw new InvalidOperationException("O pacote OpenHtmlToPdf não contém o conversor esperado.");
                // Copying to a uniquely named temporary file and then moving it means the
                // destination path never holds a partly written executable. CreateNew refuses to
                // overwrite an existing file.
                string temporaryFile = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // If the copy or the move throws, the finally removes the leftover temporary file.
                try
                {
                    using (FileStream target = new FileStream(temporaryFile, FileMode.CreateNew, FileAccess.Write, FileShare.None)) source.CopyTo(target);
                    if (File.Exists(destination)) File.Delete(destination);
                    File.Move(temporaryFile, destination);
                }
                finally { if (File.Exists(temporaryFile)) File.Delete(temporaryFile); }
            }
        }
        private byte[] Convert(string executable, string root, string output)
        {
            // Works on a copy and sets out to the work file, overriding any caller value for that
            // key. The instance's own dictionary is left unchanged, so the cache key still
            // reflects what the caller set.
            var globals = new Dictionary<string, string>(globalSettings) { ["out"] = output };
            string input;
            using (MemoryStream buffer = new MemoryStream())
            {
                // The JSON is Base64 encoded before it is written to the converter's standard
                // input, so the HTML travels as plain ASCII text.
                new DataContractJsonSerializer(typeof(ConversionSource)).WriteObject(buffer, new ConversionSource { Html = html, GlobalSettings = globals, ObjectSettings = objectSettings });
                input = System.Convert.ToBase64String(buffer.ToArray());
            }
            // Blocks the calling thread until the process finishes, because Content is
            // synchronous.
            RunConverterAsync(executable, root, input, useStandardScreenDpi).GetAwaiter().GetResult();
            byte[] document = File.ReadAllBytes(output);
            // Every PDF starts with the %PDF- header, so empty, truncated or non-PDF output is
            // rejected here. A missing output file makes ReadAllBytes throw before this check.
            if (document.Length < 5 || Encoding.ASCII.GetString(document, 0, 5) != "%PDF-") throw new IOException("O conversor não produziu um PDF válido em '" + output + "'.");
            return document;
        }
        private static async Task RunConverterAsync(string executable, string root, string input, bool useStandardScreenDpi)
        {
            var scope = PdfRenderScope.Current;
            var token = scope?.CancellationToken ?? CancellationToken.None;
            var wait = Stopwatch.StartNew();
            // ConverterWaiting(true) is raised before queuing for a slot and
            // ConverterWaiting(false) once a slot is held. This lets the scope tell waiting apart
            // from rendering.
            scope?.ConverterWaiting?.Invoke(true);
            // At most two conversions run at once across all processes sharing root. The slot is
            // released when this using block ends, after the metrics are reported.
            using (var slot = await PdfConversionSlots.AcquireAsync(root, token).ConfigureAwait(false))
            {
                wait.Stop();
                token.ThrowIfCancellationRequested();
                scope?.ConverterWaiting?.Invoke(false);
                var render = Stopwatch.StartNew();
                var startInfo = new ProcessStartInfo(executable)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                // Sends the converter's temporary files to the shared root instead of the
                // account's own temp folder.
                startInfo.Environment["TEMP"] = root;
                startInfo.Environment["TMP"] = root;
                if (useStandardScreenDpi) startInfo.Environment["__COMPAT_LAYER"] = "DPIUNAWARE";
                long peakMemory = 0;
                int? exitCode = null;
                // A Win32Exception, such as when Process.Start cannot launch the executable, is
                // wrapped in PdfConverterException.
                try
                {
                    using (var process = Process.Start(startInfo))
                    {
                        using (var monitorCancellation = new CancellationTokenSource())
                        {
                            // Samples are taken every 50 ms, and the largest peak working set seen
                            // is kept for the diagnostics.
                            var monitor = MonitorMemoryAsync(process, monitorCancellation.Token,
                                value => peakMemory = Math.Max(peakMemory, value));
                            try
                            {
                                // Both pipes are drained while the input is written and the exit
                                // is awaited, so the converter cannot stall on a full output or
                                // error pipe.
                                var error = process.StandardError.ReadToEndAsync();
                                var output = process.StandardOutput.ReadToEndAsync();
                                var completion = Task.WhenAll(WriteInputAsync(process, input), error, output, Task.Run(() => process.WaitForExit()));
                                using (var delayCancellation = CancellationTokenSource.CreateLinkedTokenSource(token))
                                {
                                    // The delay finishes first either after TimeoutMilliseconds or
                                    // as soon as the caller's token is cancelled, because it is
                                    // linked to that token. In both cases the process is killed.
                                    if (await Task.WhenAny(completion, Task.Delay(TimeoutMilliseconds, delayCancellation.Token)).ConfigureAwait(false) != completion)
                                    {
                                        try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
                                        process.WaitForExit(5000);
                                        // Observes the exception of the abandoned completion task,
                                        // so it does not surface later as an unobserved task
                                        // exception.
                                        completion.ContinueWith(t => { var unused = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                                        // Cancellation is reported as OperationCanceledException;
                                        // only an elapsed delay becomes a TimeoutException.
                                        token.ThrowIfCancellationRequested();
                                        throw new TimeoutException("Tempo limite na geração de PDF. Pasta central: '" + root + "'.");
                                    }
                                    // Stops the pending delay timer once the process has finished.
                                    delayCancellation.Cancel();
                                    await completion.ConfigureAwait(false);
                                    token.ThrowIfCancellationRequested();
                                    // A non-zero exit code becomes a PdfConverterException with
                                    // the decoded standard error, the exit code and the peak
                                    // memory. A zero exit still has to pass the %PDF- check in
                                    // Convert.
                                    if (process.ExitCode != 0) throw new PdfConverterException(DescribeConverterFailure(root, DecodeError(await error.ConfigureAwait(false))) + " Código de saída: " + process.ExitCode + "; pico de memória: " + peakMemory + " bytes.");
                                }
                            }
                            finally
                            {
                                // The monitor is stopped and awaited on every path. ExitCode is
                                // read only after the process has exited; otherwise it stays null
                                // in the metrics.
                                monitorCancellation.Cancel();
                                await monitor.ConfigureAwait(false);
                                if (process.HasExited) exitCode = process.ExitCode;
                            }
                        }
                    }
                }
                catch (Win32Exception exception) { throw new PdfConverterException("Não foi possível iniciar o conversor de PDF.", exception); }
                finally
                {
                    // Timings are logged and both scope callbacks are invoked on success and on
                    // failure, but only once a slot has been acquired.
                    render.Stop();
                    Trace.TraceInformation("PDF: espera por slot " + wait.ElapsedMilliseconds + " ms; conversão " + render.ElapsedMilliseconds + " ms.");
                    scope?.ConversionCompleted?.Invoke(wait.ElapsedMilliseconds, render.ElapsedMilliseconds);
                    scope?.ConversionDiagnostic?.Invoke(new PdfConversionMetrics {
                        WaitMilliseconds = wait.ElapsedMilliseconds,
                        RenderMilliseconds = render.ElapsedMilliseconds,
                        PeakWorkingSetBytes = peakMemory,
                        ExitCode = exitCode });
                }
            }
        }
        private static async Task MonitorMemoryAsync(Process process, CancellationToken token, Action<long> sample)
        {
            // Cancelling the token ends the loop, and the OperationCanceledException from
            // Task.Delay is swallowed only when that token caused it.
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // A sample that throws InvalidOperationException or Win32Exception is skipped,
                    // and polling continues.
                    try { process.Refresh(); sample(process.PeakWorkingSet64); }
                    catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception) { }
                    await Task.Delay(50, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        }
        internal static string DescribeConverterFailure(string root, string error)
        {
            var message = "Falha na geração de PDF na pasta '" + root + "': " + error;
            // The hint is appended only when all three conditions hold: root has a non-ASCII
            // character, and the error contains both "Failed to load" and "wkhtmltox.dll",
            // ignoring case. For example, a root of C:\Dados\Relatórios with that load error gets
            // the advice, while the same error under C:\Dados does not.
            if (root.Any(character => character > 127) &&
                error.IndexOf("Failed to load", StringComparison.OrdinalIgnoreCase) >= 0 &&
                error.IndexOf("wkhtmltox.dll", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                message += " O caminho contém acentos ou outros caracteres " +
                    "não ASCII, incompatíveis com o carregador nativo neste ambiente. Configure " +
                    "SYNCNFE_PDF_TEMP com um caminho absoluto sem acentos, " +
                    "compartilhado pelos projetos do ambiente, com permissão de " +
                    "leitura, gravação e exclusão para suas contas de execução. Reinicie " +
                    "os processos após configurar.";
            }
            return message;
        }
        /// <summary>
        /// Closing standard input after writing tells the converter that the input has ended.
        /// </summary>
        private static async Task WriteInputAsync(Process process, string input) { await process.StandardInput.WriteAsync(input).ConfigureAwait(false); process.StandardInput.Close(); }
        private static string DecodeError(string error)
        {
            // Empty lines are dropped. Each remaining line that parses as Base64 is replaced by
            // its UTF-8 text, other lines are kept as they are, and the result is joined with
            // single spaces.
            string[] lines = error.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < lines.Length; index++)
            {
                try { lines[index] = Encoding.UTF8.GetString(System.Convert.FromBase64String(lines[index])); }
                catch (FormatException) { }
            }
            return string.Join(" ", lines);
        }
        /// <summary>
        /// Serialized by DataContractJsonSerializer, so the JSON property names are the member
        /// names Html, GlobalSettings and ObjectSettings.
        /// </summary>
        [DataContract] private sealed class ConversionSource
        {
            [DataMember] public string Html { get; set; }
            [DataMember] public IDictionary<string, string> GlobalSettings { get; set; }
            [DataMember] public IDictionary<string, string> ObjectSettings { get; set; }
        }
    }
}
