/*
 * Defines the data shapes for fiscal-note backups and a static helper that keeps paths inside a
 * backup root, writes files atomically with a SHA-256 sidecar, and validates XML, PDF and ZIP
 * output. It also defines settings that resolve and check four root directories. Write streams
 * into a ".partial" file, moves it into place and only then stores the hash, so Complete treats a
 * file as finished only after both steps. Under, Complete and Write refuse reparse points found on
 * the paths they touch.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using PdfSharp.Pdf.IO;
using SyriVia.Services.XmlFiscal;
using System.Xml;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json.Serialization;

namespace SyriVia.Services.Backups;

public sealed record BackupFiscalClaim(int EmpresaID, int Modelo, Guid ExecucaoID);
public sealed class BackupFiscalNote
{
    public long Id { get; set; }
    public Guid Guid { get; set; }
    public long Number { get; set; }
    public DateTime Date { get; set; }
    public bool Cancelled { get; set; }
    public string Key { get; set; }
    public string Cnpj { get; set; }
    public string Cancellation { get; set; }
    public List<BackupFiscalCorrection> Corrections { get; set; } = [];
}
public sealed class BackupFiscalCorrection { public long ID { get; set; } public int SequenciaEvento { get; set; } public string Protocolo { get; set; } }
public sealed class BackupFiscalArquivoComplementar
{
    public Guid Guid { get; set; }
    public string Tipo { get; set; }
    public string NomeArquivo { get; set; }
    public int? Ano { get; set; }
    public int? Mes { get; set; }
    public string CaminhoArquivo { get; set; }
    public string ConteudoContingencia { get; set; }
}
public sealed record BackupFiscalArquivosComplementaresResumo(long Total, long Incluidos, long Pendentes);

public static class BackupFiscalStorage
{
    /// <summary>
    /// Resolves relative against root and rejects any result outside it, ignoring case; appending
    /// the separator before the prefix check stops a sibling such as "C:\backup2" from passing as
    /// inside "C:\backup".
    /// </summary>
    public static string Under(string root, string relative)
    {
        root = Path.GetFullPath(root);
        string path = Path.GetFullPath(Path.Combine(root, relative));
        if (!path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Caminho fora da raiz do backup.");
        RejectLinks(root, path);
        return path;
    }
    public static void RejectLinks(string root, string path)
    {
        // Walks from path up through every parent to the top of the volume, ancestors above root
        // included, and skips entries that do not exist yet.
        for (string item = path; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
        {
            if (!File.Exists(item) && !Directory.Exists(item)) continue;
            if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Atalhos não são permitidos no armazenamento do backup.");
        }
    }
    public static string Hash(string path)
    {
        using Stream file=File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(file));
    }
    /// <summary>
    /// True only when the file and its sidecar both exist, the file is non-empty, and the trimmed
    /// stored digest equals a fresh one; the comparison is case-sensitive, which matches because
    /// Hash always emits uppercase hex.
    /// </summary>
    public static bool Complete(string path)
    {
        string top=Path.GetDirectoryName(path);
        RejectLinks(top, path);RejectLinks(top, path + ".sha256");
        return File.Exists(path) && File.Exists(path + ".sha256") && new FileInfo(path).Length > 0 && string.Equals(File.ReadAllText(path + ".sha256").Trim(), Hash(path), StringComparison.Ordinal);
    }
    public static void Write(string path, Action<Stream> write)
    {
        string top = Path.GetDirectoryName(path);
        Directory.CreateDirectory(top);
        RejectLinks(top, path);RejectLinks(top, path+".partial");RejectLinks(top, path + ".sha256");
        // The file is written under ".partial", unshared and flushed to disk before the move, so
        // an interrupted write never leaves a truncated file under the final name.
        using (FileStream file=new(path+".partial",FileMode.Create,FileAccess.Write,FileShare.None))
        {write(file);file.Flush(true);}
        File.Move(path+".partial",path,true);
        // The hash is written after the move, so a crash between the two leaves a file that
        // Complete reports as incomplete; UTF8Encoding(false) keeps a byte-order mark out of the
        // sidecar.
        File.WriteAllText(path+".sha256",Hash(path),new System.Text.UTF8Encoding(false));
    }
    public static void ValidateXml(string path,string key,string kind,int? sequence=null)
    {
        // DTDs are prohibited and no resolver is set, so no external entities or documents are
        // loaded while parsing.
        XDocument document;using (var reader=XmlReader.Create(path,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null}))document=XDocument.Load(reader);
        XElement[] nodes=document.Descendants().ToArray();
        // The key matches if any chNFe or chNFCom element equals it, or any element has an Id of
        // "NFe" or "NFCom" plus the key; for key "123", Id="NFe123" is accepted.
        if(!nodes.Any(n=>(n.Name.LocalName is "chNFe" or "chNFCom") && n.Value==key)&&!nodes.Any(n=>n.Attributes().Any(a=>a.Name.LocalName=="Id"&&a.Value=="NFe"+key))&&!nodes.Any(n=>n.Attributes().Any(a=>a.Name.LocalName=="Id"&&a.Value=="NFCom"+key))) throw new InvalidDataException("XML não corresponde à chave do inventário.");
        if(kind=="XML"&&!nodes.Any(n=>n.Name.LocalName is "protNFe" or "protNFCom")) throw new InvalidDataException("XML sem protocolo de autorização.");
        if(kind=="Cancelamento"&&!nodes.Any(n=>n.Name.LocalName=="tpEvento"&&n.Value=="110111")) throw new InvalidDataException("XML não corresponde a um cancelamento.");
        // A correction must carry both the expected tpEvento and an nSeqEvento whose text equals
        // sequence, so sequence 2 requires the text "2".
        if(kind=="CartaCorrecao"&&(!nodes.Any(n=>n.Name.LocalName=="tpEvento"&&n.Value=="110110")||!nodes.Any(n=>n.Name.LocalName=="nSeqEvento"&&n.Value==sequence.ToString()))) throw new InvalidDataException("Sequência de carta de correção divergente.");
    }
    public static void ValidatePdf(string path)
    {
        using PdfSharp.Pdf.PdfDocument document=PdfReader.Open(path,PdfDocumentOpenMode.Import);
        if(document.PageCount<1)throw new InvalidDataException("PDF sem páginas.");
    }
    public static void CheckSpace(string root,long required)
    {
        // Uses the free space of the volume that holds root, after root is made absolute.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root)));
        if (drive.AvailableFreeSpace < required) throw new IOException("Espaço insuficiente para gerar o backup.");
    }
    public static void ValidateZip(string path, Action check)
    {
        using var zip=new ZipFile(path);
        // With testData true the entry contents are checked as well; check runs on every status
        // callback, so an exception it throws ends the test.
        if(!zip.TestArchive(true,TestStrategy.FindFirstError,(status,message)=>check()))throw new InvalidDataException("ZIP corrompido.");
    }
}
public sealed class BackupFiscalSettings
{
    public string ContentRoot { get; set; }
    public string WorkRoot { get; set; }
    public string Storage55 { get; set; }
    public string Storage62 { get; set; }
    /// <summary>
    /// The default reserve is 1 GiB.
    /// </summary>
    public long MinimumFreeBytes { get; set; } = 1024L * 1024 * 1024;
    public static BackupFiscalSettings FromProjectPaths(string? applicationPath=null)=>new()
    {
        ContentRoot=Utils.ResolveSystemContentRoot(applicationPath),
        WorkRoot=Utils.ResolveBackupFiscalWorkRoot(applicationPath),
        Storage55=FiscalStorageRootResolver.ResolveConsoleRoot(XmlFiscalModelo.NFe55,applicationPath),
        Storage62=FiscalStorageRootResolver.ResolveConsoleRoot(XmlFiscalModelo.NFCom62,applicationPath)
    };
    public void Validate()
    {
        // All four roots must be non-blank and fully qualified.
        if(new[]{ContentRoot,WorkRoot,Storage55,Storage62}.Any(s=>string.IsNullOrWhiteSpace(s)||!Path.IsPathFullyQualified(s)))throw new InvalidOperationException("Configure as quatro raízes absolutas do backup.");
        string system=Path.GetFullPath(ContentRoot).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,work=Path.GetFullPath(WorkRoot).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        // Fails when either root contains the other; the trailing separators make "C:\app" and
        // "C:\app2" count as separate, and a reserve of zero is allowed.
        if(work.StartsWith(system,StringComparison.OrdinalIgnoreCase)||system.StartsWith(work,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("A raiz operacional deve ficar separada do System.");
        if(MinimumFreeBytes<0)throw new InvalidOperationException("Reserva de disco inválida.");
    }
}
