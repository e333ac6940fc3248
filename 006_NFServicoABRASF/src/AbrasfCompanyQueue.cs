/*
 * Keeps a persisted set of positive company ids in a JSON file so work can be tracked across runs.
 * MergeAndGetCompanies adds new ids to the stored set and returns all of them, Complete drops one
 * id, and Fail keeps or restores one. Each public call loads the whole file, changes the list in
 * memory and writes it back, all under one per-instance lock. Reading accepts both a bare JSON
 * array of ids and the object form with schemaVersion and empresas; writing always produces the
 * object form.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NFServicoABRASF;

public sealed class AbrasfCompanyQueue
{
    public const int SchemaVersion = 3;
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);

    private readonly string _filePath;
    private readonly object _fileLock = new();

    public AbrasfCompanyQueue(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("O caminho da fila de empresas é obrigatório.", nameof(filePath));
        }

        // Relative paths are anchored to the application's base directory, not the current working
        // directory, so the file location does not depend on where the process was started from.
        _filePath = Path.IsPathRooted(filePath)
            ? Path.GetFullPath(filePath)
            : Path.Combine(AppContext.BaseDirectory, filePath);
    }

    public IReadOnlyCollection<int> MergeAndGetCompanies(IEnumerable<int> companyIds)
    {
        lock (_fileLock)
        {
            var entries = LoadUnsafe();
            var existing = entries.Select(entry => entry.Id).ToHashSet();
            // Non-positive and repeated input ids are ignored, and ids already stored stay in
            // place. Example: with 3 and 7 stored, input 7, 1, -2, 1 saves 3, 7, 1 and returns 1,
            // 3, 7.
            foreach (var companyId in companyIds.Where(id => id > 0).Distinct())
            {
                if (existing.Add(companyId))
                {
                    entries.Add(new CompanyEntry { Id = companyId });
                }
            }

            // Saves even when nothing was added, which also rewrites a file in the bare-array
            // format into the object form.
            SaveUnsafe(entries);
            return entries.Select(entry => entry.Id).OrderBy(id => id).ToArray();
        }
    }

    public void Complete(int companyId)
    {
        if (companyId <= 0)
        {
            return;
        }

        lock (_fileLock)
        {
            var entries = LoadUnsafe();
            // The file is rewritten only when the id was actually present.
            if (entries.RemoveAll(entry => entry.Id == companyId) > 0)
            {
                SaveUnsafe(entries);
            }
        }
    }

    public void Fail(int companyId)
    {
        if (companyId <= 0)
        {
            return;
        }

        lock (_fileLock)
        {
            var entries = LoadUnsafe();
            var entry = entries.FirstOrDefault(current => current.Id == companyId);
            // An id that was removed earlier is added back, so the next merge returns it again; an
            // id already present is left as it is.
            if (entry is null)
            {
                entry = new CompanyEntry { Id = companyId };
                entries.Add(entry);
            }

            SaveUnsafe(entries);
        }
    }

    private List<CompanyEntry> LoadUnsafe()
    {
        if (!File.Exists(_filePath))
        {
            return [];
        }

        var json = File.ReadAllText(_filePath, Encoding.UTF8);
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        // A leading bracket marks the bare-array format; its ids are filtered and deduplicated the
        // same way as entries in the object form.
        if (json.TrimStart().StartsWith("[", StringComparison.Ordinal))
        {
            return (JsonSerializer.Deserialize<List<int>>(json) ?? [])
                .Where(id => id > 0)
                .Distinct()
                .Select(id => new CompanyEntry { Id = id })
                .ToList();
        }

        // When the object form holds duplicate ids, the first entry for each id is kept.
        return (JsonSerializer.Deserialize<QueueFile>(json)?.Companies ?? [])
            .Where(entry => entry.Id > 0)
            .GroupBy(entry => entry.Id)
            .Select(group => group.First())
            .ToList();
    }

    private void SaveUnsafe(List<CompanyEntry> entries)
    {
        var directory = Path.GetDirectoryName(_filePath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new DirectoryNotFoundException($"O diretório da fila '{_filePath}' não foi identificado.");
        }

        Directory.CreateDirectory(directory);
        // Content goes to a temporary file first and then replaces the target in one move, so the
        // queue file itself is never written in place; the process id in the name keeps two
        // processes from sharing a temporary file.
        var temp = $"{_filePath}.{Environment.ProcessId}.tmp";
        var content = JsonSerializer.Serialize(new QueueFile
        {
            Companies = entries
                .Where(entry => entry.Id > 0)
                .OrderBy(entry => entry.Id)
                .ToList()
        }, new JsonSerializerOptions { WriteIndented = true });

        File.WriteAllText(temp, content, Utf8WithoutBom);
        if (File.Exists(_filePath))
        {
            File.Move(temp, _filePath, true);
        }
        else
        {
            File.Move(temp, _filePath);
        }
    }

    public sealed class QueueFile
    {
        [JsonPropertyName("schemaVersion")]
        public int Version { get; set; } = SchemaVersion;

        [JsonPropertyName("empresas")]
        public List<CompanyEntry> Companies { get; set; } = [];
    }

    public sealed class CompanyEntry
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }
    }
}
