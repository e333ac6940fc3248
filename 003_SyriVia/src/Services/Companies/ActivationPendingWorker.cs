/*
 * Finds, for pending company activations, active state tax registrations through a public CNPJ
 * lookup, and emails the notification events that those and other pending-activation changes
 * produce. RunOnceAsync claims up to three pending records from the database, one per pass, and
 * queries the lookup for each. Those passes are throttled by a global 21-second gap and a shared
 * rate-limit column. It then drains queued events through DispatchNotificationsAsync. Consultation
 * claims and notification claims coordinate through database leases, app locks and transactions
 * rather than in-memory state, so several workers can share the same tables. Database access goes
 * through ActivationPendingService and Connection.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SyriVia.Services.Companies
{
    public sealed class ActivationPendingWorker
    {
        private readonly HttpClient client;
        private readonly Action<string> log;
        /// <summary>
        /// Takes recipient, subject and HTML body and returns a result string. SendAsync treats
        /// only "true" (any case) as success.
        /// </summary>
        private readonly Func<string, string, string, Task<string>> send;
        /// <summary>
        /// The delay and the local clock can be supplied by callers. This lets them control the
        /// pacing between consultations and the slot calculation.
        /// </summary>
        private readonly Func<TimeSpan, Task> delay;
        private readonly Func<DateTime> localNow;
        private readonly NewSaleInternalEmailService newSaleEmails;
        /// <summary>
        /// Shared by every instance built without a client. Its 30-second timeout bounds each
        /// lookup request.
        /// </summary>
        private static readonly HttpClient DefaultClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        public ActivationPendingWorker(Action<string> log = null, HttpClient client = null, Func<string, string, string, Task<string>> send = null,
            Func<TimeSpan, Task> delay = null, Func<DateTime> localNow = null)
        {
            this.log = log ?? (_ => { });
            this.client = client ?? DefaultClient;
            this.send = send ?? ((recipient, subject, html) => SyriVia.Classes.Funcoes.Email.EnviarEmail
                .EnviarPadraoSemOcultoAsync(recipient, "noreply@vendor.example", "ValbeVo", subject, subject, html, null));
            // Events of type NovaVenda are handed to this service instead of being rendered in
            // SendAsync.
            newSaleEmails = new NewSaleInternalEmailService(send);
            this.delay = delay ?? Task.Delay;
            // The default clock converts the current UTC time to a fixed system time zone. The
            // zone is looked up again on every call.
            this.localNow = localNow ?? (() => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,
                TimeZoneInfo.FindSystemTimeZoneById("E. South America Standard Time")));
        }

        /// <summary>
        /// Returns the start of the most recent of the three daily consultation slots (08:00,
        /// 13:00, 18:00). It returns null before 08:00, so no consultation runs early in the
        /// morning. For example, 14:30 gives 13:00 of the same day, 22:10 gives 18:00, and 07:59
        /// gives null.
        /// </summary>
        public static DateTime? LatestSlot(DateTime local)
        {
            if (local.Hour < 8) return null;
            var day = local.Date;
            return local.Hour >= 18 ? day.AddHours(18) : local.Hour >= 13 ? day.AddHours(13) : day.AddHours(8);
        }

        /// <summary>
        /// Validates a lookup response and keeps only the usable registrations. The
        /// "estabelecimento" object must exist and its CNPJ must match the queried document,
        /// otherwise it throws. A missing or null registration list yields an empty array, and a
        /// non-array list throws. An entry is kept only if "ativo" is a real JSON boolean set to
        /// true, HasIE accepts its number, and its state abbreviation equals uf in any case. For
        /// example, "ativo":"true" written as a string is dropped.
        /// </summary>
        public static JArray EligibleRegistrations(string json, string cnpj, string uf)
        {
            var estab = JObject.Parse(json)["estabelecimento"];
            if (estab == null) throw new InvalidOperationException("Resposta sem estabelecimento.");
            if (!string.Equals((string)estab["cnpj"], cnpj, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("CNPJ retornado diverge da consulta.");
            var ies = estab["inscricoes_estaduais"];
            if (ies == null || ies.Type == JTokenType.Null) return new JArray();
            if (!(ies is JArray arr)) throw new InvalidOperationException("Formato inválido das inscrições estaduais.");
            return new JArray(arr.Where(x => x["ativo"] != null && x["ativo"].Type == JTokenType.Boolean && (bool)x["ativo"] &&
                ActivationPendingService.HasIE((string)x["inscricao_estadual"]) &&
                string.Equals((string)x["estado"]?["sigla"], uf, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Runs up to three consultations, then dispatches notifications. The loop stops early when
        /// the clock is before the first slot or when no pending record can be claimed. A failed
        /// consultation is recorded and makes the result false, but the loop continues. An
        /// exception from ClaimConsultation is outside the try, so it propagates to the caller.
        /// </summary>
        public async Task<bool> RunOnceAsync()
        {
            var success = true;
            for (var i = 0; i < 3; i++)
            {
                // The slot is recomputed each pass, so a run that crosses 13:00 or 18:00 uses the
                // new slot.
                var slot = LatestSlot(localNow());
                if (slot == null) break;
                var pending = ClaimConsultation(slot.Value);
                if (pending == null) break;
                try
                {
                    await ConsultAsync(pending);
                    // Stamping the slot keeps this record from being claimed again until a later
                    // slot begins. It also clears the lease and retry time. This also happens when
                    // the lookup found no eligible registration, because ConsultAsync then returns
                    // normally.
                    ActivationPendingService.Execute(
                        "UPDATE dbo.EmpresasPendenciasAtivacao SET ConsultaFaixa=@slot,ConsultaLeaseAte=NULL,ConsultaProximaTentativa=NULL WHERE PendenciaID=@id",
                        ("@slot", slot.Value), ("@id", pending.PendenciaID));
                }
                catch (Exception ex)
                {
                    // A failure makes the record retryable after 60 seconds. It also pushes the
                    // global rate-limit column to at least 60 seconds ahead, keeping a later value
                    // already set by ConsultAsync. Because the claim query checks that column on
                    // every row, this pauses all consultations, not only this one. The stored
                    // message is cut to 1000 characters.
                    success = false;
                    ActivationPendingService.Execute(
                        @"UPDATE dbo.EmpresasPendenciasAtivacao SET ConsultaErro=@error,ConsultaLeaseAte=NULL,
ConsultaProximaTentativa=DATEADD(second,60,SYSUTCDATETIME()),
ConsultaRateLimitAte=CASE WHEN ConsultaRateLimitAte>DATEADD(second,60,SYSUTCDATETIME()) THEN ConsultaRateLimitAte ELSE DATEADD(second,60,SYSUTCDATETIME()) END
WHERE PendenciaID=@id", ("@id", pending.PendenciaID), ("@error", ex.Message.Substring(0, Math.Min(1000, ex.Message.Length))));
                    new ActivationPendingService().Record(pending.EmpresaID, "ConsultaFalhou", ex.Message.Substring(0, Math.Min(1000, ex.Message.Length)), Convert.ToInt32(Utils.SyncUserIDSistema), false);
                    log("[PENDENCIA-IE] Empresa " + pending.EmpresaID + ": " + ex.Message);
                }
                // Waits 21 seconds between passes, and not after the third. This matches the
                // 21-second gap the claim query demands since the last ConsultaEm.
                if (i < 2) await delay(TimeSpan.FromSeconds(21));
            }
            // Notifications are sent even when the consultation loop ended early. The result is
            // true only if both phases had no failure.
            return await DispatchNotificationsAsync(false, CancellationToken.None) && success;
        }

        public Task<bool> SendInitialRegistrationNotificationsAsync(CancellationToken cancellationToken = default) =>
            DispatchNotificationsAsync(true, cancellationToken);

        /// <summary>
        /// Claims and sends at most 20 events per call, each under a fresh lease GUID. It stops on
        /// cancellation or when no event is claimable. A failed send is recorded against its lease,
        /// and the loop moves on to the next event.
        /// </summary>
        private async Task<bool> DispatchNotificationsAsync(bool initialRegistrationsOnly, CancellationToken cancellationToken)
        {
            var success = true;
            for (var i = 0; i < 20 && !cancellationToken.IsCancellationRequested; i++)
            {
                var lease = Guid.NewGuid();
                var ev = ClaimNotification(lease, initialRegistrationsOnly);
                if (ev == null) break;
                try { await SendAsync(ev, lease); }
                catch (Exception ex)
                {
                    success = false;
                    NewSaleInternalEmailService.RecordFailure(ev.EventoID, lease, ex);
                    log("[PENDENCIA-EMAIL] Evento " + ev.EventoID + ": " + ex.Message);
                }
            }
            return success;
        }

        /// <summary>
        /// Claims at most one pending record inside a serializable transaction. The exclusive
        /// application lock lets only one worker claim at a time. Beyond the per-record filters,
        /// nothing is claimed if any record was consulted in the last 21 seconds or any rate limit
        /// is still active. Records never consulted sort first (null slot treated as 2000-01-01),
        /// then the oldest slot, then the lowest PendenciaID.
        /// </summary>
        private static ActivationPending ClaimConsultation(DateTime slot)
        {
            using (var scope = Connection.BeginSharedSerializableTransactionScope())
            {
                // The lock belongs to the transaction and is released at commit or rollback. If it
                // is not obtained within 15 seconds, the THROW makes this call fail.
                ActivationPendingService.Execute("DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=N'ValbeVo:PendingIE:Rate',@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000; IF @r<0 THROW 51000,N'Consulta de IE em andamento.',1;");
                var p = ActivationPendingService.Query<ActivationPending>(
                    @"SELECT TOP(1) p.*,e.RazaoSocial,e.CNPJ,e.UF,e.Vendedor,e.EmailContato,e.GUID EmpresaGUID,ps.GUID PessoaGUID,
CAST(CASE WHEN EXISTS(SELECT 1 FROM dbo.ContasReceber c WHERE c.PessoaID=p.PessoaID AND c.EmpresaID=1 AND c.Parcela=N'Compra do Sistema' AND c.Quitado=1 AND c.Status=1) THEN 1 ELSE 0 END AS bit) PrimeiraParcelaPaga,
ISNULL((SELECT TOP(1) Valor FROM dbo.ContasReceber c WHERE c.PessoaID=p.PessoaID AND c.EmpresaID=1 AND c.Parcela=N'Compra do Sistema' ORDER BY ContaReceberID),0) PrimeiraParcelaValor,
STUFF((SELECT N', '+ep.DescricaoPlano FROM dbo.EmpresasPlanos ep WHERE ep.EmpresaID=p.EmpresaID FOR XML PATH(''),TYPE).value('.','nvarchar(max)'),1,2,N'') Planos
FROM dbo.EmpresasPendenciasAtivacao p JOIN dbo.Empresas e ON e.EmpresaID=p.EmpresaID JOIN dbo.Pessoas ps ON ps.PessoaID=p.PessoaID
WHERE p.Situacao=0 AND p.Motivo=1 AND p.DetectadaEm IS NULL AND p.IECadastrada IS NULL AND ISNULL(e.Cancelada,0)=0
AND (p.ConsultaFaixa IS NULL OR p.ConsultaFaixa<@slot)
AND (p.ConsultaLeaseAte IS NULL OR p.ConsultaLeaseAte<SYSUTCDATETIME())
AND (p.ConsultaProximaTentativa IS NULL OR p.ConsultaProximaTentativa<=SYSUTCDATETIME())
AND NOT EXISTS(SELECT 1 FROM dbo.EmpresasPendenciasAtivacao WHERE ConsultaEm>DATEADD(second,-21,SYSUTCDATETIME()) OR ConsultaRateLimitAte>SYSUTCDATETIME())
ORDER BY ISNULL(p.ConsultaFaixa,'20000101'),p.PendenciaID", ("@slot", slot)).FirstOrDefault();
                // The two-minute lease keeps other workers off this record while it is queried.
                // ConsultaEm feeds the 21-second gate in the query above.
                if (p != null)
                    ActivationPendingService.Execute(
                        "UPDATE dbo.EmpresasPendenciasAtivacao SET ConsultaLeaseAte=DATEADD(minute,2,SYSUTCDATETIME()),ConsultaEm=SYSUTCDATETIME(),ConsultaErro=NULL WHERE PendenciaID=@id",
                        ("@id", p.PendenciaID));
                // The transaction is committed even when nothing was claimed, which releases the
                // application lock.
                scope.Complete();
                return p;
            }
        }

        /// <summary>
        /// Keeps only letters and digits of the CNPJ and uppercases them, then requires exactly 14
        /// characters. For example, "12.345.678/0001-90" becomes "12345678000190".
        /// </summary>
        private async Task ConsultAsync(ActivationPending p)
        {
            var document = new string((p.CNPJ ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            if (document.Length != 14)
                throw new InvalidOperationException("CNPJ inválido para consulta. Corrija o cadastro.");
            using (var response = await client.GetAsync("https://publica.cnpj.ws/cnpj/" + Uri.EscapeDataString(document)))
            {
                if (!response.IsSuccessStatusCode)
                {
                    // The wait comes from Retry-After: the delta if given, else the date minus
                    // now, else 60 seconds. It is then rounded up and raised to at least 60. For
                    // example, 5 s becomes 60, 90.2 s becomes 91, and a date already past becomes
                    // 60.
                    var wait = response.Headers.RetryAfter?.Delta
                        ?? (response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow)
                        ?? TimeSpan.FromSeconds(60);
                    var seconds = Math.Max(60, (int)Math.Ceiling(wait.TotalSeconds));
                    ActivationPendingService.Execute(
                        "UPDATE dbo.EmpresasPendenciasAtivacao SET ConsultaRateLimitAte=DATEADD(second,@seconds,SYSUTCDATETIME()) WHERE PendenciaID=@id",
                        ("@seconds", seconds), ("@id", p.PendenciaID));
                    // A 429 throws a rescheduling message. Other error statuses fall through to
                    // EnsureSuccessStatusCode, which throws. Both reach the catch in RunOnceAsync.
                    if (response.StatusCode == (HttpStatusCode)429)
                        throw new InvalidOperationException("Limite da API atingido. Consulta reagendada.");
                }
                response.EnsureSuccessStatusCode();
                var eligible = EligibleRegistrations(await response.Content.ReadAsStringAsync(), document, p.UF);
                // No eligible registration records an event without notification and returns
                // normally. The caller then marks the slot as done, and the record is tried again
                // in a later slot.
                if (eligible.Count == 0)
                {
                    new ActivationPendingService().Record(p.EmpresaID, "ConsultaSemIE", "Consulta concluída sem IE ativa elegível na UF da empresa.", Convert.ToInt32(Utils.SyncUserIDSistema), false);
                    return;
                }
                // The update repeats the claim's conditions, so a record resolved, cancelled or
                // already detected in the meantime is left unchanged. The event row, queued with
                // Notificar=1, is inserted only when exactly one row was updated.
                using (var scope = Connection.BeginSharedSerializableTransactionScope())
                {
                    SyriVia.Services.Payments.AnnualReceivablesService.LockCurrentTransaction();
                    ActivationPendingService.Execute(
                        @"UPDATE p SET IEIdentificada=@json,DetectadaEm=SYSDATETIME(),ConsultaErro=NULL
FROM dbo.EmpresasPendenciasAtivacao p JOIN dbo.Empresas e ON e.EmpresaID=p.EmpresaID
WHERE p.PendenciaID=@id AND p.Situacao=0 AND p.Motivo=1 AND p.DetectadaEm IS NULL AND p.IECadastrada IS NULL AND ISNULL(e.Cancelada,0)=0;
IF @@ROWCOUNT=1 INSERT dbo.EmpresasPendenciasAtivacaoEventos(PendenciaID,Tipo,Texto,CadastroID,Notificar,Dados) VALUES(@id,N'IEIdentificada',N'IE ativa identificada na UF da empresa. Aguardando contato e configuração.',@user,1,@json);",
                        ("@json", eligible.ToString()), ("@id", p.PendenciaID), ("@user", Convert.ToInt32(Utils.SyncUserIDSistema)));
                    scope.Complete();
                }
            }
        }

        /// <summary>
        /// Atomically claims the lowest-numbered event that is unsent, not discarded and whose
        /// lease has expired. UPDLOCK and ROWLOCK keep two workers from taking the same row. In
        /// initial mode it takes only IECadastrada events never attempted and ignores
        /// ProximaTentativa. Otherwise it respects ProximaTentativa. The claim sets a 10-minute
        /// lease, increments Tentativas, and OUTPUT returns the updated row.
        /// </summary>
        private static ActivationPendingEvent ClaimNotification(Guid lease, bool initialRegistrationsOnly)
        {
            return ActivationPendingService.Query<ActivationPendingEvent>(@"
;WITH fila AS (SELECT TOP(1) * FROM dbo.EmpresasPendenciasAtivacaoEventos WITH(UPDLOCK,ROWLOCK)
WHERE Notificar=1 AND EnviadoEm IS NULL AND DescartadoEm IS NULL AND (LeaseAte IS NULL OR LeaseAte<SYSUTCDATETIME())
AND ((@initial=1 AND Tipo=N'IECadastrada' AND Tentativas=0)
 OR (@initial=0 AND (ProximaTentativa IS NULL OR ProximaTentativa<=SYSUTCDATETIME()))) ORDER BY EventoID)
UPDATE fila SET Lease=@lease,LeaseAte=DATEADD(minute,10,SYSUTCDATETIME()),Tentativas=Tentativas+1 OUTPUT inserted.*;",
                ("@lease", lease), ("@initial", initialRegistrationsOnly)).FirstOrDefault();
        }

        /// <summary>
        /// Renders and sends one claimed event. Before sending it checks that the lease is still
        /// held and that the pending record still justifies the message. It marks the event sent
        /// only under the same lease.
        /// </summary>
        private async Task SendAsync(ActivationPendingEvent ev, Guid lease)
        {
            if (ev.Tipo == "NovaVenda")
            {
                await newSaleEmails.SendClaimedAsync(ev, lease);
                return;
            }
            // Only IEIdentificada events run in a transaction with the receivables lock, so their
            // checks and the sent flag are committed together. For other types, inEvent is null.
            using (var inEvent = ev.Tipo == "IEIdentificada" ? Connection.BeginSharedSerializableTransactionScope() : null)
            {
                if (inEvent != null) SyriVia.Services.Payments.AnnualReceivablesService.LockCurrentTransaction();
                // If another worker reclaimed the event after the lease expired, or it was already
                // sent or discarded, it returns without sending or recording a failure.
                if (ActivationPendingService.Query<ActivationPendingEvent>(
                    "SELECT EventoID FROM dbo.EmpresasPendenciasAtivacaoEventos WHERE EventoID=@id AND Lease=@lease AND DescartadoEm IS NULL AND EnviadoEm IS NULL",
                    ("@id", ev.EventoID), ("@lease", lease)).Count == 0)
                {
                    inEvent?.Complete();
                    return;
                }
                var p = ActivationPendingService.Query<ActivationPending>("SELECT p.*,e.RazaoSocial,e.CNPJ,e.UF,e.Vendedor,e.EmailContato,e.GUID EmpresaGUID,ps.GUID PessoaGUID,\nCAST(CASE WHEN EXISTS(SELECT 1 FROM dbo.ContasReceber c WHERE c.PessoaID=p.PessoaID AND c.EmpresaID=1 AND c.Parcela=N'Compra do Sistema' AND c.Quitado=1 AND c.Status=1) THEN 1 ELSE 0 END AS bit) PrimeiraParcelaPaga,\nISNULL((SELECT TOP(1) Valor FROM dbo.ContasReceber c WHERE c.PessoaID=p.PessoaID AND c.EmpresaID=1 AND c.Parcela=N'Compra do Sistema' ORDER BY ContaReceberID),0) PrimeiraParcelaValor,\nSTUFF((SELECT N', '+ep.DescricaoPlano FROM dbo.EmpresasPlanos ep WHERE ep.EmpresaID=p.EmpresaID FOR XML PATH(''),TYPE).value('.','nvarchar(max)'),1,2,N'') Planos\nFROM dbo.EmpresasPendenciasAtivacao p JOIN dbo.Empresas e ON e.EmpresaID=p.EmpresaID JOIN dbo.Pessoas ps ON ps.PessoaID=p.PessoaID  WHERE p.PendenciaID=@id", ("@id", ev.PendenciaID)).FirstOrDefault();
                // Discards the event instead of sending it in three cases. The pending record is
                // gone, its Situacao is 2, or, for IEIdentificada, the record is no longer open,
                // already has a registered IE, or lost its detection time.
                if (p == null || p.Situacao == 2 || (ev.Tipo == "IEIdentificada" && (p.Situacao != 0 || !string.IsNullOrEmpty(p.IECadastrada) || p.DetectadaEm == null)))
                {
                    ActivationPendingService.Execute("UPDATE dbo.EmpresasPendenciasAtivacaoEventos SET DescartadoEm=SYSDATETIME(),Lease=NULL,LeaseAte=NULL WHERE EventoID=@id AND Lease=@lease", ("@id", ev.EventoID), ("@lease", lease));
                    inEvent?.Complete();
                    return;
                }
                // Resolvida and CondicaoContratada messages go to the customer's contact email.
                // Every other type goes to internal recipient lists.
                var resolved = ev.Tipo == "Resolvida" || ev.Tipo == "CondicaoContratada";
                var isContract = ev.Tipo == "CondicaoContratada";
                var title = ev.Tipo == "IEIdentificada" ? "IE identificada" :
                    ev.Tipo == "IECadastrada" ? "IE cadastrada" :
                    isContract ? "Condição da contratação" : resolved ? "Mensalidades retomadas" :
                    ev.Tipo == "NovaVenda" ? "Nova venda" : ev.Tipo == "VendaConcluida" ? "Venda concluída" : "Pendência de ativação";
                var empresaUrl = Utils.pathSistema.TrimEnd('/') + "/MenuSync/Registers/Companies/Details/" + p.EmpresaGUID;
                var vendaUrl = Utils.pathSistema.TrimEnd('/') + "/MenuSync/Registers/NewSales/Details/" + p.PessoaGUID;
                // Situacao 1 reports the monthly amount and first due date. Any other state says
                // the charges stay suspended.
                var status = p.Situacao == 1
                    ? $"<p>Regularização financeira concluída. Mensalidade: {Money(p.ValorMensal)}. Primeiro vencimento: {p.PrimeiroVencimento:dd/MM/yyyy}. Sem cobrança retroativa.</p>"
                    : "<p>As mensalidades continuam suspensas até a resolução no sistema.</p>";
                // Builds one of three bodies: the contract-condition notice, the resolution
                // notice, or the detailed internal notice. Values inserted into the HTML pass
                // through Html. For IEIdentificada, the internal body lists each registration from
                // the stored JSON.
                var html = resolved
                    ? isContract
                        ? "<p>" + Html(p.RazaoSocial) + ", sua contratação foi registrada com pendência de ativação: " + Html(p.MotivoDescricao) + ".</p><p>Primeira parcela: " + Money(p.PrimeiraParcelaValor) + ". Mensalidade contratada: " + Money(p.ValorMensal) + ".</p><p>" + "A primeira parcela será cobrada normalmente. As próximas mensalidades ficam zeradas até a resolução, sem cobrança retroativa. Após a resolução, o vencimento será recalculado pelas faixas atuais e a cobrança retomará no mês seguinte." + "</p>"
                        : "<p>" + Html(p.RazaoSocial) + ", a pendência da sua contratação foi resolvida.</p>" + status + "<p>Entre em contato com nossa equipe para alinhar os próximos pagamentos.</p>"
                    : "<p>" + Html(p.RazaoSocial) + " — CNPJ " + Html(p.CNPJ) + " — " + Html(p.Planos) + "</p>" + ActivationPendingService.BuildEmailBlock(p) +
                    (p.Motivo == 1 ? "<p>IE cadastrada: " + Html(p.IECadastrada) + " — UF " + Html(p.UF) + "</p>" : "") +
                    "<p>Evento em " + ev.DataCadastro.ToString("dd/MM/yyyy HH:mm") + ", usuário " + ev.CadastroID + ".</p>" +
                    (ev.Tipo == "IEIdentificada" ? "<ul>" + string.Concat(JArray.Parse(p.IEIdentificada).Select(ie => "<li>IE " + Html((string)ie["inscricao_estadual"]) + " — UF " + Html((string)ie["estado"]?["sigla"]) + ". Atualização da fonte: " + Html((string)ie["atualizado_em"]) + "</li>")) + $"</ul><p>Consulta: {p.ConsultaEm:dd/MM/yyyy HH:mm} UTC.</p>" : "") + status +
                    "<p>" + Html(p.Impedimento) + "</p><p>Contatar o cliente, " + (p.Motivo == 1 ? "conferir/configurar a inscrição" : "acompanhar a negociação") + " e alinhar os próximos pagamentos.</p><p><a href='" + Html(empresaUrl) + "'>Consultar empresa</a> | <a href='" + Html(vendaUrl) + "'>Consultar venda</a></p>";
                var body = SyriVia.Classes.Funcoes.Email.EnviarEmail.FormatoEmailPendenciaAtivacao(title, html);
                // The recipient is a semicolon-separated list for internal messages, and
                // VendaConcluida adds one more address than the other internal types.
                var recipient = resolved ? p.EmailContato : ev.Tipo == "VendaConcluida" ? "comercial@vendor.example;financeiro@vendor.example;suporte@vendor.example;contato@vendor.example" : "comercial@vendor.example;financeiro@vendor.example;suporte@vendor.example";
                // An empty contact email throws, so the event is recorded as failed and not marked
                // sent.
                if (string.IsNullOrWhiteSpace(recipient)) throw new InvalidOperationException("Destinatário não cadastrado.");
                var subject = ev.Tipo == "IEIdentificada" ? "IE identificada — " + p.RazaoSocial + " — alinhar configuração e pagamentos" : title + " — " + p.RazaoSocial + " — regularização e próximos pagamentos";
                var result = await send(recipient, subject, body);
                // Any result other than "true" throws. A null result uses a generic message.
                if (!string.Equals(result, "true", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(result ?? "Falha no envio.");
                // Marks the event sent only while this lease still owns it, and clears the lease
                // and retry fields.
                ActivationPendingService.Execute("UPDATE dbo.EmpresasPendenciasAtivacaoEventos SET EnviadoEm=SYSDATETIME(),Erro=NULL,Lease=NULL,LeaseAte=NULL,ProximaTentativa=NULL WHERE EventoID=@id AND Lease=@lease", ("@id", ev.EventoID), ("@lease", lease));
                inEvent?.Complete();
            }
        }

        /// <summary>
        /// Converts the value to text, where null becomes an empty string, and HTML-encodes it.
        /// </summary>
        internal static string Html(object value) => WebUtility.HtmlEncode(Convert.ToString(value));
        /// <summary>
        /// Formats as Brazilian currency with two decimals. For example, 1234.5 becomes "R$
        /// 1.234,50".
        /// </summary>
        internal static string Money(decimal value) => value.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
    }
}
