/*
 * Sends email notifications about each company's NF 21/22 backup request, tracked in SQL Server
 * tables. MonitorAsync finds companies with open requests or pending events and runs ProcessAsync
 * for each one. NotifyAsync does the same for one company and one validated event type.
 * ProcessAsync holds a per-company session lock and walks the pending events whose retry time has
 * passed. It hands each to SendEventAsync, which records one row per recipient, sends only to
 * unsent ones, and then either completes the event or defers it with a backoff from RetryDelay.
 * Static helpers decide eligibility, deadlines, stalls, subjects, address parsing and template
 * rendering.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using SyriVia.Classes.Funcoes.Email;

namespace SyriVia.Services.Backups
{
    public sealed class BackupNF2122NotificationService
    {
        /// <summary>
        /// Added to recipients only for Falha events, and filtered out of Conclusao sends in both
        /// SendEventAsync and BuildMessages.
        /// </summary>
        private const string ContactEmail = "contato@empresa.example";

        private readonly BackupNF2122Repository repository;
        /// <summary>
        /// Takes recipient, blind copy, subject and HTML body. A returned "true" in any letter case
        /// counts as sent, and any other text is stored as the error.
        /// </summary>
        private readonly Func<string, string, string, string, Task<string>> sender;
        /// <summary>
        /// Injectable clock. Every retry time, sent timestamp and Reconcile call reads it, so a
        /// fixed time can be supplied.
        /// </summary>
        private readonly Func<DateTime> utcNow;

        /// <summary>
        /// Default wiring: a new repository and a sender that delegates to the shared email helper.
        /// The clock falls back to DateTime.UtcNow.
        /// </summary>
        public BackupNF2122NotificationService()
            : this(new BackupNF2122Repository(), (to, bcc, subject, html) =>
                EnviarEmail.EnviarPadraoSemOcultoAsync(to, "noreply@empresa.example", "ValbeVo", subject, subject, html, false, null, bcc))
        { }

        public BackupNF2122NotificationService(BackupNF2122Repository repository,
            Func<string, string, string, string, Task<string>> sender, Func<DateTime> utcNow = null)
        {
            this.repository = repository;
            this.sender = sender;
            this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        public static bool IsKnownType(string type) => new[] {
            "Solicitacao", "Processamento", "Conclusao", "Falha", "PrazoExcedido", "Interrupcao"
        }.Contains(type);

        /// <summary>
        /// active means the request is still open: not Disponivel, and not a Falha that has used
        /// its three attempts. Example: Falha with attempts 2 allows Solicitacao but not Falha;
        /// with attempts 3 it is the reverse. Processamento is also refused while Agendada, and
        /// unknown types are refused.
        /// </summary>
        public static bool CanNotify(string state, int attempts, string type)
        {
            var active = state != "Disponivel" && (state != "Falha" || attempts < 3);
            return type switch
            {
                "Conclusao" => state == "Disponivel",
                "Falha" => state == "Falha" && attempts >= 3,
                "Solicitacao" => active,
                "Processamento" => active && state != "Agendada",
                "PrazoExcedido" => active,
                "Interrupcao" => state == "EmProcessamento",
                _ => false
            };
        }

        /// <summary>
        /// Adds two weekdays in local Brazil time, keeping the clock time, and skips only Saturday
        /// and Sunday. Example: a Friday 15:00 local request passes Saturday and Sunday, counts
        /// Monday and Tuesday, and gives Tuesday 15:00 local, converted back to UTC.
        /// </summary>
        public static DateTime DeadlineUtc(DateTime requestedUtc)
        {
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById("E. South America Standard Time");
            var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(requestedUtc, DateTimeKind.Utc), timeZone);
            int businessDays = 0;
            while (businessDays < 2)
            {
                local = local.AddDays(1);
                if (local.DayOfWeek != DayOfWeek.Saturday && local.DayOfWeek != DayOfWeek.Sunday)
                    businessDays++;
            }
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), timeZone);
        }

        /// <summary>
        /// Only EmProcessamento can stall. A missing or over-10-minute heartbeat is checked before
        /// progress. A null progress time never triggers the 2-hour rule. Returns null when nothing
        /// is wrong.
        /// </summary>
        public static string StallReason(string state, DateTime? heartbeat, DateTime? progress, DateTime now)
        {
            if (state != "EmProcessamento") return null;
            if (!heartbeat.HasValue || now - heartbeat.Value > TimeSpan.FromMinutes(10))
                return "Sem sinal de execução há mais de 10 minutos";
            if (progress.HasValue && now - progress.Value > TimeSpan.FromHours(2))
                return "Sem progresso mensurável há mais de 2 horas";
            return null;
        }
        /// <summary>
        /// Backoff by failure count: 0 or 1 gives 1 minute, 2 gives 5, 3 gives 15, and 4 or more
        /// gives 60.
        /// </summary>
        public static TimeSpan RetryDelay(int failures) =>
            TimeSpan.FromMinutes(failures <= 1 ? 1 : failures == 2 ? 5 : failures == 3 ? 15 : 60);

        /// <summary>
        /// The query lists each company with open request work, a failure or completion still to
        /// notify, or a pending or unresolved interruption event; UNION removes duplicates. Each
        /// company runs in full mode with no requested type. One company's exception is logged and
        /// turns the result false without stopping the rest.
        /// </summary>
        public async Task<bool> MonitorAsync(Action<string> log = null)
        {
            using SqlConnection cn = repository.Open();
            DataTable rows = BackupNF2122Events.Read(cn,
                @"SELECT EmpresaID FROM dbo.SolicitacoesBackupNF2122 WHERE Estado IN ('Agendada','EmProcessamento')
                OR (Estado='Falha' AND (Tentativas<3 OR FalhaNotificada=0)) OR (Estado='Disponivel' AND ConclusaoNotificada=0)
                UNION SELECT EmpresaID FROM dbo.SolicitacoesBackupNF2122_Eventos WHERE Estado='Pendente' OR (Tipo='Interrupcao' AND ResolvidoEm IS NULL)");
            bool success = true;
            foreach (DataRow row in rows.Rows)
            {
                int id = (int)row["EmpresaID"];
                try { success &= await ProcessAsync(id, null); }
                catch (Exception ex) { success = false; log?.Invoke("Notificações NF21/22, empresa " + id + ": " + ex.Message); }
            }
            return success;
        }

        /// <summary>
        /// Validates the id and type up front. ProcessAsync then also throws if the current state
        /// forbids the type or no unsuppressed event of that type exists.
        /// </summary>
        public Task<bool> NotifyAsync(int empresaID, string type)
        {
            if (empresaID <= 0 || !IsKnownType(type))
                throw new ArgumentException("Notificação inválida.");
            return ProcessAsync(empresaID, type);
        }

        /// <summary>
        /// Returns false without doing anything when another session holds the company lock. It
        /// also returns false when any event is still waiting for its retry time or failed.
        /// </summary>
        private async Task<bool> ProcessAsync(int id, string requestedType)
        {
            using SqlConnection cn = repository.Open();
            string resource = "BackupNF2122:Email:" + id;
            // sp_getapplock with a zero timeout returns a negative code instead of waiting, so
            // concurrent monitors and manual calls skip a company already being handled. The lock
            // is owned by the session, so it must be released explicitly in finally on this same
            // connection.
            using (var applock = new SqlCommand("DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=@rsc,@LockMode='Exclusive',@LockOwner='Session',@LockTimeout=0; SELECT @r", cn))
            {
                applock.Parameters.AddWithValue("@rsc", resource);
                if (Convert.ToInt32(applock.ExecuteScalar()) < 0) return false;
            }
            try
            {
                // Reconcile runs before the snapshot and event list are read, so the checks below
                // see the state as of now.
                BackupNF2122Events.Reconcile(cn, id, utcNow());
                DataRow row = BackupNF2122Events.Snapshot(cn, id);
                DataTable events = BackupNF2122Events.Events(cn, id);
                if (requestedType != null && (!CanNotify((string)row["Estado"], (int)row["Tentativas"], requestedType)
                    || !events.AsEnumerable().Any(e => (string)e["Tipo"] == requestedType && (string)e["Estado"] != "Suprimido")))
                    throw new InvalidOperationException("Evento inexistente ou incompatível com a situação atual.");

                bool success = true;
                // Iterates the list read at the start, but each due event is reconciled and
                // re-read before sending, and skipped if it is no longer Pendente by then.
                foreach (DataRow ev in events.Rows.Cast<DataRow>())
                {
                    if ((string)ev["Estado"] != "Pendente") continue;
                    if (requestedType != null && (string)ev["Tipo"] != requestedType) continue;
                    DateTime? due = BackupNF2122Events.Date(ev, "ProximaTentativa");
                    // A null retry time compares as false, so never-deferred events are sent at
                    // once. A future one leaves the result false so the caller knows work remains.
                    if (due > utcNow()) { success = false; continue; }
                    BackupNF2122Events.Reconcile(cn, id, utcNow());
                    DataRow current = BackupNF2122Events.Events(cn, id).AsEnumerable()
                        .Single(e => Equals(e["Tipo"], ev["Tipo"]) && Equals(e["Ocorrencia"], ev["Ocorrencia"]));
                    if ((string)current["Estado"] != "Pendente") continue;
                    try
                    {
                        success &= await SendEventAsync(cn, id, current, BackupNF2122Events.Snapshot(cn, id));
                    }
                    catch (Exception ex)
                    {
                        // A send exception reschedules the event instead of stopping the loop.
                        Defer(cn, id, current, ex.Message);
                        success = false;
                    }
                }
                return success;
            }
            finally
            {
                BackupNF2122Events.Execute(cn, "EXEC sys.sp_releaseapplock @Resource=@rsc,@LockOwner='Session'", BackupNF2122Events.P("@rsc", resource));
            }
        }

        private async Task<bool> SendEventAsync(SqlConnection cn, int id, DataRow ev, DataRow row)
        {
            string type = (string)ev["Tipo"];
            int occurrence = (int)ev["Ocorrencia"];
            // The recipient set is case-insensitive, and support is always included.
            var recipients = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "suporte@empresa.example" };
            if (type == "Falha") recipients.Add(ContactEmail);
            bool missingCompanyRecipient = false;
            if (type == "Solicitacao" || type == "Processamento" || type == "Conclusao")
            {
                // Company contact first, requester as fallback. If neither yields a valid address,
                // the event still goes to support but is then deferred with an error.
                List<string> company = Addresses(Convert.ToString(row["EmailContato"]));
                if (company.Count == 0) company = Addresses(Convert.ToString(row["EmailSolicitante"]));
                missingCompanyRecipient = company.Count == 0;
                recipients.UnionWith(company);
            }
            if (type == "Conclusao") recipients.Remove(ContactEmail);

            // Inserting a row per recipient only when missing makes retries idempotent. The SELECT
            // below returns only recipients with no EnviadoEm, so those reached in an earlier
            // attempt are not emailed again.
            foreach (string recipient in recipients)
                BackupNF2122Events.Execute(cn, @"IF NOT EXISTS(SELECT 1 FROM dbo.SolicitacoesBackupNF2122_Notificacoes WHERE EmpresaID=@id AND Tipo=@type AND Ocorrencia=@occ AND Destinatario=@to)
                    INSERT dbo.SolicitacoesBackupNF2122_Notificacoes(EmpresaID,Tipo,Ocorrencia,Destinatario) VALUES(@id,@type,@occ,@to)",
                    BackupNF2122Events.P("@id", id), BackupNF2122Events.P("@type", type), BackupNF2122Events.P("@occ", occurrence), BackupNF2122Events.P("@to", recipient));

            DataTable pending = BackupNF2122Events.Read(cn, @"SELECT Destinatario FROM dbo.SolicitacoesBackupNF2122_Notificacoes
                WHERE EmpresaID=@id AND Tipo=@type AND Ocorrencia=@occ AND EnviadoEm IS NULL",
                BackupNF2122Events.P("@id", id), BackupNF2122Events.P("@type", type), BackupNF2122Events.P("@occ", occurrence));
            // Render fills the shared placeholders, and the chain then fills event-specific ones,
            // HTML-encoding the free-text step and reason. Without both period dates, the period
            // reads as the whole available history.
            string html = Render(type, Convert.ToString(row["RazaoSocial"]), Convert.ToString(row["CNPJ"]),
                    BackupNF2122Events.Date(row, "DataReferencia"), BackupNF2122Events.Date(row, "Conclusao"),
                    Convert.ToString(row["UltimoErro"]), Utils.pathSistema)
                .Replace("[PERIODO]", BackupNF2122Events.Date(row, "PeriodoInicio") is DateTime start
                    && BackupNF2122Events.Date(row, "PeriodoFim") is DateTime end
                    ? start.ToString("dd/MM/yyyy") + " a " + end.ToString("dd/MM/yyyy")
                    : "Todo o histórico disponível")
                .Replace("[SOLICITACAO]", Format(BackupNF2122Events.Date(row, "DataSolicitacao")))
                .Replace("[INICIO]", Format(BackupNF2122Events.Date(row, "Inicio")))
                .Replace("[PRAZO]", Format(DeadlineUtc(BackupNF2122Events.Date(row, "DataSolicitacao").Value)))
                .Replace("[EMPRESAID]", id.ToString())
                .Replace("[ETAPA]", WebUtility.HtmlEncode(Convert.ToString(row["Etapa"])))
                .Replace("[TENTATIVA]", Convert.ToString(row["Tentativas"]))
                .Replace("[PROGRESSO]", row["Processados"] + " / " + row["Total"])
                .Replace("[SINAL]", Format(BackupNF2122Events.Date(row, "UltimaAtualizacao")))
                .Replace("[ULTIMOPROGRESSO]", Format(BackupNF2122Events.Date(row, "UltimoProgresso")))
                .Replace("[MOTIVO]", WebUtility.HtmlEncode(Convert.ToString(ev["Motivo"])));
            // Starts as an error when no company address was found, so the event is deferred even
            // if every send succeeds.
            string error = missingCompanyRecipient ? "Empresa e solicitante sem e-mail válido." : null;
            foreach ((string to, string bcc, string[] covered) in BuildMessages(type,
                pending.AsEnumerable().Select(recipient => (string)recipient[0])))
            {
                string result;
                // Sender exceptions become the error text, so every covered row is still updated.
                try { result = await sender(to, bcc, Subject(type), html); }
                catch (Exception ex) { result = ex.Message; }
                bool sent = string.Equals(result, "true", StringComparison.OrdinalIgnoreCase);
                if (!sent) error = result ?? "Falha de envio.";
                // Each covered recipient gets its attempt counted, and EnviadoEm is set only on
                // success. The EnviadoEm IS NULL filter leaves already-sent rows untouched.
                foreach (string recipient in covered)
                    BackupNF2122Events.Execute(cn, @"UPDATE dbo.SolicitacoesBackupNF2122_Notificacoes SET Tentativas=Tentativas+1,EnviadoEm=@sent,UltimoErro=@error
                        WHERE EmpresaID=@id AND Tipo=@type AND Ocorrencia=@occ AND Destinatario=@to AND EnviadoEm IS NULL",
                        BackupNF2122Events.P("@sent", sent ? (object)utcNow() : null), BackupNF2122Events.P("@error", sent ? null : Limit(error)),
                        BackupNF2122Events.P("@id", id), BackupNF2122Events.P("@type", type), BackupNF2122Events.P("@occ", occurrence), BackupNF2122Events.P("@to", recipient));
            }
            // Any failure leaves the event Pendente and reschedules it through Defer.
            if (error != null) { Defer(cn, id, ev, error); return false; }

            // XACT_ABORT with an explicit transaction makes the event completion commit together
            // with the request's ConclusaoNotificada or FalhaNotificada flag. Those flags are what
            // MonitorAsync's query checks.
            BackupNF2122Events.Execute(cn, @"SET XACT_ABORT ON; BEGIN TRANSACTION;
                UPDATE dbo.SolicitacoesBackupNF2122_Eventos SET Estado='Concluido',UltimoErro=NULL,ProximaTentativa=NULL
                WHERE EmpresaID=@id AND Tipo=@type AND Ocorrencia=@occ;
                UPDATE dbo.SolicitacoesBackupNF2122 SET ConclusaoNotificada=CASE WHEN @type='Conclusao' THEN 1 ELSE ConclusaoNotificada END,
                    FalhaNotificada=CASE WHEN @type='Falha' THEN 1 ELSE FalhaNotificada END WHERE EmpresaID=@id;
                COMMIT;",
                BackupNF2122Events.P("@id", id), BackupNF2122Events.P("@type", type), BackupNF2122Events.P("@occ", occurrence));
            return true;
        }

        /// <summary>
        /// Other types send one message per address. For Conclusao, the contact address is dropped
        /// and the list is deduplicated and sorted. Support addresses go as blind copy on the first
        /// non-support message only, and Covered lists every address that send accounts for.
        /// Example: pending b, support, a gives To a with support in Bcc, then To b alone. With
        /// only support left, one message with no To carries support in Bcc.
        /// </summary>
        private static IEnumerable<(string To, string Bcc, string[] Covered)> BuildMessages(string type, IEnumerable<string> pending)
        {
            string[] recipients = pending.Where(email => type != "Conclusao" || !email.Equals(ContactEmail, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(email => email, StringComparer.OrdinalIgnoreCase).ToArray();
            if (type != "Conclusao")
            {
                foreach (string email in recipients) yield return (email, null, new[] { email });
                yield break;
            }
            string[] hidden = recipients.Where(IsSupportEmail).ToArray();
            foreach (string email in recipients.Where(email => !IsSupportEmail(email)))
            {
                yield return (email, string.Join(";", hidden), new[] { email }.Concat(hidden).ToArray());
                hidden = Array.Empty<string>();
            }
            if (hidden.Length > 0) yield return (string.Empty, string.Join(";", hidden), hidden);
        }

        /// <summary>
        /// Skips events no longer Pendente. The delay uses the event's attempt count plus one, so a
        /// first deferral waits 1 minute and a fourth or later waits 60.
        /// </summary>
        private void Defer(SqlConnection cn, int id, DataRow ev, string error)
        {
            BackupNF2122Events.Execute(cn, @"UPDATE dbo.SolicitacoesBackupNF2122_Eventos SET Tentativas=Tentativas+1,ProximaTentativa=@next,UltimoErro=@error
                WHERE EmpresaID=@id AND Tipo=@type AND Ocorrencia=@occ AND Estado='Pendente'",
                BackupNF2122Events.P("@next", utcNow().Add(RetryDelay((int)ev["Tentativas"] + 1))), BackupNF2122Events.P("@error", Limit(error)),
                BackupNF2122Events.P("@id", id), BackupNF2122Events.P("@type", ev["Tipo"]), BackupNF2122Events.P("@occ", ev["Ocorrencia"]));
        }

        /// <summary>
        /// Truncates to 2000 characters for storage, and null stays null.
        /// </summary>
        private static string Limit(string value) => value?.Substring(0, Math.Min(2000, value.Length));

        public static string Subject(string type) => type switch
        {
            "Solicitacao" => "Recebemos sua solicitação de backup NF 21/22 - ValbeVo",
            "Processamento" => "Iniciamos seu backup NF 21/22 - ValbeVo",
            "Conclusao" => "Seu backup NF 21/22 está disponível - ValbeVo",
            "PrazoExcedido" => "Prazo excedido no backup NF 21/22 - ValbeVo",
            "Interrupcao" => "Backup NF 21/22 sem sinal ou progresso - ValbeVo",
            "Falha" => "Falha no backup NF 21/22 - ValbeVo",
            _ => throw new ArgumentException("Tipo inválido.")
        };

        public static List<string> Addresses(string value)
        {
            var parsed = new List<string>();
            foreach (string part in (value ?? "").Replace(',', ';').Split(';'))
            {
                try { if (!string.IsNullOrWhiteSpace(part)) parsed.Add(new MailAddress(part.Trim()).Address); }
                catch (FormatException) { }
            }
            return parsed.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Null dates show as a dash. Other dates are treated as UTC and shown in Brazil local time
        /// as day/month/year hour:minute.
        /// </summary>
        private static string Format(DateTime? date)
        {
            if (!date.HasValue) return "—";
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date.Value, DateTimeKind.Utc),
                SyriVia.Models.Funcoes.Utils.GetBrazilTimeZone());
            return local.ToString("dd/MM/yyyy HH:mm");
        }

        /// <summary>
        /// Loads the embedded HTML template for the type, with Conclusao mapped to the Concluido
        /// template, and throws for unknown types or a missing resource. Company, CNPJ and error
        /// text are HTML-encoded. The link trims a trailing slash from the system URL before
        /// appending the settings path.
        /// </summary>
        public static string Render(string type, string company, string cnpj, DateTime? reference, DateTime? completed,
            string error, string systemUrl)
        {
            if (!IsKnownType(type)) throw new ArgumentException("Tipo inválido.");
            string resource = "SyriVia.Html.Emails.EmailBackupNF2122" + (type == "Conclusao" ? "Concluido" : type) + ".html";
            using Stream stream = typeof(BackupNF2122NotificationService).Assembly.GetManifestResourceStream(resource)
                ?? throw new InvalidOperationException("Template de backup não encontrado.");
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd().Replace("[EMPRESA]", WebUtility.HtmlEncode(company)).Replace("[CNPJ]", WebUtility.HtmlEncode(cnpj))
                .Replace("[REFERENCIA]", Format(reference)).Replace("[CONCLUSAO]", Format(completed)).Replace("[ERRO]", WebUtility.HtmlEncode(error))
                .Replace("[LINK]", WebUtility.HtmlEncode((systemUrl ?? "").TrimEnd('/') + "/Settings/Model2122/Index"));
        }

        internal static bool IsSupportEmail(string email) =>
            email.Equals("suporte@empresa.example", StringComparison.OrdinalIgnoreCase);
    }
}
