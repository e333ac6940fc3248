/*
 * Turns the stored reactivation proof into an in-memory mail attachment. A plain file is read as
 * is, while a .zip must hold exactly one file entry, which is extracted. ReadAttachment applies
 * the 10 MiB limit to the declared length and again while copying, checks that the copy is
 * complete, and picks a content type from the extension.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;

namespace SyriVia.Services.Reactivation;

public static class LegacyReactivationProof
{
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes.
    /// </summary>
    private const int MaximumLength = 10 * 1024 * 1024;

    public static Attachment CreateAttachment(string storedPath)
    {
        if (string.IsNullOrWhiteSpace(storedPath))
            throw new InvalidOperationException("Comprovante da reativação não informado.");
        using FileStream file = File.OpenRead(storedPath);
        if (!string.Equals(Path.GetExtension(storedPath), ".zip", StringComparison.OrdinalIgnoreCase))
            return ReadAttachment(file, Path.GetFileName(storedPath), file.Length);
        using ZipArchive archive = new(file, ZipArchiveMode.Read);
        // Entries with an empty Name are folder entries, so they are not counted.
        ZipArchiveEntry[] entries = archive.Entries.Where(entry => !string.IsNullOrWhiteSpace(entry.Name)).ToArray();
        if (entries.Length != 1)
            throw new InvalidOperationException("Não foi possível identificar o comprovante no arquivo armazenado.");
        ZipArchiveEntry entry = entries[0];
        using Stream source = entry.Open();
        // The content is copied fully into memory, so the file and entry streams can close when
        // this method returns.
        return ReadAttachment(source, Path.GetFileName(entry.Name), entry.Length);
    }

    private static Attachment ReadAttachment(Stream source, string name, long length)
    {
        // Zero-length or oversized content is rejected before any byte is read.
        if (length <= 0 || length > MaximumLength)
            throw new InvalidOperationException("O comprovante deve conter um arquivo de até 10 MB.");
        MemoryStream content = new();
        try
        {
            byte[] buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Checked on each chunk, so a source longer than it declared stops just past the
                // limit instead of loading fully.
                if (content.Length + read > MaximumLength)
                    throw new InvalidOperationException("O comprovante excede o limite de 10 MB.");
                content.Write(buffer, 0, read);
            }
            // A read shorter or longer than the declared length is rejected.
            if (content.Length != length)
                throw new InvalidOperationException("O comprovante armazenado está incompleto.");
            content.Position = 0;
            string media = Path.GetExtension(name).ToLowerInvariant() switch
            {
                ".pdf" => "application/pdf", ".jpg" => "image/jpeg", ".jpeg" => "image/jpeg",
                ".png" => "image/png", ".gif" => "image/gif", ".zip" => "application/zip",
                _ => "application/octet-stream"
            };
            // On success the memory stream belongs to the attachment, which the caller disposes.
            // On failure the catch disposes it.
            return new Attachment(content, name, media);
        }
        catch
        {
            content.Dispose();
            throw;
        }
    }
}
