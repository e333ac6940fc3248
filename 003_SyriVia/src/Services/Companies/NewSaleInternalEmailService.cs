/*
 * Sends the internal new-sale email, tied to a company's activation-pending record when one
 * exists. SendAsync claims one queued NovaVenda event by writing a lease GUID and expiry.
 * SendClaimedAsync sends only while that lease is still held and then marks the event as sent. On
 * failure, RecordFailure stores the error and schedules a retry. Every status update is filtered
 * by event id and lease, so a sender whose lease has expired or been replaced changes nothing.
 * Companies without a pending record get the email directly, with no tracking.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.Funcoes.Email;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using static SyriVia.Utils;

namespace SyriVia.Services.Companies
{
    public sealed class NewSaleInternalEmailService
    {
        public const string Recipients = "suporte@vendor.example;comercial@vendor.example;financeiro@vendor.example";
        public const string Subject = "Nova VANDA - ValbeVo";
        /// <summary>
        /// Takes recipients, subject and HTML. The returned string "true", compared
        /// case-insensitively, means success. Any other value is treated as an error text.
        /// </summary>
        private readonly Func<string, string, string, Task<string>> send;
        /// <summary>
        /// A null argument falls back to EnviarEmail.EnviarAsync, which lets callers substitute the
        /// transport.
        /// </summary>
        public NewSaleInternalEmailService(Func<string, string, string, Task<string>> send = null)
        { this.send = send ?? ((recipients, subject, html) => EnviarEmail.EnviarAsync(recipients, "noreply@vendor.example", "ValbeVo", subject, "Nova VANDA", html)); }
        public async Task SendAsync(Empresas company)
        {
            ActivationPending pending = new ActivationPendingService().Get(company.EmpresaID);
            if (pending == null) { await SendCoreAsync(company, null); return; }
            // This GUID identifies this attempt's claim, and every later update for the event must
            // present it.
            var lease = Guid.NewGuid();
            // Atomically claims the oldest eligible event under UPDLOCK/ROWLOCK. An event is
            // eligible when it is unsent, not discarded, has no lease or an expired one, and is
            // new or due for retry. The claim holds the lease for 10 minutes, increments
            // Tentativas and returns the updated row.
            ActivationPendingEvent ev = ActivationPendingService.Query<ActivationPendingEvent>(@"
;WITH fila AS (SELECT TOP(1) * FROM dbo.EmpresasPendenciasAtivacaoEventos WITH(UPDLOCK,ROWLOCK)
WHERE PendenciaID=@pending AND Tipo=N'NovaVenda' AND Notificar=1 AND EnviadoEm IS NULL AND DescartadoEm IS NULL
AND (LeaseAte IS NULL OR LeaseAte<SYSUTCDATETIME())
AND (Tentativas=0 OR ProximaTentativa IS NULL OR ProximaTentativa<=SYSUTCDATETIME()) ORDER BY EventoID)
UPDATE fila SET Lease=@lease,LeaseAte=DATEADD(minute,10,SYSUTCDATETIME()),Tentativas=Tentativas+1 OUTPUT inserted.*;",
                new (string, object)[] { ("@pending", pending.PendenciaID), ("@lease", lease) }).FirstOrDefault();
            // No eligible event means none is queued, or another sender holds it, or it is waiting
            // for a retry. In that case nothing is sent.
            if (ev == null) return;
            // The failure is recorded against the lease before rethrowing, so the caller still
            // sees the error.
            try { await SendClaimedAsync(ev, lease); }
            catch (Exception ex) { RecordFailure(ev.EventoID, lease, ex); throw; }
        }

        internal async Task SendClaimedAsync(ActivationPendingEvent ev, Guid lease)
        {
            // Rechecks that this lease is still current and unexpired and that the event is unsent
            // and undiscarded. Otherwise it returns without sending.
            if (ActivationPendingService.Query<ActivationPendingEvent>(@"SELECT EventoID FROM dbo.EmpresasPendenciasAtivacaoEventos
WHERE EventoID=@id AND Tipo=N'NovaVenda' AND Lease=@lease AND LeaseAte>SYSUTCDATETIME() AND EnviadoEm IS NULL AND DescartadoEm IS NULL", new (string, object)[] { ("@id", ev.EventoID), ("@lease", lease) }).Count == 0) return;
            // Loads the pending record with company and person data, whether the first "Compra do
            // Sistema" instalment is paid, that instalment's value, and the plan descriptions
            // joined with ", ".
            ActivationPending pending = ActivationPendingService.Query<ActivationPending>(@"SELECT p.*,e.RazaoSocial,e.CNPJ,e.UF,e.Vendedor,e.EmailContato,e.GUID EmpresaGUID,ps.GUID PessoaGUID,
CAST(CASE WHEN EXISTS(SELECT 1 FROM dbo.ContasReceber c WHERE c.PessoaID=p.PessoaID AND c.EmpresaID=1 AND c.Parcela=N'Compra do Sistema' AND c.Quitado=1 AND c.Status=1) THEN 1 ELSE 0 END AS bit) PrimeiraParcelaPaga,
ISNULL((SELECT TOP(1) Valor FROM dbo.ContasReceber c WHERE c.PessoaID=p.PessoaID AND c.EmpresaID=1 AND c.Parcela=N'Compra do Sistema' ORDER BY ContaReceberID),0) PrimeiraParcelaValor,
STUFF((SELECT N', '+ep.DescricaoPlano FROM dbo.EmpresasPlanos ep WHERE ep.EmpresaID=p.EmpresaID FOR XML PATH(''),TYPE).value('.','nvarchar(max)'),1,2,N'') Planos
FROM dbo.EmpresasPendenciasAtivacao p JOIN dbo.Empresas e ON e.EmpresaID=p.EmpresaID JOIN dbo.Pessoas ps ON ps.PessoaID=p.PessoaID  WHERE p.PendenciaID=@id", new (string, object)[] { ("@id", ev.PendenciaID) }).FirstOrDefault();
            // A missing pending record, or one with Situacao 2, discards the event and releases
            // the lease instead of sending.
            if (pending == null || pending.Situacao == 2)
            { ActivationPendingService.Execute("UPDATE dbo.EmpresasPendenciasAtivacaoEventos SET DescartadoEm=SYSDATETIME(),Lease=NULL,LeaseAte=NULL WHERE EventoID=@id AND Lease=@lease", new (string, object)[] { ("@id", ev.EventoID), ("@lease", lease) }); return; }
            // Single throws if the company row is absent. The plans and APIs are then attached for
            // the email body.
            Empresas company = ActivationPendingService.Query<Empresas>("SELECT * FROM dbo.Empresas WHERE EmpresaID=@id", new (string, object)[] { ("@id", pending.EmpresaID) }).Single();
            company.Planos = ActivationPendingService.Query<EmpresasPlanos>("SELECT * FROM dbo.EmpresasPlanos WHERE EmpresaID=@id", new (string, object)[] { ("@id", pending.EmpresaID) });
            company.APIs = ActivationPendingService.Query<EmpresasPlanosAPIs>("SELECT * FROM dbo.EmpresasPlanosAPIs WHERE EmpresaID=@id", new (string, object)[] { ("@id", pending.EmpresaID) });
            // Sending happens before the event is marked, so a send exception leaves it unsent and
            // routes it to RecordFailure.
            await SendCoreAsync(company, pending);
            ActivationPendingService.Execute(@"UPDATE dbo.EmpresasPendenciasAtivacaoEventos
SET EnviadoEm=SYSDATETIME(),Erro=NULL,Lease=NULL,LeaseAte=NULL,ProximaTentativa=NULL WHERE EventoID=@id AND Lease=@lease", new (string, object)[] { ("@id", ev.EventoID), ("@lease", lease) });
        }
        /// <summary>
        /// Releases the lease, stores at most the first 1000 characters of the error message and
        /// sets the next attempt 10 minutes ahead.
        /// </summary>
        internal static void RecordFailure(long eventId, Guid lease, Exception error) => ActivationPendingService.Execute(@"
UPDATE dbo.EmpresasPendenciasAtivacaoEventos SET Erro=@error,Lease=NULL,LeaseAte=NULL,ProximaTentativa=DATEADD(minute,10,SYSUTCDATETIME())
WHERE EventoID=@id AND Lease=@lease", new (string, object)[] { ("@id", eventId), ("@lease", lease), ("@error", error.Message.Substring(0, Math.Min(1000, error.Message.Length))) });
        private async Task SendCoreAsync(Empresas company, ActivationPending pending)
        {
            // With a pending record, adds its email block and an HTML-encoded link to the company
            // details page, built from pathSistema and the company GUID.
            string extra = pending == null ? null : ActivationPendingService.BuildEmailBlock(pending) + "<p><a href='" + WebUtility.HtmlEncode(pathSistema.TrimEnd('/') + "/MenuSync/Registers/Companies/Details/" + pending.EmpresaGUID.ToString()) + "'>Consultar empresa e pendência</a></p>";
            // Without a pending start date, the current local time is used.
            string html = EnviarEmail.FormatoEmailNovaVanda(company, pending?.Inicio ?? DateTime.Now, extra);
            string result = await send(Recipients, Subject, html);
            // A non-"true" result becomes the exception message. A null result uses a generic
            // failure text.
            if (!string.Equals(result, "true", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(result ?? "Falha no envio do e-mail interno de nova venda.");
        }
    }
}
