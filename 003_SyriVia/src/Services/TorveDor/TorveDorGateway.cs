using System.Globalization;
using System.Net.Http;
using SyriVia.Services.TorveDor.Requests;
using SyriVia.Services.TorveDor.SDK;

namespace SyriVia.Services.TorveDor
{
    /// <summary>
    /// Client of the TorveDor charge API. The addresses come from the settings (Gateways:TorveDorUrl and
    /// Gateways:TorveDorSandboxUrl, chosen by the credentials' Sandbox flag). POST routes carry the
    /// request, credentials included, as JSON; GET routes carry the credentials and filters in the
    /// query. Replies come back as parsed JSON; an error reply throws BnException.
    /// </summary>
    public class TorveDorGateway
    {
        public Task<object?> CriarPagamentoAsync(CreateChargeRequest request, CancellationToken cancellationToken = default)
        {
            var (endpoint, metodo) = MetodosApi.CreateCharge();
            return Client(request?.CredenciaisTorveDor).SendRequestAsync(endpoint, new HttpMethod(metodo), request, cancellationToken);
        }

        public Task<object?> ListarPagamentosAsync(ListBilletsRequest request, CancellationToken cancellationToken = default)
        {
            var (endpoint, metodo) = MetodosApi.ChargeBilletList(request);
            var query = Query(endpoint, request?.CredenciaisTorveDor)
                        + Parametro("search", request?.Search)
                        + Parametro("status", request?.Status)
                        + Parametro("dateFrom", request?.DateFrom?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                        + Parametro("dateTo", request?.DateTo?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                        + Parametro("page", (request?.Page ?? 1).ToString(CultureInfo.InvariantCulture))
                        + Parametro("pageSize", (request?.PageSize ?? 100).ToString(CultureInfo.InvariantCulture));
            return Client(request?.CredenciaisTorveDor).SendRequestAsync(query, new HttpMethod(metodo), null, cancellationToken);
        }

        public Task<object?> ConsultarPagamentoAsync(ConsultBilletRequest request, CancellationToken cancellationToken = default)
        {
            var (endpoint, metodo) = MetodosApi.GetBillet(request?.GuidBoleto ?? string.Empty);
            return Client(request?.CredenciaisTorveDor).SendRequestAsync(Query(endpoint, request?.CredenciaisTorveDor), new HttpMethod(metodo), null, cancellationToken);
        }

        private static HttpHelper Client(CredentialsRequest? credenciais)
        {
            var sandbox = credenciais?.Sandbox ?? false;
            var chave = sandbox ? "TorveDorSandboxUrl" : "TorveDorUrl";
            var url = Utils.Configuracoes.Texto("Gateways", chave);
            if (string.IsNullOrWhiteSpace(url))
                throw new InvalidOperationException($"Endereço da API TorveDor não configurado (Gateways:{chave}).");
            return new HttpHelper(url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/");
        }

        /// <summary>The route with the access token and environment flag appended to its query.</summary>
        private static string Query(string endpoint, CredentialsRequest? credenciais) =>
            endpoint + (endpoint.Contains("?") ? "&" : "?")
                     + "accessToken=" + Uri.EscapeDataString(credenciais?.AccessToken ?? string.Empty)
                     + "&sandbox=" + ((credenciais?.Sandbox ?? false) ? "true" : "false");

        private static string Parametro(string nome, string? valor) =>
            string.IsNullOrWhiteSpace(valor) ? string.Empty : "&" + nome + "=" + Uri.EscapeDataString(valor);
    }
}
