/*
 * Keeps a durable audit trail of invoice e-mail events. Save writes each event as a JSON file in a
 * per-company Pending folder, then inserts it into the history table and deletes the file once the
 * insert succeeds. A one-minute timer started by Initialize runs Maintain, which replays leftover
 * pending files and prunes old error logs. A shared retry-after time, set after database failures,
 * makes Save and Maintain skip the database for 30 seconds. History resolves an invoice and pages
 * its attempts 25 at a time, while the authorization result type carries the message shown when
 * e-mailing is refused.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace SyriVia.Services.Invoices
{
    public static class InvoiceEmailAuditStore
    {
        /// <summary>
        /// Default root, used until Initialize replaces it; it is also kept if Initialize fails to
        /// resolve a path.
        /// </summary>
        private static string _root = Path.Combine(AppContext.BaseDirectory, "temp", "Emails");
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// A static reference keeps the timer from being collected and lets Initialize create it
        /// only once.
        /// </summary>
        private static Timer _timer;
        /// <summary>
        /// Set to 1 while Maintain runs and swapped atomically, so overlapping ticks return at
        /// once.
        /// </summary>
        private static int _running;
        /// <summary>
        /// Shared database backoff. Its default is DateTime.MinValue, so no backoff applies until a
        /// failure sets it.
        /// </summary>
        private static DateTime _retryAfterUtc;
        /// <summary>
        /// Starts at MinValue, so the first Maintain run prunes error logs, and later runs prune at
        /// most once a day.
        /// </summary>
        private static DateTime _cleanupAfterUtc;
        /// <summary>
        /// Root precedence is the infrastructure setting, then configuredRoot, then
        /// contentRoot/temp/Emails. A second call changes the root but keeps the existing timer.
        /// </summary>
        public static void Initialize(string contentRoot, string configuredRoot = null)
        {
            try
            {
                var raw = Utils.Configuracoes.Infraestrutura.RaizAuditoriaEmail;
                if (string.IsNullOrWhiteSpace(raw)) raw = configuredRoot;
                _root = Path.GetFullPath(string.IsNullOrWhiteSpace(raw) ? Path.Combine(contentRoot, "temp", "Emails") : raw);
            }
            catch (Exception ex) { Emergency("Raiz inválida; usando o diretório operacional padrão", ex); }
            // A due time of zero runs Maintain at once, then every minute.
            if (_timer == null) _timer = new Timer(_ => Maintain(), null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }
        /// <summary>
        /// A two-second connect timeout makes an unreachable database fail fast. Enlist=false keeps
        /// audit inserts out of any ambient transaction the caller holds. A connection that fails
        /// to open is disposed before the exception is rethrown.
        /// </summary>
        private static SqlConnection Open()
        {
            var builder = new SqlConnectionStringBuilder(Connection.ResolveEffectiveConnectionString()) { ConnectTimeout = 2, Enlist = false, ApplicationName = "SyncNFe-EmailAudit" };
            var connection = new SqlConnection(builder.ConnectionString);
            try { connection.Open(); return connection; }
            catch { connection.Dispose(); throw; }
        }
        /// <summary>
        /// Fills the entry's id, GUID, number, series and model from the first matching invoice
        /// row. It returns without change when backoff is honored and active, or when no row
        /// matches. Database errors propagate to the caller.
        /// </summary>
        internal static void ResolveIdentity(InvoiceEmailAuditEvent entry, bool honorBackoff = true)
        {
            if (honorBackoff && DateTime.UtcNow < _retryAfterUtc) return;
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandTimeout = 2;
            command.CommandText = entry.Model switch
            {
                55 => "SELECT NotaFiscalID,GUID,Numero,Serie,Modelo FROM dbo.NFModelo5565",
                62 => "SELECT NotaFiscalID,GUID,NumeroNF,Serie,62 FROM dbo.NFModelo62",
                100 => "SELECT n.NFModeloServicoNacionalID,n.GUID,COALESCE(e.NumeroNFSe,n.Numero),n.Serie,100\r\n                     FROM dbo.NFModeloServicoNacional n LEFT JOIN dbo.NFModeloServicoNacional_Envio e ON e.NFModeloServicoNacionalID=n.NFModeloServicoNacionalID",
                _ => throw new ArgumentOutOfRangeException(nameof(entry.Model))
            };
            // Only the model 100 query aliases its table as n, so its filter must qualify columns.
            // The @id>0 guard means an InvoiceId of 0 matches by GUID alone.
            command.CommandText += entry.Model == 100
                ? " WHERE n.EmpresaID=@empresa AND ((@id>0 AND n.NFModeloServicoNacionalID=@id) OR n.GUID=@guid)"
                : " WHERE EmpresaID=@empresa AND ((@id>0 AND NotaFiscalID=@id) OR GUID=@guid)";
            command.Parameters.AddWithValue("@empresa", entry.CompanyId);
            command.Parameters.AddWithValue("@id", entry.InvoiceId);
            // A null GUID becomes DBNull, and GUID=NULL is never true, so then only a positive id
            // can match.
            command.Parameters.Add("@guid", SqlDbType.UniqueIdentifier).Value = (object)entry.InvoiceGuid ?? DBNull.Value;
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return;
            entry.InvoiceId = Convert.ToInt64(reader[0]);
            entry.InvoiceGuid = reader.IsDBNull(1) ? null : reader.GetGuid(1);
            entry.Number = reader[2]?.ToString();
            entry.Series = reader[3]?.ToString();
            entry.Model = Convert.ToInt32(reader[4]);
        }
        /// <summary>
        /// The JSON is serialized once and reused for the pending file, the error log and the Dados
        /// column.
        /// </summary>
        public static void Save(InvoiceEmailAuditEvent entry)
        {
            var json = JsonSerializer.Serialize(entry);
            string pending = null;
            try
            {
                var dir = Path.Combine(_root, entry.CompanyId.ToString(), "Pending");
                Directory.CreateDirectory(dir);
                var target = Path.Combine(dir, $"{entry.EventId:N}.json");
                // Bytes go to a .writing file, are flushed to disk, then renamed over the target.
                // Maintain therefore sees either no .json file or a complete one.
                var temp = target + ".writing";
                using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var bytes = Utf8.GetBytes(json);
                    file.Write(bytes);
                    file.Flush(true);
                }
                File.Move(temp, target, true);
                pending = target;
            }
            catch (Exception ex) { Emergency("Não foi possível preservar a pendência de auditoria", ex); }
            // Problem statuses also go to a daily per-company log named by UTC date, whether or
            // not the insert below succeeds.
            if (entry.Status is "falhou" or "parcial" or "nao_confirmado" or "aviso")
                SyriVia.Services.Logging.ResilientFileLogWriter.AppendLine(
                    Path.Combine(_root, entry.CompanyId.ToString(), $"email-errors-{DateTime.UtcNow:yyyy-MM-dd}.log"), json);
            // When the file was saved and backoff is active, insertion is left to Maintain. When
            // the file write failed, the insert is still tried, because the event has no other
            // copy.
            if (pending != null && DateTime.UtcNow < _retryAfterUtc) return;
            // The pending file is deleted only after Persist returns.
            try { Persist(entry, json); if (pending != null && File.Exists(pending)) File.Delete(pending); }
            catch (Exception ex)
            {
                // Starts a 30-second backoff that Maintain and ResolveIdentity also respect.
                _retryAfterUtc = DateTime.UtcNow.AddSeconds(30);
                Emergency(pending == null ? "AUDITORIA NÃO PRESERVADA: banco e arquivo indisponíveis" : "Auditoria pendente de sincronização", ex);
            }
        }
        /// <summary>
        /// The T-SQL swallows duplicate-key errors 2601 and 2627. Replaying an event whose row
        /// already exists therefore counts as success, and its pending file can be deleted.
        /// </summary>
        private static void Persist(InvoiceEmailAuditEvent entry, string json)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandTimeout = 3;
            command.CommandText = @"BEGIN TRY
INSERT INTO dbo.NotasFiscaisEmailHistorico(EventID,TentativaID,Sequencia,EmpresaID,Modelo,NotaFiscalID,NotaGuid,Origem,Status,DataEvento,Dados)
VALUES(@evento,@tentativa,@sequencia,@empresa,@modelo,@nota,@guid,@origem,@status,@data,@dados);
END TRY BEGIN CATCH IF ERROR_NUMBER() NOT IN (2601,2627) THROW; END CATCH";
            command.Parameters.AddWithValue("@evento", entry.EventId);
            command.Parameters.AddWithValue("@tentativa", entry.AttemptId);
            command.Parameters.AddWithValue("@sequencia", entry.Sequence);
            command.Parameters.AddWithValue("@empresa", entry.CompanyId);
            command.Parameters.AddWithValue("@modelo", entry.Model);
            command.Parameters.AddWithValue("@nota", entry.InvoiceId);
            command.Parameters.Add("@guid", SqlDbType.UniqueIdentifier).Value = (object)entry.InvoiceGuid ?? DBNull.Value;
            command.Parameters.AddWithValue("@origem", entry.Origin ?? "Desconhecida");
            command.Parameters.AddWithValue("@status", entry.Status);
            command.Parameters.AddWithValue("@data", entry.CreatedUtc);
            // Size -1 sends nvarchar(max), so long JSON is not cut to an inferred length.
            command.Parameters.Add("@dados", SqlDbType.NVarChar, -1).Value = json;
            command.ExecuteNonQuery();
        }
        public static void Maintain()
        {
            if (Interlocked.Exchange(ref _running, 1) != 0) return;
            try
            {
                if (!Directory.Exists(_root)) return;
                // At most 100 files are replayed per run across all companies. With 60 pending in
                // each of three companies, the first gets 60, the second 40 and the third none
                // until the next tick.
                var budget = 100;
                foreach (var companyDirectory in Directory.EnumerateDirectories(_root))
                {
                    // Only folders named by a positive integer are treated as companies.
                    if (!int.TryParse(Path.GetFileName(companyDirectory), out var company) || company <= 0) continue;
                    var pending = Path.Combine(companyDirectory, "Pending");
                    if (Directory.Exists(pending) && DateTime.UtcNow >= _retryAfterUtc && budget > 0)
                        foreach (var file in Directory.EnumerateFiles(pending).Where(path => path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                            || path.EndsWith(".json.writing", StringComparison.OrdinalIgnoreCase) && File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddMinutes(-1)).Take(budget))
                        {
                            budget--;
                            try
                            {
                                var json = File.ReadAllText(file, Utf8);
                                var entry = JsonSerializer.Deserialize<InvoiceEmailAuditEvent>(json);
                                // Entries whose company differs from the folder, or whose model is
                                // unknown, are skipped and stay on disk.
                                if (entry == null || entry.CompanyId != company || entry.Model is not (55 or 62 or 100)) continue;
                                Persist(entry, json);
                                File.Delete(file);
                            }
                            catch (JsonException ex) { Emergency("Pendência incompleta preservada para diagnóstico", ex); }
                            catch (FileNotFoundException) { }
                            catch (Exception ex) { _retryAfterUtc = DateTime.UtcNow.AddSeconds(30); Emergency("Falha ao sincronizar auditoria", ex); break; }
                        }
                    // Error logs last written more than 30 days ago are deleted; an IOException on
                    // one file leaves it for the next day.
                    if (DateTime.UtcNow >= _cleanupAfterUtc)
                        foreach (var file in Directory.EnumerateFiles(companyDirectory, "email-errors-*.log"))
                            try { if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-30)) File.Delete(file); } catch (IOException) { }
                }
                // The next cleanup is scheduled only after every company folder was visited.
                if (DateTime.UtcNow >= _cleanupAfterUtc) _cleanupAfterUtc = DateTime.UtcNow.AddDays(1);
            }
            catch (Exception ex) { Emergency("Falha na manutenção da auditoria", ex); }
            finally { Interlocked.Exchange(ref _running, 0); }
        }
        /// <summary>
        /// Lookup ignores backoff so user queries still reach the database. The model 55 table
        /// returns its own Modelo column, so asking for model 55 can resolve a model 65 row, and
        /// the result is then null.
        /// </summary>
        public static object History(int company, int model, Guid guid, int page, string origin, string status)
        {
            if (model is not (55 or 62 or 100)) throw new ArgumentOutOfRangeException(nameof(model));
            var lookup = new InvoiceEmailAuditEvent { CompanyId = company, Model = model, InvoiceGuid = guid };
            ResolveIdentity(lookup, false);
            if (lookup.InvoiceId <= 0 || lookup.Model != model) return null;
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandTimeout = 15;
            // Rows match by id or GUID and are grouped per attempt. Situacao is the alphabetically
            // greatest terminal status: an attempt logging 'aceito' and 'falhou' shows 'falhou'.
            // An attempt with none shows 'nao_confirmado'. The batch returns unfiltered counts,
            // the filtered attempt total and one page of event JSON. An empty origin or status
            // means no filter. Paging counts attempts, not events.
            command.CommandText = @"SELECT TentativaID, MAX(DataEvento) AS UltimaData,
COALESCE(MAX(CASE WHEN Status IN ('aceito','parcial','falhou','nao_confirmado','ignorado') THEN Status END),'nao_confirmado') AS Situacao,
MAX(Origem) AS Origem INTO #Attempts FROM dbo.NotasFiscaisEmailHistorico
WHERE EmpresaID=@empresa AND Modelo=@modelo AND (NotaFiscalID=@nota OR NotaGuid=@guid) GROUP BY TentativaID;
SELECT COUNT(*) AS Total, COALESCE(SUM(CASE WHEN Situacao='aceito' THEN 1 ELSE 0 END),0) AS Aceitos,
COALESCE(SUM(CASE WHEN Situacao IN ('falhou','parcial') THEN 1 ELSE 0 END),0) AS Falhas,
COALESCE(SUM(CASE WHEN Situacao='nao_confirmado' THEN 1 ELSE 0 END),0) AS NaoConfirmados FROM #Attempts;
SELECT COUNT(*) FROM #Attempts WHERE (@origem='' OR Origem=@origem) AND (@status='' OR Situacao=@status);
SELECT e.Dados FROM dbo.NotasFiscaisEmailHistorico e INNER JOIN
(SELECT TentativaID,UltimaData FROM #Attempts WHERE (@origem='' OR Origem=@origem) AND (@status='' OR Situacao=@status)
ORDER BY UltimaData DESC,TentativaID OFFSET @skip ROWS FETCH NEXT 25 ROWS ONLY) a ON e.TentativaID=a.TentativaID
WHERE e.EmpresaID=@empresa AND e.Modelo=@modelo ORDER BY a.UltimaData DESC,e.Sequencia;
DROP TABLE #Attempts;";
            command.Parameters.AddWithValue("@empresa", company);
            command.Parameters.AddWithValue("@modelo", model);
            command.Parameters.AddWithValue("@nota", lookup.InvoiceId);
            command.Parameters.AddWithValue("@guid", guid);
            command.Parameters.AddWithValue("@origem", origin ?? "");
            command.Parameters.AddWithValue("@status", status ?? "");
            // Page 3 skips 50 attempts; the clamp keeps the offset within int range.
            command.Parameters.AddWithValue("@skip", (Math.Clamp(page, 1, 100000) - 1) * 25);
            using var reader = command.ExecuteReader();
            // Each aggregate without GROUP BY yields exactly one row, so these reads need no
            // check.
            reader.Read();
            var counts = new { total = reader.GetInt32(0), accepted = reader.GetInt32(1), failed = reader.GetInt32(2), unconfirmed = reader.GetInt32(3) };
            reader.NextResult(); reader.Read(); var total = reader.GetInt32(0); reader.NextResult();
            var events = new List<InvoiceEmailAuditEvent>();
            while (reader.Read())
                events.Add(JsonSerializer.Deserialize<InvoiceEmailAuditEvent>(reader.GetString(0)));
            reader.Close();
            // A failed name lookup is only logged, and history is returned without names.
            try { PopulateUserNames(connection, events); }
            catch (Exception ex) { Emergency("Não foi possível consultar nomes de usuários do histórico", ex); }
            // GroupBy keeps first-appearance order, which follows the SQL's newest-attempt-first
            // ordering.
            return new { number = lookup.Number, series = lookup.Series, counts, total, page = Math.Clamp(page, 1, 100000), perPage = 25,
                attempts = events.GroupBy(x => x.AttemptId).Select(g => new { attemptId = g.Key, events = g.OrderBy(x => x.Sequence).ToArray() }).ToArray() };
        }
        /// <summary>
        /// One parameter per distinct user id. A blank or whitespace Nome falls back to Login, and
        /// users with a null result keep their current UserName.
        /// </summary>
        private static void PopulateUserNames(SqlConnection connection, List<InvoiceEmailAuditEvent> events)
        {
            var ids = events.Where(x => x.UserId.HasValue).Select(x => x.UserId.Value).Distinct().ToArray();
            if (ids.Length == 0) return;
            using var command = connection.CreateCommand();
            command.CommandTimeout = 5;
            var parameters = new string[ids.Length];
            for (var i = 0; i < ids.Length; i++)
            {
                parameters[i] = "@user" + i;
                command.Parameters.Add(parameters[i], SqlDbType.Int).Value = ids[i];
            }
            command.CommandText = "SELECT UserID, COALESCE(NULLIF(LTRIM(RTRIM(Nome)), ''), Login) FROM dbo.Users WHERE UserID IN (" + string.Join(",", parameters) + ")";
            var names = new Dictionary<int, string>();
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                    if (!reader.IsDBNull(1)) names[reader.GetInt32(0)] = reader.GetString(1);
            }
            foreach (var item in events)
                if (item.UserId.HasValue && names.TryGetValue(item.UserId.Value, out var name)) item.UserName = name;
        }
        /// <summary>
        /// Writes only the exception's type name, with a UTC ISO timestamp, to standard error.
        /// </summary>
        private static void Emergency(string message, Exception exception)
            => Console.Error.WriteLine($"{DateTime.UtcNow:O} [EMAIL AUDIT] {message}: {exception.GetType().Name}");
    }
    /// <summary>
    /// Private setters mean instances come only from Allow and Block.
    /// </summary>
    public sealed class InvoiceEmailAuthorizationResult
    {
        public bool Authorized { get; private set; }
        public string Status { get; private set; }
        public string Message { get; private set; }

        public static InvoiceEmailAuthorizationResult Allow()
        {
            return new InvoiceEmailAuthorizationResult
            {
                Authorized = true,
                Status = "Autorizada",
                Message = string.Empty
            };
        }

        /// <summary>
        /// Block("NF-e", " 123 ", null) gives Status "Não autorizada" and the message "NF-e 123 não
        /// autorizada para envio por e-mail. Status atual: Não autorizada." A non-blank detail is
        /// trimmed and appended after a space.
        /// </summary>
        public static InvoiceEmailAuthorizationResult Block(string documentName, string number, string status, string detail = null)
        {
            var normalizedStatus = string.IsNullOrWhiteSpace(status) ? "Não autorizada" : status.Trim();
            var numberText = string.IsNullOrWhiteSpace(number) ? string.Empty : " " + number.Trim();
            var message = $"{documentName}{numberText} não autorizada para envio por e-mail. Status atual: {normalizedStatus}.";
            if (!string.IsNullOrWhiteSpace(detail))
                message += " " + detail.Trim();

            return new InvoiceEmailAuthorizationResult
            {
                Authorized = false,
                Status = normalizedStatus,
                Message = message
            };
        }
    }

}
