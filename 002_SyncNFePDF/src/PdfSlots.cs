/*
 * Limits concurrent work across processes that share one storage directory by using lock files as
 * counting slots. Each slot directory holds slot-0.lock and slot-1.lock. Opening one with
 * FileShare.None claims it, and the caller must dispose the returned stream to release the slot.
 * Converter runs and list generation use separate directories, so they never compete for the same
 * slots.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Threading;

namespace SyncNFe_PDF
{
    public static class PdfListGenerationSlots
    {
        public static Task<FileStream> AcquireAsync(System.Threading.CancellationToken token)
        {
            return PdfConversionSlots.AcquireNamedAsync(
                PdfTemporaryStorage.EnsureDirectory(), token, "ListGenerationSlots");
        }
    }
    internal static class PdfConversionSlots
    {
        internal static Task<FileStream> AcquireAsync(string root, System.Threading.CancellationToken token)
        {
            return AcquireNamedAsync(root, token, "ConverterSlots");
        }
        internal static async Task<FileStream> AcquireNamedAsync(
            string root, System.Threading.CancellationToken token, string slotDirectory)
        {
            string directory = Path.Combine(root, slotDirectory);
            Directory.CreateDirectory(directory);
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // Tries both slots in order and returns the first free one. Only IOExceptions
                // whose HResult low 16 bits are 32 or 33 count as busy; any other error
                // propagates.
                for (int index = 0; index < 2; index++)
                {
                    try { return new FileStream(Path.Combine(directory, "slot-" + index + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                    catch (IOException exception) when ((exception.HResult & 0xFFFF) == 32 || (exception.HResult & 0xFFFF) == 33) { }
                }
                // When both slots are held, waits 100 ms and retries. Cancellation during the
                // delay throws OperationCanceledException.
                await Task.Delay(100, token).ConfigureAwait(false);
            }
        }
    }
}
