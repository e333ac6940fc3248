// Stand-in for the web system's API (the desktop emitter's server): an HttpListener on 127.0.0.1
// answering the routes 009's WebServiceNFeClient calls, in its envelope ApiResponse<T>
// {success,data,error,errorCode,technicalError} (camelCase, as the web system writes it). Log-in and
// company choice open a session whose bearer goes out in the X-SyncNFe-Session header; every other
// route needs that bearer (401 otherwise) and, when the body carries a Key, a key of the session's
// company. Every call is written to <dados>/EmissorApi.log and the console.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml;
using Emissor.Core.Models;

namespace EmissorApi
{
    public sealed partial class ServidorEmissorApi : IDisposable
    {
        public const string CabecalhoSessao = "X-SyncNFe-Session";

        private static readonly JsonSerializerOptions Entrada = new() { PropertyNameCaseInsensitive = true };
        private static readonly JsonSerializerOptions Saida = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        private readonly Configuracao _configuracao;
        private readonly ChaveApi _chave;
        private readonly HttpListener _listener = new();
        private readonly Dictionary<string, Func<Pedido, Resposta>> _rotas = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _syncLog = new();

        public ServidorEmissorApi(Configuracao configuracao)
        {
            _configuracao = configuracao;
            _chave = new ChaveApi(configuracao.Sistema, configuracao.Password);
            Estado = new EstadoApi(configuracao);
            Endereco = $"http://127.0.0.1:{configuracao.Porta}/";
            _listener.Prefixes.Add(Endereco);
            RegistrarRotas();
        }

        public string Endereco { get; }

        public EstadoApi Estado { get; }

        public void Iniciar()
        {
            _listener.Start();
            Task.Run(AceitarAsync);
        }

        public void Dispose()
        {
            try { _listener.Stop(); } catch (ObjectDisposedException) { }
            _listener.Close();
        }

        private async Task AceitarAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }

                _ = Task.Run(() => Atender(contexto));
            }
        }

        private sealed class Pedido
        {
            public string Rota = string.Empty;
            public string Corpo = string.Empty;
            public SessaoApi Sessao;
            public string[] CamposChave = Array.Empty<string>();
            public int EmpresaID => Sessao?.Empresa?.EmpresaID ?? 0;
        }

        private sealed class Resposta
        {
            public int Status = 200;
            public object Corpo;
            public string Sessao;
        }

        private static Resposta Ok<T>(T data, string sessao = null)
            => new() { Corpo = new ApiResponse<T> { Success = true, Data = data }, Sessao = sessao };

        private static Resposta Erro(int status, string mensagem, string codigo = "")
            => new() { Status = status, Corpo = new ApiResponse<object> { Success = false, Error = mensagem, ErrorCode = codigo ?? string.Empty } };

        private T Ler<T>(Pedido pedido) where T : new()
            => string.IsNullOrWhiteSpace(pedido.Corpo) ? new T() : JsonSerializer.Deserialize<T>(pedido.Corpo, Entrada) ?? new T();

        private void Atender(HttpListenerContext contexto)
        {
            var pedido = new Pedido { Rota = contexto.Request.Url.AbsolutePath.Trim('/') };
            Resposta resposta;
            try
            {
                using (var leitor = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
                    pedido.Corpo = leitor.ReadToEnd();
                resposta = Despachar(contexto.Request, pedido);
            }
            catch (JsonException ex)
            {
                resposta = Erro(400, "Corpo JSON inválido: " + ex.Message);
            }
            catch (Exception ex)
            {
                resposta = Erro(500, ex.GetBaseException().Message);
            }

            Log($"{contexto.Request.HttpMethod} {pedido.Rota} -> {resposta.Status}" +
                (pedido.EmpresaID > 0 ? $" (EmpresaID {pedido.EmpresaID})" : string.Empty));
            try
            {
                contexto.Response.StatusCode = resposta.Status;
                if (resposta.Sessao != null) contexto.Response.Headers[CabecalhoSessao] = resposta.Sessao;
                byte[] corpo = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(resposta.Corpo, resposta.Corpo?.GetType() ?? typeof(object), Saida));
                contexto.Response.ContentType = "application/json; charset=utf-8";
                contexto.Response.ContentLength64 = corpo.Length;
                contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                contexto.Response.Close();
            }
            catch (Exception)
            {
                // The emitter may have gone (time-out); nothing to answer then.
            }

        }

        private Resposta Despachar(HttpListenerRequest request, Pedido pedido)
        {
            if (request.HttpMethod == "GET" && pedido.Rota.Equals("api/health", StringComparison.OrdinalIgnoreCase))
                return Ok("ok");
            if (request.HttpMethod != "POST" || !_rotas.TryGetValue(pedido.Rota, out var rota))
                return Erro(404, $"Rota não atendida: {request.HttpMethod} {pedido.Rota}.");

            if (pedido.Rota.StartsWith("api/Auth/emissor/", StringComparison.OrdinalIgnoreCase))
                return rota(pedido);

            string autorizacao = request.Headers["Authorization"] ?? string.Empty;
            string bearer = autorizacao.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? autorizacao.Substring(7) : null;
            pedido.Sessao = Estado.Sessao(bearer);
            if (pedido.Sessao == null)
                return Erro(401, "Sessão do Emissor expirada ou inválida. Faça login novamente.");

            // A body that carries the company key must carry one written with the shared secret
            // for the session's company (its first field is the EmpresaID).
            if (TryLerChave(pedido.Corpo, out string chave))
            {
                pedido.CamposChave = _chave.Ler(chave);
                if (pedido.CamposChave == null || pedido.CamposChave.Length == 0 || pedido.CamposChave[0] != pedido.EmpresaID.ToString())
                    return Erro(403, "Chave de acesso da empresa inválida.");
            }

            return rota(pedido);
        }

        private static bool TryLerChave(string corpo, out string chave)
        {
            chave = null;
            if (string.IsNullOrWhiteSpace(corpo)) return false;
            using var documento = JsonDocument.Parse(corpo);
            if (documento.RootElement.ValueKind != JsonValueKind.Object) return false;
            foreach (var propriedade in documento.RootElement.EnumerateObject())
            {
                if (propriedade.Name.Equals("Key", StringComparison.OrdinalIgnoreCase) && propriedade.Value.ValueKind == JsonValueKind.String)
                {
                    chave = propriedade.Value.GetString();
                    return true;
                }
            }

            return false;
        }

        private void Log(string linha)
        {
            string texto = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {linha}";
            lock (_syncLog)
            {
                Console.WriteLine(texto);
                File.AppendAllText(Path.Combine(_configuracao.PastaDados, "EmissorApi.log"), texto + Environment.NewLine);
            }
        }

        private void RegistrarRotas()
        {
            _rotas["api/Auth/emissor/login"] = Login;
            _rotas["api/Auth/emissor/selecionar-empresa"] = SelecionarEmpresa;
            _rotas["api/Auth/resume"] = pedido => Ok(Identidade(pedido.Sessao.Usuario, pedido.Sessao.Empresa));
            _rotas["api/FilaFiscal/certificado-a1"] = pedido => Ok(new CertificadoA1StatusDto { Configurado = pedido.Sessao.Empresa.CertificadoA1 });

            // Queues: what waits under fila/<EmpresaID>/.
            _rotas["api/NFe/xml"] = pedido => Ok(XmlsFila(pedido.EmpresaID, EstadoApi.FilaNFe));
            _rotas["api/NFCom/xml"] = pedido => Ok(XmlsFila(pedido.EmpresaID, EstadoApi.FilaNFCom));
            _rotas["api/NFe/cancelamento"] = pedido => Ok(JsonFila<NFeCacheDto>(pedido.EmpresaID, EstadoApi.FilaCancelamentoNFe));
            _rotas["api/NFe/inutilizar/lista"] = pedido => Ok(JsonFila<NFeCacheDto>(pedido.EmpresaID, EstadoApi.FilaInutilizacaoNFe));
            _rotas["api/NFe/carta-correcao/lista"] = pedido => Ok(JsonFila<NFeCacheDto>(pedido.EmpresaID, EstadoApi.FilaCartaCorrecaoNFe));
            _rotas["api/NFCom/cancelamento"] = pedido => Ok(JsonFila<NFComCacheDto>(pedido.EmpresaID, EstadoApi.FilaCancelamentoNFCom));
            _rotas["api/NFSeNacional/xml"] = pedido => Ok(Estado.IdsFila(pedido.EmpresaID, EstadoApi.FilaNfseNacional));
            _rotas["api/NFSeNacional/cancelamento"] = pedido => Ok(Estado.IdsFila(pedido.EmpresaID, EstadoApi.FilaCancelamentoNfseNacional));

            foreach (var tipo in new[] { "NFe", "NFCom" })
            {
                string fila = tipo == "NFe" ? EstadoApi.FilaNFe : EstadoApi.FilaNFCom;

                // Pipe records of the older routes: EmpresaID|enviada|comErro|NotaFiscalID|now ...
                _rotas[$"api/{tipo}/enviada-com-erro"] = pedido =>
                {
                    Registrar(pedido);
                    if (Campo(pedido, 2) == "true") Estado.ConcluirItemFila(pedido.EmpresaID, fila, CampoLong(pedido, 3));
                    return Ok(true);
                };
                _rotas[$"api/{tipo}/insert-erro"] = pedido => { Registrar(pedido); return Ok(true); };
                _rotas[$"api/{tipo}/erro-preparacao"] = pedido =>
                {
                    Registrar(pedido);
                    Estado.ConcluirItemFila(pedido.EmpresaID, fila, Ler<ErroPreparacaoFiscalRequest>(pedido).NotaFiscalID);
                    return Ok(true);
                };
                _rotas[$"api/{tipo}/falha-transmissao"] = pedido => { Registrar(pedido); return Ok(true); };

                _rotas[$"api/{tipo}/tentativa/ativa"] = pedido => Ok<TentativaEnvioDto>(BuscarTentativas(pedido, tipo).LastOrDefault(item => item.Ativa));
                _rotas[$"api/{tipo}/tentativa/by-chave"] = pedido =>
                {
                    string chave = LerTentativa(pedido, tipo).Chave;
                    return Ok<TentativaEnvioDto>(BuscarTentativas(pedido, tipo).LastOrDefault(item => item.Chave == chave));
                };
                _rotas[$"api/{tipo}/tentativa/historicas"] = pedido => Ok(BuscarTentativas(pedido, tipo).Where(item => !item.Ativa).Cast<TentativaEnvioDto>().ToList());
                _rotas[$"api/{tipo}/tentativa/xml-assinado"] = pedido =>
                {
                    var tentativa = Estado.Tentativa(LerTentativa(pedido, tipo).TentativaEnvioID);
                    return Ok(tentativa == null || tentativa.Tipo != tipo || tentativa.EmpresaID != pedido.EmpresaID || tentativa.Status != "Autorizada"
                        ? string.Empty
                        : XmlAssinadoGuardado(pedido.EmpresaID, tipo, tentativa.Chave, out _));
                };
                _rotas[$"api/{tipo}/tentativa/gerada"] = pedido =>
                {
                    Registrar(pedido);
                    var request = LerTentativa(pedido, tipo);
                    return Ok<TentativaEnvioDto>(Estado.RegistrarTentativa(new TentativaApi
                    {
                        Tipo = tipo,
                        EmpresaID = pedido.EmpresaID,
                        NotaFiscalID = request.NotaFiscalID,
                        TipoAmbiente = request.TipoAmbiente,
                        Modelo = request.Modelo,
                        Serie = request.Serie,
                        NumeroNF = request.NumeroNF,
                        Chave = request.Chave,
                        DigestValue = request.DigestValue,
                        NumeroLote = request.NumeroLote,
                        ArquivoXml = request.ArquivoXml,
                        CaminhoXmlRelativo = request.CaminhoXmlRelativo,
                        Origem = request.Origem,
                        IdentificadorOrigem = request.IdentificadorOrigem
                    }));
                };
                _rotas[$"api/{tipo}/tentativa/transmitida"] = pedido => MudarTentativa(pedido, tipo, (tentativa, dados) =>
                {
                    tentativa.Status = "Transmitida";
                    tentativa.DataTransmissao = tentativa.DataUltimaTentativa = DateTime.Now;
                    if (!string.IsNullOrWhiteSpace(dados.NumeroLote)) tentativa.NumeroLote = dados.NumeroLote;
                });
                _rotas[$"api/{tipo}/tentativa/erro-manual"] = pedido => MudarTentativa(pedido, tipo, (tentativa, dados) =>
                {
                    tentativa.Status = "ErroManual";
                    tentativa.Ativa = false;
                    tentativa.Motivo = dados.Motivo;
                    tentativa.StatusProtocolo = dados.StatusProtocolo;
                    Estado.ConcluirItemFila(pedido.EmpresaID, fila, tentativa.NotaFiscalID);
                });
                _rotas[$"api/{tipo}/tentativa/finalizar"] = pedido => MudarTentativa(pedido, tipo, (tentativa, dados) =>
                {
                    tentativa.Status = "Finalizada";
                    tentativa.Ativa = false;
                    tentativa.DataFinalizacao = DateTime.Now;
                });
                _rotas[$"api/{tipo}/recuperacao/evidencias-protocolo"] = pedido => Ok(EvidenciasProtocolo(pedido, tipo));
                _rotas[$"api/{tipo}/autorizacao/finalizar"] = pedido => FinalizarAutorizacao(pedido, tipo, fila);
                _rotas[$"api/{tipo}/autorizacao/falha-finalizacao"] = pedido => FalhaFinalizacao(pedido, tipo);

                // XML upload: get-xml names the files fila/<EmpresaID>/xml-<tipo>.txt asks for and
                // that did not arrive yet; set-xml keeps each file under recebidos/<EmpresaID>/xml-<tipo>/.
                _rotas[$"api/{tipo}/get-xml"] = pedido => Ok(XmlsPedidos(pedido.EmpresaID, tipo));
                _rotas[$"api/{tipo}/set-xml"] = pedido =>
                {
                    var upload = Ler<XmlUploadRequest>(pedido);
                    string nome = Path.GetFileName(upload.FileName ?? string.Empty);
                    if (string.IsNullOrWhiteSpace(nome)) return Erro(400, "Arquivo XML sem nome.");
                    File.WriteAllText(Path.Combine(Estado.PastaRecebidos(pedido.EmpresaID, "xml-" + tipo), nome), upload.XmlContent ?? string.Empty);
                    Estado.Registrar(pedido.Rota, pedido.EmpresaID, nome, pedido.CamposChave);
                    return Ok(true);
                };
            }

            _rotas["api/NFe/update-em-transmissao"] = pedido => { Registrar(pedido); return Ok(true); };
            // EmpresaID|NotaFiscalID|protocolo|status|motivo|data|cancelada|retorno|now, with the event XML.
            _rotas["api/NFe/cancelar"] = pedido => ConcluirPorCampo(pedido, EstadoApi.FilaCancelamentoNFe);
            _rotas["api/NFCom/cancelar"] = pedido => ConcluirPorCampo(pedido, EstadoApi.FilaCancelamentoNFCom);
            // EmpresaID|IDInutilizacao|sucesso|... and EmpresaID|IDCartaCorrecao|sucesso|...
            _rotas["api/NFe/inutilizar"] = pedido => ConcluirPorCampo(pedido, EstadoApi.FilaInutilizacaoNFe);
            _rotas["api/NFe/carta-correcao"] = pedido => ConcluirPorCampo(pedido, EstadoApi.FilaCartaCorrecaoNFe);
            RegistrarRotasNfse();
        }

        private Resposta Login(Pedido pedido)
        {
            // The log-in key is the e-mail and the password as a pipe record, written with the shared secret.
            var campos = _chave.Ler(Ler<KeyRequest>(pedido).Key);
            string email = campos?.Length >= 2 ? campos[0].Trim() : string.Empty;
            string senha = campos?.Length >= 2 ? campos[1] : null;
            var usuario = Estado.Usuarios().FirstOrDefault(item => item.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
            if (usuario == null || senha == null || !string.Equals(usuario.Senha, senha, StringComparison.Ordinal))
                return Erro(401, "Usuário ou senha inválidos.");
            if (usuario.Empresas.Count == 0)
                return Erro(401, "O usuário não tem empresa com acesso ao Emissor.");

            if (usuario.Empresas.Count == 1)
            {
                var sessao = Estado.AbrirSessao(usuario, usuario.Empresas[0]);
                return Ok(new EmissorLoginStartResponse { RequerSelecaoEmpresa = false, Identidade = Identidade(usuario, sessao.Empresa) }, sessao.Token);
            }

            return Ok(new EmissorLoginStartResponse
            {
                RequerSelecaoEmpresa = true,
                Empresas = usuario.Empresas.Select(empresa => new EmissorEmpresaLoginOptionDto
                {
                    EmpresaID = empresa.EmpresaID,
                    NomeFantasia = empresa.NomeFantasia,
                    RazaoSocial = empresa.RazaoSocial,
                    Cnpj = empresa.Cnpj,
                    TokenSelecao = Estado.CriarTokenSelecao(usuario, empresa)
                }).ToList()
            });
        }

        private Resposta SelecionarEmpresa(Pedido pedido)
        {
            if (!Estado.ConsumirTokenSelecao(Ler<EmissorSelecionarEmpresaRequest>(pedido).TokenSelecao, out var usuario, out var empresa))
                return Erro(401, "A escolha da empresa expirou. Faça login novamente.");
            var sessao = Estado.AbrirSessao(usuario, empresa);
            return Ok(Identidade(usuario, empresa), sessao.Token);
        }

        private static EmissorIdentityDto Identidade(UsuarioApi usuario, EmpresaApi empresa) => new()
        {
            EmpresaID = empresa.EmpresaID,
            UsuarioID = usuario.UsuarioID,
            RazaoSocial = empresa.RazaoSocial,
            NomeFantasia = empresa.NomeFantasia,
            Cnpj = empresa.Cnpj,
            Usuario = string.IsNullOrWhiteSpace(usuario.Nome) ? usuario.Email : usuario.Nome
        };

        private string[] XmlsFila(int empresaID, string fila)
            => Estado.ItensFila(empresaID, fila, "*.xml").Select(File.ReadAllText).ToArray();

        private List<T> JsonFila<T>(int empresaID, string fila)
            => Estado.ItensFila(empresaID, fila, "*.json").Select(arquivo => JsonSerializer.Deserialize<T>(File.ReadAllText(arquivo), Entrada)).ToList();

        private string[] XmlsPedidos(int empresaID, string tipo)
        {
            string lista = Path.Combine(Path.GetDirectoryName(Estado.PastaFila(empresaID, tipo)), $"xml-{tipo}.txt");
            if (!File.Exists(lista)) return Array.Empty<string>();
            string recebidos = Estado.PastaRecebidos(empresaID, "xml-" + tipo);
            return File.ReadAllLines(lista)
                .Select(linha => linha.Trim())
                .Where(nome => nome.Length > 0 && !File.Exists(Path.Combine(recebidos, Path.GetFileName(nome))))
                .ToArray();
        }

        private void Registrar(Pedido pedido) => Estado.Registrar(pedido.Rota, pedido.EmpresaID, pedido.Corpo, pedido.CamposChave);

        private static string Campo(Pedido pedido, int indice)
            => pedido.CamposChave.Length > indice ? pedido.CamposChave[indice].Trim().ToLowerInvariant() : string.Empty;

        private static long CampoLong(Pedido pedido, int indice) => long.TryParse(Campo(pedido, indice), out var valor) ? valor : 0;

        /// <summary>Cancel, voiding and CC-e reports: the record's second field names the queue item they settle.</summary>
        private Resposta ConcluirPorCampo(Pedido pedido, string fila)
        {
            Registrar(pedido);
            Estado.ConcluirItemFila(pedido.EmpresaID, fila, CampoLong(pedido, 1));
            return Ok(true);
        }

        /// <summary>The tentativa routes' body (the NF-e and NFCom requests have the same fields; NFCom's model is 62).</summary>
        private TentativaEnvioNFeRequest LerTentativa(Pedido pedido, string tipo)
        {
            var request = Ler<TentativaEnvioNFeRequest>(pedido);
            if (tipo == "NFCom" && request.Modelo <= 0) request.Modelo = 62;
            request.Chave ??= string.Empty;
            return request;
        }

        /// <summary>The note's attempts in the request's environment and model, oldest first.</summary>
        private List<TentativaApi> BuscarTentativas(Pedido pedido, string tipo)
        {
            var filtro = LerTentativa(pedido, tipo);
            return Estado.Tentativas(tipo, pedido.EmpresaID, filtro.NotaFiscalID)
                .Where(item => item.TipoAmbiente == filtro.TipoAmbiente && (filtro.Modelo <= 0 || item.Modelo == filtro.Modelo))
                .ToList();
        }

        private Resposta MudarTentativa(Pedido pedido, string tipo, Action<TentativaApi, TentativaEnvioNFeRequest> mudar)
        {
            Registrar(pedido);
            var dados = LerTentativa(pedido, tipo);
            var tentativa = Estado.Tentativa(dados.TentativaEnvioID);
            if (tentativa == null || tentativa.Tipo != tipo || tentativa.EmpresaID != pedido.EmpresaID)
                return Ok(false);
            lock (tentativa) mudar(tentativa, dados);
            return Ok(true);
        }

        /// <summary>
        /// Takes the authorized document (nfeProc/nfcomProc) for the attempt it names, keeps it under
        /// recebidos/&lt;EmpresaID&gt;/autorizados-&lt;tipo&gt;/ and settles the note; a second finalization
        /// of the same attempt is answered as idempotent.
        /// </summary>
        private Resposta FinalizarAutorizacao(Pedido pedido, string tipo, string fila)
        {
            Registrar(pedido);
            var request = Ler<AutorizacaoFinalizarRequest>(pedido);
            var tentativa = Estado.Tentativa(request.TentativaEnvioID);
            if (tentativa == null || tentativa.Tipo != tipo || tentativa.EmpresaID != pedido.EmpresaID || tentativa.NotaFiscalID != request.NotaFiscalID)
                return Erro(200, "Tentativa de envio não encontrada para a nota informada.");
            if (string.IsNullOrWhiteSpace(request.XmlProcessado))
                return Erro(200, "XML processado não informado.");

            string nomeArquivo = $"{request.Chave}-proc{tipo}.xml";
            string caminho = Path.Combine(Estado.PastaRecebidos(pedido.EmpresaID, "autorizados-" + tipo), nomeArquivo);
            bool idempotente;
            lock (tentativa)
            {
                idempotente = tentativa.Status == "Autorizada";
                tentativa.Status = "Autorizada";
                tentativa.Ativa = false;
                tentativa.DataFinalizacao ??= DateTime.Now;
                tentativa.NumeroProtocolo = request.NumeroProtocolo;
                tentativa.StatusProtocolo = request.StatusProtocolo;
            }

            File.WriteAllText(caminho, request.XmlProcessado);
            Estado.ConcluirItemFila(pedido.EmpresaID, fila, request.NotaFiscalID);
            return Ok(new AutorizacaoFinalizadaDto
            {
                FiscalFinalizado = true,
                OperacaoIdempotente = idempotente,
                XmlProcessadoSalvo = true,
                TentativaEnvioID = tentativa.ID,
                CaminhoXmlRelativo = Path.Combine("autorizados-" + tipo, nomeArquivo),
                EmailStatus = string.Empty
            });
        }

        /// <summary>
        /// The signed document (NFe/NFCom) of an authorized key out of the nfeProc/nfcomProc kept
        /// when the authorization was finalized, and that file's relative path; empty when the API
        /// holds none (it keeps no signed XML before finalization).
        /// </summary>
        private string XmlAssinadoGuardado(int empresaID, string tipo, string chave, out string caminhoRelativo)
        {
            caminhoRelativo = string.Empty;
            string nome = $"{Path.GetFileName(chave ?? string.Empty)}-proc{tipo}.xml";
            string caminho = Path.Combine(Estado.PastaRecebidos(empresaID, "autorizados-" + tipo), nome);
            if (string.IsNullOrWhiteSpace(chave) || !File.Exists(caminho)) return string.Empty;

            var proc = new XmlDocument { PreserveWhitespace = true };
            proc.Load(caminho);
            caminhoRelativo = Path.Combine("autorizados-" + tipo, nome);
            return proc.DocumentElement?.ChildNodes.OfType<XmlElement>().FirstOrDefault(item => item.LocalName == tipo)?.OuterXml ?? string.Empty;
        }

        /// <summary>
        /// Protocol evidence the API holds for a note: the signed document of its attempt (in the
        /// request's environment) finalized with the protocol asked for.
        /// </summary>
        private RecuperacaoProtocoloResultadoDto EvidenciasProtocolo(Pedido pedido, string tipo)
        {
            var request = Ler<RecuperacaoProtocoloRequest>(pedido);
            var resultado = new RecuperacaoProtocoloResultadoDto();
            foreach (var tentativa in Estado.Tentativas(tipo, pedido.EmpresaID, request.NotaFiscalID)
                .Where(item => item.TipoAmbiente == request.TipoAmbiente && item.Status == "Autorizada"))
            {
                string xml = XmlAssinadoGuardado(pedido.EmpresaID, tipo, tentativa.Chave, out string caminho);
                if (xml.Length == 0) continue;
                resultado.ArquivosInspecionados++;
                if ((tentativa.NumeroProtocolo ?? string.Empty).Trim() != (request.NumeroProtocolo ?? string.Empty).Trim()) continue;
                resultado.Candidatos.Add(new RecuperacaoProtocoloCandidatoDto
                {
                    TentativaEnvioID = tentativa.ID,
                    Chave = tentativa.Chave,
                    XmlAssinado = xml,
                    DigestValue = tentativa.DigestValue ?? string.Empty,
                    NumeroLote = tentativa.NumeroLote ?? string.Empty,
                    OrigemRelativa = caminho,
                    ProtocoloOrigemRelativa = caminho
                });
            }

            return resultado;
        }

        private Resposta FalhaFinalizacao(Pedido pedido, string tipo)
        {
            Registrar(pedido);
            var request = Ler<AutorizacaoFalhaFinalizacaoRequest>(pedido);
            var tentativa = Estado.Tentativa(request.TentativaEnvioID);
            if (tentativa == null || tentativa.Tipo != tipo || tentativa.EmpresaID != pedido.EmpresaID)
                return Erro(200, "Tentativa de envio não encontrada.");
            bool jaFinalizada;
            lock (tentativa)
            {
                jaFinalizada = tentativa.Status == "Autorizada";
                if (!jaFinalizada)
                {
                    tentativa.Status = "FalhaFinalizacao";
                    tentativa.Motivo = request.MotivoFalha;
                }
            }

            return Ok(new AutorizacaoFalhaFinalizacaoDto
            {
                TentativaEnvioID = tentativa.ID,
                AutorizacaoJaFinalizada = jaFinalizada,
                FalhaRegistrada = !jaFinalizada
            });
        }
    }
}
