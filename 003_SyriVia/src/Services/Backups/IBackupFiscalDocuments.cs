/*
 * Produces fiscal backup documents: PDFs for a batch of notes, asynchronously and cancellable,
 * plus XML, cancellation and correction content as strings for a single note.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SyriVia.Services.Invoices;

namespace SyriVia.Services.Backups
{
    public interface IBackupFiscalDocuments
    {
        Task<IReadOnlyList<FiscalDocumentPdfResult>> Pdfs(
            IReadOnlyList<BackupFiscalNote> notes,
            CancellationToken token);

        string Xml(BackupFiscalNote note);

        string Cancellation(BackupFiscalNote note);

        string Correction(BackupFiscalNote note, BackupFiscalCorrection correction);
    }
}
