/*
 * Calls a remote HTTP gateway to connect, query, disconnect and send text on a channel identified
 * by a Guid, and turns each JSON reply into a DisparoGatewaySession or, on a non-success status,
 * into a DisparoGatewayException. The constructor loads the settings once and uses them to set the
 * client's base address and bearer token. Each setting takes the value from Utils first and falls
 * back to a JSON file under the local application data folder. The same file also builds the text
 * of a payment reminder from a financial context's pending items, and records payment
 * confirmations without ever throwing.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace SyriVia.Services.Disparos
{
    /// <summary>
    /// Shape shared by success and error replies, so error fields like Code and RetryAfterSeconds
    /// are read from the same body; Status stays "desconectado" when the reply omits it.
    /// </summary>
    public sealed class DisparoGatewaySession
    {
        public string Status { get; set; } = "desconectado";
        public string? QrCode { get; set; }
        public string? QrCodeBase64 { get; set; }
        public string? ExternalID { get; set; }
        public string? Detalhe { get; set; }
        public string? Error { get; set; }
        public string? Code { get; set; }
        public int? RetryAfterSeconds { get; set; }
    }

    /// <summary>
    /// Carries the HTTP status, the gateway code (empty string, never null, when absent) and an
    /// optional retry delay taken from the error body.
    /// </summary>
    public sealed class DisparoGatewayException : InvalidOperationException
    {
        public DisparoGatewayException(int httpStatus, string? code, string message, int? retryAfterSeconds)
            : base(message)
        {
            HttpStatus = httpStatus;
            Code = code ?? string.Empty;
            RetryAfterSeconds = retryAfterSeconds;
        }

        public int HttpStatus { get; }
        public string Code { get; }
        public int? RetryAfterSeconds { get; }
    }

    public sealed class DisparoGatewayClient
    {
        /// <summary>
        /// Either the caller's client or one with a 60-second timeout; the constructor sets
        /// BaseAddress and the default Authorization header on it, so a passed-in client keeps
        /// those changes.
        /// </summary>
        private readonly HttpClient _http;

        public DisparoGatewayClient(HttpClient? httpClient = null)
        {
            _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            var settings = DisparoGatewaySettings.Load();
            var url = settings.GatewayUrl;
            if (!string.IsNullOrWhiteSpace(url))
                _http.BaseAddress = new Uri(url.TrimEnd('/') + "/");

            var token = settings.GatewayToken;
            if (!string.IsNullOrWhiteSpace(token))
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// True only when both URL and token were non-blank when this instance was built; the
        /// settings are not reloaded later.
        /// </summary>
        public bool Configurado => _http.BaseAddress is not null && _http.DefaultRequestHeaders.Authorization is not null;

        /// <summary>
        /// The empty anonymous object is sent as the JSON body "{}".
        /// </summary>
        public Task<DisparoGatewaySession> ConnectAsync(Guid channel, CancellationToken ct = default) =>
            PostAsync($"v1/channels/{channel}/connect", new { }, ct);

        public Task<DisparoGatewaySession> StatusAsync(Guid channel, CancellationToken ct = default) =>
            GetAsync($"v1/channels/{channel}/status", ct);

        public Task<DisparoGatewaySession> DisconnectAsync(Guid channel, CancellationToken ct = default) =>
            PostAsync($"v1/channels/{channel}/disconnect", new { }, ct);

        /// <summary>
        /// Posts a JSON body with the fields "destination" and "text".
        /// </summary>
        public Task<DisparoGatewaySession> SendTextAsync(Guid channel, string destination, string message, CancellationToken ct = default) =>
            PostAsync($"v1/channels/{channel}/messages/text", new { destination, text = message }, ct);

        private async Task<DisparoGatewaySession> GetAsync(string path, CancellationToken ct)
        {
            // Checked before sending so an unconfigured client fails with a readable message
            // instead of an invalid relative-URI request.
            EnsureConfigured();
            using var response = await _http.GetAsync(path, ct);
            return await ReadAsync(response, ct);
        }

        private async Task<DisparoGatewaySession> PostAsync(string path, object body, CancellationToken ct)
        {
            EnsureConfigured();
            using var response = await _http.PostAsJsonAsync(path, body, ct);
            return await ReadAsync(response, ct);
        }

        /// <summary>
        /// The body is parsed before the status is checked, so the gateway's own error details can
        /// populate the exception; malformed JSON is swallowed and handled by the fallback below.
        /// </summary>
        private static async Task<DisparoGatewaySession> ReadAsync(HttpResponseMessage response, CancellationToken ct)
        {
            DisparoGatewaySession? parsed = null;
            try
            {
                parsed = await response.Content.ReadFromJsonAsync<DisparoGatewaySession>(ct);
            }
            catch (JsonException) { }

            // Covers both a JSON null body and a parse failure; on a success status the caller
            // then gets this placeholder session instead of an exception.
            parsed ??= new DisparoGatewaySession { Detalhe = "Resposta inválida do gateway." };

            // O contrato canônico usa QrCode; QrCodeBase64 é aceito como alternativa.
            parsed.QrCode ??= parsed.QrCodeBase64;

            // Message choice: a non-blank Detalhe wins, then Error, then a fixed text; e.g.
            // {"detalhe":"","error":"x"} with status 429 throws with message "x" and HttpStatus
            // 429.
            if (!response.IsSuccessStatusCode)
            {
                throw new DisparoGatewayException(
                    (int)response.StatusCode,
                    parsed.Code,
                    !string.IsNullOrWhiteSpace(parsed.Detalhe)
                        ? parsed.Detalhe
                        : parsed.Error ?? "Gateway WhatsApp indisponível.",
                    parsed.RetryAfterSeconds);
            }

            return parsed;
        }

        private void EnsureConfigured()
        {
            if (!Configurado)
                throw new InvalidOperationException("O gateway WhatsApp ainda não foi configurado no servidor.");
        }
    }

    public sealed class DisparoGatewaySettings
    {
        public string? GatewayUrl { get; init; }
        public string? GatewayToken { get; init; }
        public string? CallbackSecret { get; init; }

        public static DisparoGatewaySettings Load()
        {
            var local = ReadLocalDevelopmentFile();
            return new DisparoGatewaySettings
            {
                GatewayUrl = First(Utils.DisparosGatewayUrlWhatsapp, local?.GatewayUrl),
                GatewayToken = First(Utils.DisparosGatewayTokenWhatsapp, local?.GatewayToken),
                CallbackSecret = First(Utils.DisparosCallbackSecretWhatsapp, local?.CallbackSecret)
            };
        }

        /// <summary>
        /// Any failure to locate, read or parse the file yields null, so Load falls back to the
        /// Utils values alone.
        /// </summary>
        private static DisparoGatewaySettings? ReadLocalDevelopmentFile()
        {
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValbeVo", "Disparos", "gateway.local.json");
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<DisparoGatewaySettings>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, or null when every value is null or
        /// whitespace.
        /// </summary>
        private static string? First(params string?[] values) =>
            values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    }

    /// <summary>
    /// Reminder template with two placeholder tokens left for later substitution; Resumo and
    /// Pagamento build the matching summary and payment texts.
    /// </summary>
    public static class DisparoInadimplentesMensagem
    {
        public const string Modelo =
            "Olá, tudo bem? Bom Dia\n\n" +
            "Me chamo Carla, do setor financeiro da ValbeVo – sistema de notas fiscais.\n\n" +
            "{{resumo_pendencias}}\n\n" +
            "Poderia, por gentileza, confirmar se o pagamento já foi realizado?\n\n" +
            "{{pagamento_pendencias}}\n\n" +
            "Se já tiver efetuado, por favor, desconsidere esta mensagem. Ficamos à disposição para qualquer dúvida!";

        /// <summary>
        /// With one pending item, returns a single sentence and adds value and reference date only
        /// when DataReferenciaAtualizacao is set; payment data for that case comes from Pagamento.
        /// With several, each item's payment data is embedded here.
        /// </summary>
        public static string Resumo(DisparoContextoFinanceiro contexto)
        {
            var pendencias = Ordenar(contexto);
            if (pendencias.Count == 0)
                return string.Empty;
            if (pendencias.Count == 1)
                return $"Verificamos aqui que a mensalidade com vencimento em {pendencias[0].Vencimento:dd/MM/yyyy} ainda consta como pendente em nosso sistema." +
                    (contexto.DataReferenciaAtualizacao.HasValue
                        ? $"\n\nValor: {pendencias[0].Valor.ToString("C2", PtBr)}\nValores em {contexto.DataReferenciaAtualizacao.Value.ToString("dd/MM/yyyy", PtBr)}"
                        : string.Empty);

            // Items are numbered from the 0-based index plus one, so three pendencies become "1.",
            // "2.", "3." in Ordenar's order.
            var itens = pendencias.Select((p, index) =>
            {
                var linhas = new List<string>
                {
                    $"{index + 1}. Vencimento: {p.Vencimento:dd/MM/yyyy}",
                    $"Valor: {p.Valor.ToString("C2", PtBr)}"
                };
                if (!string.IsNullOrWhiteSpace(p.NossoNumero))
                    linhas.Add($"Nosso número: {p.NossoNumero.Trim()}");
                var pagamento = DadosPagamento(p);
                if (pagamento.Length > 0)
                    linhas.Add($"{RotuloPagamento(p)}:\n{pagamento}");
                return string.Join("\n", linhas);
            });
            // The total sums every item's Valor; items of 100 and 50.5 give "Total em aberto: R$
            // 150,50" under pt-BR formatting.
            return "Verificamos aqui que existem mensalidades pendentes em nosso sistema para " + contexto.Cliente + ":\n\n" +
                   (contexto.DataReferenciaAtualizacao.HasValue
                       ? $"Valores em {contexto.DataReferenciaAtualizacao.Value.ToString("dd/MM/yyyy", PtBr)}\n\n"
                       : string.Empty) +
                   string.Join("\n\n", itens) +
                   "\n\nTotal em aberto: " + pendencias.Sum(p => p.Valor).ToString("C2", PtBr);
        }

        public static string Pagamento(DisparoContextoFinanceiro contexto)
        {
            var pendencias = Ordenar(contexto);
            if (pendencias.Count == 0)
                return string.Empty;
            // With several items, the payment data is already listed in Resumo, so this only
            // points back to it, and only if at least one item has a link or payment line.
            if (pendencias.Count > 1)
                return pendencias.Any(p => DadosPagamento(p).Length > 0)
                    ? "Caso não tenha realizado, confira os dados para pagamento acima."
                    : string.Empty;
            var dados = DadosPagamento(pendencias[0]);
            return dados.Length > 0
                ? "Caso não tenha realizado, segue para pagamento:\n" + dados
                : string.Empty;
        }

        /// <summary>
        /// Sorting by due date, then by ContaReceberID, gives a fixed order when dates tie, so
        /// Resumo's numbering and Pagamento's choice of item agree.
        /// </summary>
        private static List<DisparoPendencia> Ordenar(DisparoContextoFinanceiro contexto) =>
            contexto.Pendencias
                .OrderBy(p => p.Vencimento)
                .ThenBy(p => p.ContaReceberID)
                .ToList();

        /// <summary>
        /// Joins the trimmed link and the normalized payment line with a newline and drops blank
        /// ones; returns an empty string when neither is present.
        /// </summary>
        private static string DadosPagamento(DisparoPendencia p) =>
            string.Join("\n", new[] {
                    p.LinkBoleto?.Trim(),
                    DisparoTemplateRenderer.NormalizarLinhaDigitavel(p.LinhaDigitavel)
                }.Where(v => !string.IsNullOrWhiteSpace(v)));

        /// <summary>
        /// Label matches what DadosPagamento outputs: only a payment line gives "Linha digitável",
        /// both give the combined label, and only a link gives "Link de pagamento".
        /// </summary>
        private static string RotuloPagamento(DisparoPendencia p)
        {
            var linha = DisparoTemplateRenderer.NormalizarLinhaDigitavel(p.LinhaDigitavel);
            return linha.Length == 0
                ? "Link de pagamento"
                : string.IsNullOrWhiteSpace(p.LinkBoleto)
                    ? "Linha digitável"
                    : "Link de pagamento e linha digitável";
        }

        private static readonly System.Globalization.CultureInfo PtBr =
            System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    }

    public static class DisparoPagamentoConfirmado
    {
        /// <summary>
        /// Every exception from the repository call is discarded, so the caller's payment flow
        /// continues even when recording fails.
        /// </summary>
        public static async Task RegistrarAsync(int contaReceberID, long pessoaID, int empresaID, DateTime paidAt)
        {
            try
            {
                await new DisparosRepository().RegisterPaymentAsync(contaReceberID, pessoaID, empresaID, paidAt);
            }
            catch
            {
                // A confirmação de pagamento não pode ser perdida por falha do marco em conversa.
            }
        }
    }
}
