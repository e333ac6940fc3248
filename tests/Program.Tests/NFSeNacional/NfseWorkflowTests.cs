/*
 * Drives NfseWorkflow end to end through a real SefinNacionalClient whose HttpClient is served by
 * an in-memory handler. The Store double always returns the same test note, keeps the last attempt
 * it created and records each persistence call as a short text tag. The Sefin handler records each
 * method and route it receives and decodes the DPS posted to nfse. Each test passes a function
 * from method, route and last sent DPS to a status and body, then asserts on the workflow result,
 * the route sequence and the recorded store calls, so the order of requests and calls is part of
 * what is checked.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using NFModeloServicoNacional_lib;
using Xunit;

namespace Program.Tests.NFSeNacional;

/// <summary>
/// One note sent and cancelled through NfseWorkflow and the real SEFIN client, with the HTTP
/// answers of each case given by a handler (no server is reached).
/// </summary>
public class NfseWorkflowTests
{
    /// <summary>
    /// Loads always return the same Note instance, and GetActiveCancellationAsync always returns
    /// null, so cancellation starts with no prior attempt.
    /// </summary>
    private sealed class Store : INfseWorkflowStore
    {
        public NfseDocument Note = NfseTestData.Note(2);
        /// <summary>
        /// Stays null until CreateAttemptAsync runs, so the first send sees no active attempt.
        /// </summary>
        public NfseAttempt? Attempt;
        public readonly List<string> Calls = [];

        public Task<NfseDocument> LoadAsync(long noteId, CancellationToken ct = default) => Task.FromResult(Note);
        public Task ReserveNumberAsync(NfseDocument document, CancellationToken ct = default) { Calls.Add("reserva"); return Task.CompletedTask; }
        public Task<NfseAttempt?> GetActiveAttemptAsync(long noteId, int environment, CancellationToken ct = default) => Task.FromResult(Attempt);
        /// <summary>
        /// Creates the attempt with id 5 and status Criada, echoing the signed XML and the
        /// document's DPS id so correlation later sees the same values.
        /// </summary>
        public Task<NfseAttempt> CreateAttemptAsync(NfseDocument document, string signedXml, string requestJson, string? hash, string origin, CancellationToken ct = default)
            => Task.FromResult(Attempt = new NfseAttempt(5, signedXml, requestJson, hash, "Criada", null, document.IdDps!));
        public Task UpdateAttemptAsync(long id, string status, int? http, string? raw, string? key, string? error, CancellationToken ct = default) { Calls.Add("tentativa:" + status); return Task.CompletedTask; }
        public Task CompleteSendAsync(NfseDocument document, NfseAttempt attempt, NfseTransportResult result, CancellationToken ct = default) { Calls.Add("autorizada:" + result.Key); return Task.CompletedTask; }
        /// <summary>
        /// Returns 9 as the new cancellation id, and the tag records the event id the workflow
        /// generated.
        /// </summary>
        public Task<long> CreateCancellationAsync(NfseDocument document, string xml, string json, string eventId, string hash, CancellationToken ct = default) { Calls.Add("cancelamento:" + eventId); return Task.FromResult(9L); }
        public Task<NfseCancellationAttempt?> GetActiveCancellationAsync(long noteId, CancellationToken ct = default) => Task.FromResult<NfseCancellationAttempt?>(null);
        public Task UpdateCancellationAsync(long id, string status, int? http, string? raw, string? error, CancellationToken ct = default) => Task.CompletedTask;
        public Task CompleteCancellationAsync(NfseDocument document, long id, NfseTransportResult result, CancellationToken ct = default) { Calls.Add("cancelada"); return Task.CompletedTask; }
        public Task FailAsync(long noteId, NfseOperation op, string message, bool conclusive, CancellationToken ct = default) { Calls.Add("falha:" + op + ":" + message); return Task.CompletedTask; }
        public Task AddAlertAsync(long noteId, long? attemptId, NfseOperation op, string code, string message, CancellationToken ct = default) { Calls.Add("alerta:" + code); return Task.CompletedTask; }
        public Task ReleaseClaimAsync(long noteId, CancellationToken ct = default) { Calls.Add("liberada"); return Task.CompletedTask; }
        public Task<string?> GetCertificateSubjectAsync(int companyId, CancellationToken ct = default) => Task.FromResult<string?>(NfseTestData.Cert.Subject);
        /// <summary>
        /// Recovered cancellations are recorded exactly like new ones, and the evidence argument is
        /// dropped.
        /// </summary>
        public Task<long> CreateRecoveredCancellationAsync(NfseDocument document, string xml, string json, string eventId, string hash, NfseTransportResult evidence, CancellationToken ct = default)
            => CreateCancellationAsync(document, xml, json, eventId, hash, ct);
    }

    /// <summary>Answers each route with what the case's function returns; keeps the DPS it was sent.</summary>
    private sealed class Sefin(Func<HttpMethod, string, string?, (HttpStatusCode, string)> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Holds the most recent DPS posted to nfse, and requests to other routes leave it as it
        /// is, so later answers can still embed it.
        /// </summary>
        public string? SentDps;
        public readonly List<string> Routes = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Trimming the leading slash turns the absolute path into route keys such as nfse,
            // dps/{id} and nfse/{key}.
            var route = request.RequestUri!.AbsolutePath.TrimStart('/');
            Routes.Add(request.Method + " " + route);
            // A request without content gives a null body, which skips the DPS capture below.
            var body = request.Content is null ? null : await request.Content.ReadAsStringAsync();
            // Only a body sent to the nfse route is decoded, from its dpsXmlGZipB64 field.
            if (body != null && route == "nfse")
                SentDps = NfsePayloadCodec.DecompressBase64(JsonDocument.Parse(body).RootElement.GetProperty("dpsXmlGZipB64").GetString()!);
            // The answer function receives the DPS captured so far, which lets an authorized reply
            // embed exactly what was sent.
            var (status, text) = answer(request.Method, route, SentDps);
            // Every answer is labelled as JSON, including empty and plain-text bodies.
            return new HttpResponseMessage(status) { Content = new StringContent(text, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// Builds a new note on every read, and only its key is used.
    /// </summary>
    private static string Key => NfseTestData.Note(2).AuthorizedKey!;

    /// <summary>
    /// Wraps the sent DPS in an infNFSe with number 77 and the note's key, then compresses and
    /// Base64-encodes it under nfseXmlGZipB64 next to chaveAcesso.
    /// </summary>
    private static string NfseJson(string dps) => "{\"chaveAcesso\":\"" + Key + "\",\"nfseXmlGZipB64\":\"" + NfsePayloadCodec.CompressBase64(
        $"<NFSe xmlns=\"http://www.sped.fazenda.gov.br/nfse\" versao=\"1.01\"><infNFSe Id=\"NFS{Key}\"><nNFSe>77</nNFSe><valores><vLiq>150.00</vLiq></valores>"
        + dps.Substring(dps.IndexOf("<DPS", StringComparison.Ordinal)) + "</infNFSe></NFSe>") + "\"}";

    private static (NfseWorkflow, Store, Sefin) Workflow(Func<HttpMethod, string, string?, (HttpStatusCode, string)> answer)
    {
        var store = new Store();
        var sefin = new Sefin(answer);
        // The client factory ignores the certificate and environment and always returns a client
        // on this handler, which answers every request, so the base address is never contacted.
        // Artifacts go to a new temporary folder for each workflow, and log lines are dropped.
        var workflow = new NfseWorkflow(store,
            (certificate, environment) => new SefinNacionalClient(new HttpClient(sefin) { BaseAddress = new Uri("http://127.0.0.1:9/") }),
            storage: new NfseArtifactStorage(Path.Combine(Path.GetTempPath(), "nfse-" + Guid.NewGuid().ToString("N"))),
            certificateResolver: _ => NfseTestData.Cert,
            log: _ => { });
        return (workflow, store, sefin);
    }

    [Fact]
    public async Task A_note_is_signed_sent_authorized_and_finished()
    {
        // Every route answers 201 with an authorized NFS-e that embeds the DPS just sent, so
        // correlation accepts it.
        var (workflow, store, sefin) = Workflow((method, route, dps) => (HttpStatusCode.Created, NfseJson(dps!)));

        var result = await workflow.SendAsync(10);

        Assert.True(result.FiscalSuccess && result.TechnicalSuccess);
        Assert.Equal(77, result.AuthorizedNumber);
        // The handler's decoded copy shows the signature is still valid after compression and
        // transport.
        Assert.True(NfseXmlSigner.HasValidSignature(sefin.SentDps!, "infDPS"));
        Assert.Contains("autorizada:" + Key, store.Calls);
    }

    [Fact]
    public async Task A_duplicate_dps_E0014_is_reconciled_to_the_note_already_issued()
    {
        // Posting returns E0014, the lookup by DPS id returns only the key, and fetching the NFS-e
        // returns one that embeds the sent DPS.
        var (workflow, store, sefin) = Workflow((method, route, dps) => route switch
        {
            "nfse" => (HttpStatusCode.BadRequest, "{\"erros\":[{\"codigo\":\"E0014\",\"descricao\":\"DPS já utilizada\"}]}"),
            _ when route.StartsWith("dps/") => (HttpStatusCode.OK, "{\"chaveAcesso\":\"" + Key + "\"}"),
            _ => (HttpStatusCode.OK, NfseJson(dps!))
        });

        var result = await workflow.SendAsync(10);

        Assert.True(result.FiscalSuccess);
        // Fixes the recovery order as the post, then a lookup by DPS id, then a fetch by the
        // returned key, so any extra or reordered request fails the test.
        Assert.Equal(["POST nfse", "GET dps/" + store.Note.IdDps, "GET nfse/" + Key], sefin.Routes);
        Assert.Contains("autorizada:" + Key, store.Calls);
    }

    [Fact]
    public async Task A_rejected_dps_fails_the_note_without_finishing_it()
    {
        // Every route returns the rejection, and the test checks that the failure tag holds the
        // code and description and that no completion tag appears.
        var (workflow, store, _) = Workflow((method, route, dps) => (HttpStatusCode.BadRequest, "{\"erros\":[{\"codigo\":\"E0312\",\"descricao\":\"Código de tributação inválido\"}]}"));

        var result = await workflow.SendAsync(10);

        Assert.False(result.FiscalSuccess);
        Assert.Contains("falha:Send:E0312 - Código de tributação inválido", store.Calls);
        Assert.DoesNotContain(store.Calls, call => call.StartsWith("autorizada"));
    }

    [Fact]
    public async Task A_note_sefin_does_not_find_is_not_cancelled()
    {
        // Every request gets 404 with an empty body.
        var (workflow, store, sefin) = Workflow((method, route, dps) => (HttpStatusCode.NotFound, ""));

        var result = await workflow.CancelAsync(10);

        Assert.False(result.FiscalSuccess);
        // Cancellation first fetches the authorized note by key, and a NotFound there ends it
        // before any cancellation is recorded or sent.
        Assert.Equal(["GET nfse/" + Key], sefin.Routes);
        Assert.Contains("falha:Cancel:NFS-e autorizada não localizada para cancelamento.", store.Calls);
    }
}
