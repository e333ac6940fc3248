/*
 * Processes accounting deliveries by claiming each one from the repository under a 15-minute
 * lease, reusing or building its document package, recording the outcome and emailing its
 * recipients. RunOnceAsync first queues the deliveries due at the current Brasília time, then runs
 * two consumers that keep claiming until none remain; RunDeliveryAsync handles one given delivery.
 * A static two-slot semaphore shared by every instance limits how many packages are processed at
 * once. While a claim is processed, a background loop renews its lease every two minutes, and that
 * loop is cancelled and awaited before processing returns. Once both consumers finish, expired
 * artifacts, stale partial files and old metadata are removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SyriVia.BusinessObject;
using SyriVia.Classes;
using SyriVia.Classes.AcessoBanco.Cadastros;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.Funcoes.Email;

namespace SyriVia.Services.Accounting
{
    public sealed class AccountingDeliveryWorker
    {
        /// <summary>
        /// The semaphore is static, so the two-package limit applies across every worker instance
        /// in the process, not to each worker separately.
        /// </summary>
        private static readonly SemaphoreSlim PackageSlots = new SemaphoreSlim(2, 2);
        private readonly AccountingDeliveryRepository _repository;
        private readonly AccountingDeliveryPackageBuilder _packages;
        private readonly Action<string> _log;
        /// <summary>
        /// May be null, in which case NotifyHistoryChangedAsync publishes nothing.
        /// </summary>
        private readonly Func<AccountingDeliveryRealtimeNotification, Task> _publishRealtime;

        /// <summary>
        /// Every argument is optional. The storage roots go only to the package builder, and a null
        /// log becomes a no-op delegate so later calls need no null checks.
        /// </summary>
        public AccountingDeliveryWorker(Action<string> log = null, string contentRoot = null, string model55StorageRoot = null, string model62StorageRoot = null, Func<AccountingDeliveryRealtimeNotification, Task> publishRealtime = null)
        {
            _repository = new AccountingDeliveryRepository();
            _packages = new AccountingDeliveryPackageBuilder(contentRoot, model55StorageRoot, model62StorageRoot);
            _log = log ?? delegate { };
            _publishRealtime = publishRealtime;
        }

        /// <summary>
        /// Returns true when neither consumer had a failing claim, and an empty queue also gives
        /// true. If cancellation makes the semaphore wait or the processing throw, the exception
        /// leaves through Task.WhenAll and the retention cleanup is skipped for that run.
        /// </summary>
        public async Task<bool> RunOnceAsync(CancellationToken token = default(CancellationToken))
        {
            var now = AccountingDeliveryClock.NowInBrasilia();
            var queued = _repository.QueueDue(now);
            _log("Envio contábil: " + queued + " competência(s) adicionada(s) à fila.");
            // Both consumers pull from the same repository queue, and each still has to take a
            // PackageSlots slot before processing its claim.
            var tasks = new[] { ConsumeAsync(token), ConsumeAsync(token) };
            var outcomes = await Task.WhenAll(tasks).ConfigureAwait(false);
            CleanupRetention();
            return outcomes.All(value => value);
        }

        /// <summary>
        /// Claims one specific delivery for the company. A refused claim returns true, because
        /// another worker owning the delivery, or the delivery not being processable, is not
        /// counted as a failure.
        /// </summary>
        public async Task<bool> RunDeliveryAsync(long deliveryId, int companyId, CancellationToken token = default(CancellationToken))
        {
            var claim = _repository.TryClaim(deliveryId, companyId, TimeSpan.FromMinutes(15));
            if (claim == null)
            {
                _log("Envio contábil " + deliveryId + ": já assumido por outro worker ou indisponível para processamento.");
                return true;
            }

            // The slot is taken only after the claim succeeds. Lease renewal does not start until
            // ProcessAsync begins.
            await PackageSlots.WaitAsync(token).ConfigureAwait(false);
            try
            {
                return await ProcessAsync(claim, token).ConfigureAwait(false);
            }
            finally
            {
                PackageSlots.Release();
            }
        }

        /// <summary>
        /// Processes one claim after another until the repository has no more claims or
        /// cancellation is requested. Results are combined with AND, so a single failure makes the
        /// result false, yet the loop still continues with later claims.
        /// </summary>
        private async Task<bool> ConsumeAsync(CancellationToken token)
        {
            var success = true;
            while (!token.IsCancellationRequested)
            {
                var claim = _repository.TryClaim(TimeSpan.FromMinutes(15));
                if (claim == null) break;
                await PackageSlots.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    success &= await ProcessAsync(claim, token).ConfigureAwait(false);
                }
                finally
                {
                    PackageSlots.Release();
                }
            }
            return success;
        }

        /// <summary>
        /// Returns false for a "Falha" status or for any exception other than cancellation of the
        /// caller's token. That cancellation is rethrown without failing the claim. Any other
        /// exception is stored on the claim through FailClaim, and a history notification is still
        /// published.
        /// </summary>
        private async Task<bool> ProcessAsync(AccountingDeliveryClaim claim, CancellationToken token)
        {
            // The linked source stops renewal both when the caller cancels and when processing
            // ends, and it is cancelled in the finally block below.
            using (var renewalCancellation = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Renewal runs alongside processing. A lost lease faults renewalTask, and that
                // fault only surfaces at the await in the finally block, which swallows
                // cancellation alone.
                var renewalTask = RenewLeaseAsync(claim, renewalCancellation.Token);
                var success = false;

                try
                {
                    // This flag is false when a model with stored notes is no longer contracted.
                    // For example, ExistingNotes55 = 3 with IncludeModel55 false gives false,
                    // which forces a rebuild instead of reuse.
                    var models = AccountingDeliveryPackageBuilder.LoadContractedModels(claim.CompanyId);
                    var requiredModelsHaveDocuments = (models.IncludeModel55 || claim.ExistingNotes55 == 0) &&
                        (models.IncludeModel62 || claim.ExistingNotes62 == 0);
                    AccountingDeliveryPackageResult package;
                    // The stored package is reused only when it has a path, its expiration is
                    // still in the future and the contracted models still cover its stored notes.
                    if (!string.IsNullOrWhiteSpace(claim.ExistingRelativePath) &&
                        claim.ExistingExpiresAt.HasValue &&
                        claim.ExistingExpiresAt.Value > DateTimeOffset.UtcNow &&
                        requiredModelsHaveDocuments)
                    {
                        package = new AccountingDeliveryPackageResult
                        {
                            RelativePath = claim.ExistingRelativePath,
                            Length = claim.ExistingLength,
                            Notes55 = claim.ExistingNotes55,
                            Notes62 = claim.ExistingNotes62,
                            FileCount = claim.ExistingFileCount
                        };
                        // Stored missing details hold one entry per line. Splitting on CRLF or LF
                        // and dropping empty entries rebuilds the list, so a reused package can
                        // still end up as Parcial.
                        if (!string.IsNullOrWhiteSpace(claim.ExistingMissingDetails))
                            package.Missing.AddRange(claim.ExistingMissingDetails.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries));
                    }
                    else
                    {
                        package = await _packages.BuildAsync(claim, models, token).ConfigureAwait(false);
                    }
                    // A stored expiration that is still in the future is kept, even when the
                    // package was rebuilt, so the link date is not pushed back. Otherwise the
                    // expiration is Brasília now plus ExpirationDays: 10:00 on the 5th with 7 days
                    // gives 10:00 on the 12th at the Brasília offset. A package without files gets
                    // no expiration.
                    var expiration = package.HasFiles
                        ? (claim.ExistingExpiresAt.HasValue && claim.ExistingExpiresAt.Value > DateTimeOffset.UtcNow
                            ? claim.ExistingExpiresAt
                            : AccountingDeliveryClock.ToBrasiliaOffset(AccountingDeliveryClock.NowInBrasilia().AddDays(claim.ExpirationDays)))
                        : (DateTimeOffset?)null;
                    // Statuses are checked in order. No notes gives SemDocumentos; notes but no
                    // files gives Falha; files with missing entries gives Parcial; anything else
                    // gives Concluido.
                    var status = !package.HasNotes ? "SemDocumentos" : !package.HasFiles ? "Falha" : package.Missing.Count > 0 ? "Parcial" : "Concluido";
                    _repository.CompleteClaim(claim, status, package.RelativePath, package.Length, package.Notes55, package.Notes62, package.FileCount, package.Missing, expiration);

                    // The claim is completed before any email is sent, so the stored status and
                    // expiration are already in place when recipients are prepared.
                    var recipients = _repository.PrepareRecipients(claim.Id, package.HasFiles);
                    foreach (var recipient in recipients)
                    {
                        // Cancellation is checked between recipients. The send itself is not given
                        // the token, so a send already in progress runs to completion.
                        token.ThrowIfCancellationRequested();
                        // Recipients already accepted are skipped, so processing the same delivery
                        // again does not resend mail that was delivered.
                        if (string.Equals(recipient.Status, "Aceito", StringComparison.OrdinalIgnoreCase)) continue;
                        await SendRecipientAsync(claim, package, status, expiration, recipient, models).ConfigureAwait(false);
                    }
                    _log("Envio contábil " + claim.Id + " finalizado: " + status + "; arquivos=" + package.FileCount + "; ausentes=" + package.Missing.Count + ".");
                    await NotifyHistoryChangedAsync(claim).ConfigureAwait(false);
                    success = status != "Falha";
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // Only the sanitised message is passed on, wrapped in a new exception: line
                    // breaks are flattened, base and current directory paths are masked and the
                    // text is cut to 500 characters.
                    _repository.FailClaim(claim, new InvalidOperationException(Safe(ex.Message)));
                    _log("Envio contábil " + claim.Id + " falhou: " + Safe(ex.Message));
                    await NotifyHistoryChangedAsync(claim).ConfigureAwait(false);
                    success = false;
                }
                finally
                {
                    // Renewal is stopped and awaited before returning, so no renewal runs after
                    // the claim has been completed or failed.
                    renewalCancellation.Cancel();
                    try { await renewalTask.ConfigureAwait(false); } catch (OperationCanceledException) { }
                }

                return success;
            }
        }

        /// <summary>
        /// Does nothing without a publisher, a claim, or positive ids. A publishing error is only
        /// logged, so it never changes the delivery result. CreatedAt uses the server's local time,
        /// not the Brasília clock.
        /// </summary>
        private async Task NotifyHistoryChangedAsync(AccountingDeliveryClaim claim)
        {
            if (_publishRealtime == null || claim == null || claim.Id <= 0 || claim.CompanyId <= 0) return;
            try
            {
                await _publishRealtime(new AccountingDeliveryRealtimeNotification
                {
                    EmpresaID = claim.CompanyId,
                    EnvioContabilidadeID = claim.Id,
                    Type = "history-changed",
                    CreatedAt = DateTime.Now
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log("Envio contábil " + claim.Id + ": não foi possível publicar a atualização em tempo real: " + Safe(ex.Message));
            }
        }

        /// <summary>
        /// Extends the 15-minute lease every two minutes and throws when the repository reports
        /// that the lease could not be renewed. When the token is cancelled, WaitForNextTickAsync
        /// throws OperationCanceledException, which ends the loop.
        /// </summary>
        private async Task RenewLeaseAsync(AccountingDeliveryClaim claim, CancellationToken token)
        {
            using (var timer = new PeriodicTimer(TimeSpan.FromMinutes(2)))
            {
                while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                {
                    if (!_repository.RenewLease(claim.Id, claim.ClaimId, TimeSpan.FromMinutes(15)))
                        throw new InvalidOperationException("O lease do envio contábil não pôde ser renovado.");
                }
            }
        }

        /// <summary>
        /// Writes each outcome to the recipient row and records it as an event. SMTP success gives
        /// Aceito, a timeout-like error gives NaoConfirmado with no retry, and any other failure
        /// gives Rejeitado with a retry time while fewer than five attempts will have been made,
        /// otherwise Falha.
        /// </summary>
        private async Task SendRecipientAsync(AccountingDeliveryClaim claim, AccountingDeliveryPackageResult package, string status, DateTimeOffset? expiration, AccountingDeliveryRecipient recipient, AccountingDeliveryModelScope modelScope)
        {
            var usuario = new UsuarioBO { EmpresaID = claim.CompanyId, UserID = Utils.SyncUserIDSistema, Login = "sistema" };
            var empresa = new SyriVia.Classes.AcessoBanco.Cadastros.Empresas(usuario).SelectByID(claim.CompanyId);
            var testEnvironment = EnviarEmail.UsaDestinatariosInternosNoAmbienteDeTeste();

            // Em homologação, cadastros da empresa (inclusive o e-mail principal contábil) não
            // devem receber mensagem automática. O teste usa apenas e-mails adicionais internos.
            if (testEnvironment && recipient.PersonId.HasValue)
            {
                _repository.MarkRecipientIgnored(recipient.Id);
                TryRecordEvent(claim.Id, recipient.Id, "Email", "Ignorado", "Destinatário cadastrado ignorado no ambiente de teste; somente e-mails adicionais são enviados.");
                return;
            }

            var actualRecipient = recipient.Email;
            var companyName = empresa?.NomeFantasia ?? empresa?.RazaoSocial ?? "Empresa";
            // An empty address counts as a failed attempt and follows the same retry rule as a
            // failed send.
            if (string.IsNullOrWhiteSpace(actualRecipient))
            {
                // With Attempts = 3, 3 + 1 < 5, so a retry is scheduled for 40 minutes later. With
                // Attempts = 4 there is no retry, and the status is Falha.
                var nextRetry = recipient.Attempts + 1 < 5 ? (DateTime?)RetryAt(recipient.Attempts) : null;
                var failureStatus = nextRetry.HasValue ? "Rejeitado" : "Falha";
                _repository.SetRecipientEmailResult(recipient.Id, failureStatus, null, "Destinatário de teste não configurado.", nextRetry);
                TryRecordEvent(claim.Id, recipient.Id, "Email", failureStatus, "Destinatário de teste não configurado.");
                return;
            }

            try
            {
                var subject = "Documentos fiscais de " + claim.Competence.ToString("MM/yyyy") + " - " + companyName;
                var body = BuildEmailBody(claim, package, status, expiration, companyName, recipient.Token, modelScope.IncludeModel55, modelScope.IncludeModel62);
                var sendResult = await EnviarEmail.EnviarSemAnexoSemOcultoAsync(
                    actualRecipient,
                    subject,
                    body,
                    true,
                    "suporte@mail.example",
                    testEnvironment ? new[] { actualRecipient } : null,
                    false).ConfigureAwait(false);
                // The helper reports success as the text "true". Any other text is treated as an
                // error description.
                if (string.Equals(sendResult, "true", StringComparison.OrdinalIgnoreCase))
                {
                    _repository.SetRecipientEmailResult(recipient.Id, "Aceito", 250, null, null);
                    var testDetails = testEnvironment
                        ? "Mensagem aceita pelo SMTP interno do ValbeVo. E-mail adicional usado no ambiente de teste: " + actualRecipient + "."
                        : "Mensagem aceita pelo SMTP interno do ValbeVo.";
                    TryRecordEvent(claim.Id, recipient.Id, "Email", "Aceito", testDetails);
                    return;
                }

                var details = Safe(sendResult);
                // A timeout-like message means the server may already have accepted the mail, so
                // no automatic retry is scheduled and the status waits for a manual resend.
                if (IsUncertain(details))
                {
                    _repository.SetRecipientEmailResult(recipient.Id, "NaoConfirmado", null, "Resultado SMTP não confirmado.", null);
                    TryRecordEvent(claim.Id, recipient.Id, "Email", "NaoConfirmado", "O resultado após a transmissão não pôde ser confirmado; requer reenvio manual.");
                    return;
                }

                var retry = recipient.Attempts + 1 < 5 ? (DateTime?)RetryAt(recipient.Attempts) : null;
                var result = retry.HasValue ? "Rejeitado" : "Falha";
                _repository.SetRecipientEmailResult(recipient.Id, result, null, details, retry);
                TryRecordEvent(claim.Id, recipient.Id, "Email", result, details);
            }
            catch (Exception ex)
            {
                // An exception follows the same retry rule as a rejected send, and the whole
                // inner-exception chain is recorded as the details.
                var retry = recipient.Attempts + 1 < 5 ? (DateTime?)RetryAt(recipient.Attempts) : null;
                var details = Safe(ExceptionDetails(ex));
                _repository.SetRecipientEmailResult(recipient.Id, retry == null ? "Falha" : "Rejeitado", null, details, retry);
                TryRecordEvent(claim.Id, recipient.Id, "Email", retry == null ? "Falha" : "Rejeitado", details);
            }
        }


        /// <summary>
        /// Company name, status text and download URL are HTML-encoded before they are inserted.
        /// The download button appears only when there are files and a token, the expiry line only
        /// when there is an expiration, and the password notice only when UsePassword is set and
        /// files exist. The password itself is never written into the body.
        /// </summary>
        private static string BuildEmailBody(AccountingDeliveryClaim claim, AccountingDeliveryPackageResult package, string status, DateTimeOffset? expiration, string companyName, string token, bool includeModel55, bool includeModel62)
        {
            // Any content type other than Xml or Pdf is shown as "XML + PDF".
            var contents = claim.ContentType == AccountingDeliveryContentType.Xml ? "XML" : claim.ContentType == AccountingDeliveryContentType.Pdf ? "PDF" : "XML + PDF";
            var statusMessage = status == "SemDocumentos" ? "Não houve documentos fiscais autorizados nesta competência." : status == "Falha" ? "Foram encontradas notas, mas nenhum arquivo pôde ser gerado. A empresa deve verificar o histórico." : status == "Parcial" ? "O pacote é parcial: " + package.Missing.Count + " arquivo(s) não estavam disponíveis." : "O pacote foi concluído.";
            var safeCompany = System.Net.WebUtility.HtmlEncode(companyName);
            var safeStatus = System.Net.WebUtility.HtmlEncode(statusMessage);
            var downloadUrl = package.HasFiles && !string.IsNullOrWhiteSpace(token) ? System.Net.WebUtility.HtmlEncode(Utils.CombineUrl(Utils.pathSistema, "AccountingDelivery/" + token)) : string.Empty;
            var statusBackground = status == "Parcial" ? "#FFF8E6" : status == "Falha" ? "#FFF1F1" : "#F9FAFC";
            var statusBorder = status == "Parcial" ? "#F2D58A" : status == "Falha" ? "#F1C0C0" : "#EAF0F6";
            var documentModels = new System.Text.StringBuilder();
            if (includeModel55) documentModels.Append($"<strong>NF-e modelo 55:</strong> {package.Notes55}<br />");
            if (includeModel62) documentModels.Append($"<strong>NFCom modelo 62:</strong> {package.Notes62}<br />");
            var html = new System.Text.StringBuilder();
            html.Append($"<table role=\"presentation\" width=\"450\" cellspacing=\"0\" cellpadding=\"0\" border=\"0\" align=\"center\" style=\"width:450px;max-width:100%;margin:0 auto;font-family:'Fira Sans',Arial,Helvetica,sans-serif;color:#3E5569;\">\r\n" +
                $"    <tr><td style=\"font-size:28px;line-height:34px;font-weight:700;padding:0 0 20px;color:#000000;text-align:center;\">Documentos fiscais disponíveis</td></tr>\r\n" +
                $"    <tr><td align=\"left\" style=\"text-align:left;font-size:14px;line-height:22px;padding-bottom:20px;\">Os documentos fiscais de <strong>{safeCompany}</strong>, referentes à competência <strong>{claim.Competence.ToString("MM/yyyy")}</strong>, estão disponíveis para a contabilidade.</td></tr>\r\n" +
                $"    <tr><td align=\"left\" style=\"text-align:left;background:#F9FAFC;border:1px solid #EAF0F6;border-radius:12px;padding:18px;font-size:14px;line-height:24px;\">\r\n" +
                $"        <strong>Conteúdo:</strong> {contents}<br />\r\n" +
                $"        {documentModels}\r\n" +
                $"        <strong>Arquivos no pacote:</strong> {package.FileCount}\r\n" +
                $"    </td></tr>\r\n" +
                $"    <tr><td align=\"left\" style=\"padding-top:14px;\"><table role=\"presentation\" width=\"100%\" cellspacing=\"0\" cellpadding=\"0\" border=\"0\" style=\"border-collapse:separate;\"><tr><td style=\"background:{statusBackground};border:1px solid {statusBorder};border-radius:8px;padding:12px 14px;font-size:14px;line-height:21px;color:#3E5569;\">{safeStatus}</td></tr></table></td></tr>");
            if (!string.IsNullOrWhiteSpace(downloadUrl)) html.Append($"\r\n    <tr><td align=\"center\" style=\"padding:24px 0;\"><a href=\"{downloadUrl}\" style=\"display:inline-block;background:#2962FF;color:#FFFFFF;border-radius:6px;padding:14px 22px;text-decoration:none;font-weight:700;\">Baixar documentos</a></td></tr>");
            // The expiration is printed as its own clock time, without any conversion between
            // zones.
            if (expiration.HasValue) html.Append($"\r\n    <tr><td style=\"font-size:14px;line-height:22px;padding-bottom:12px;\">O link ficará disponível até <strong>{expiration.Value:dd/MM/yyyy HH:mm}</strong> (horário de Brasília).</td></tr>");
            if (claim.UsePassword && package.HasFiles) html.Append("\r\n    <tr><td align=\"left\" style=\"padding-top:2px;\"><table role=\"presentation\" width=\"100%\" cellspacing=\"0\" cellpadding=\"0\" border=\"0\" style=\"border-collapse:separate;\"><tr><td style=\"background:#EEF3FF;border:1px solid #D6E0FF;border-radius:8px;padding:12px 14px;font-size:13px;line-height:20px;color:#173B67;\"><strong>Arquivo protegido:</strong> solicite a senha à empresa por outro canal. Por segurança, ela não é enviada neste e-mail.</td></tr></table></td></tr>");
            html.Append("\r\n</table>");
            return EnviarEmail.FormatarCorpoPadrao(string.Empty, "Documentos fiscais para contabilidade", html.ToString());
        }


        /// <summary>
        /// The delay is 5 minutes times 2^attempts, capped at 60: attempts 0, 1, 2 and 3 give 5,
        /// 10, 20 and 40 minutes, and 4 or more give 60. Negative counts are treated as 0, and the
        /// result is in UTC.
        /// </summary>
        private static DateTime RetryAt(int attempts)
        {
            return DateTime.UtcNow.AddMinutes(Math.Min(60, Math.Pow(2, Math.Max(0, attempts)) * 5));
        }
        /// <summary>
        /// A failure to record the event is logged and swallowed, so it cannot turn a completed
        /// send into an exception.
        /// </summary>
        private void TryRecordEvent(long deliveryId, long? recipientId, string type, string result, string details)
        {
            try { _repository.RecordEvent(deliveryId, recipientId, type, result, null, details); }
            catch (Exception ex) { _log("Envio contábil: falha ao registrar evento do envio " + deliveryId + ": " + Safe(ex.Message)); }
        }
        /// <summary>
        /// Matches "timed out", "timeout" or "tempo" anywhere in the text, ignoring case. Null is
        /// treated as empty text.
        /// </summary>
        private static bool IsUncertain(string details)
        {
            return (details ?? string.Empty).IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0 ||
                (details ?? string.Empty).IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0 ||
                (details ?? string.Empty).IndexOf("tempo", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// Walks the InnerException chain from the outside inward. An IOException wrapping a
        /// SocketException gives "IOException: msg | SocketException: msg".
        /// </summary>
        private static string ExceptionDetails(Exception exception)
        {
            var parts = new List<string>();
            for (Exception current = exception; current != null; current = current.InnerException)
                parts.Add(current.GetType().Name + ": " + current.Message);
            return string.Join(" | ", parts);
        }
        /// <summary>
        /// Null becomes empty. Line breaks become spaces, the app base directory and the current
        /// directory are replaced case-insensitively with a placeholder, and the result is cut to
        /// 500 characters.
        /// </summary>
        private static string Safe(string value)
        {
            value = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
            foreach (var prefix in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
                if (!string.IsNullOrWhiteSpace(prefix)) value = value.Replace(prefix, "[diretório protegido]", StringComparison.OrdinalIgnoreCase);
            return value.Length <= 500 ? value : value.Substring(0, 500);
        }

        /// <summary>
        /// Expired artifacts are handled one at a time, and a failure is logged without stopping
        /// the others. An artifact is marked deleted only when nothing threw, and a file that is
        /// already missing still counts as deleted.
        /// </summary>
        private void CleanupRetention()
        {
            foreach (var item in _repository.GetExpiredArtifacts())
            {
                var deliveryId = item.Item1;
                var relativePath = item.Item2;
                try
                {
                    var path = AccountingDeliveryPackageBuilder.ResolvePrivateFile(null, relativePath);
                    if (File.Exists(path)) File.Delete(path);
                    _repository.MarkArtifactDeleted(deliveryId);
                }
                catch (Exception ex) { _log("Envio contábil: falha ao remover artefato expirado " + deliveryId + ": " + Safe(ex.Message)); }
            }
            try
            {
                // The probe path is resolved only to find the storage directory; the probe file
                // itself is never read or created.
                var root = Path.GetDirectoryName(AccountingDeliveryPackageBuilder.ResolvePrivateFile(null, "Contabilidade/probe"));
                if (Directory.Exists(root))
                    foreach (var partial in Directory.EnumerateFiles(root, "*.partial", SearchOption.AllDirectories))
                        if (File.GetLastWriteTimeUtc(partial) < DateTime.UtcNow.AddHours(-24)) File.Delete(partial);
                // The metadata purge shares the try block with the partial-file sweep, so an error
                // during the sweep skips the purge for this run.
                _repository.PurgeMetadataOlderThan12Months();
            }
            catch (Exception ex) { _log("Envio contábil: falha na retenção: " + Safe(ex.Message)); }
        }
    }
}
