/*
 * Writes ABRASF XML into folders under Root: signed attempts under tentativas, raw evidence under
 * guarda, and validated notes under xmls or consulta, each partitioned by the provider's 14-digit
 * CNPJ. Every write goes through SaveAtomic. SaveAtomic confines paths to Root, serializes writers
 * of one path with a named mutex, writes a temp file in a per-company folder and moves it into
 * place. An existing file is rejected or checked by a callback, never overwritten. The Try methods
 * log failures and return false, while SaveAuthorized and FindConsultedToday let exceptions
 * propagate.
 */
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;
using System.Security.Cryptography;
using System.Text;

namespace NFServicoABRASF;

public sealed class AbrasfXmlArchive
{
    readonly Action<string> log;
    public string Root { get; }

    public AbrasfXmlArchive(string? root = null, Action<string>? log = null)
    {
        // Made absolute so SaveAtomic's prefix check compares full paths.
        Root = Path.GetFullPath(root ?? AppContext.BaseDirectory);
        this.log = log ?? (message => Log.Write(message));
    }

    public static DateTime BrasiliaNow()
    {
        // Uses the Windows zone id on Windows and the IANA id elsewhere; FindSystemTimeZoneById
        // throws if the zone is not installed.
        string id = OperatingSystem.IsWindows() ? "E. South America Standard Time" : "America/Sao_Paulo";
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(id));
    }

    /// <summary>
    /// Only builds the path; nothing is created, and Company throws unless the CNPJ has 14 digits.
    /// </summary>
    public string Scratch(string cnpj, string execution) => Path.Combine(Root, "temp", Company(cnpj), execution);

    public bool TrySaveAttempt(NFSeCampinas_RPSRemessa remessa, AbrasfAttempt attempt)
    {
        // Saving the same attempt again with identical signed XML succeeds without writing, while
        // different content throws inside the callback and yields false.
        return Try(() => SaveAtomic(Path.Combine(Root, "tentativas", Company(remessa.CPFCNPJPrestador), remessa.NFSeCampinas_RPSRemessaID.ToString(System.Globalization.CultureInfo.InvariantCulture), attempt.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), "assinado.xml"), attempt.SignedXml, existing =>
        {
            if (existing != attempt.SignedXml)
                throw new InvalidDataException("XML assinado da tentativa diverge do arquivo existente.");
        }), remessa.NFSeCampinas_RPSRemessaID);
    }

    public bool TrySaveEvidence(NFSeCampinas_RPSRemessa remessa, string operation, string xml, DateTime? received = null)
    {
        return Try(() =>
        {
            // The folder date is the note's issue date when the XML parses as one NFS-e. Otherwise
            // it is the received time or current Brasília time, and parse errors are swallowed so
            // non-note responses are still stored.
            DateTime fiscal = received ?? BrasiliaNow();
            try
            {
                fiscal = AbrasfArchiveXml.Read(xml)?.Emissao ?? fiscal;
            }
            catch (Exception)
            {
            }
            string directory = Path.Combine(Root, "guarda", Company(remessa.CPFCNPJPrestador), fiscal.ToString("yyyy"), fiscal.ToString("MM"), remessa.NFSeCampinas_RPSRemessaID.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Keeps only ASCII letters, digits, '-' and '_', so "envio/lote 1" becomes
            // "enviolote1" and cannot add path separators.
            string action = new(operation.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_').ToArray());
            // Timestamp plus a random GUID makes each name unique, so the null callback turns any
            // collision into an error.
            SaveAtomic(Path.Combine(directory, $"{action}_{(received ?? BrasiliaNow()):ddMMyyyyHHmmssfff}_{Guid.NewGuid():N}.xml"), xml, null);
        }, remessa.NFSeCampinas_RPSRemessaID);
    }

    public string SaveAuthorized(NFSeCampinas_RPSRemessa remessa, string xml, bool consultation, DateTime received, long? numero = null, string? verificacao = null)
    {
        // Validation runs before anything is written, so a mismatched note is never stored.
        AbrasfXmlIdentity identity = AbrasfArchiveXml.Validate(xml, remessa, numero, verificacao);
        string directory = Path.Combine(Root, consultation ? "consulta" : "xmls", Company(identity.Cnpj), identity.Emissao.ToString("yyyy"), identity.Emissao.ToString("MM"));
        // Consultations get an extra folder named after the received day, which FindConsultedToday
        // looks for.
        if (consultation)
            directory = Path.Combine(directory, received.ToString("yyyy-MM-dd"));
        string path = Path.Combine(directory, $"NFSE_{identity.Numero}_{remessa.NFSeCampinas_RPSRemessaID}.xml");
        // An existing file is accepted only if it validates for the same remittance, number and
        // verification code and has the same issue date. The path is then returned without
        // rewriting.
        SaveAtomic(path, xml, existing =>
        {
            AbrasfXmlIdentity current = AbrasfArchiveXml.Validate(existing, remessa, identity.Numero, identity.Verificacao);
            if (current.Emissao != identity.Emissao)
                throw new InvalidDataException("Data fiscal divergente no arquivo existente.");
        });
        return path;
    }

    public bool TrySaveAuthorized(NFSeCampinas_RPSRemessa remessa, string xml)
    {
        return Try(() => SaveAuthorized(remessa, xml, false, BrasiliaNow()), remessa.NFSeCampinas_RPSRemessaID);
    }

    /// <summary>
    /// Searches every year/month folder for a subfolder named today's date and returns the first
    /// file for this remittance. Returns null when no such file exists. A candidate that fails
    /// Validate throws instead of moving on to the next one.
    /// </summary>
    public string? FindConsultedToday(NFSeCampinas_RPSRemessa remessa, DateTime today, long? numero, string? verificacao)
    {
        string company = Path.Combine(Root, "consulta", Company(remessa.CPFCNPJPrestador));
        if (!Directory.Exists(company))
            return null;
        foreach (string year in Directory.EnumerateDirectories(company))
            foreach (string month in Directory.EnumerateDirectories(year))
            {
                string consultationDay = Path.Combine(month, today.ToString("yyyy-MM-dd"));
                if (!Directory.Exists(consultationDay))
                    continue;
                foreach (string candidate in Directory.EnumerateFiles(consultationDay, $"NFSE_*_{remessa.NFSeCampinas_RPSRemessaID}.xml"))
                {
                    string xml = File.ReadAllText(candidate, Encoding.UTF8);
                    AbrasfArchiveXml.Validate(xml, remessa, numero, verificacao);
                    return candidate;
                }
            }
        return null;
    }

    bool Try(Action action, long remittance)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception ex)
        {
            try
            {
                // Logging errors are swallowed so a failing logger cannot turn the false result
                // into an exception.
                log($"Falha de arquivo ABRASF. Remessa={remittance}; Raiz={Root}; Erro={ex.Message}. Não retransmitir por falha de arquivo.");
            }
            catch
            {
            }
            return false;
        }
    }

    static string Company(string cnpj)
    {
        string digits = AbrasfArchiveXml.Digits(cnpj);
        return digits.Length == 14 ? digits : throw new InvalidDataException("CNPJ inválido para armazenamento ABRASF.");
    }

    void SaveAtomic(string path, string content, Action<string>? validateExisting)
    {
        string fullPath = Path.GetFullPath(path);
        // The trailing separator stops a sibling such as "root2" from passing for "root";
        // comparison ignores case.
        if (!fullPath.StartsWith(Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Arquivo fora da raiz ABRASF.");
        // Hashing the upper-cased path maps case variants of one file to the same mutex, and the
        // Global prefix on Windows shares it across sessions.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fullPath.ToUpperInvariant())));
        string mutexName = (OperatingSystem.IsWindows() ? @"Global\" : "") + "SyncNFe_ABRASF_Arquivo_" + hash;
        using Mutex mutex = new(false, mutexName);
        bool locked = false;
        string? temp = null;
        try
        {
            try
            {
                locked = mutex.WaitOne(TimeSpan.FromSeconds(30));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this thread, so the write proceeds and
                // the mutex is released later.
                locked = true;
            }
            if (!locked)
                throw new IOException("Tempo excedido aguardando gravação do XML.");
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            // The existence check runs while holding the mutex, so two writers of the same path
            // cannot both miss it.
            if (File.Exists(fullPath))
            {
                if (validateExisting is null)
                    throw new IOException("Arquivo de evidência já existe.");
                validateExisting(File.ReadAllText(fullPath, Encoding.UTF8));
                return;
            }
            // Every caller builds Root/area/cnpj/..., so segment 1 is the company folder, which
            // Company re-checks.
            string company = Path.GetRelativePath(Root, fullPath).Split(Path.DirectorySeparatorChar)[1];
            string scratch = Path.Combine(Root, "temp", Company(company), "gravacao");
            Directory.CreateDirectory(scratch);
            temp = Path.Combine(scratch, Guid.NewGuid().ToString("N") + ".part");
            // Written as UTF-8 without BOM; File.Move without overwrite throws if the destination
            // already exists.
            File.WriteAllText(temp, content, new UTF8Encoding(false));
            File.Move(temp, fullPath);
        }
        finally
        {
            try
            {
                // Removes a leftover temp file when the move did not happen; the nested finally
                // still releases the mutex if the delete throws.
                if (temp is not null && File.Exists(temp))
                    File.Delete(temp);
            }
            finally
            {
                if (locked)
                    mutex.ReleaseMutex();
            }
        }
    }
}
