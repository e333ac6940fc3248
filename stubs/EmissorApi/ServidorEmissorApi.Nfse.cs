// Stand-in for the web system's API (the desktop emitter's server): the NFS-e Nacional routes
// (api/NFSeNacional/*) 009's client calls for 005's NfseWorkflow on the emitter. A note is a JSON file
// of 005's NfseDocument (the note the server's store loads) queued under fila/<EmpresaID>/NFSeNacional/
// <id>.json to send, or fila/<EmpresaID>/NFSeNacional-cancelamento/<id>.json to cancel (the issued
// note's file, which processados/ keeps with its AuthorizedKey). reservar claims a note for 15
// minutes; every other route needs that claim. preparar reserves the DPS number (the company's next
// for its issuer and series; number and IdDps are written into the note's file) and builds the DPS or
// the cancel request with 005's builder; the attempt routes take the signed XML only when it carries
// the prepared content; finalizar takes the issued NFS-e (or the cancel event) only when it answers
// the note's attempt, keeps it under recebidos/<EmpresaID>/ and settles the note (its file goes to
// processados/, as does a note reported as an error). Claims and attempts live in memory; every
// report is recorded as the other routes' are.
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using NFModeloServicoNacional_lib;

namespace EmissorApi
{
    /// <summary>One send attempt or cancel request of an NFS-e Nacional note.</summary>
    public sealed class TentativaNfseApi
    {
        public long ID { get; set; }
        public NfseOperation Operacao { get; set; }
        public string XmlAssinado { get; set; } = string.Empty;
        public string RequestJson { get; set; } = string.Empty;
        public string Hash { get; set; } = string.Empty;
        public string Situacao { get; set; } = string.Empty;
        public bool Ativa { get; set; }
        public int? HttpStatus { get; set; }
        public string RespostaBruta { get; set; }
        public string Chave { get; set; }
        public string Mensagem { get; set; }
    }

    /// <summary>What the API holds of an NFS-e Nacional note while it is claimed and worked.</summary>
    public sealed class NotaNfseApi
    {
        public int EmpresaID { get; set; }
        public long ID { get; set; }
        public NfseClaim Reserva { get; set; }
        public string XmlPreparado { get; set; }
        public List<TentativaNfseApi> Tentativas { get; } = new();
    }

    public sealed partial class ServidorEmissorApi
    {
        private static readonly TimeSpan ReservaNfse = TimeSpan.FromMinutes(15);
        private readonly Dictionary<string, NotaNfseApi> _notasNfse = new(StringComparer.Ordinal);
        private long _ultimaTentativaNfseID;

        /// <summary>The NFS-e Nacional notes the API has claimed or worked, by EmpresaID and note id.</summary>
        public NotaNfseApi NotaNfse(int empresaID, long id)
        {
            lock (_notasNfse) return _notasNfse.TryGetValue(empresaID + "/" + id, out var nota) ? nota : null;
        }

        private void RegistrarRotasNfse()
        {
            _rotas["api/NFSeNacional/reservar"] = ReservarNfse;
            _rotas["api/NFSeNacional/preparar"] = pedido => ComReservaNfse<NfseEmissorRequest>(pedido, (nota, request) => Ok(PrepararNfse(pedido.EmpresaID, nota, request.Claim.Operation)));
            _rotas["api/NFSeNacional/tentativa/gerada"] = pedido => ComReservaNfse<NfseEmissorAttemptRequest>(pedido, (nota, request) =>
            {
                var tentativa = GerarTentativaNfse(nota, request, NfseOperation.Send);
                return tentativa == null
                    ? Erro(200, "O XML assinado não corresponde à DPS preparada.")
                    : Ok(new NfseAttempt(tentativa.ID, tentativa.XmlAssinado, tentativa.RequestJson, tentativa.Hash, tentativa.Situacao, tentativa.RespostaBruta, tentativa.Chave));
            });
            _rotas["api/NFSeNacional/cancelamento/tentativa/gerada"] = pedido => ComReservaNfse<NfseEmissorAttemptRequest>(pedido, (nota, request) =>
            {
                var tentativa = GerarTentativaNfse(nota, request, NfseOperation.Cancel);
                return tentativa == null ? Erro(200, "O pedido de cancelamento assinado não corresponde ao preparado.") : Ok(tentativa.ID);
            });
            _rotas["api/NFSeNacional/tentativa/resultado"] = pedido => ComReservaNfse<NfseEmissorResultRequest>(pedido, (nota, request) =>
            {
                var tentativa = nota.Tentativas.FirstOrDefault(item => item.ID == request.AttemptId && item.Operacao == request.Claim.Operation);
                if (tentativa == null) return Erro(200, "Tentativa da NFS-e Nacional não encontrada.");
                tentativa.Situacao = request.Status;
                tentativa.HttpStatus = request.HttpStatus;
                tentativa.RespostaBruta = request.RawResponse;
                tentativa.Chave = request.AccessKey ?? tentativa.Chave;
                tentativa.Mensagem = request.Message;
                if (request.Status == nameof(NfseOutcomeKind.Rejected)) tentativa.Ativa = false;
                return Ok(true);
            });
            _rotas["api/NFSeNacional/autorizacao/finalizar"] = pedido => ComReservaNfse<NfseEmissorFinalizeRequest>(pedido, (nota, request) => FinalizarNfse(pedido.EmpresaID, nota, request));
            _rotas["api/NFSeNacional/cancelamento/finalizar"] = pedido => ComReservaNfse<NfseEmissorFinalizeRequest>(pedido, (nota, request) => FinalizarNfse(pedido.EmpresaID, nota, request));
            // A conclusive error takes the note out of its queue (send: with error; cancel: no longer asked).
            _rotas["api/NFSeNacional/erro-preparacao"] = pedido => ComReservaNfse<NfseEmissorErrorRequest>(pedido, (nota, request) =>
            {
                Estado.ConcluirItemFila(pedido.EmpresaID, EstadoApi.FilaNfseNacional, nota.ID);
                nota.Reserva = null;
                return Ok(true);
            });
            _rotas["api/NFSeNacional/cancelamento/erro"] = pedido => ComReservaNfse<NfseEmissorErrorRequest>(pedido, (nota, request) =>
            {
                Estado.ConcluirItemFila(pedido.EmpresaID, EstadoApi.FilaCancelamentoNfseNacional, nota.ID);
                nota.Reserva = null;
                return Ok(true);
            });
            _rotas["api/NFSeNacional/alerta"] = pedido => ComReservaNfse<NfseEmissorAlertRequest>(pedido, (nota, request) => Ok(true));
            // Released only by the claim's holder; a claim taken again since stays with its new holder.
            _rotas["api/NFSeNacional/liberar"] = pedido =>
            {
                Registrar(pedido);
                var request = JsonSerializer.Deserialize<NfseEmissorRequest>(pedido.Corpo, Entrada);
                var nota = NotaNfse(pedido.EmpresaID, request?.Claim?.NoteId ?? 0);
                if (nota == null) return Ok(false);
                lock (nota)
                {
                    if (nota.Reserva != request.Claim) return Ok(false);
                    nota.Reserva = null;
                    return Ok(true);
                }
            };
        }

        private static string FilaNfse(NfseOperation operacao)
            => operacao == NfseOperation.Send ? EstadoApi.FilaNfseNacional : EstadoApi.FilaCancelamentoNfseNacional;

        private string ArquivoNotaNfse(int empresaID, long id, NfseOperation operacao)
            => Path.Combine(Estado.PastaFila(empresaID, FilaNfse(operacao)), id.ToString(CultureInfo.InvariantCulture) + ".json");

        private static NfseDocument LerNotaNfse(string arquivo)
            => JsonSerializer.Deserialize<NfseDocument>(File.ReadAllText(arquivo), Entrada) ?? throw new InvalidDataException("Nota NFS-e vazia: " + arquivo);

        /// <summary>Writes fields into a note's file (the note as the server keeps it), replacing any of the same name.</summary>
        private static void GravarCamposNotaNfse(string arquivo, params (string Nome, JsonNode Valor)[] campos)
        {
            var nota = JsonNode.Parse(File.ReadAllText(arquivo)).AsObject();
            foreach (var (nome, valor) in campos)
            {
                foreach (var existente in nota.Select(item => item.Key).Where(chave => chave.Equals(nome, StringComparison.OrdinalIgnoreCase)).ToList())
                    nota.Remove(existente);
                nota[nome] = valor;
            }

            File.WriteAllText(arquivo, nota.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>Claims a queued note for the operation; no work (null) when it is not queued or another claim is live.</summary>
        private Resposta ReservarNfse(Pedido pedido)
        {
            var request = JsonSerializer.Deserialize<NfseEmissorClaimRequest>(pedido.Corpo, Entrada);
            string arquivo = ArquivoNotaNfse(pedido.EmpresaID, request.NoteId, request.Operation);
            if (!File.Exists(arquivo)) return Ok<NfseEmissorWork>(null);

            NotaNfseApi nota;
            lock (_notasNfse)
            {
                string id = pedido.EmpresaID + "/" + request.NoteId;
                if (!_notasNfse.TryGetValue(id, out nota))
                    _notasNfse[id] = nota = new NotaNfseApi { EmpresaID = pedido.EmpresaID, ID = request.NoteId };
            }

            lock (nota)
            {
                var agora = DateTime.UtcNow;
                if (nota.Reserva != null && agora - nota.Reserva.StartedAtUtc < ReservaNfse) return Ok<NfseEmissorWork>(null);
                if (nota.Reserva != null && agora <= nota.Reserva.StartedAtUtc) agora = nota.Reserva.StartedAtUtc.AddMilliseconds(1);
                nota.Reserva = new NfseClaim(request.NoteId, agora, request.Operation);
                nota.XmlPreparado = null;

                var documento = LerNotaNfse(arquivo);
                var envio = nota.Tentativas.LastOrDefault(item => item.Ativa && item.Operacao == NfseOperation.Send);
                var cancelamento = nota.Tentativas.LastOrDefault(item => item.Ativa && item.Operacao == NfseOperation.Cancel);
                return Ok(new NfseEmissorWork(
                    nota.Reserva,
                    NfseEmissorDocument.FromDocument(documento),
                    envio == null ? null : new NfseAttempt(envio.ID, envio.XmlAssinado, envio.RequestJson, envio.Hash, envio.Situacao, envio.RespostaBruta, envio.Chave),
                    cancelamento == null ? null : new NfseCancellationAttempt(cancelamento.ID, cancelamento.XmlAssinado, cancelamento.RequestJson,
                        "PRE" + documento.AuthorizedKey + "101101", cancelamento.Hash, cancelamento.Situacao, cancelamento.RespostaBruta)));
            }
        }

        /// <summary>Runs a route for the note the request's claim names, only while that claim is the note's live claim; records the report.</summary>
        private Resposta ComReservaNfse<T>(Pedido pedido, Func<NotaNfseApi, T, Resposta> rota) where T : NfseEmissorRequest
        {
            Registrar(pedido);
            var request = JsonSerializer.Deserialize<T>(pedido.Corpo, Entrada);
            var nota = request?.Claim == null ? null : NotaNfse(pedido.EmpresaID, request.Claim.NoteId);
            if (nota == null) return Erro(409, "A reserva da NFS-e Nacional não está mais disponível.", "NFSE_RESERVA_INDISPONIVEL");
            lock (nota)
            {
                if (nota.Reserva != request.Claim || DateTime.UtcNow - nota.Reserva.StartedAtUtc >= ReservaNfse)
                    return Erro(409, "A reserva da NFS-e Nacional não está mais disponível.", "NFSE_RESERVA_INDISPONIVEL");
                return rota(nota, request);
            }
        }

        /// <summary>
        /// The DPS (number reserved first, when the note has none) or the cancel request of the
        /// issued note, unsigned, as 005's builder writes them.
        /// </summary>
        private NfseEmissorXml PrepararNfse(int empresaID, NotaNfseApi nota, NfseOperation operacao)
        {
            string arquivo = ArquivoNotaNfse(empresaID, nota.ID, operacao);
            var documento = LerNotaNfse(arquivo);
            var construtor = new NfseDpsBuilder();
            if (operacao == NfseOperation.Cancel)
            {
                nota.XmlPreparado = construtor.BuildCancellation(documento, "PRE" + documento.AuthorizedKey + "101101");
                return new NfseEmissorXml(nota.XmlPreparado, documento.Number, documento.IdDps);
            }

            if (!documento.Number.HasValue || string.IsNullOrWhiteSpace(documento.IdDps))
            {
                lock (_notasNfse)
                {
                    // The company's next number for the issuer and series, over its notes queued and settled.
                    string pasta = Estado.PastaFila(empresaID, EstadoApi.FilaNfseNacional);
                    long numero = 1 + Directory.GetFiles(pasta, "*.json").Concat(Directory.Exists(Path.Combine(pasta, "processados"))
                            ? Directory.GetFiles(Path.Combine(pasta, "processados"), "*.json") : Array.Empty<string>())
                        .Select(LerNotaNfse)
                        .Where(item => item.IssuerDocument == documento.IssuerDocument && item.Series == documento.Series)
                        .Select(item => item.Number ?? 0)
                        .DefaultIfEmpty(0)
                        .Max();
                    documento.Number = numero;
                    documento.IdDps = "DPS" + documento.IssuingCityCode + (documento.IssuerDocument.Length == 11 ? "1" : "2") + documento.IssuerDocument.PadLeft(14, '0')
                                      + documento.Series.PadLeft(5, '0') + numero.ToString("D15", CultureInfo.InvariantCulture);
                    GravarCamposNotaNfse(arquivo, ("Number", JsonValue.Create(numero)), ("IdDps", JsonValue.Create(documento.IdDps)));
                }
            }

            nota.XmlPreparado = construtor.Build(documento);
            return new NfseEmissorXml(nota.XmlPreparado, documento.Number, documento.IdDps);
        }

        /// <summary>
        /// The note's signed DPS or cancel request, kept with the request body a resend carries; one
        /// active attempt per note and operation. A cancellation SEFIN already holds comes with the
        /// answer that proves it.
        /// </summary>
        private TentativaNfseApi GerarTentativaNfse(NotaNfseApi nota, NfseEmissorAttemptRequest request, NfseOperation operacao)
        {
            var ativa = nota.Tentativas.LastOrDefault(item => item.Ativa && item.Operacao == operacao);
            if (ativa != null) return ativa;
            bool recuperada = request.RecoveryResponse != null;
            if (!recuperada && (nota.XmlPreparado == null || !NfseCorrelation.MatchesPreparedXml(nota.XmlPreparado, request.SignedXml, operacao)))
                return null;

            var tentativa = new TentativaNfseApi
            {
                ID = Interlocked.Increment(ref _ultimaTentativaNfseID),
                Operacao = operacao,
                XmlAssinado = request.SignedXml,
                RequestJson = operacao == NfseOperation.Send
                    ? JsonSerializer.Serialize(new { dpsXmlGZipB64 = NfsePayloadCodec.CompressBase64(request.SignedXml) })
                    : JsonSerializer.Serialize(new { pedRegEventoXmlGZipB64 = NfsePayloadCodec.CompressBase64(request.SignedXml) }),
                Hash = NfsePayloadCodec.Sha256(request.SignedXml),
                Situacao = recuperada ? "Recuperada" : "Preparada",
                Ativa = true,
                HttpStatus = request.RecoveryHttpStatus,
                RespostaBruta = request.RecoveryResponse
            };
            nota.Tentativas.Add(tentativa);
            return tentativa;
        }

        /// <summary>
        /// Settles the note with SEFIN's answer to its attempt: the issued NFS-e must answer the
        /// note's signed DPS (005's correlation), the event must cancel the note's key.
        /// </summary>
        private Resposta FinalizarNfse(int empresaID, NotaNfseApi nota, NfseEmissorFinalizeRequest request)
        {
            var operacao = request.Claim.Operation;
            var tentativa = nota.Tentativas.FirstOrDefault(item => item.ID == request.AttemptId && item.Operacao == operacao);
            if (tentativa == null) return Erro(200, "Tentativa da NFS-e Nacional não encontrada.");
            string arquivo = ArquivoNotaNfse(empresaID, nota.ID, operacao);
            var documento = LerNotaNfse(arquivo);
            var status = (HttpStatusCode)(request.HttpStatus ?? 200);

            if (operacao == NfseOperation.Send)
            {
                var resultado = NfseResponseParser.Parse(status, request.RawResponse ?? string.Empty);
                var registrada = new NfseAttempt(tentativa.ID, tentativa.XmlAssinado, tentativa.RequestJson, tentativa.Hash, tentativa.Situacao, tentativa.RespostaBruta, tentativa.Chave);
                if (!NfseCorrelation.MatchesAuthorizedDps(documento, registrada, resultado))
                    return Erro(200, "A NFS-e informada não corresponde à DPS da tentativa.");
                tentativa.Situacao = "Autorizada";
                tentativa.Ativa = false;
                tentativa.Chave = resultado.Key;
                tentativa.HttpStatus = request.HttpStatus;
                tentativa.RespostaBruta = request.RawResponse;
                File.WriteAllText(Path.Combine(Estado.PastaRecebidos(empresaID, "autorizados-NFSeNacional"), resultado.Key + "-nfse.xml"), resultado.FinalXml);
                GravarCamposNotaNfse(arquivo, ("AuthorizedKey", JsonValue.Create(resultado.Key)), ("AuthorizedNumber", JsonValue.Create(resultado.Number)));
            }
            else
            {
                var resultado = NfseCancellationConfirmation.Parse(status, request.RawResponse ?? string.Empty, documento.AuthorizedKey ?? string.Empty);
                if (!NfseCancellationConfirmation.Matches(resultado, documento.AuthorizedKey ?? string.Empty))
                    return Erro(200, "O evento informado não cancela a NFS-e da nota.");
                tentativa.Situacao = "Cancelado";
                tentativa.Ativa = false;
                tentativa.HttpStatus = request.HttpStatus;
                tentativa.RespostaBruta = request.RawResponse;
                File.WriteAllText(Path.Combine(Estado.PastaRecebidos(empresaID, "cancelamentos-NFSeNacional"), documento.AuthorizedKey + "-cancelamento.xml"), resultado.FinalXml);
            }

            Estado.ConcluirItemFila(empresaID, FilaNfse(operacao), nota.ID);
            nota.Reserva = null;
            return Ok(true);
        }
    }
}
