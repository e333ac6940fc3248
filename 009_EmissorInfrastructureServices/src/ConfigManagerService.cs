/*
 * Persists the user list and per-company settings as JSON files under the data folder. Legacy
 * plain-text files are imported the first time the matching data is read. Loads and saves log
 * failures through EmissorDataPaths.WriteDiagnostic instead of throwing, so callers get empty or
 * default data on read errors and silent loss on write errors. Each update reloads the whole file,
 * changes it in memory and writes it back through WriteAllTextAtomic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using Emissor.Core.Models;
using System.Text.Json;

namespace Emissor.Infrastructure.Services;
public static class ConfigManagerService
{
    /// <summary>
    /// This one options instance is shared by every read and write. Case-insensitive matching lets
    /// property names load regardless of their casing in the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// These paths are recomputed on each access from DataPath, so they follow whatever folder
    /// EmissorDataPaths reports at that moment.
    /// </summary>
    private static string UsersFile => Path.Combine(DataPath(), "Users.json");
    private static string ConfigsFile => Path.Combine(DataPath(), "Configs.json");
    private static string LegacyUserFile => Path.Combine(DataPath(), "User.txt");
    private static string LegacyCertFile => Path.Combine(DataPath(), "Certificado.txt");
    private static string LegacyProtocoloFile => Path.Combine(DataPath(), "protocoloSeguranca.txt");

    // User Methods
    public static List<UserData> LoadUsers()
    {
        List<UserData> users = new List<UserData>();
        
        // Migração de User.txt legado
        if (!File.Exists(UsersFile) && File.Exists(LegacyUserFile))
        {
            // A non-empty email from the old file becomes a single user with EmpresaID 0. Once
            // Users.json is saved the migration condition is false, so a failed rename to .bak is
            // ignored.
            try
            {
                string lastEmail = File.ReadAllText(LegacyUserFile).Trim();
                if (!string.IsNullOrEmpty(lastEmail))
                {
                    users.Add(new UserData { Email = lastEmail, EmpresaID = 0, NomeFantasia = "", LastLogin = DateTime.Now });
                    SaveUsers(users);
                    try {File.Move(LegacyUserFile, LegacyUserFile + ".bak");} catch {}
                }
            }
            catch (Exception ex)
            {
                EmissorDataPaths.WriteDiagnostic("Falha ao migrar usuario legado", ex);
            }
        }

        // The file is read back even right after migration, so the list on disk replaces the
        // in-memory one. A failed read leaves the list as it was, either the migrated entry or
        // empty.
        if (File.Exists(UsersFile))
        {
            try
            {
                users = JsonSerializer.Deserialize<List<UserData>>(File.ReadAllText(UsersFile), JsonOptions) ?? new List<UserData>();
            }
            catch (Exception ex)
            {
                EmissorDataPaths.WriteDiagnostic("Falha ao carregar usuarios", ex);
            }
        }
        
        // The newest LastLogin comes first.
        return users.OrderByDescending(x => x.LastLogin).ToList();
    }

    public static void SaveUsers(List<UserData> users)
    {
        try
        {
            string json = JsonSerializer.Serialize(users, JsonOptions);
            WriteAllTextAtomic(UsersFile, json);
        }
        catch (Exception ex)
        {
            EmissorDataPaths.WriteDiagnostic("Falha ao salvar usuarios", ex);
        }
    }

    public static void UpdateUser(string email, int empresaId, string nomeFantasia)
    {
        var users = LoadUsers();
        // Emails differing only in case refer to the same entry. An unknown email is appended as a
        // new user.
        var existing = users.FirstOrDefault(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
        if (existing == null)
        {
            existing = new UserData { Email = email };
            users.Add(existing);
        }
        existing.EmpresaID = empresaId;
        existing.NomeFantasia = nomeFantasia;
        // Setting LastLogin to now moves this user to the top of the next LoadUsers result.
        existing.LastLogin = DateTime.Now;
        
        SaveUsers(users);
    }

    // Company Config Methods
    public static CompanyConfig GetCompanyConfig(int empresaId)
    {
        var data = LoadConfigsData();
        // Configs are keyed by the id's decimal string, so company 42 is stored under "42".
        string idStr = empresaId.ToString();
        
        if (!data.Configs.ContainsKey(idStr))
        {
            // Tentativa de migração de certificado e protocolo legado globais
            string cert = "";
            string protocolo = "";
            bool temDados = false;

            if (File.Exists(LegacyCertFile))
            {
                try { cert = File.ReadAllText(LegacyCertFile); temDados = true; }
                catch (Exception ex)
                {
                    EmissorDataPaths.WriteDiagnostic("Falha ao importar certificado legado", ex);
                }
            }

            if (File.Exists(LegacyProtocoloFile))
            {
                try { protocolo = File.ReadAllText(LegacyProtocoloFile); temDados = true; }
                catch (Exception ex)
                {
                    EmissorDataPaths.WriteDiagnostic("Falha ao importar protocolo legado", ex);
                }
            }

            // If neither legacy file could be read, a default config is returned without being
            // saved, and the migration is tried again on the next call.
            if (temDados || !string.IsNullOrEmpty(cert))
            {
                var newConfig = new CompanyConfig { Certificado = cert, ProtocoloSeguranca = protocolo };
                data.Configs[idStr] = newConfig;
                SaveConfigsData(data);
                return newConfig;
            }
            return new CompanyConfig();
        }
        return data.Configs[idStr];
    }

    /// <summary>
    /// A null argument leaves the stored field unchanged, while an empty string overwrites it. Any
    /// missing entry is created first.
    /// </summary>
    public static void SaveCompanyConfig(int empresaId, string certificado, string protocolo)
    {
        var data = LoadConfigsData();
        string idStr = empresaId.ToString();
        
        if (!data.Configs.ContainsKey(idStr))
        {
            data.Configs[idStr] = new CompanyConfig();
        }
        
        if (certificado != null) data.Configs[idStr].Certificado = certificado;
        if (protocolo != null) data.Configs[idStr].ProtocoloSeguranca = protocolo;
        
        SaveConfigsData(data);
    }

    private static ConfigsData LoadConfigsData()
    {
        // A missing or unreadable Configs.json yields an empty container, so the next save
        // rewrites the file with only the data present at that point.
        if (!File.Exists(ConfigsFile)) return new ConfigsData();
        try
        {
            return JsonSerializer.Deserialize<ConfigsData>(File.ReadAllText(ConfigsFile), JsonOptions) ?? new ConfigsData();
        }
        catch (Exception ex)
        {
            EmissorDataPaths.WriteDiagnostic("Falha ao carregar configuracoes", ex);
            return new ConfigsData();
        }
    }

    private static void SaveConfigsData(ConfigsData data)
    {
        try
        {
            string json = JsonSerializer.Serialize(data, JsonOptions);
            WriteAllTextAtomic(ConfigsFile, json);
        }
        catch (Exception ex)
        {
            EmissorDataPaths.WriteDiagnostic("Falha ao salvar configuracoes", ex);
        }
    }

    public static string ApplicationPath()
    {
        return EmissorDataPaths.ApplicationPath();
    }

    public static string DataPath()
    {
        return EmissorDataPaths.DataPath();
    }

    public static string LogsPath()
    {
        return EmissorDataPaths.LogsPath();
    }

    public static string InitializePersistentData()
    {
        return EmissorDataPaths.Initialize(ApplicationPath());
    }

    /// <summary>
    /// The content is written to a uniquely named temp file in the same folder, forced to disk, and
    /// then moved over the target, so the target is replaced in one rename instead of being
    /// rewritten in place. The finally block removes the temp file when the move did not happen,
    /// and the exception still propagates.
    /// </summary>
    public static void WriteAllTextAtomic(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";

        try
        {
            // CreateNew fails instead of reusing an existing file, so a GUID name collision cannot
            // overwrite another writer's temp file.
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(content);
                writer.Flush();
                stream.Flush(flushToDisk: true);
            }

            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }
}
