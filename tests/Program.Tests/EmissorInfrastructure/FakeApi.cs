/*
 * Stands in for the network under HttpClient: every request is logged with its path, bearer token
 * and body, then answered by the reply factory registered for that path, or with 404 when there is
 * none.
 */
using System.Net;
using System.Net.Http;
using System.Text;

namespace Program.Tests.EmissorInfrastructure;

/// <summary>The web system's API as the client sees it: records each call and answers from a table by path.</summary>
internal sealed class FakeApi : HttpMessageHandler
{
    public static readonly Uri BaseAddress = new Uri("http://127.0.0.1:5080/");

    public List<(string Path, string? Bearer, string Body)> Calls { get; } = new();
    /// <summary>
    /// Factories rather than ready responses, so each call receives a fresh HttpResponseMessage.
    /// </summary>
    public Dictionary<string, Func<HttpResponseMessage>> Routes { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Route keys carry no leading slash and no query string, e.g. "api/NFe/xml".
        var path = request.RequestUri!.AbsolutePath.TrimStart('/');
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync();
        Calls.Add((path, request.Headers.Authorization?.Parameter, body));
        return Routes.TryGetValue(path, out var reply) ? reply() : new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    public static HttpResponseMessage Json(HttpStatusCode status, string json, string? session = null)
    {
        var response = new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        // The client takes its session token from this header.
        if (session != null) response.Headers.Add("X-SyncNFe-Session", session);
        return response;
    }

    public const string Identity =
        "{\"Success\":true,\"Data\":{\"EmpresaID\":7,\"UsuarioID\":3,\"RazaoSocial\":\"Empresa Teste Ltda\",\"NomeFantasia\":\"Teste\",\"Cnpj\":\"12345678000195\",\"Usuario\":\"ana\"}}";
}
