/*
 * Drives WebServiceNFeClient against FakeApi with a ProtectedEmissorSessionStore in its own
 * temporary file, and checks which bearer each call carries, what the store holds after each step,
 * and which calls are refused before reaching the API. A session starts either from the login
 * reply's header or from a token already in the store. A later reply with the header replaces the
 * token in both the client and the store, while a 401 or a refused resume leaves the client with
 * no session.
 */
using System.Net;
using System.Net.Http;
using Emissor.Infrastructure.Services;
using Xunit;

namespace Program.Tests.EmissorInfrastructure;

/// <summary>The session rules of the emitter's API client: login, bearer, renewal, 401, resume.</summary>
public class WebServiceNFeClientSessionTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "emissor-session-" + Guid.NewGuid().ToString("N"));
    private readonly FakeApi _api = new FakeApi();
    private readonly ProtectedEmissorSessionStore _store;

    public WebServiceNFeClientSessionTests()
    {
        Directory.CreateDirectory(_folder);
        _store = new ProtectedEmissorSessionStore(Path.Combine(_folder, "Session.dat"));
    }

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Each call builds a new client over the same fake API and store, so only the store carries a
    /// session from one client to the next.
    /// </summary>
    private WebServiceNFeClient Client() =>
        new WebServiceNFeClient(new HttpClient(_api) { BaseAddress = FakeApi.BaseAddress }, null, _store);

    private const string LoginReply =
        "{\"Success\":true,\"Data\":{\"RequerSelecaoEmpresa\":false,\"Identidade\":{\"EmpresaID\":7,\"Usuario\":\"ana\"}}}";

    [Fact]
    public async Task Login_token_goes_as_bearer_and_a_renewed_token_replaces_it()
    {
        _api.Routes["api/Auth/emissor/login"] = () => FakeApi.Json(HttpStatusCode.OK, LoginReply, session: "tok-1");
        // The first XML reply renews the token to tok-2; the second carries no header, so tok-2
        // must stay in use.
        var replies = new Queue<HttpResponseMessage>(new[]
        {
            FakeApi.Json(HttpStatusCode.OK, "{\"Success\":true,\"Data\":[\"a.xml\"]}", session: "tok-2"),
            FakeApi.Json(HttpStatusCode.OK, "{\"Success\":true,\"Data\":[]}")
        });
        _api.Routes["api/NFe/xml"] = () => replies.Dequeue();
        var client = Client();

        var login = await client.StartEmissorLoginAsync("chave");
        var first = await client.GetNFeXMLAsync("chave");
        await client.GetNFeXMLAsync("chave");

        Assert.Equal(7, login.Identidade!.EmpresaID);
        Assert.Equal(new[] { "a.xml" }, first);
        // Calls[0] is the login, sent with no bearer; Calls[1] uses the login token and Calls[2]
        // the renewed one.
        Assert.Null(_api.Calls[0].Bearer);
        Assert.Equal("tok-1", _api.Calls[1].Bearer);
        Assert.Equal("tok-2", _api.Calls[2].Bearer);
        // The renewed token was also saved under this API's base address.
        Assert.Equal("tok-2", _store.Load(FakeApi.BaseAddress));
    }

    [Fact]
    public async Task Calls_before_any_session_fail_without_reaching_the_api()
    {
        // With no login and nothing stored, the client throws before any request goes out.
        await Assert.ThrowsAsync<EmissorSessionNotStartedException>(() => Client().GetNFeXMLAsync("chave"));
        Assert.Empty(_api.Calls);
    }

    [Fact]
    public async Task A_401_drops_the_session()
    {
        _api.Routes["api/Auth/emissor/login"] = () => FakeApi.Json(HttpStatusCode.OK, LoginReply, session: "tok-1");
        // The reply uses lowercase "success"/"error" keys, which the client still reads into
        // ApiError.
        _api.Routes["api/NFe/xml"] = () => FakeApi.Json(HttpStatusCode.Unauthorized, "{\"success\":false,\"error\":\"Sessão expirada\"}");
        var client = Client();
        await client.StartEmissorLoginAsync("chave");

        var refused = await Assert.ThrowsAsync<WebServiceApiException>(() => client.GetNFeXMLAsync("chave"));
        // After the 401 the client holds no session, so this call is refused locally: only the
        // login and the 401 call reach the API.
        await Assert.ThrowsAsync<EmissorSessionNotStartedException>(() => client.GetNFeXMLAsync("chave"));

        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal("Sessão expirada", refused.ApiError);
        Assert.Equal(2, _api.Calls.Count);
    }

    [Fact]
    public async Task A_refusal_keeps_the_api_error_code()
    {
        _api.Routes["api/Auth/emissor/login"] = () => FakeApi.Json(HttpStatusCode.OK, LoginReply, session: "tok-1");
        // A refusal other than 401 carries an errorCode, which the client reads into ApiErrorCode.
        _api.Routes["api/NFCom/xml"] = () => FakeApi.Json(HttpStatusCode.Conflict,
            "{\"success\":false,\"errorCode\":\"NFComEnvioParado\",\"error\":\"Envio parado\"}");
        var client = Client();
        await client.StartEmissorLoginAsync("chave");

        var refused = await Assert.ThrowsAsync<WebServiceApiException>(() => client.GetNFComXMLAsync("chave"));

        Assert.Equal(Emissor.Core.Models.ApiErrorCodes.NFComEnvioParado, refused.ApiErrorCode);
        // Such a refusal keeps the session and its stored token.
        Assert.Equal("tok-1", _store.Load(FakeApi.BaseAddress));
    }

    [Fact]
    public async Task A_stored_session_is_resumed_with_its_token()
    {
        _store.Save(FakeApi.BaseAddress, "tok-9");
        // The resume reply has no session header, so the stored tok-9 stays as the bearer for both
        // calls.
        _api.Routes["api/Auth/resume"] = () => FakeApi.Json(HttpStatusCode.OK, FakeApi.Identity);
        _api.Routes["api/NFe/xml"] = () => FakeApi.Json(HttpStatusCode.OK, "{\"Success\":true,\"Data\":[]}");
        var client = Client();

        var identity = await client.TryResumeStoredSessionAsync();
        await client.GetNFeXMLAsync("chave");

        Assert.Equal("12345678000195", identity!.Cnpj);
        Assert.Equal(new[] { "tok-9", "tok-9" }, _api.Calls.Select(c => c.Bearer));
    }

    [Fact]
    public async Task A_refused_resume_forgets_the_stored_session()
    {
        _store.Save(FakeApi.BaseAddress, "tok-9");
        _api.Routes["api/Auth/resume"] = () => FakeApi.Json(HttpStatusCode.Unauthorized, "{}");
        var client = Client();

        Assert.Null(await client.TryResumeStoredSessionAsync());
        // A refused resume also clears the store, so a later client can't reuse that token.
        Assert.Null(_store.Load(FakeApi.BaseAddress));
        await Assert.ThrowsAsync<EmissorSessionNotStartedException>(() => client.GetNFeXMLAsync("chave"));
    }

    [Fact]
    public async Task Cancel_sends_the_event_xml_only_when_given()
    {
        _api.Routes["api/Auth/emissor/login"] = () => FakeApi.Json(HttpStatusCode.OK, LoginReply, session: "tok-1");
        _api.Routes["api/NFe/cancelar"] = () => FakeApi.Json(HttpStatusCode.OK, "{\"Success\":true,\"Data\":true}");
        var client = Client();
        await client.StartEmissorLoginAsync("chave");

        Assert.True(await client.SetNFeCancelarAsync("chave"));
        Assert.True(await client.SetNFeCancelarAsync("chave", "<procEventoNFe/>"));

        // Without an event the body holds only Key, with no XmlEvento property at all; with one,
        // XmlEvento carries the XML as given.
        Assert.Equal("{\"Key\":\"chave\"}", _api.Calls[1].Body);
        using var withEvent = System.Text.Json.JsonDocument.Parse(_api.Calls[2].Body);
        Assert.Equal("<procEventoNFe/>", withEvent.RootElement.GetProperty("XmlEvento").GetString());
    }

    [Fact]
    public void The_session_file_is_protected_and_bound_to_its_api()
    {
        _store.Save(FakeApi.BaseAddress, "tok-segredo");

        // The token must not appear in the file as plain text, and a load for a different base
        // address returns null.
        Assert.DoesNotContain("tok-segredo", File.ReadAllText(Path.Combine(_folder, "Session.dat")));
        Assert.Null(_store.Load(new Uri("http://127.0.0.1:6000/")));
        Assert.Equal("tok-segredo", _store.Load(FakeApi.BaseAddress));
    }
}
