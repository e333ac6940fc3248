using System.Globalization;
using System.Text;

namespace NFModeloServicoNacional_lib;

/// <summary>
/// The NFS-e Nacional files kept on disk, one folder per issuer CNPJ under the root:
/// tentativas/CNPJ/note/attempt (signed request and JSON), guarda/CNPJ/note/attempt (every HTTP
/// answer) and xmls/CNPJ/yyyy/MM (authorized NFS-e and cancel events). The Try* methods never
/// throw: a file failure must not change the fiscal result, so they report it through error.
/// </summary>
public sealed class NfseArtifactStorage
{
    private static readonly UTF8Encoding Utf8 = new(false);

    public NfseArtifactStorage(string? rootPath = null)
    {
        RootPath = Path.GetFullPath(rootPath ?? Path.Combine(AppContext.BaseDirectory, "NFSeNacional"));
    }

    public string RootPath { get; }

    /// <summary>Creates and returns basePath/xmls/CNPJ, the folder the authorized XMLs go to.</summary>
    public static string EnsureCompanyXmlDirectory(string basePath, string cnpj)
    {
        if (string.IsNullOrWhiteSpace(basePath)) throw new ArgumentException("Pasta base da NFS-e Nacional não informada.", nameof(basePath));
        var path = Path.Combine(Path.GetFullPath(basePath), "xmls", Company(cnpj));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Keeps the signed request and its JSON once; a later save of the same attempt must carry the
    /// same XML.
    /// </summary>
    public bool TrySaveRequest(NfseDocument document, long attemptId, string xml, string json, bool cancellation, out string? error)
        => Try(() =>
        {
            var folder = Path.Combine(RootPath, "tentativas", Company(document.IssuerDocument), Id(document.Id), Id(attemptId));
            var name = cancellation ? "cancelamento" : "envio";
            Save(Path.Combine(folder, name + ".xml"), xml, true);
            Save(Path.Combine(folder, name + ".json"), json, true);
        }, out error);

    public bool TrySaveAuthorized(NfseDocument document, string key, string xml, out string? error)
        => Try(() => Save(Path.Combine(XmlFolder(document), Key(key) + "-nfse.xml"), xml, true), out error);

    public bool TrySaveCancellation(NfseDocument document, string key, string xml, out string? error)
        => Try(() => Save(Path.Combine(XmlFolder(document), Key(key) + "-cancelamento.xml"), xml, true), out error);

    /// <summary>Keeps one HTTP exchange of an attempt (status, address and body) as a new file.</summary>
    public bool TrySaveExchange(NfseDocument document, long? attemptId, bool cancellation, NfseHttpExchange exchange, out string? error)
        => Try(() =>
        {
            var folder = Path.Combine(RootPath, "guarda", Company(document.IssuerDocument), Id(document.Id), Id(attemptId ?? 0));
            var name = $"{(cancellation ? "cancelamento" : "envio")}_{DateTime.Now:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}.txt";
            var text = $"Status: {exchange.Status?.ToString(CultureInfo.InvariantCulture) ?? "sem resposta"}\nUrl: {exchange.Url}\nTipo: {exchange.MediaType}\nErro: {exchange.Error}\n\n{exchange.Body}";
            Save(Path.Combine(folder, name), text, false);
        }, out error);

    private string XmlFolder(NfseDocument document)
    {
        var month = document.Competence == default ? DateTime.Today : document.Competence;
        return Path.Combine(RootPath, "xmls", Company(document.IssuerDocument),
            month.ToString("yyyy", CultureInfo.InvariantCulture), month.ToString("MM", CultureInfo.InvariantCulture));
    }

    private static bool Try(Action save, out string? error)
    {
        try
        {
            save();
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Writes through a temporary file in the same folder. An existing file is kept: with
    /// sameContent it must hold the same text, otherwise the save fails.
    /// </summary>
    private static void Save(string path, string content, bool sameContent)
    {
        var folder = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(folder);
        if (File.Exists(path))
        {
            if (sameContent && File.ReadAllText(path, Encoding.UTF8) == content) return;
            throw new IOException("Arquivo NFS-e já existe com outro conteúdo: " + path);
        }
        var temp = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".part");
        File.WriteAllText(temp, content ?? string.Empty, Utf8);
        File.Move(temp, path);
    }

    private static string Company(string? document)
    {
        var digits = new string((document ?? string.Empty).Where(c => c is >= '0' and <= '9').ToArray());
        return digits.Length is 11 or 14 ? digits : throw new InvalidDataException("CPF/CNPJ inválido para a pasta da NFS-e Nacional.");
    }

    private static string Key(string key)
    {
        var safe = new string((key ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        return safe.Length > 0 ? safe : throw new InvalidDataException("Chave da NFS-e inválida para o arquivo.");
    }

    private static string Id(long value) => value.ToString(CultureInfo.InvariantCulture);
}
