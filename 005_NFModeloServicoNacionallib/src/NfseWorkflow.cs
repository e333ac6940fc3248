/*
 * Drives the issuing and cancelling of national NFS-e notes. It loads a note from the workflow
 * store, checks the fiscal environment policy and resolves the company certificate. It then builds
 * or reuses a signed, schema-validated XML request, transmits it through an audited client and
 * records the outcome in the store. Before sending again, a send or cancel looks for an earlier
 * attempt and queries the portal, so an interrupted run is reconciled instead of duplicated.
 * Results end as success, as a fiscal rejection via FailAsync, or as uncertainty, where an alert
 * is raised and the note's claim is released for a later run.
 */
using System.IO.Compression;
using System.Net;

namespace NFModeloServicoNacional_lib;

/// <summary>
/// Raised when a note's reservation or attempt is no longer available; deriving from
/// InvalidOperationException lets existing handlers for that type catch it too.
/// </summary>
public sealed class NfseClaimConflictException : InvalidOperationException
{
    public NfseClaimConflictException() : base("A reserva ou a tentativa da NFS-e Nacional não está mais disponível.") { }
}

/// <summary>
/// Keeps no per-note state between calls: each SendAsync or CancelAsync loads the note fresh, and
/// continuity across runs lives in the store's attempts, cancellations and claims.
/// </summary>
public sealed class NfseWorkflow
{
    private readonly INfseWorkflowStore _store;
    /// <summary>
    /// Receives the certificate and the note's environment; when it is null or returns null,
    /// CreateClient builds an NFSeNacionalWS that also gets the issuing city code.
    /// </summary>
    private readonly Func<System.Security.Cryptography.X509Certificates.X509Certificate2, int, ISefinNacionalClient>? _clientFactory;
    private readonly NfseDpsBuilder _builder; private readonly NfseXmlSigner _signer;
    private readonly NfseSchemaValidator _validator;
    private readonly NfseArtifactStorage _storage;
    /// <summary>
    /// Turns the certificate subject stored for the company into a certificate; GetCertificateAsync
    /// then checks the private key and the validity dates.
    /// </summary>
    private readonly Func<string, System.Security.Cryptography.X509Certificates.X509Certificate2> _certificateResolver;
    /// <summary>
    /// When set, this hook supplies the unsigned XML for both operations, and PrepareXmlAsync then
    /// neither reserves a number nor calls the builder.
    /// </summary>
    private readonly Func<NfseDocument, NfseOperation, CancellationToken, Task<string>>? _prepareXml;
    private readonly Action<string> _log;

    public NfseWorkflow(INfseWorkflowStore store,
        Func<System.Security.Cryptography.X509Certificates.X509Certificate2, int, ISefinNacionalClient>? clientFactory = null,
        NfseDpsBuilder? builder = null, NfseXmlSigner? signer = null, NfseSchemaValidator? validator = null,
        NfseArtifactStorage? storage = null,
        Func<string, System.Security.Cryptography.X509Certificates.X509Certificate2>? certificateResolver = null,
        Func<NfseDocument, NfseOperation, CancellationToken, Task<string>>? prepareXml = null,
        Action<string>? log = null)
    {
        _store = store; _clientFactory = clientFactory;
        _builder = builder ?? new NfseDpsBuilder(); _signer = signer ?? new NfseXmlSigner();
        _validator = validator ?? new NfseSchemaValidator();
        _storage = storage ?? new NfseArtifactStorage();
        _certificateResolver = certificateResolver ?? NfseCertificateResolver.FindValidBySubject;
        _prepareXml = prepareXml; _log = log ?? Log.Write;
        // Writing the storage root at construction shows in the log where request and authorized
        // artifacts will be written.
        _log($"Raiz fiscal NFS-e Nacional: {_storage.RootPath}");
    }

    public async Task<NfseProcessResult> SendAsync(long noteId, string origin = "console", CancellationToken ct = default)
    {
        var d = await _store.LoadAsync(noteId, ct);
        // Set from the concrete store type, true only for NationalMonthlyStore; the document
        // carries the flag into the audited client and the artifact storage calls.
        d.OwnInvoiceArtifacts = _store is NationalMonthlyStore;
        // When the policy refuses the environment, the method returns before any certificate
        // lookup, attempt or claim change.
        if (!SyriVia.Services.Fiscal.FiscalEnvironmentPolicy.CanProcess(d.Environment, d.TestCompany))
            return NfseProcessResult.TechnicalFailure("O ambiente fiscal está fixo em Homologação para esta empresa ou aplicação.");
        var cert = await GetCertificateAsync(d, ct);
        // The boolean argument is false for sends and true in CancelAsync; AttemptId is filled in
        // once an attempt is known, so calls made before then carry no attempt id.
        using var client = new NfseAuditedClient(CreateClient(cert, d), _storage, d, false, _log);
        // An active attempt for this note and environment means an earlier run got as far as
        // persisting a signed request, so that request is reused instead of rebuilt.
        var attempt = await _store.GetActiveAttemptAsync(d.Id, d.Environment, ct);
        client.AttemptId = attempt?.Id;
        if (attempt is null)
        {
            // Order matters: prepare (which may reserve a number), sign the infDPS element,
            // validate, then persist; a schema failure throws before any attempt row exists.
            var payload = await PrepareXmlAsync(d, NfseOperation.Send, ct);
            var signed = _signer.Sign(payload, "infDPS", cert, SignatureProfile(d));
            _validator.ValidateDps(signed);
            var request = System.Text.Json.JsonSerializer.Serialize(new { dpsXmlGZipB64 = NfsePayloadCodec.CompressBase64(signed) });
            // The SHA-256 of the signed XML is stored with the attempt.
            var id = NfsePayloadCodec.Sha256(signed);
            attempt = await _store.CreateAttemptAsync(d, signed, request, id, origin, ct);
            client.AttemptId = attempt.Id;
            // Artifacts are saved only after the attempt row exists, because the attempt id is
            // part of what TrySaveRequest receives.
            PreserveRequest(d, attempt.Id, attempt.SignedXml, attempt.RequestJson, false);
        }
        else
        {
            // Saving again covers a run that stopped after creating the attempt but before its
            // files were written.
            PreserveRequest(d, attempt.Id, attempt.SignedXml, attempt.RequestJson, false);
            if (!string.IsNullOrWhiteSpace(attempt.RawResponse))
            {
                // A stored raw response is re-parsed as if it came with HTTP 200; an Authorized
                // result with final XML is finished locally without another portal call.
                var saved = NfseResponseParser.Parse(HttpStatusCode.OK, attempt.RawResponse);
                if (saved.Kind == NfseOutcomeKind.Authorized && !string.IsNullOrWhiteSpace(saved.FinalXml))
                    return await FinishSendAsync(d, attempt, saved, ct);
            }
            // Query before resending: Authorized finishes the note, NotFound falls through to
            // resend the stored request, and anything else (for example Uncertain) marks the
            // attempt ResultadoIncerto, alerts and releases the claim.
            var recovered = await ReconcileAsync(client, d, attempt.Key, ct);
            if (recovered.Kind == NfseOutcomeKind.Authorized)
                return await FinishSendAsync(d, attempt, recovered, ct);
            if (recovered.Kind != NfseOutcomeKind.NotFound)
            {
                await _store.UpdateAttemptAsync(attempt.Id, "ResultadoIncerto", recovered.HttpStatus, recovered.RawResponse, recovered.Key, recovered.Message, ct);
                await _store.AddAlertAsync(d.Id, attempt.Id, NfseOperation.Send, "RESULTADO_INCERTO", recovered.Message ?? "Reconciliação inconclusiva.", ct);
                await _store.ReleaseClaimAsync(d.Id, ct);
                return NfseProcessResult.TechnicalFailure("resultado-incerto-consulta");
            }
        }
        // This is the last point where cancellation is honoured; past it the request may reach the
        // portal.
        ct.ThrowIfCancellationRequested();
        LogDpsReadyForTransmission(d, attempt);
        // The stored RequestJson is sent, so a retry sends the same signed DPS as the first
        // transmission.
        var result = await client.SendDpsAsync(attempt.RequestJson, ct);
        LogPortalResponse(d, attempt.Id, result);
        // A rejection whose raw response holds that code triggers a reconcile: Authorized replaces
        // the rejection, NotFound keeps it, and any other kind becomes Uncertain.
        if (result.Kind == NfseOutcomeKind.Rejected && IsDuplicateDps(result))
        {
            var recovered = await ReconcileAsync(client, d, attempt.Key, ct);
            if (recovered.Kind == NfseOutcomeKind.Authorized) result = recovered;
            else if (recovered.Kind != NfseOutcomeKind.NotFound) result = recovered with { Kind = NfseOutcomeKind.Uncertain };
        }
        // The attempt is updated with the outcome's kind name before any finishing step, so a
        // crash in finishing still leaves the portal reply stored.
        await _store.UpdateAttemptAsync(attempt.Id, result.Kind.ToString(), result.HttpStatus, result.RawResponse, result.Key, result.Message, ct);
        // Any kind other than Authorized or Rejected, including NotFound, ends as an uncertain
        // send.
        return result.Kind switch
        {
            NfseOutcomeKind.Authorized => await FinishSendAsync(d, attempt, result, ct),
            NfseOutcomeKind.Rejected => await RejectAsync(d, NfseOperation.Send, result.Message ?? "DPS rejeitada.", ct, result, attempt.Id),
            _ => await UncertainAsync(d, attempt.Id, "envio", ct)
        };
    }

    public async Task<NfseProcessResult> CancelAsync(long noteId, CancellationToken ct = default)
    {
        var d = await _store.LoadAsync(noteId, ct);
        d.OwnInvoiceArtifacts = _store is NationalMonthlyStore;
        if (!SyriVia.Services.Fiscal.FiscalEnvironmentPolicy.CanProcess(d.Environment, d.TestCompany))
            return NfseProcessResult.TechnicalFailure("O ambiente fiscal está fixo em Homologação para esta empresa ou aplicação.");
        // Without an authorized key nothing can be queried or cancelled, so the note is failed as
        // a fiscal rejection.
        if (string.IsNullOrWhiteSpace(d.AuthorizedKey))
            return await RejectAsync(d, NfseOperation.Cancel, "Nota autorizada sem chave para cancelamento.", ct);
        var cert = await GetCertificateAsync(d, ct);
        var existing = await _store.GetActiveCancellationAsync(d.Id, ct);
        using var client = new NfseAuditedClient(CreateClient(cert, d), _storage, d, true, _log);
        client.AttemptId = existing?.Id;
        // The note is looked up by key first: Uncertain alerts and releases the claim, while
        // NotFound and Rejected fail the note; only other kinds go on.
        var current = await client.GetByKeyAsync(d.AuthorizedKey, ct);
        if (current.Kind == NfseOutcomeKind.Uncertain)
        {
            await _store.AddAlertAsync(d.Id, null, NfseOperation.Cancel, "CONSULTA_INCERTA", current.Message ?? "Consulta anterior ao cancelamento inconclusiva.", ct);
            await _store.ReleaseClaimAsync(d.Id, ct);
            return NfseProcessResult.TechnicalFailure("cancelamento-consulta-incerta");
        }
        if (current.Kind == NfseOutcomeKind.NotFound)
            return await RejectAsync(d, NfseOperation.Cancel, "NFS-e autorizada não localizada para cancelamento.", ct, current);
        if (current.Kind == NfseOutcomeKind.Rejected)
            return await RejectAsync(d, NfseOperation.Cancel, current.Message ?? "Consulta da NFS-e rejeitada.", ct, current);
        // With nothing saved, an Uncertain result with an empty response is used, and Matches
        // decides whether the event must be queried on the portal.
        var cancellation = existing?.RawResponse is null
            ? new NfseTransportResult(NfseOutcomeKind.Uncertain, null, "")
            : NfseCancellationConfirmation.Parse(HttpStatusCode.OK, existing.RawResponse, d.AuthorizedKey);
        if (!NfseCancellationConfirmation.Matches(cancellation, d.AuthorizedKey))
            cancellation = await client.GetCancellationAsync(d.AuthorizedKey, ct);
        if (NfseCancellationConfirmation.Matches(cancellation, d.AuthorizedKey))
        {
            long confirmedId;
            // A confirmed event with no local record is rebuilt from the request found inside it,
            // saved as a recovered cancellation and preserved, so the local history matches the
            // portal.
            if (existing is null)
            {
                var request = NfseCancellationConfirmation.GetRequest(cancellation, d.AuthorizedKey)
                    ?? throw new InvalidDataException("O evento confirmado não contém o pedido de cancelamento.");
                var requestJson = System.Text.Json.JsonSerializer.Serialize(new { pedRegEventoXmlGZipB64 = NfsePayloadCodec.CompressBase64(request) });
                // The same key layout is built in PrepareXmlAsync and for new cancellations below;
                // the three must stay identical.
                var preKey = "PRE" + d.AuthorizedKey + "101101";
                confirmedId = await _store.CreateRecoveredCancellationAsync(d, request, requestJson, preKey, NfsePayloadCodec.Sha256(request), cancellation, ct);
                PreserveRequest(d, confirmedId, request, requestJson, true);
            }
            else
            {
                confirmedId = existing.Id;
            }
            await FinishCancellationAsync(d, confirmedId, cancellation, ct);
            return NfseProcessResult.Success("cancelada-reconciliada");
        }
        // An event query that neither matches nor returns NotFound is inconclusive, so the claim
        // is released without retransmitting.
        if (cancellation.Kind != NfseOutcomeKind.NotFound)
        {
            await _store.AddAlertAsync(d.Id, null, NfseOperation.Cancel, "CONSULTA_EVENTO_INCERTA", cancellation.Message ?? "Consulta do cancelamento inconclusiva; não retransmitir.", ct);
            await _store.ReleaseClaimAsync(d.Id, ct);
            return NfseProcessResult.TechnicalFailure("consulta-evento-incerta");
        }
        long cancellationId;
        string json;
        if (existing is not null)
        {
            cancellationId = existing.Id; json = existing.RequestJson;
            PreserveRequest(d, cancellationId, existing.SignedXml, json, true);
            // The key query result itself may already show the cancellation; if it matches, the
            // note is finished from it without sending the event again.
            if (NfseCancellationConfirmation.Matches(current, d.AuthorizedKey))
            {
                await FinishCancellationAsync(d, cancellationId, current, ct);
                return NfseProcessResult.Success("cancelada-reconciliada");
            }
        }
        else
        {
            var key = "PRE" + d.AuthorizedKey + "101101";
            var payload = await PrepareXmlAsync(d, NfseOperation.Cancel, ct);
            // Unlike sends, cancellations always sign with the SefinNacional profile, whatever the
            // issuing city.
            var signed = _signer.Sign(payload, "infPedReg", cert, NfseXmlSignatureProfile.SefinNacional);
            _validator.ValidateCancellation(signed);
            json = System.Text.Json.JsonSerializer.Serialize(new { pedRegEventoXmlGZipB64 = NfsePayloadCodec.CompressBase64(signed) });
            cancellationId = await _store.CreateCancellationAsync(d, signed, json, key, NfsePayloadCodec.Sha256(signed), ct);
            PreserveRequest(d, cancellationId, signed, json, true);
        }
        // Setting the id now ties the audited event transmission to the cancellation row created
        // or reused above.
        client.AttemptId = cancellationId;
        ct.ThrowIfCancellationRequested();
        var result = await client.SendEventAsync(d.AuthorizedKey, json, ct);
        await _store.UpdateCancellationAsync(cancellationId, result.Kind.ToString(), result.HttpStatus, result.RawResponse, result.Message, ct);
        // Success needs both an Authorized kind and a response that Matches the note's key; an
        // Authorized reply for another key falls through to the uncertain branch.
        if (result.Kind == NfseOutcomeKind.Authorized && NfseCancellationConfirmation.Matches(result, d.AuthorizedKey))
        {
            await FinishCancellationAsync(d, cancellationId, result, ct);
            return NfseProcessResult.Success("cancelada");
        }
        if (result.Kind == NfseOutcomeKind.Rejected)
            return await RejectAsync(d, NfseOperation.Cancel, result.Message ?? "Cancelamento rejeitado.", ct, result, cancellationId);
        // The alert carries a null attempt id, unlike the send path, and the claim is released for
        // a later reconciliation.
        await _store.AddAlertAsync(d.Id, null, NfseOperation.Cancel, "RESULTADO_INCERTO", result.Message ?? "Cancelamento inconclusivo.", ct);
        await _store.ReleaseClaimAsync(d.Id, ct);
        return NfseProcessResult.TechnicalFailure("cancelamento-incerto");
    }

    private async Task<string> PrepareXmlAsync(NfseDocument document, NfseOperation operation, CancellationToken ct)
    {
        if (_prepareXml is not null) return await _prepareXml(document, operation, ct);
        if (operation == NfseOperation.Cancel) return _builder.BuildCancellation(document, "PRE" + document.AuthorizedKey + "101101");
        // The number is reserved on the document before Build runs, and only for sends without a
        // hook; cancellations never reserve one.
        await _store.ReserveNumberAsync(document, ct);
        return _builder.Build(document);
    }

    private void PreserveRequest(NfseDocument document, long attemptId, string xml, string json, bool cancellation)
    {
        // A failed save is only logged, and a failing logger is swallowed, so artifact problems
        // never stop the fiscal operation.
        if (!_storage.TrySaveRequest(document, attemptId, xml, json, cancellation, out var error))
        {
            try { _log($"Falha ao preservar envio NFS-e. NotaID={document.Id} TentativaID={attemptId}: {error}"); }
            catch { }
        }
    }

    private async Task FinishCancellationAsync(NfseDocument document, long attemptId, NfseTransportResult result, CancellationToken ct)
    {
        // The database completion runs first and with retries; the event file is written only
        // afterwards and only when final XML exists.
        await RetryPersistenceAsync(() => _store.CompleteCancellationAsync(document, attemptId, result, ct));
        if (!string.IsNullOrWhiteSpace(result.FinalXml) &&
            !_storage.TrySaveCancellation(document, document.AuthorizedKey!, result.FinalXml, out var error))
        {
            _log($"Alerta de arquivo do cancelamento NFS-e Nacional NotaFiscalID={document.Id}: {error}");
            await _store.AddAlertAsync(document.Id, null, NfseOperation.Cancel, "ARQUIVO_CANCELAMENTO", error ?? "Falha ao gravar evento.", ct);
        }
    }

    /// <summary>
    /// Checks the portal for a previous send. Example: a DPS id found Authorized with a key but no
    /// final XML leads to a key query, and if that returns NotFound the result becomes Uncertain
    /// rather than Authorized.
    /// </summary>
    private async Task<NfseTransportResult> ReconcileAsync(ISefinNacionalClient client, NfseDocument d, string attemptKey, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(d.IdDps))
        {
            var byDps = await client.GetByDpsAsync(d.IdDps, ct);
            if (byDps.Kind != NfseOutcomeKind.NotFound)
            {
                if (byDps.Kind == NfseOutcomeKind.Authorized && !string.IsNullOrWhiteSpace(byDps.Key)
                    && string.IsNullOrWhiteSpace(byDps.FinalXml))
                {
                    var byKey = await client.GetByKeyAsync(byDps.Key!, ct);
                    return byKey.Kind == NfseOutcomeKind.NotFound
                        ? byDps with { Kind = NfseOutcomeKind.Uncertain, Message = "DPS localizada, mas o XML autorizado ainda não está disponível." }
                        : byKey;
                }
                return byDps;
            }
        }
        // Without a DPS id, or when the DPS query returns NotFound, the authorized key or else the
        // attempt key is queried; if both are blank, a synthetic 404 NotFound tells the caller
        // nothing was received.
        var key = d.AuthorizedKey ?? attemptKey;
        return string.IsNullOrWhiteSpace(key)
            ? new NfseTransportResult(NfseOutcomeKind.NotFound, 404, "")
            : await client.GetByKeyAsync(key, ct);
    }

    private static bool IsDuplicateDps(NfseTransportResult result)
        => result.RawResponse.Contains("E0014", StringComparison.OrdinalIgnoreCase);

    private async Task<NfseProcessResult> FinishSendAsync(NfseDocument d, NfseAttempt attempt, NfseTransportResult result, CancellationToken ct)
    {
        // Pre-set so that a blank FinalXml, which skips Matches, still reports a reason.
        string? correlationError = "Resposta autorizada sem XML final.";
        if (string.IsNullOrWhiteSpace(result.FinalXml) ||
            !NfseCorrelation.Matches(d, result.FinalXml, result.Key, out correlationError, attempt.SignedXml))
        {
            await _store.UpdateAttemptAsync(attempt.Id, "CorrelacaoPendente", result.HttpStatus, result.RawResponse,
                result.Key, correlationError, ct);
            await _store.AddAlertAsync(d.Id, attempt.Id, NfseOperation.Send, "CORRELACAO_PENDENTE",
                correlationError, ct);
            await _store.ReleaseClaimAsync(d.Id, ct);
            return NfseProcessResult.TechnicalFailure("correlação-pendente");
        }

        // Transient failures are retried; a final failure surfaces as
        // FalhaFinalizacaoFiscalException while the authorization itself is already stored on the
        // attempt.
        await RetryPersistenceAsync(() => _store.CompleteSendAsync(d, attempt, result, ct));
        // A net value warning only adds an alert; the authorization still completes.
        var netValueWarning = NfseCorrelation.NetValueWarning(result.FinalXml);
        if (netValueWarning is not null)
        {
            _log($"NotaFiscalID={d.Id}: {netValueWarning}");
            await _store.AddAlertAsync(d.Id, attempt.Id, NfseOperation.Send,
                "VALORES_RETORNO_DIVERGENTES", netValueWarning, ct);
        }
        // The authorized XML file is written only when the response carries a key.
        if (!string.IsNullOrWhiteSpace(result.Key) &&
            !_storage.TrySaveAuthorized(d, result.Key!, result.FinalXml, out var artifactError))
        {
            _log($"{DateTime.Now} - Alerta de arquivo autorizado NotaFiscalID={d.Id}: {artifactError}");
            await _store.AddAlertAsync(d.Id, attempt.Id, NfseOperation.Send,
                "ARQUIVO_AUTORIZADO", artifactError ?? "Falha ao gravar XML autorizado.", ct);
        }

        _log($"{DateTime.Now} - NFS-e AUTORIZADA. EmpresaID: {d.CompanyId} NotaFiscalID: {d.Id} TentativaID: {attempt.Id} N{Number(d.Number ?? result.Number)} S{d.Series} Chave: {Text(result.Key)}.");
        return NfseProcessResult.Success("autorizada") with { AuthorizedNumber = result.Number };
    }

    private async Task<NfseProcessResult> RejectAsync(NfseDocument d, NfseOperation op, string message, CancellationToken ct, NfseTransportResult? transport = null, long? attemptId = null)
    {
        // The true argument is passed on every rejection; the result keeps the HTTP status and raw
        // reply for the caller.
        await _store.FailAsync(d.Id, op, message, true, ct);
        _log($"{DateTime.Now} - NFS-e REJEITADA. Operação: {op} EmpresaID: {d.CompanyId} NotaFiscalID: {d.Id} TentativaID: {Number(attemptId)} N{Number(d.Number)} S{d.Series} StatusHTTP: {Number(transport?.HttpStatus)} Erro: {message}");
        return NfseProcessResult.FiscalFailure("rejeitada") with { Message = message, AttemptId = attemptId, HttpStatus = transport?.HttpStatus, RawResponse = transport?.RawResponse };
    }

    private async Task<NfseProcessResult> UncertainAsync(NfseDocument d, long? attemptId, string status, CancellationToken ct)
    {
        // The status becomes part of the message and result, e.g. "envio" yields the code
        // "envio-incerto"; the alert always uses the Send operation.
        var message = $"{status} inconclusivo; consultar antes de retransmitir.";
        await _store.AddAlertAsync(d.Id, attemptId, NfseOperation.Send, "RESULTADO_INCERTO", message, ct);
        await _store.ReleaseClaimAsync(d.Id, ct);
        _log($"{DateTime.Now} - NFS-e com resultado INCONCLUSIVO. EmpresaID: {d.CompanyId} NotaFiscalID: {d.Id} TentativaID: {Number(attemptId)} N{Number(d.Number)} S{d.Series} Motivo: {message}");
        return NfseProcessResult.TechnicalFailure(status + "-incerto");
    }

    private void LogDpsReadyForTransmission(NfseDocument document, NfseAttempt attempt)
    {
        _log($"{DateTime.Now} - DPS da NFS-e pronta para transmissão. EmpresaID: {document.CompanyId} NotaFiscalID: {document.Id} TentativaID: {attempt.Id} N{Number(document.Number)} S{document.Series} IdDPS: {Text(document.IdDps ?? attempt.Key)}.");
    }

    private void LogPortalResponse(NfseDocument document, long attemptId, NfseTransportResult result)
    {
        _log($"{DateTime.Now} - Retorno recebido do Portal da NFS-e. EmpresaID: {document.CompanyId} NotaFiscalID: {document.Id} TentativaID: {attemptId} StatusHTTP: {Number(result.HttpStatus)} Situação: {result.Kind} N{Number(result.Number ?? document.Number)} S{document.Series} Chave: {Text(result.Key)} Mensagem: {Text(result.Message)} Tamanho: {result.RawResponse.Length} caracteres.");
    }

    /// <summary>
    /// Invariant culture keeps numbers free of locale separators in logs, and null prints as "não
    /// informado".
    /// </summary>
    private static string Number(long? value) => value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "não informado";
    private static string Number(int? value) => value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "não informado";
    private static string Text(string? value) => string.IsNullOrWhiteSpace(value) ? "não informado" : value!;

    private async Task<System.Security.Cryptography.X509Certificates.X509Certificate2> GetCertificateAsync(NfseDocument d, CancellationToken ct)
    {
        var subject = await _store.GetCertificateSubjectAsync(d.CompanyId, ct);
        // The subject is passed with the null check suppressed; a missing subject is left to the
        // resolver.
        var certificate = _certificateResolver(subject!);
        // Validity is checked against local time at the call, so a certificate that expires
        // between runs fails the next one.
        if (certificate is null || !certificate.HasPrivateKey || DateTime.Now < certificate.NotBefore || DateTime.Now > certificate.NotAfter)
            throw new InvalidOperationException("Certificado A1 ausente, vencido ou sem chave privada.");
        return certificate;
    }

    private static NfseXmlSignatureProfile SignatureProfile(NfseDocument document)
        => string.Equals(document.IssuingCityCode, "3509502", StringComparison.Ordinal)
            ? NfseXmlSignatureProfile.Campinas
            : NfseXmlSignatureProfile.SefinNacional;

    private ISefinNacionalClient CreateClient(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate,
        NfseDocument document)
        => _clientFactory?.Invoke(certificate, document.Environment)
            ?? new NFSeNacionalWS(certificate, document.Environment, document.IssuingCityCode);

    /// <summary>
    /// Up to five calls in total: failures on calls 1 to 4 that IsTransient accepts wait and retry,
    /// while a fifth failure or any non-transient one is wrapped in
    /// FalhaFinalizacaoFiscalException.
    /// </summary>
    private static async Task RetryPersistenceAsync(Func<Task> persist)
    {
        var attempt = 1;
        while (true)
        {
            try { await persist(); break; }
            catch (Exception ex) when (attempt < 5 && SyriVia.Services.Fiscal.FiscalPersistenceRetryPolicy.IsTransient(ex))
            { SyriVia.Services.Fiscal.FiscalPersistenceRetryPolicy.WaitBeforeRetry(attempt); attempt++; }
            catch (Exception ex) { throw new SyriVia.Services.Fiscal.FalhaFinalizacaoFiscalException("Autorização fiscal preservada; finalização SQL pendente.", ex); }
        }
    }
}
