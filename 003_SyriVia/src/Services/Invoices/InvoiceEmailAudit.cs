/*
 * Audits one invoice e-mail send attempt as a numbered series of events saved through
 * InvoiceEmailAuditStore, with the active attempt carried in an AsyncLocal so code deeper in the
 * call chain can reach it through Current. Begin opens a scope, and a nested Begin for the same
 * company, model and invoice reuses the outer scope as owner, so every event lands on one shared
 * state and one AttemptId. Record updates that state, bumps Sequence and saves it, and after a
 * terminal status only "aviso" events get through. SendAsync wraps SmtpClient sends to capture
 * recipients, server and outcome. Dispose marks an unfinished attempt "nao_confirmado" and
 * restores the previous scope.
 */
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace SyriVia.Services.Invoices;

public sealed class InvoiceEmailAudit : IDisposable
{
    /// <summary>
    /// AsyncLocal flows across awaits in the same logical call, so Current is the innermost owning
    /// scope opened on that flow.
    /// </summary>
    private static readonly AsyncLocal<InvoiceEmailAudit?> Ambient = new();

    public static InvoiceEmailAudit? Current => Ambient.Value;
    /// <summary>
    /// A nested instance never fills its own _state, so every property here reads the owner's
    /// state.
    /// </summary>
    public Guid AttemptId => _owner._state.AttemptId;

    public object Metadata =>
        new
        {
            correlationId = AttemptId,
            numero = _owner._state.Number,
            serie = _owner._state.Series,
            providerMessageId = _owner._state.InvoiceGuid,
            status = _owner._state.Status
        };

    private readonly InvoiceEmailAudit? _previous;
    /// <summary>
    /// False for nested instances, which makes their Dispose a no-op so only the owner closes the
    /// attempt.
    /// </summary>
    private readonly bool _owns;
    private readonly HashSet<string> _secrets =
        new(StringComparer.Ordinal);

    private readonly InvoiceEmailAudit _owner;
    private InvoiceEmailAuditEvent _state;
    private bool _terminal;
    private bool _disposed;
    private string? _lastDiagnostic;

    private InvoiceEmailAudit(
        int company,
        int model,
        long invoice,
        Guid? guid,
        string origin,
        int? user,
        string mode,
        Guid? attempt)
    {
        _previous = Ambient.Value;

        // Example: an outer Begin(1, 55, invoice: 10) followed by an inner Begin(1, 55, 10) is
        // nested, while an inner Begin(1, 55, 11) or one for model 62 starts its own attempt.
        bool nested = _previous != null &&
            _previous._state.CompanyId == company &&
            _previous._state.Model == model &&
            ((guid != null &&
              guid == _previous._state.InvoiceGuid) ||
             (invoice > 0 &&
              invoice == _previous._state.InvoiceId));

        if (nested)
        {
            // Returns before Ambient is set and before "iniciado" is recorded, so Current stays
            // the outer scope.
            _owner = _previous!;
            return;
        }
        _owns = true;
        _owner = this;

        _state = new InvoiceEmailAuditEvent
        {
            AttemptId = attempt ?? Guid.NewGuid(),
            CompanyId = company,
            Model = model,
            InvoiceId = invoice,
            InvoiceGuid = guid,
            Origin = origin,
            UserId = user,
            Mode = mode,
            Process = $"{Environment.MachineName}/{Environment.ProcessId}"
        };
        if (company > 0 &&
            (model == 55 || model == 62 ||
             model == 100))
        {
            // Identity lookup errors are swallowed so the send itself can continue.
            try { InvoiceEmailAuditStore.ResolveIdentity(_state, true); }
            catch { }
        }
        Ambient.Value = this;
        Record("iniciado", "Preparação do envio de e-mail iniciada.");
    }

    public static InvoiceEmailAudit Begin(
        int company, int model, long invoice = 0, Guid? guid = null,
        string origin = "API", int? user = null, string mode = "manual",
        Guid? attempt = null) =>
        new(company, model, invoice, guid, origin, user, mode, attempt);

    public void Record(string status, string message)
    {
        var owner = _owner;
        // Companies that are not positive and models other than 55, 62 and 100 are never saved,
        // even though the scope is still active.
        if (owner._state.CompanyId <= 0 ||
            (owner._state.Model != 55 &&
             owner._state.Model != 62 &&
             owner._state.Model != 100))
            return;
        if (owner._terminal && status != "aviso") return;
        owner._state.Status = status;
        owner._state.Message = owner.Clean(message);
        owner._state.EventId = Guid.NewGuid();
        // Sequence lives on the shared state, so events from nested scopes continue the owner's
        // numbering.
        owner._state.Sequence++;
        owner._state.CreatedUtc = DateTime.UtcNow;
        if (status is "aceito" or "falhou" or "parcial" or "nao_confirmado"
            or "ignorado")
            owner._terminal = true;
        InvoiceEmailAuditStore.Save(owner._state);
    }

    public void SetRecipients(string recipients) =>
        _owner._state.Recipients = Clean(recipients);

    /// <summary>
    /// Keeps the latest diagnostic for CompleteWithoutSmtp. After a terminal status, only messages
    /// containing "mas" are still saved, as "aviso".
    /// </summary>
    public void Observe(string message)
    {
        _owner._lastDiagnostic = Clean(message);
        if (!_owner._terminal) { Record("validacao", message); return; }
        if (message.Contains("mas", StringComparison.OrdinalIgnoreCase))
            Record("aviso", message);
    }

    /// <summary>
    /// Closes an attempt that never reached SMTP. For example, a last diagnostic of "E-mail já
    /// enviado" becomes "ignorado", any other text becomes "falhou".
    /// </summary>
    public void CompleteWithoutSmtp()
    {
        if (_owner._terminal) return;
        var msg = _owner._lastDiagnostic ?? "O serviço não confirmou o envio do e-mail.";
        var ignorado = msg.Contains("já enviado", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("ja enviado", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("suprim", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("duplicidade", StringComparison.OrdinalIgnoreCase);
        Record(ignorado ? "ignorado" : "falhou", msg);
    }

    /// <summary>
    /// Creates a background entry with Sequence 0 that never becomes Current. The caller keeps it
    /// for RejectQueued or Resume.
    /// </summary>
    public static InvoiceEmailAuditEvent Queue(
        int company, int model, long invoice, string origin, int? user = null)
    {
        var entry = new InvoiceEmailAuditEvent
        {
            AttemptId = Guid.NewGuid(),
            CompanyId = company,
            Model = model,
            InvoiceId = invoice,
            Origin = origin,
            Mode = "automatico",
            UserId = user,
            Sequence = 0,
            Process = $"{Environment.MachineName}/{Environment.ProcessId}",
            Status = "enfileirado",
            Message = "Solicitado processamento do e-mail em segundo plano."
        };
        try { InvoiceEmailAuditStore.ResolveIdentity(entry, true); }
        catch { }
        if (model == 55 || model == 62 ||
            model == 100)
            InvoiceEmailAuditStore.Save(entry);
        return entry;
    }

    /// <summary>
    /// Saves the message without passing it through Clean, as the attempt's second event with
    /// Sequence 1.
    /// </summary>
    public static void RejectQueued(
        InvoiceEmailAuditEvent entry, string message, bool ignored = false)
    {
        entry.EventId = Guid.NewGuid();
        entry.Sequence = 1;
        entry.CreatedUtc = DateTime.UtcNow;
        entry.Status = ignored ? "ignorado" : "falhou";
        entry.Message = message;
        if (entry.Model == 55 || entry.Model == 62 ||
            entry.Model == 100)
            InvoiceEmailAuditStore.Save(entry);
    }

    /// <summary>
    /// Reuses the queued AttemptId so the background run continues the same attempt, though
    /// Sequence restarts with the new state.
    /// </summary>
    public static InvoiceEmailAudit Resume(InvoiceEmailAuditEvent entry) =>
        Begin(entry.CompanyId, entry.Model, entry.InvoiceId,
            entry.InvoiceGuid, entry.Origin, entry.UserId, entry.Mode,
            entry.AttemptId);

    /// <summary>
    /// If the attempt was already "aceito", a later failure is added as "aviso" rather than
    /// replacing the accepted status.
    /// </summary>
    public (bool Success, string Message) Result(bool success, string message)
    {
        if (!_owner._terminal)
            Record(success ? "aceito" : "falhou", message);
        else if (!success && _owner._state.Status == "aceito")
            Record("aviso", message);
        return (success, Clean(message));
    }

    public void Fail(Exception exception)
    {
        // Timeouts, cancellations and SMTP GeneralFailure are recorded as unconfirmed rather than
        // failed.
        var status = exception is TimeoutException or OperationCanceledException
            ? "nao_confirmado"
            : "falhou";
        if (exception is SmtpException se)
        {
            _owner._state.SmtpCode = (int)se.StatusCode;
            if (se.StatusCode == SmtpStatusCode.GeneralFailure)
                status = "nao_confirmado";
        }
        Record(status, exception.Message +
            (exception.InnerException == null ? ""
                : " — " + exception.InnerException.Message));
    }

    /// <summary>
    /// With no active scope it just sends. Otherwise it records "enviando" before the send and the
    /// outcome after it, and always rethrows errors to the caller.
    /// </summary>
    public static async Task SendAsync(
        SmtpClient smtp, MailMessage message, CancellationToken token = default)
    {
        var audit = Current;
        if (audit == null) { await smtp.SendMailAsync(message).ConfigureAwait(false); return; }
        // Adding the credential values to the owner's secrets makes every later Clean mask them.
        if (smtp.Credentials is NetworkCredential nc)
        {
            if (!string.IsNullOrEmpty(nc.Password)) audit._secrets.Add(nc.Password);
            if (!string.IsNullOrEmpty(nc.UserName)) audit._secrets.Add(nc.UserName);
        }
        audit._state.Recipients = string.Join("; ",
            message.To.Concat(message.CC).Concat(message.Bcc).Select(x => x.Address));
        audit._state.Subject = audit.Clean(message.Subject);
        audit._state.Attachments = string.Join("; ",
            message.Attachments.Select(x => x.Name));
        audit._state.SmtpHost = smtp.Host;
        audit._state.SmtpPort = smtp.Port;
        audit.Record("enviando", "Mensagem encaminhada ao servidor SMTP.");
        try
        {
            await smtp.SendMailAsync(message).ConfigureAwait(false);
            audit.Record("aceito", "Aceito pelo servidor de e-mail. A entrega ao destinatário não foi confirmada.");
        }
        catch (SmtpFailedRecipientException recipient)
        {
            // Example: with three recipients and one distinct failed address, 1 < 3 gives
            // "parcial". If all three fail, the status is "falhou".
            var failed = recipient is SmtpFailedRecipientsException multi
                ? multi.InnerExceptions : [recipient];
            var total = message.To.Count + message.CC.Count + message.Bcc.Count;
            audit._state.SmtpCode = (int)recipient.StatusCode;
            audit.Record(failed.Select(x => x.FailedRecipient)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() < total
                    ? "parcial" : "falhou",
                string.Join(" | ", failed.Select(x => x.FailedRecipient + ": " + x.Message)));
            throw;
        }
        catch (Exception exception) { audit.Fail(exception); throw; }
    }

    /// <summary>
    /// Masks the owner's collected secrets by ordinal replace, then rewrites pairs such as "senha:
    /// abc" to "senha=[protegido]", and cuts the result to 8000 characters.
    /// </summary>
    public string Clean(string? value)
    {
        var s = value ?? "";
        foreach (var secret in _owner._secrets)
            s = s.Replace(secret, "[protegido]", StringComparison.Ordinal);
        s = Regex.Replace(s, @"(?i)(password|senha|authorization|token)\s*[:=]\s*[^\s;,]+", "$1=[protegido]");
        return s.Length <= 8000 ? s : s[..8000];
    }

    /// <summary>
    /// Only the owning scope acts, and only once. If no terminal status was reached, it records
    /// "nao_confirmado" before handing Current back to the previous scope.
    /// </summary>
    public void Dispose()
    {
        if (_disposed || !_owns)
            return;
        _disposed = true;
        if (!_terminal)
            Record("nao_confirmado", "Execução encerrada sem confirmação do resultado do envio.");
        Ambient.Value = _previous;
    }
}
