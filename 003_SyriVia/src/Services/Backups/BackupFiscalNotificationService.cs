/*
 * Sends e-mail notifications about fiscal backup requests, driven by event rows stored per company
 * and model. MonitorAsync picks the companies that have open requests or unresolved events and
 * runs ProcessAsync for each of them. NotifyAsync does the same for a single company and event
 * type after checking its arguments. ProcessAsync holds a per-company SQL application lock while
 * it reconciles state and passes each due pending event to SendEventAsync. SendEventAsync records
 * one notification row per recipient, renders the HTML body and sends it, then either marks the
 * event done or defers it with a backoff.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using SyriVia.Classes.Funcoes.Email;

namespace SyriVia.Services.Backups
{
    public sealed class BackupFiscalNotificationService : BackupFiscalEvents
    {
        private readonly BackupFiscalRepository repository;
        /// <summary>
        /// Takes recipient, Bcc, subject and HTML body. A result equal to "true" in any letter case
        /// counts as sent; any other text is stored as the error.
        /// </summary>
        private readonly Func<string, string, string, string, Task<string>> sender;
        /// <summary>
        /// Clock used for due checks, retry times and sent timestamps; the second constructor
        /// defaults it to DateTime.UtcNow.
        /// </summary>
        private readonly Func<DateTime> utcNow;
        public BackupFiscalNotificationService(int model) : this(new BackupFiscalRepository(model, null), (to, bcc, subject, html) => EnviarEmail.EnviarPadraoSemOcultoAsync(to, "noreply@notificacoes.example", "ValbeVo", subject, subject, html, false, null, bcc)) { }
        public BackupFiscalNotificationService(BackupFiscalRepository repository, Func<string, string, string, string, Task<string>> sender, Func<DateTime> utcNow = null) : base(repository.Model)
        {
            this.repository = repository; this.sender = sender; this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        }
        public static bool IsKnownType(string type) { return new[] { "Solicitacao", "Processamento", "Conclusao", "Falha", "PrazoExcedido", "Interrupcao" }.Contains(type); }
        /// <summary>
        /// processed is false for "Disponivel", and for "Falha" once attempts reach 3. For example,
        /// state "Falha" with 2 attempts allows Solicitacao, Processamento and PrazoExcedido but
        /// not Falha. With 3 attempts only Falha is allowed.
        /// </summary>
        public static bool CanNotify(string state, int attempts, string type)
        {
            bool processed = state != "Disponivel" && (state != "Falha" || attempts < 3);
            switch (type)
            {
                case "Solicitacao": return processed;
                case "Processamento": return processed && state != "Agendada";
                case "Conclusao": return state == "Disponivel";
                case "Falha": return state == "Falha" && attempts >= 3;
                case "PrazoExcedido": return processed;
                case "Interrupcao": return state == "EmProcessamento";
                default: return false;
            }
        }
        /// <summary>
        /// Counts two weekdays forward in local time and keeps the time of day; only Saturdays and
        /// Sundays are skipped. For example, Friday 10:00 local passes Saturday and Sunday, counts
        /// Monday and Tuesday, and gives Tuesday 10:00 local, converted back to UTC.
        /// FindSystemTimeZoneById throws if the host lacks that zone.
        /// </summary>
        public static DateTime DeadlineUtc(DateTime requestedUtc)
        {
            var tz = TimeZoneInfo.FindSystemTimeZoneById("E. South America Standard Time");
            var value = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(requestedUtc, DateTimeKind.Utc), tz);
            for (var added = 0; added < 2;) { value = value.AddDays(1); if (value.DayOfWeek != DayOfWeek.Saturday && value.DayOfWeek != DayOfWeek.Sunday) added++; }
            // The kind is reset to Unspecified so that ConvertTimeToUtc reads the value as time in
            // tz.
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(value, DateTimeKind.Unspecified), tz);
        }
        /// <summary>
        /// Returns null for any state other than "EmProcessamento". A missing or
        /// older-than-10-minutes heartbeat is reported first. A missing progress time never
        /// triggers the two-hour message.
        /// </summary>
        public static string StallReason(string state, DateTime? heartbeat, DateTime? progress, DateTime now)
        {
            if (state != "EmProcessamento") return null;
            if (!heartbeat.HasValue || now - heartbeat.Value > TimeSpan.FromMinutes(10)) return "Sem sinal de execução há mais de 10 minutos";
            return progress.HasValue && now - progress.Value > TimeSpan.FromHours(2) ? "Sem progresso mensurável há mais de 2 horas" : null;
        }
        /// <summary>
        /// Backoff by failure count: 0 or 1 gives 1 minute, 2 gives 5, 3 gives 15, and 4 or more
        /// gives 60.
        /// </summary>
        public static TimeSpan RetryDelay(int failures) { return TimeSpan.FromMinutes(failures <= 1 ? 1 : failures == 2 ? 5 : failures == 3 ? 15 : 60); }
        public async Task<bool> MonitorAsync(Action<string> log = null)
        {
            using (var cn = repository.Open())
            {
                // UNION removes duplicate company ids, so each company is processed once per run
                // even if it matches both tables.
                var rows = Read(cn, @"SELECT EmpresaID FROM dbo.SolicitacoesBackupFiscal WHERE Modelo=@modelo AND (Estado IN ('Agendada','EmProcessamento')
                OR (Estado='Falha' AND (Tentativas<3 OR FalhaNotificada=0)) OR (Estado='Disponivel' AND ConclusaoNotificada=0))
                UNION SELECT EmpresaID FROM dbo.SolicitacoesBackupFiscal_Eventos WHERE Modelo=@modelo AND (Estado='Pendente' OR (Tipo='Interrupcao' AND ResolvidoEm IS NULL))");
                var result = true;
                foreach (DataRow row in rows.Rows)
                {
                    var id = (int)row["EmpresaID"];
                    // A thrown error is logged and the loop moves on to the next company. The
                    // overall result is true only if every company returned true; a company whose
                    // lock was busy counts as false.
                    try { var sent = await ProcessAsync(id); result &= sent; } catch (Exception ex) { result = false; log?.Invoke($"Notificações de backup fiscal, empresa {id}: {ex.Message}"); }
                }
                return result;
            }
        }
        public Task<bool> NotifyAsync(int empresaID, string type)
        {
            // Rejects non-positive ids and types outside the six known names before opening a
            // connection.
            if (empresaID <= 0 || !IsKnownType(type)) throw new ArgumentException("Notificação inválida.");
            return ProcessAsync(empresaID, type);
        }
        private async Task<bool> ProcessAsync(int id, string requestedType = null)
        {
            using (var cn = repository.Open())
            {
                // The lock name includes both model and company, so different models for the same
                // company do not block each other.
                var resource = $"BackupFiscal:Email:{model}:{id}";
                // LockTimeout=0 means the call does not wait: a busy lock returns a negative code
                // and the method returns false with nothing changed. Because this return is before
                // the try, no release is attempted. A Session owner keeps the lock across
                // statements on this connection until the finally block releases it.
                using (var cmd = new SqlCommand("DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=@rsc,@LockMode='Exclusive',@LockOwner='Session',@LockTimeout=0; SELECT @r", cn)) { cmd.Parameters.AddWithValue("@rsc", resource); if (Convert.ToInt32(cmd.ExecuteScalar()) < 0) return false; }
                try
                {
                    Reconcile(cn, id, utcNow());
                    var row = Snapshot(cn, id);
                    var events = Events(cn, id);
                    // For an explicit request, the current state must pass CanNotify and a
                    // non-"Suprimido" event of that type must exist; otherwise the caller gets an
                    // exception.
                    if (requestedType != null && (!CanNotify((string)row["Estado"], (int)row["Tentativas"], requestedType) || !events.AsEnumerable().Any(e => (string)e["Tipo"] == requestedType && (string)e["Estado"] != "Suprimido")))
                        throw new InvalidOperationException("Evento inexistente ou incompatível com a situação atual.");
                    bool sentAll = true;
                    foreach (DataRow ev in events.Rows)
                    {
                        if ((string)ev["Estado"] != "Pendente" || (requestedType != null && (string)ev["Tipo"] != requestedType)) continue;
                        var due = Date(ev, "ProximaTentativa");
                        // An event whose retry time is still in the future is left for a later
                        // run, and the call reports false.
                        if (due.HasValue && due.Value > utcNow()) { sentAll = false; continue; }
                        // Reconciles again and re-reads this event by type and occurrence, so a
                        // state change made since the list was loaded is honoured. Single throws
                        // if the row is gone or duplicated.
                        Reconcile(cn, id, utcNow());
                        var current = Events(cn, id).AsEnumerable().Single(e => Equals(e["Tipo"], ev["Tipo"]) && Equals(e["Ocorrencia"], ev["Ocorrencia"]));
                        if ((string)current["Estado"] != "Pendente") continue;
                        try { var sent = await SendEventAsync(cn, id, current, Snapshot(cn, id)); sentAll &= sent; }
                        catch (Exception ex) { Defer(cn, id, current, ex.Message); sentAll = false; }
                    }
                    return sentAll;
                }
                finally { Execute(cn, "EXEC sys.sp_releaseapplock @Resource=@rsc,@LockOwner='Session'", P("@rsc", resource)); }
            }
        }
        private async Task<bool> SendEventAsync(SqlConnection cn, int id, DataRow ev, DataRow row)
        {
            var type = (string)ev["Tipo"]; var occurrence = (int)ev["Ocorrencia"];
            // Support always receives the message, and Conclusao and Falha add the contact
            // mailbox. Customer-facing types use the company contact e-mail, falling back to the
            // requester's. If both are empty, noReplyFallback is set.
            var recipients = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "suporte@notificacoes.example" };
            if (type is "Conclusao" or "Falha") recipients.Add("contato@notificacoes.example");
            var noReplyFallback = false;
            if (type is "Solicitacao" or "Processamento" or "Conclusao") { var to = Addresses(Convert.ToString(row["EmailContato"])); if (to.Count == 0) to = Addresses(Convert.ToString(row["EmailSolicitante"])); noReplyFallback = to.Count == 0; recipients.UnionWith(to); }
            // The insert is skipped for existing rows, so retries reuse them. Rows already marked
            // sent drop out of the pending query below, so a retry re-sends only to recipients
            // that failed.
            foreach (var to in recipients) Execute(cn, @"IF NOT EXISTS(SELECT 1 FROM dbo.SolicitacoesBackupFiscal_Notificacoes WHERE EmpresaID=@id AND Modelo=@modelo AND Tipo=@type AND Ocorrencia=@occ AND Destinatario=@to)
                    INSERT dbo.SolicitacoesBackupFiscal_Notificacoes(EmpresaID,Modelo,Tipo,Ocorrencia,Destinatario) VALUES(@id,@modelo,@type,@occ,@to)", P("@id", id), P("@type", type), P("@occ", occurrence), P("@to", to));
            var pending = Read(cn, @"SELECT Destinatario FROM dbo.SolicitacoesBackupFiscal_Notificacoes
                WHERE EmpresaID=@id AND Modelo=@modelo AND Tipo=@type AND Ocorrencia=@occ AND EnviadoEm IS NULL", P("@id", id), P("@type", type), P("@occ", occurrence));
            var pendingPeriod = Date(row, "PeriodoInicio") is DateTime pi && Date(row, "PeriodoFim") is DateTime pf ? $"{pi:dd/MM/yyyy} a {pf:dd/MM/yyyy}" : "Todo o histórico disponível";
            // [PRAZO] reads DataSolicitacao.Value, so the request row must have a request date or
            // this throws. Free-text fields (stage, reason, error, company) are HTML-encoded
            // before insertion.
            var body = Render(type, Convert.ToString(row["RazaoSocial"]), Convert.ToString(row["CNPJ"]), Date(row, "DataReferencia"), Date(row, "Conclusao"), Convert.ToString(row["UltimoErro"]), Utils.pathSistema)
                .Replace("[PERIODO]", pendingPeriod).Replace("[SOLICITACAO]", Format(Date(row, "DataSolicitacao")))
                .Replace("[INICIO]", Format(Date(row, "Inicio"))).Replace("[PRAZO]", Format(DeadlineUtc(Date(row, "DataSolicitacao").Value)))
                .Replace("[EMPRESAID]", id.ToString()).Replace("[ETAPA]", WebUtility.HtmlEncode(Convert.ToString(row["Etapa"])))
                .Replace("[TENTATIVA]", Convert.ToString(row["Tentativas"])).Replace("[PROGRESSO]", $"{row["Processados"]} / {row["Total"]}")
                .Replace("[SINAL]", Format(Date(row, "UltimaAtualizacao"))).Replace("[ULTIMOPROGRESSO]", Format(Date(row, "UltimoProgresso")))
                .Replace("[MOTIVO]", WebUtility.HtmlEncode(Convert.ToString(ev["Motivo"]))).Replace("[PENDENCIAS]", Convert.ToInt64(row["Pendencias"]) > 0 ? $"<br /><strong>Atenção:</strong> {Convert.ToInt64(row["Pendencias"])} documento(s) não puderam ser incluídos. Consulte os detalhes na tela do backup." : string.Empty);
            // Starts non-null when no customer address was found. The event is then deferred, not
            // completed, even if every send succeeds.
            string error = noReplyFallback ? "Empresa e solicitante sem e-mail válido." : null;
            foreach (var message in BuildMessages(type, pending.AsEnumerable().Select(r => (string)r[0])))
            {
                string result;
                try { result = await sender(message.To, message.Bcc, Subject(type, Convert.ToInt64(row["Pendencias"])), body); } catch (Exception ex) { result = ex.Message; }
                // Keeps the text of the last failed send; a null result becomes a generic message.
                var sent = string.Equals(result, "true", StringComparison.OrdinalIgnoreCase); if (!sent) error = result ?? "Falha de envio.";
                // Each recipient covered by the message gets an attempt count. It gets a sent time
                // on success or the truncated error on failure. The EnviadoEm IS NULL guard leaves
                // rows already sent untouched.
                foreach (var recipient in message.Recipients) Execute(cn, @"UPDATE dbo.SolicitacoesBackupFiscal_Notificacoes SET Tentativas=Tentativas+1,EnviadoEm=@sent,UltimoErro=@error
                        WHERE EmpresaID=@id AND Modelo=@modelo AND Tipo=@type AND Ocorrencia=@occ AND Destinatario=@to AND EnviadoEm IS NULL", P("@sent", sent ? utcNow() : null), P("@error", sent ? null : Limit(error)), P("@id", id), P("@type", type), P("@occ", occurrence), P("@to", recipient));
            }
            if (error != null) { Defer(cn, id, ev, error); return false; }
            // Completing the event and raising the request's ConclusaoNotificada or
            // FalhaNotificada flag happen in one transaction. Setting those flags removes the
            // request from MonitorAsync's Falha and Disponivel conditions.
            Execute(cn, @"SET XACT_ABORT ON; BEGIN TRANSACTION;
                UPDATE dbo.SolicitacoesBackupFiscal_Eventos SET Estado='Concluido',UltimoErro=NULL,ProximaTentativa=NULL
                WHERE EmpresaID=@id AND Modelo=@modelo AND Tipo=@type AND Ocorrencia=@occ;
                UPDATE dbo.SolicitacoesBackupFiscal SET ConclusaoNotificada=CASE WHEN @type='Conclusao' THEN 1 ELSE ConclusaoNotificada END,
                    FalhaNotificada=CASE WHEN @type='Falha' THEN 1 ELSE FalhaNotificada END WHERE EmpresaID=@id AND Modelo=@modelo;
                COMMIT;", P("@id", id), P("@type", type), P("@occ", occurrence));
            return true;
        }
        /// <summary>
        /// Addresses are deduplicated and sorted case-insensitively. Every type except Conclusao
        /// gets one message per address.
        /// </summary>
        private static IEnumerable<(string To, string Bcc, string[] Recipients)> BuildMessages(string type, IEnumerable<string> pending)
        {
            var all = pending.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(email => email, StringComparer.OrdinalIgnoreCase).ToArray();
            if (type != "Conclusao") foreach (var email in all) yield return (email, null, new[] { email });
            else
            {
                var support = all.Where(email => email.Equals("contato@notificacoes.example", StringComparison.OrdinalIgnoreCase) ||
                    email.Equals("suporte@notificacoes.example", StringComparison.OrdinalIgnoreCase)).ToArray();
                // For Conclusao, the two fixed mailboxes ride as Bcc on the first customer message
                // only and are then cleared. For example, pending customer, contact and support
                // yields one message to the customer with Bcc "contact;support" covering all three
                // rows.
                foreach (var email in all.Where(email => !support.Contains(email))) { yield return (email, string.Join(";", support), new[] { email }.Concat(support).ToArray()); support = Array.Empty<string>(); }
                // If no customer address is pending, the fixed mailboxes get one message with an
                // empty To.
                if (support.Length > 0) yield return (string.Empty, string.Join(";", support), support);
            }
        }
        private void Defer(SqlConnection cn, int id, DataRow ev, string error)
        {
            // The delay uses the event's stored attempt count plus one, so a first failure waits 1
            // minute. The Pendente guard stops an already completed event from being pushed back.
            Execute(cn, @"UPDATE dbo.SolicitacoesBackupFiscal_Eventos SET Tentativas=Tentativas+1,ProximaTentativa=@next,UltimoErro=@error
                WHERE EmpresaID=@id AND Modelo=@modelo AND Tipo=@type AND Ocorrencia=@occ AND Estado='Pendente'", P("@next", utcNow() + RetryDelay((int)ev["Tentativas"] + 1)), P("@error", Limit(error)), P("@id", id), P("@type", ev["Tipo"]), P("@occ", ev["Ocorrencia"]));
        }
        /// <summary>
        /// Truncates to 2000 characters; null stays null.
        /// </summary>
        private static string Limit(string value) { return value?.Substring(0, Math.Min(2000, value.Length)); }
        /// <summary>
        /// Public overload without the pending-documents suffix.
        /// </summary>
        public string Subject(string type) { return Subject(type, 0); }
        private string Subject(string type, long pendencias)
        {
            switch (type)
            {
                case "Solicitacao": return $"Recebemos sua solicitação de backup NF {model} - ValbeVo";
                case "Processamento": return $"Iniciamos seu backup NF {model} - ValbeVo";
                case "Conclusao": return $"Seu backup NF {model} está disponível{(pendencias > 0 ? " com pendências" : "")} - ValbeVo";
                case "PrazoExcedido": return $"Prazo excedido no backup NF {model} - ValbeVo";
                case "Interrupcao": return $"Backup NF {model} sem sinal ou progresso - ValbeVo";
                case "Falha": return $"Falha no backup NF {model} - ValbeVo";
                default: throw new ArgumentException("Tipo inválido.");
            }
        }
        /// <summary>
        /// Commas and semicolons both separate entries. Blank and unparsable parts are silently
        /// dropped, and display names are stripped to the bare address. Duplicates that differ only
        /// by case collapse to the first one seen.
        /// </summary>
        public static List<string> Addresses(string value)
        {
            var list = new List<string>();
            foreach (var raw in (value ?? "").Replace(',', ';').Split(';')) { try { if (!string.IsNullOrWhiteSpace(raw)) list.Add(new MailAddress(raw.Trim()).Address); } catch (FormatException) { } }
            return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        private static string Format(DateTime? date)
        {
            // Missing dates show as a dash; values are read as UTC and shown in the time zone
            // returned by GetBrazilTimeZone.
            if (!date.HasValue) return "—";
            var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date.Value, DateTimeKind.Utc), SyriVia.Models.Funcoes.Utils.GetBrazilTimeZone());
            return local.ToString("dd/MM/yyyy HH:mm");
        }
        public string Render(string type, string company, string cnpj, DateTime? reference, DateTime? completed, string error, string systemUrl)
        {
            if (!IsKnownType(type)) throw new ArgumentException("Tipo inválido.");
            // Conclusao uses the "Concluido" template suffix; the other types use their own names.
            // A missing embedded resource throws. Placeholders not replaced here are filled in
            // later by SendEventAsync.
            var file = "EmailBackupFiscal" + (type == "Conclusao" ? "Concluido" : type) + ".html";
            using (var stream = typeof(BackupFiscalNotificationService).Assembly.GetManifestResourceStream("SyriVia.Html.Emails." + file) ?? throw new InvalidOperationException("Template de backup não encontrado."))
            using (var reader = new System.IO.StreamReader(stream, Encoding.UTF8))
                return reader.ReadToEnd().Replace("[MODELO]", model.ToString()).Replace("[EMPRESA]", WebUtility.HtmlEncode(company))
                    .Replace("[CNPJ]", WebUtility.HtmlEncode(cnpj)).Replace("[REFERENCIA]", Format(reference)).Replace("[CONCLUSAO]", Format(completed))
                    .Replace("[ERRO]", WebUtility.HtmlEncode(error)).Replace("[LINK]", WebUtility.HtmlEncode((systemUrl ?? "").TrimEnd('/') + $"/Settings/Model{model}/Backup"));
        }
    }
}
