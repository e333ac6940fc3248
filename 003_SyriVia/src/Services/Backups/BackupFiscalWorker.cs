/*
 * Builds the fiscal backup ZIP for one company and document model, reading the note inventory in
 * batches keyed by the last note id. For each note it copies and validates the XML and event
 * files, generates any PDFs that are missing, and records problems as pendencies. For model 62 it
 * also includes complementary files. Every file or pending item becomes one line in a JSONL
 * manifest, collected through the local functions that share the entries list and the writer.
 * After the manifest closes, a summary is written, the ZIP is built and validated under a
 * temporary name and then moved into place, the request row is updated, and the work files are
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyriVia.Services.Invoices;

namespace SyriVia.Services.Backups;

/// <summary>
/// Coordena a geração dos documentos XML/PDF, dos arquivos complementares e do ZIP final do
/// backup fiscal.
/// </summary>
public sealed class BackupFiscalWorker
{
    private readonly BackupFiscalRepository repo;
    private readonly BackupFiscalSettings settings;
    /// <summary>
    /// Gives the path of the XML and event files for each note and generates PDFs in bulk.
    /// </summary>
    private readonly IBackupFiscalDocuments documents;

    public BackupFiscalWorker(BackupFiscalRepository repo, BackupFiscalSettings settings,
        IBackupFiscalDocuments documents)
    {
        this.repo = repo;
        this.settings = settings;
        this.documents = documents;
    }

    public async Task ExecuteAsync(BackupFiscalClaim claim, CancellationToken token = default)
    {
        settings.Validate();
        // The prefix names both the work folder and the ZIP path; for example, Modelo 62 and
        // EmpresaID 7 give "NF62/7".
        string prefix = $"NF{claim.Modelo}/{claim.EmpresaID}";
        string work = BackupFiscalStorage.Under(settings.WorkRoot, prefix);
        Directory.CreateDirectory(work);
        // The lock file stays open with FileShare.None until the method ends, so another run using
        // the same work folder cannot open it while this one is running.
        using var fileLock = new FileStream(
            BackupFiscalStorage.Under(work, "execution.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.None);

        repo.EnsureInventory(claim);
        repo.ClearPendencies(claim);
        // This count is compared with done after the batch loop. Each note adds exactly one to
        // done: invalid notes at the skip branch, and valid notes once their PDF step finishes.
        long count = repo.NoteCount(claim.EmpresaID);
        long done = 0;
        string content = BackupFiscalStorage.Under(work, "content");
        Directory.CreateDirectory(content);
        var entries = new List<(string Path, string Zip, string Hash)>();
        string manifest = BackupFiscalStorage.Under(work, "manifesto.jsonl");
        // The manifest is written without a BOM and overwrites any earlier manifest. It must stay
        // open until both the note loop and the complementary loop have written their lines.
        var writer = new StreamWriter(manifest, false, new UTF8Encoding(false));
        // After each batch this is set to the Id of the batch's last note, so the next read
        // continues after it. An empty batch ends the loop.
        long afterId = 0;
        using (writer)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                repo.Heartbeat(claim);
                var batch = repo.ReadNotes(claim.EmpresaID, afterId);
                if (batch.Count == 0) break;
                // Free space is checked again for every batch, because the work folder grows as
                // documents are copied.
                BackupFiscalStorage.CheckSpace(work, settings.MinimumFreeBytes);
                var notesForPdf = new List<BackupFiscalNote>();
                foreach (var n in batch)
                {
                    // A chave compõe nomes de arquivo do backup.
                    if (n.Key?.Length != 44 || n.Key.Any(c => !char.IsAsciiDigit(c))
                        || n.Cnpj?.Length != 14 || n.Cnpj.Any(c => !char.IsAsciiDigit(c)))
                    {
                        // An invalid key or CNPJ gives one NotaFiscal pendency with no path. No
                        // XML, event or PDF is attempted for that note.
                        AddPendingAndEntry(n, "NotaFiscal", null, null,
                            "Chave ou CNPJ inválido no inventário; os documentos desta nota não foram incluídos.");
                        done++;
                        repo.Progress(claim, "Registrando pendências de documentos", done, count);
                        continue;
                    }
                    // The file lands under content as year/month/XML/<key>.xml, taken from the
                    // note date.
                    string relative = $"{n.Date:yyyy/MM}/XML/{n.Key}.xml";
                    string path = BackupFiscalStorage.Under(content, relative);
                    // CopyXml returns null on success or a warning text otherwise. The main XML
                    // has no fallback content.
                    string warning = CopyXml(n, path, () => documents.Xml(n), null, "XML", null);
                    if (warning == null) AddEntry(n, "XML", relative, path); else AddPendingAndEntry(n, "XML", null, relative, warning);
                    if (n.Cancelled)
                    {
                        relative = $"{n.Date:yyyy/MM}/Eventos/CANCELAMENTO_{n.Key}.xml";
                        path = BackupFiscalStorage.Under(content, relative);
                        // For a cancelled note, the stored cancellation text is used as fallback
                        // when the document source gives no file path.
                        warning = CopyXml(n, path, () => documents.Cancellation(n), n.Cancellation,
                            "Cancelamento", null);
                        if (warning == null) AddEntry(n, "Cancelamento", relative, path); else
                            AddPendingAndEntry(n, "Cancelamento", null, relative, warning);
                    }
                    foreach (var c in n.Corrections)
                    {
                        // The event sequence is part of the name, so several correction letters
                        // for one note do not overwrite each other.
                        relative = $"{n.Date:yyyy/MM}/Eventos/CCE_{n.Key}_{c.SequenciaEvento}.xml";
                        path = BackupFiscalStorage.Under(content, relative);
                        warning = CopyXml(n, path, () => documents.Correction(n, c), c.Protocolo,
                            "CartaCorrecao", c.SequenciaEvento);
                        if (warning == null) AddEntry(n, "CartaCorrecao", relative, path); else
                            AddPendingAndEntry(n, "CartaCorrecao", c.SequenciaEvento, relative, warning);
                    }
                    // The note is queued for a PDF even if its XML or events failed.
                    notesForPdf.Add(n);
                    // Progress is reported without raising done; the count for this note goes up
                    // only in the PDF loop.
                    repo.Progress(claim, "Copiando XMLs e eventos", done, count);
                }
                var missing = new List<BackupFiscalNote>();
                foreach (var n in notesForPdf)
                {
                    string pdf = BackupFiscalStorage.Under(content, PdfName(n));
                    // An existing complete PDF is reused if it validates. Otherwise it is deleted
                    // together with its .sha256 and generated again.
                    if (!BackupFiscalStorage.Complete(pdf)) missing.Add(n);
                    else { try { BackupFiscalStorage.ValidatePdf(pdf); } catch (Exception) { DeleteDocument(pdf); missing.Add(n); } }
                }
                if (missing.Count > 0)
                {
                    IReadOnlyList<FiscalDocumentPdfResult> pdfs = null;
                    string generationWarning = null;
                    try
                    {
                        // All PDFs missing from this batch are requested in one call, retried
                        // through Transient.
                        pdfs = await Transient(() => documents.Pdfs(missing, token), token);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                    catch (Exception) { generationWarning = "PDF não pôde ser gerado para esta nota."; }
                    foreach (var n in missing)
                    {
                        string relative = PdfName(n);
                        string path = BackupFiscalStorage.Under(content, relative);
                        if (generationWarning != null) AddPendingAndEntry(n, "PDF", null, relative, generationWarning);
                        else
                        {
                            // Results are matched by Guid. If two results share a Guid,
                            // SingleOrDefault throws and the run fails.
                            var pdf = pdfs.SingleOrDefault(p => p.Guid == n.Guid);
                            // A missing result, a failed result, or empty content gives a pendency
                            // with the expected PDF path and writes no file.
                            if (pdf?.Success != true || pdf.Content == null || pdf.Content.Length == 0)
                                AddPendingAndEntry(n, "PDF", null, relative,
                                    "PDF não pôde ser gerado para esta nota.");
                            else
                            {
                                // The generated bytes are written first and then validated; an
                                // invalid file is deleted and recorded as pending.
                                BackupFiscalStorage.Write(path, s => s.Write(pdf.Content));
                                try { BackupFiscalStorage.ValidatePdf(path); } catch (Exception)
                                { DeleteDocument(path); AddPendingAndEntry(n, "PDF", null, relative,
                                    "PDF gerado é inválido e não foi incluído."); }
                            }
                        }
                    }
                }
                foreach (var n in notesForPdf)
                {
                    string relative = PdfName(n);
                    string path = BackupFiscalStorage.Under(content, relative);
                    // Only PDFs present on disk get a normal entry. Failed ones already have their
                    // pendency line from the loop above.
                    if (BackupFiscalStorage.Complete(path)) AddEntry(n, "PDF", relative, path);
                    done++;
                    repo.Progress(claim, "Gerando PDFs", done, count);
                }
                afterId = batch[batch.Count - 1].Id;
            }
            // Complementary files are handled only for model 62, after every note batch is done.
            if (claim.Modelo == 62)
            {
                foreach (var complementary in repo.ReadComplementaryFiles(claim.EmpresaID))
                {
                    token.ThrowIfCancellationRequested();
                    string relative = ComplementaryName(complementary);
                    string path = BackupFiscalStorage.Under(content, relative);
                    string warning = CopyComplementary(complementary, path, token);
                    if (warning == null)
                    {
                        // The Incluido and Pendente states are stored per file. Pendente is what
                        // the model 62 predicate checks later.
                        repo.MarkComplementary(claim, complementary, "Incluido", null);
                        AddComplementaryEntry(complementary, relative, path, null);
                    }
                    else
                    {
                        repo.MarkComplementary(claim, complementary, "Pendente", warning);
                        AddComplementaryEntry(complementary, relative, null, warning);
                    }
                    repo.Heartbeat(claim);
                }
            }
        }
        // A mismatch between counted and processed notes stops the run before the summary or ZIP
        // is created.
        if (done != count) throw new InvalidDataException("Inventário incompleto.");
        var info = repo.Get(claim.EmpresaID);
        var summary = repo.ComplementarySummary(claim.EmpresaID);
        string resumo = BackupFiscalStorage.Under(work, "resumo.json");
        // totalDocumentos counts only the files added so far, so the manifest and the summary
        // itself are not included in it.
        File.WriteAllText(resumo, JsonSerializer.Serialize(new
        {
            empresaId = claim.EmpresaID, modelo = claim.Modelo, inventarioReferencia = info.DataReferencia,
            periodoInicio = info.PeriodoInicio, periodoFim = info.PeriodoFim, totalNotas = count,
            totalDocumentos = entries.Count, documentosPendentes = info.Pendencias,
            arquivosComplementares = new
            {
                total = summary.Total,
                incluidos = summary.Incluidos,
                pendentes = summary.Pendentes,
            },
        }, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        // The manifest is hashed only after its writer has closed. Both metadata files are added
        // last, so they become the last ZIP entries.
        entries.Add((manifest, "manifesto.jsonl", BackupFiscalStorage.Hash(manifest)));
        entries.Add((resumo, "resumo.json", BackupFiscalStorage.Hash(resumo)));
        string relativeZip = $"Files/Backups/{prefix}/Backup_NF{claim.Modelo}_{claim.EmpresaID}.zip";
        string final = BackupFiscalRepository.ResolveDownloadPath(settings.ContentRoot,
            claim.EmpresaID, claim.Modelo, relativeZip);
        Directory.CreateDirectory(Path.GetDirectoryName(final));
        // The needed space is the total uncompressed size of all entries, added on top of the
        // configured minimum free bytes.
        long required = entries.Sum(e => new FileInfo(e.Path).Length);
        BackupFiscalStorage.CheckSpace(final, required + settings.MinimumFreeBytes);
        // The partial name carries the execution id in N format (32 hex digits). The final path is
        // replaced only after the ZIP has been validated.
        string partial = final + "." + claim.ExecucaoID.ToString("N") + ".partial";
        repo.Progress(claim, "Compactando backup", done, count);
        using (var zip = new ZipArchive(File.Create(partial), ZipArchiveMode.Create))
            foreach (var e in entries)
            {
                token.ThrowIfCancellationRequested();
                // Each file is hashed again before it is compressed. Any change since its entry
                // was recorded stops the run.
                if (BackupFiscalStorage.Hash(e.Path) != e.Hash)
                    throw new InvalidDataException("Arquivo alterado durante a compactação.");
                var entry = zip.CreateEntry(e.Zip, CompressionLevel.Optimal);
                using (var output = entry.Open()) using (var input = File.OpenRead(e.Path))
                    await input.CopyToAsync(output, token);
            }
        repo.Progress(claim, "Validando ZIP", done, count);
        BackupFiscalStorage.ValidateZip(partial, () => token.ThrowIfCancellationRequested());
        string hash = BackupFiscalStorage.Hash(partial);
        long size = new FileInfo(partial).Length;
        token.ThrowIfCancellationRequested();
        repo.Heartbeat(claim);
        // The validated ZIP replaces any earlier backup at the final path.
        File.Move(partial, final, true);
        // For model 62, pending complementary files also count as pendencies, so the stage text
        // reports "with pendencies".
        string warningPredicate = claim.Modelo == 62
            ? "EXISTS(SELECT 1 FROM dbo.SolicitacoesBackupFiscal_Pendencias WHERE EmpresaID=@id AND Modelo=@modelo) OR EXISTS(SELECT 1 FROM dbo.SolicitacoesBackupFiscal_ArquivosComplementares WHERE EmpresaID=@id AND Modelo=@modelo AND Estado='Pendente')"
            : "EXISTS(SELECT 1 FROM dbo.SolicitacoesBackupFiscal_Pendencias WHERE EmpresaID=@id AND Modelo=@modelo)";
        // The state, stage, completion time, relative path, size and SHA-256 are written in one
        // update, and the last error is cleared.
        repo.Update(claim, "Estado='Disponivel',Etapa=CASE WHEN " + warningPredicate + " THEN N'Backup disponível com pendências' ELSE N'Backup disponível' END,Conclusao=SYSUTCDATETIME(),"
            + "CaminhoRelativo=@path,Tamanho=@size,Sha256=@hash,UltimoErro=NULL",
            BackupFiscalRepository.P("@path", relativeZip), BackupFiscalRepository.P("@size", size),
            BackupFiscalRepository.P("@hash", hash));
        // Cleanup happens after the row is marked available. IO and access errors are ignored, so
        // a file that cannot be deleted does not fail a backup that is already finished. The
        // manifest and summary are deleted here too, because they are entries.
        foreach (var e in entries) { try { File.Delete(e.Path); if (File.Exists(e.Path + ".sha256")) File.Delete(e.Path + ".sha256"); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        // The hash is taken when the entry is added and checked again before compressing. A null
        // path writes only a manifest line and adds no ZIP entry.
        void AddEntry(BackupFiscalNote n, string category, string relative, string path,
            string warning = null)
        {
            string hash = path == null ? null : BackupFiscalStorage.Hash(path);
            if (path != null) entries.Add((path, relative, hash));
            writer.WriteLine(JsonSerializer.Serialize(new
            {
                notaId = n.Id, modelo = claim.Modelo, key = n.Key, status = n.Cancelled ? "Cancelada" : "Emitida",
                tipo = category, caminho = relative, sha256 = hash, aviso = warning,
            }));
        }
        // The pendency is stored in the repository and also written to the manifest, with no hash.
        void AddPendingAndEntry(BackupFiscalNote n, string category, int? sequence, string relative,
            string warning)
        {
            repo.AddPending(claim, n, category, sequence, warning);
            AddEntry(n, category, relative, null, warning);
        }
        // Complementary lines have a null notaId and include the inventory fields of the file, so
        // they can be told apart from note documents.
        void AddComplementaryEntry(BackupFiscalArquivoComplementar complementary, string relative, string path, string warning)
        {
            string hash = path == null ? null : BackupFiscalStorage.Hash(path);
            if (path != null) entries.Add((path, relative, hash));
            writer.WriteLine(JsonSerializer.Serialize(new
            {
                notaId = default(long?), modelo = claim.Modelo, tipo = complementary.Tipo,
                caminho = relative, sha256 = hash, aviso = warning,
                arquivoComplementar = new
                {
                    tipo = complementary.Tipo,
                    guid = complementary.Guid,
                    nomeArquivo = complementary.NomeArquivo,
                    ano = complementary.Ano,
                    mes = complementary.Mes,
                    caminhoArquivo = complementary.CaminhoArquivo,
                },
            }));
        }
    }

    /// <summary>
    /// The Guid in N format is appended to the note number, so two notes with the same number in
    /// one month get different PDF files.
    /// </summary>
    private static string PdfName(BackupFiscalNote n) =>
        $"{n.Date:yyyy/MM}/PDF/{n.Number}_{n.Guid:N}.pdf";

    /// <summary>
    /// Monta o caminho do arquivo complementar dentro do backup a partir do tipo, do ano, do mês e
    /// do nome do arquivo.
    /// </summary>
    private static string ComplementaryName(BackupFiscalArquivoComplementar file)
    {
        // A year outside 1900–9999 or a missing year becomes "SemAno". In the same way, a month
        // outside 1–12 becomes "SemMes".
        string ano = file.Ano is >= 1900 and <= 9999 ? file.Ano.Value.ToString("0000") : "SemAno";
        string mes = file.Mes is >= 1 and <= 12 ? file.Mes.Value.ToString("00") : "SemMes";
        // GetFileName drops any folder part. Characters that are invalid in file names are then
        // replaced with '_'.
        string nome = Path.GetFileName(file.NomeArquivo ?? string.Empty);
        foreach (char c in Path.GetInvalidFileNameChars()) nome = nome.Replace(c, '_');
        // An empty, ".", or ".." name is replaced with one built from type and Guid.
        if (string.IsNullOrWhiteSpace(nome) || nome == "." || nome == "..")
            nome = $"{file.Tipo}_{file.Guid:N}.txt";
        // The Guid prefix keeps two files with the same name in the same type, year and month
        // apart.
        return $"ArquivosComplementares/{file.Tipo}/{ano}/{mes}/{file.Guid:N}_{nome}";
    }

    /// <summary>
    /// Copia somente um ZIP dentro da área autorizada do tipo do arquivo e, quando ele não existe,
    /// usa o conteúdo de contingência.
    /// </summary>
    private string CopyComplementary(BackupFiscalArquivoComplementar file, string destination,
        CancellationToken token)
    {
        // The old destination is deleted first, so a copy that fails leaves no stale file from an
        // earlier run.
        DeleteDocument(destination);
        try
        {
            // Only these three types are accepted. Any other type becomes a pendency without
            // touching the disk.
            string relativeArea = file.Tipo switch
            {
                "DICI" => "DICIGerados",
                "SPED" => "SPEDGerados",
                "Sintegra" => "SintegraGerados",
                _ => null,
            };
            if (relativeArea == null) return "Tipo de arquivo complementar inválido no inventário.";
            string complementaryRoot = Path.GetFullPath(Path.Combine(settings.ContentRoot,
                "Files", "NFModelo62", relativeArea));
            string rawPath = (file.CaminhoArquivo ?? string.Empty).Trim();
            string source = null;
            if (!string.IsNullOrWhiteSpace(rawPath))
            {
                // Leading separators are trimmed so that a path such as "/Files/..." is joined
                // under ContentRoot instead of being treated as rooted.
                string normalized = rawPath.Replace('/', Path.DirectorySeparatorChar)
                    .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string candidate = Path.IsPathFullyQualified(normalized)
                    ? Path.GetFullPath(normalized)
                    : Path.GetFullPath(Path.Combine(settings.ContentRoot, normalized));
                // The trailing separator keeps a sibling folder whose name only starts with the
                // area name from passing the prefix check.
                string root = complementaryRoot.TrimEnd(Path.DirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    return "Caminho do arquivo complementar está fora da área autorizada.";
                if (!candidate.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    return "Arquivo complementar não possui o formato ZIP esperado.";
                BackupFiscalStorage.RejectLinks(complementaryRoot, candidate);
                // If the path is inside the area but the file does not exist, source stays null
                // and the contingency content is used.
                if (File.Exists(candidate)) source = candidate;
            }
            if (source != null)
            {
                var info = new FileInfo(source);
                // An empty file is rejected before ZIP validation, and nothing is written.
                if (info.Length == 0) return "Arquivo complementar está vazio.";
                BackupFiscalStorage.ValidateZip(source, () => token.ThrowIfCancellationRequested());
                BackupFiscalStorage.Write(destination, output =>
                {
                    using var input = File.OpenRead(source);
                    input.CopyTo(output);
                });
                return null;
            }
            if (string.IsNullOrWhiteSpace(file.ConteudoContingencia))
                return "Arquivo complementar não localizado e sem conteúdo de contingência.";
            // Contingency text is written as UTF-8 bytes at the same destination name.
            BackupFiscalStorage.Write(destination, output =>
            {
                var bytes = Encoding.UTF8.GetBytes(file.ConteudoContingencia);
                output.Write(bytes);
            });
            return null;
        }
        catch (UnauthorizedAccessException) { return "Arquivo complementar não pôde ser acessado."; }
        catch (IOException) { return "Arquivo complementar não pôde ser acessado."; }
        catch (ICSharpCode.SharpZipLib.Zip.ZipException) { return "Arquivo complementar é inválido e não foi incluído."; }
        catch (InvalidDataException) { return "Arquivo complementar é inválido e não foi incluído."; }
    }

    private static string CopyXml(BackupFiscalNote n, string path, Func<string> source, string fallback,
        string kind, int? sequence)
    {
        // An existing complete file is kept if it validates against the key, kind and sequence.
        // Otherwise it is deleted and rebuilt.
        if (BackupFiscalStorage.Complete(path))
        {
            try
            {
                BackupFiscalStorage.ValidateXml(path, n.Key, kind, sequence);
                return null;
            }
            catch (Exception) { DeleteDocument(path); }
        }
        byte[] content;
        try
        {
            // The source gives a file path. When it is blank, the fallback text itself becomes the
            // file content.
            string actual = source();
            if (!string.IsNullOrWhiteSpace(actual))
            {
                BackupFiscalStorage.RejectLinks(Path.GetDirectoryName(actual), actual);
                content = File.ReadAllBytes(actual);
            }
            else if (!string.IsNullOrWhiteSpace(fallback)) content = Encoding.UTF8.GetBytes(fallback);
            else return kind + " não localizado para esta nota.";
        }
        catch (Exception) { return kind + " não pôde ser acessado para esta nota."; }
        // Content is written before validation, so an invalid file is removed again and reported
        // as invalid.
        BackupFiscalStorage.Write(path, s => s.Write(content));
        try { BackupFiscalStorage.ValidateXml(path, n.Key, kind, sequence); return null; }
        catch (Exception) { DeleteDocument(path); return kind + " inválido para esta nota."; }
    }

    private static void DeleteDocument(string path)
    {
        if (File.Exists(path)) File.Delete(path);
        // A companion .sha256 file is always removed together with the document.
        if (File.Exists(path + ".sha256")) File.Delete(path + ".sha256");
    }

    /// <summary>
    /// The operation runs at most three times. The first failure waits 30 seconds and the second
    /// waits 120 seconds; a third failure, or any failure that is not an IOException or
    /// SqlException, propagates. The wait can be cancelled through the token.
    /// </summary>
    private static async Task<T> Transient<T>(Func<Task<T>> operation, CancellationToken token)
    {
        int attempt = 0;
        while (true)
        {
            try { return await operation(); }
            catch (Exception ex) when (attempt < 2 && (ex is IOException && ex is not InvalidDataException
                                                       || ex is SqlException))
            {
                await Task.Delay(TimeSpan.FromSeconds(attempt == 0 ? 30 : 120), token);
            }
            attempt++;
        }
    }
}
