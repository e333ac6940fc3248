/*
 * Recovers authorized NFS-e XML for pending remittances by paging through candidates in ascending
 * remittance ID order and writing one CSV row per processed candidate. For each candidate it
 * reuses a file already consulted today if the archive has one. Otherwise it queries the city by
 * batch protocol first, then by RPS, with retries. A returned note is validated, checked against
 * the signed XML of the attempt, and saved to the archive. The run ends on the first empty page
 * and returns counts of saved, existing, missing and failed notes. The query, clock, delay and
 * progress sink can be injected; defaults are the real web client, Brasília time, `Task.Delay` and
 * the log.
 */
using SyriVia;
using System.Text;
using System.Xml;
using NFServicoABRASF.Servico;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;

namespace NFServicoABRASF;

public sealed class AbrasfXmlRecoveryWorker
{
    private readonly AbrasfXmlArchive archive;
    /// <summary>
    /// Receives the last remittance ID seen (0 at the start) and the optional provider filter; an
    /// empty page ends the run.
    /// </summary>
    private readonly Func<long, string?, CancellationToken, Task<IReadOnlyList<AbrasfRecoveryCandidate>>> readPage;
    /// <summary>
    /// The bool selects the lookup: true queries by RPS, false queries by batch protocol.
    /// </summary>
    private readonly Func<AbrasfRecoveryCandidate, bool, CancellationToken, Task<AbrasfConsultationResponse>> query;
    private readonly Func<DateTime> clock;
    /// <summary>
    /// Awaited before every query attempt, including the first one.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly Action<string> progress;

    public AbrasfXmlRecoveryWorker(AbrasfXmlArchive archive, Func<long, string?, CancellationToken, Task<IReadOnlyList<AbrasfRecoveryCandidate>>> readPage, Func<AbrasfRecoveryCandidate, bool, CancellationToken, Task<AbrasfConsultationResponse>>? query = null, Func<DateTime>? clock = null, Func<TimeSpan, CancellationToken, Task>? delay = null, Action<string>? progress = null)
    {
        this.archive = archive;
        this.readPage = readPage;
        this.query = query ?? QueryAsync;
        this.clock = clock ?? AbrasfXmlArchive.BrasiliaNow;
        this.delay = delay ?? Task.Delay;
        this.progress = progress ?? (message => Log.Write(message));
    }

    private async Task<AbrasfConsultationResponse> QueryAsync(AbrasfRecoveryCandidate candidate, bool byRps, CancellationToken ct)
    {
        // A new client is created and disposed for each query; the environment comes from the
        // remittance's own `TipoAmbiente`.
        using var client = new LoteRPS_Abrasf((Utils.eAmbiente)candidate.Remessa.TipoAmbiente, true, archive, null);
        // `Protocol!` is only reached when `byRps` is false, and `RunAsync` only passes false
        // after checking that the protocol is not blank.
        var doc = byRps ? await client.ConsultarNfsePorRpsAsync(candidate.Remessa, ct).ConfigureAwait(false) : await client.ConsultarLoteAsync(candidate.Protocol!, candidate.Remessa, ct).ConfigureAwait(false);
        // The received time is the client's own response timestamp, not the worker clock.
        return new AbrasfConsultationResponse(doc.OuterXml, client.LastResponseReceived);
    }

    public async Task<AbrasfRecoveryResult> RunAsync(AbrasfRecoveryOptions options, CancellationToken ct = default)
    {
        var folder = Path.Combine(archive.Root, "logs", "recuperacao-xml");
        Directory.CreateDirectory(folder);
        // A millisecond timestamp plus a GUID gives each run its own report file, so runs in the
        // same folder do not overwrite each other.
        var report = Path.Combine(folder, $"consulta_{clock():yyyyMMdd_HHmmssfff}_{Guid.NewGuid():N}.csv");
        // Written as UTF-8 with a BOM, and AutoFlush keeps the rows already written on disk if the
        // run later throws.
        using var writer = new StreamWriter(report, false, new UTF8Encoding(true)) { AutoFlush = true };
        await writer.WriteLineAsync("Remessa;Prestador;Nota;Emissao;DataConsulta;CanceladaV2;Operacao;Formato;Resultado;Arquivo;Erro");
        int saved = 0, existing = 0, missing = 0, failed = 0;
        // Keyset paging cursor: each page is requested for IDs after this value.
        long after = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var page = await readPage(after, options.Prestador, ct).ConfigureAwait(false);
            if (page.Count == 0) break;
            foreach (var candidate in page)
            {
                ct.ThrowIfCancellationRequested();
                var remessa = candidate.Remessa;
                // IDs must strictly increase across all pages. A repeated or backwards ID aborts
                // the whole run, because this throw sits outside the per-candidate try.
                if (remessa.NFSeCampinas_RPSRemessaID <= after) throw new InvalidDataException("Paginação de recuperação fora de ordem.");
                // The cursor advances before the period filter, so skipped candidates still move
                // paging forward.
                after = remessa.NFSeCampinas_RPSRemessaID;
                // A candidate whose known emission date is outside the period gets no row at all;
                // one with no date is processed and filtered after reading the XML.
                if (candidate.Emissao.HasValue && !options.Includes(candidate.Emissao.Value)) continue;
                string result = "", path = "", error = "", operation = "", format = "";
                // The row starts from the candidate's data, and these values are overwritten with
                // what the XML proves once it is read.
                var received = clock(); DateTime? emission = candidate.Emissao; long? number = candidate.Numero;
                // Any error except requested cancellation becomes a "falha" row with the exception
                // message, and processing continues with the next candidate.
                try
                {
                    // A file already consulted today is reused without calling the city.
                    var existingPath = archive.FindConsultedToday(remessa, received, candidate.Numero, candidate.Verificacao);
                    if (existingPath is not null)
                    {
                        // Rechecks that the stored file belongs to this remittance, number and
                        // verification code; a mismatch throws and is counted as a failure.
                        var identity = AbrasfArchiveXml.Validate(File.ReadAllText(existingPath, Encoding.UTF8), remessa, candidate.Numero, candidate.Verificacao);
                        emission = identity.Emissao; number = identity.Numero; format = identity.Formato;
                        // A note outside the period is reported but counted in no tally.
                        if (!options.Includes(identity.Emissao)) { result = "fora-do-periodo"; }
                        else { existing++; path = existingPath; result = "existente"; }
                    }
                    else
                    {
                        string? xml = null;
                    // The batch query runs only when a protocol exists.
                    if (!string.IsNullOrWhiteSpace(candidate.Protocol))
                    {
                            operation = "lote";
                            var response = await QueryWithRetryAsync(candidate, false, ct).ConfigureAwait(false);
                            xml = response.Xml; received = response.Received;
                    }
                    // Falls back to the RPS query when there was no protocol or the batch reply
                    // holds no readable note.
                    if (xml is null || AbrasfArchiveXml.Read(xml) is null)
                    {
                            operation = "rps";
                            var response = await QueryWithRetryAsync(candidate, true, ct).ConfigureAwait(false);
                            xml = response.Xml; received = response.Received;
                    }
                    var identityRead = AbrasfArchiveXml.Read(xml);
                    // A reply still unreadable after both lookups is counted as missing, and no
                    // file is saved.
                    if (identityRead is null) { missing++; result = "nao-encontrada"; error = "A prefeitura não devolveu a nota completa. Consulte as evidências em guarda."; }
                    else
                    {
                        var identity = AbrasfArchiveXml.Validate(xml, remessa, candidate.Numero, candidate.Verificacao);
                        // The comparison with the signed XML is skipped for the `ListaNotaFiscal`
                        // format or when the attempt has no signed XML; any difference other than
                        // `Same` fails the candidate.
                        if (identity.Formato != "ListaNotaFiscal" && !string.IsNullOrWhiteSpace(candidate.SignedXml) && AbrasfNfseComparer.Compare(candidate.SignedXml, xml) != AbrasfComparisonResult.Same)
                            throw new InvalidDataException("A NFS-e consultada diverge do XML assinado da tentativa.");
                        emission = identity.Emissao; number = identity.Numero; format = identity.Formato;
                        if (!options.Includes(identity.Emissao)) result = "fora-do-periodo";
                        else { path = archive.SaveAuthorized(remessa, xml, true, received, candidate.Numero, candidate.Verificacao); saved++; result = "salva"; }
                    }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { failed++; result = "falha"; error = ex.Message; }
                // The Remessa column uses `after`, which now equals this candidate's ID.
                string[] row = [after.ToString(), remessa.CPFCNPJPrestador, number?.ToString() ?? "", emission?.ToString("yyyy-MM-ddTHH:mm:ss") ?? "", received.ToString("yyyy-MM-ddTHH:mm:ss"), remessa.Cancelada ? "sim" : "nao", operation, format, result, path, error];
                await writer.WriteLineAsync(string.Join(';', row.Select(Csv))).ConfigureAwait(false);
                progress($"Recuperação XML: remessa={after}; resultado={result}; arquivo={path}; erro={error}");
            }
        }
        progress($"Recuperação concluída: salvas={saved}; existentes={existing}; não encontradas={missing}; falhas={failed}; relatório={report}");
        return new AbrasfRecoveryResult(saved, existing, missing, failed, report);
    }

    /// <summary>
    /// Attempts are 0, 1 and 2, preceded by waits of 1 s, 5 s and 15 s. A transient error on
    /// attempts 0 and 1 retries; the third failure, or any non-transient one, propagates to the
    /// caller.
    /// </summary>
    private async Task<AbrasfConsultationResponse> QueryWithRetryAsync(AbrasfRecoveryCandidate candidate, bool byRps, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            var delays = new[] { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15) };
            await delay(delays[attempt], ct).ConfigureAwait(false);
            try
            {
                var response = await query(candidate, byRps, ct).ConfigureAwait(false);
                var doc = AbrasfArchiveXml.Load(response.Xml);
                // A SOAP Fault anywhere in the reply becomes an `InvalidDataException`, which
                // `IsTransient` does not accept, so it is never retried.
                var fault = doc.SelectSingleNode("//*[local-name()='Fault']");
                if (fault is not null) throw new InvalidDataException("Falha SOAP na consulta: " + fault.InnerText);
                return response;
            }
            catch (Exception ex) when (attempt < 2 && !ct.IsCancellationRequested && IsTransient(ex)) { }
        }
    }
    /// <summary>
    /// Counts as transient: timeouts, `TaskCanceledException`, any `HttpRequestException` other
    /// than `AbrasfHttpException`, and an `AbrasfHttpException` with no status, 408, 429 or any
    /// 5xx. For example, 503 retries and 404 does not.
    /// </summary>
    private static bool IsTransient(Exception ex) => ex is TimeoutException or TaskCanceledException || ex is System.Net.Http.HttpRequestException and not Servico.AbrasfHttpException || ex is Servico.AbrasfHttpException { StatusCode: null or System.Net.HttpStatusCode.RequestTimeout or (System.Net.HttpStatusCode)429 } || ex is Servico.AbrasfHttpException h && h.StatusCode is { } s && (int)s >= 500;
    /// <summary>
    /// Quotes every field and doubles inner quotes. Values starting with =, +, - or @ get a leading
    /// apostrophe so spreadsheets read them as text; "-5" is written as "'-5" inside quotes.
    /// </summary>
    private static string Csv(string value) => "\"" + (value.StartsWith('=') || value.StartsWith('+') || value.StartsWith('-') || value.StartsWith('@') ? "'" + value : value).Replace("\"", "\"\"") + "\"";
}
