/*
 * Client for a fiscal web service that sends JSON POSTs for NFe, NFCom and national NFS-e queue
 * work, and also handles emissor login, resume and health checks. Every call except the health
 * check goes through PostAsync. PostAsync serializes the payload, adds the bearer session token,
 * applies a per-call timeout, picks up a renewed token from a response header, turns HTTP failures
 * into WebServiceApiException and deserializes the reply envelope. The session token and the
 * authenticated flag are shared by all calls and are updated through Interlocked and Volatile. A
 * login or resume must succeed first, or authenticated calls throw
 * EmissorSessionNotStartedException. Wrapper methods then check the returned data with
 * RequireData, RequireTrue or RequireFinalizacao.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Emissor.Core.Interfaces;
using Emissor.Core.Models;
using NFModeloServicoNacional_lib;

namespace Emissor.Infrastructure.Services
{
    /// <summary>
    /// One instance holds a single session for the base address of its HttpClient, and serves both
    /// the NFe/NFCom client contract and the NFS-e emissor contract.
    /// </summary>
    public class WebServiceNFeClient : IWebServiceNFeClient, INfseEmissorWebServiceClient
    {
        // Tolerância para Finalizar NFe* (gravação fiscal + Task.Delay(1s)).
        private const int DefaultNFComFinalizationTimeoutSeconds = 420;

        private readonly HttpClient _httpClient;
        /// <summary>
        /// Resolved once in the constructor and passed as requestTimeout by
        /// FinalizarAutorizacaoNFeAsync and FinalizarAutorizacaoNFComAsync.
        /// </summary>
        private readonly TimeSpan _nfComFinalizationTimeout;
        /// <summary>
        /// Optional. When null, tokens live only in memory, TryResumeStoredSessionAsync returns
        /// null and nothing is persisted or cleared.
        /// </summary>
        private readonly IEmissorSessionStore _sessionStore;
        /// <summary>
        /// Bearer token sent on authenticated calls. It is replaced whenever a response carries the
        /// session header. It can be null while _authenticated is 1 after a legacy login, and
        /// requests then go out without an Authorization header.
        /// </summary>
        private string _sessionToken;
        /// <summary>
        /// Flag that is 0 or 1, kept as an int so Volatile can read and write it. PostAsync refuses
        /// every non-anonymous call except the legacy login while it is 0.
        /// </summary>
        private int _authenticated;

        /// <summary>
        /// Response header read by PostAsync. When it holds a non-blank value, that value replaces
        /// the in-memory token and is saved to the store.
        /// </summary>
        private const string SessionHeaderName = "X-SyncNFe-Session";

        /// <summary>
        /// Settings and store are optional. The HttpClient is shared with the caller and its
        /// Timeout is changed here.
        /// </summary>
        public WebServiceNFeClient(HttpClient httpClient, SyncNFeSettings settings = null, IEmissorSessionStore sessionStore = null)
        {
            _httpClient = httpClient;
            _sessionStore = sessionStore;
            // HttpClient's own timeout would cancel every request at its default of 100 seconds,
            // which is below the 420-second finalization budget. Disabling it leaves the linked
            // CancellationTokenSource timers in PostAsync and IsApiReachableAsync as the only time
            // limits.
            _httpClient.Timeout = Timeout.InfiniteTimeSpan;
            // Examples: null settings or a null value give 420; a value of 0 or -5 also falls back
            // to 420 through the check below; 900 gives 900 seconds.
            int finalizationTimeoutSeconds = settings?.FinalizacaoNFComTimeoutSegundos ?? DefaultNFComFinalizationTimeoutSeconds;
            if (finalizationTimeoutSeconds <= 0)
            {
                finalizationTimeoutSeconds = DefaultNFComFinalizationTimeoutSeconds;
            }

            _nfComFinalizationTimeout = TimeSpan.FromSeconds(finalizationTimeoutSeconds);
        }

        /// <summary>
        /// Legacy login. A 401 reply is accepted as a failure instead of an exception, and both a
        /// refused login and a null Data return an empty string. On success PostAsync marks the
        /// client authenticated even when no session header came back.
        /// </summary>
        public async Task<string> GetUserAsync(string key)
        {
            var response = await PostAsync<ApiResponse<string>>(
                "api/Auth/login",
                new KeyRequest { Key = key },
                allowApiFailure: true,
                allowedFailureStatus: HttpStatusCode.Unauthorized);

            if (!response.Success)
            {
                return string.Empty;
            }

            return response.Data ?? string.Empty;
        }

        /// <summary>
        /// Anonymous first step of the emissor login. PostAsync stores a session token from the
        /// response header, and marks the client authenticated only when the envelope succeeds and
        /// that header is present. A 401 or a refused envelope throws InvalidOperationException
        /// with the server's trimmed error, or the fallback text when it is blank.
        /// </summary>
        public async Task<EmissorLoginStartResponse> StartEmissorLoginAsync(string key)
        {
            var response = await PostAsync<ApiResponse<EmissorLoginStartResponse>>(
                "api/Auth/emissor/login",
                new KeyRequest { Key = key },
                allowApiFailure: true,
                allowedFailureStatus: HttpStatusCode.Unauthorized,
                allowAnonymous: true,
                establishSessionOnSuccess: true);

            if (!response.Success)
            {
                throw new InvalidOperationException(NormalizeApiError(response.Error, "Não foi possível iniciar o login."));
            }

            return RequireData(response.Data, "api/Auth/emissor/login");
        }

        /// <summary>
        /// Second login step. A null tokenSelecao is sent as an empty string, and the result
        /// follows the same session and error rules as StartEmissorLoginAsync.
        /// </summary>
        public async Task<EmissorIdentityDto> SelectEmissorCompanyAsync(string tokenSelecao)
        {
            var response = await PostAsync<ApiResponse<EmissorIdentityDto>>(
                "api/Auth/emissor/selecionar-empresa",
                new EmissorSelecionarEmpresaRequest { TokenSelecao = tokenSelecao ?? string.Empty },
                allowApiFailure: true,
                allowedFailureStatus: HttpStatusCode.Unauthorized,
                allowAnonymous: true,
                establishSessionOnSuccess: true);

            if (!response.Success)
            {
                throw new InvalidOperationException(NormalizeApiError(response.Error, "Não foi possível concluir o login na empresa selecionada."));
            }

            return RequireData(response.Data, "api/Auth/emissor/selecionar-empresa");
        }

        /// <summary>
        /// Re-enters a session from a token obtained earlier. A blank token throws before any
        /// request is sent. On any failure the in-memory session is cleared and the exception is
        /// rethrown, but the store is left untouched here.
        /// </summary>
        public async Task<EmissorIdentityDto> ResumeSessionAsync(string sessionToken)
        {
            if (string.IsNullOrWhiteSpace(sessionToken))
            {
                throw new ArgumentException("A sessão do Emissor é obrigatória.", nameof(sessionToken));
            }

            // The flag must be set before the call, because api/Auth/resume is a non-anonymous
            // request and PostAsync would otherwise throw EmissorSessionNotStartedException.
            Interlocked.Exchange(ref _sessionToken, sessionToken.Trim());
            Volatile.Write(ref _authenticated, 1);
            try
            {
                var response = await PostAsync<ApiResponse<EmissorIdentityDto>>(
                    "api/Auth/resume",
                    new { },
                    allowAnonymous: false).ConfigureAwait(false);
                // A refused envelope already throws inside PostAsync. This line additionally
                // rejects a successful reply with null Data.
                return RequireData(response.Data, "api/Auth/resume");
            }
            catch
            {
                Interlocked.Exchange(ref _sessionToken, null);
                Volatile.Write(ref _authenticated, 0);
                throw;
            }
        }

        /// <summary>
        /// Returns null when there is no store or no saved token. When resume fails with 401 it
        /// clears the saved token and also returns null. Any other failure, such as a timeout,
        /// propagates and keeps the saved token for a later try.
        /// </summary>
        public async Task<EmissorIdentityDto> TryResumeStoredSessionAsync()
        {
            // With a null store the null-conditional call skips GetApiBaseAddress entirely, so a
            // missing base address does not throw on this path.
            string sessionToken = _sessionStore?.Load(GetApiBaseAddress());
            if (string.IsNullOrWhiteSpace(sessionToken))
            {
                return null;
            }

            try
            {
                return await ResumeSessionAsync(sessionToken).ConfigureAwait(false);
            }
            catch (WebServiceApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Only a 401 proves that the stored token is dead. PostAsync and
                // ResumeSessionAsync have already cleared the in-memory copy.
                _sessionStore?.Clear(GetApiBaseAddress());
                return null;
            }
        }

        /// <summary>
        /// Memory is cleared first, so the session is gone even if clearing the store throws
        /// because no base address is configured.
        /// </summary>
        public void ClearStoredSession()
        {
            Interlocked.Exchange(ref _sessionToken, null);
            Volatile.Write(ref _authenticated, 0);
            _sessionStore?.Clear(GetApiBaseAddress());
        }

        /// <summary>
        /// Any HTTP response counts as reachable, including error statuses. No session is required
        /// and no token is sent.
        /// </summary>
        public async Task<bool> IsApiReachableAsync(CancellationToken cancellationToken = default)
        {
            // The linked source also reports cancellation when the caller's token fires, so both
            // the 10-second limit and caller cancellation return false below instead of throwing.
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                timeoutSource.CancelAfter(HealthCheckTimeout);
                using var request = new HttpRequestMessage(HttpMethod.Get, "api/health");
                using var response = await _httpClient.SendAsync(request, timeoutSource.Token).ConfigureAwait(false);
                return response != null;
            }
            catch (OperationCanceledException) when (timeoutSource.IsCancellationRequested)
            {
                return false;
            }
            catch (HttpRequestException)
            {
                return false;
            }
        }

        /// <summary>
        /// Requires an authenticated session and throws when the reply carries no data.
        /// </summary>
        public async Task<CertificadoA1StatusDto> GetCertificadoA1StatusAsync(string key)
        {
            var response = await PostAsync<ApiResponse<CertificadoA1StatusDto>>(
                "api/FilaFiscal/certificado-a1",
                new KeyRequest { Key = key });

            return RequireData(response.Data, "api/FilaFiscal/certificado-a1");
        }

        #region NFe Metodos

        /// <summary>
        /// Read methods in this region return an empty array, list or string when Data is null.
        /// HTTP errors, an empty body and invalid JSON still throw from PostAsync.
        /// </summary>
        public async Task<string[]> GetNFeXMLAsync(string key)
        {
            var response = await PostAsync<ApiResponse<string[]>>("api/NFe/xml", new KeyRequest { Key = key });
            return response?.Data ?? Array.Empty<string>();
        }

        public async Task<List<NFeCacheDto>> GetCancelamentoNFeAsync(string key)
        {
            var response = await PostAsync<ApiResponse<List<NFeCacheDto>>>("api/NFe/cancelamento", new KeyRequest { Key = key });
            return response?.Data ?? new List<NFeCacheDto>();
        }

        public async Task<string> GetCancelamentoNFeXMLAsync(string key, NFeCacheDto notaFiscal)
        {
            var response = await PostAsync<ApiResponse<string>>(
                "api/NFe/cancelamento/xml",
                new NotaFiscalCancelamentoRequest { Key = key, NotaFiscal = notaFiscal });
            return response?.Data ?? "";
        }

        public async Task<List<NFeCacheDto>> GetInutilizarNFeAsync(string key)
        {
            var response = await PostAsync<ApiResponse<List<NFeCacheDto>>>("api/NFe/inutilizar/lista", new KeyRequest { Key = key });
            return response?.Data ?? new List<NFeCacheDto>();
        }

        public async Task<List<NFeCacheDto>> GetCartaCorrecaoNFeAsync(string key)
        {
            var response = await PostAsync<ApiResponse<List<NFeCacheDto>>>("api/NFe/carta-correcao/lista", new KeyRequest { Key = key });
            return response?.Data ?? new List<NFeCacheDto>();
        }

        /// <summary>
        /// Returns true only when the envelope succeeds and Data is also true. A false Data gives
        /// false instead of an exception.
        /// </summary>
        public async Task<bool> SetNFeEnviadaComErroAsync(string key)
        {
            // Compatibilidade exclusiva para leiautes antigos do WebService.
            var response = await PostAsync<ApiResponse<bool>>("api/NFe/enviada-com-erro", new KeyRequest { Key = key });
            return response.Success && response.Data;
        }

        public async Task<bool> SetNFeInsertErroAsync(string key)
        {
            // Compatibilidade exclusiva para leiautes antigos do WebService.
            var response = await PostAsync<ApiResponse<bool>>("api/NFe/insert-erro", new KeyRequest { Key = key });
            return response.Success && response.Data;
        }

        /// <summary>
        /// RequireTrue turns a false Data into an InvalidOperationException that names the
        /// endpoint, so the caller only ever sees true.
        /// </summary>
        public async Task<bool> RegistrarErroPreparacaoNFeAsync(ErroPreparacaoFiscalRequest request)
        {
            var response = await PostAsync<ApiResponse<bool>>("api/NFe/erro-preparacao", request);
            return RequireTrue(response.Data, "api/NFe/erro-preparacao");
        }

        public async Task<bool> RegistrarFalhaTransmissaoNFeAsync(FalhaTransmissaoFiscalRequest request)
        {
            var response = await PostAsync<ApiResponse<bool>>("api/NFe/falha-transmissao", request);
            return RequireTrue(response.Data, "api/NFe/falha-transmissao");
        }

        /// <summary>
        /// Returns the envelope's Success flag and ignores Data.
        /// </summary>
        public async Task<bool> SetNFeUpdateEmTransmissaoAsync(string key)
        {
            var response = await PostAsync<ApiResponse<bool>>(
                "api/NFe/update-em-transmissao",
                new KeyRequest { Key = key });

            return response?.Success ?? false;
        }

        /// <summary>
        /// The XML travels as a string field inside the JSON body, next to its relative path and
        /// file name.
        /// </summary>
        public async Task<bool> SetNFeInsertEnvioAsync(string key, string xmlPathMin, string xmlContent, string fileName)
        {
            var response = await PostAsync<ApiResponse<bool>>(
                "api/NFe/insert-envio",
                new NFeEnvioRequest { Key = key, XmlPathMin = xmlPathMin, XmlContent = xmlContent, FileName = fileName});

            return response?.Success ?? false;
        }

        /// <summary>
        /// A null Data is passed through as null instead of being replaced by a default.
        /// </summary>
        public async Task<TentativaEnvioDto> GetTentativaNFeAtivaAsync(TentativaEnvioNFeRequest request)
        {
            var response = await PostAsync<ApiResponse<TentativaEnvioDto>>(
                "api/NFe/tentativa/ativa",
                request);

            return response?.Data;
        }

        public async Task<TentativaEnvioDto> GetTentativaNFeByChaveAsync(TentativaEnvioNFeRequest request)
        {
            var response = await PostAsync<ApiResponse<TentativaEnvioDto>>(
                "api/NFe/tentativa/by-chave",
                request);

            return response?.Data;
        }

        /// <summary>
        /// A null Data becomes an empty list, so callers can iterate the result without a null
        /// check.
        /// </summary>
        public async Task<List<TentativaEnvioDto>> GetTentativasNFeHistoricasAsync(TentativaEnvioNFeRequest request)
        {
            var response = await PostAsync<ApiResponse<List<TentativaEnvioDto>>>(
                "api/NFe/tentativa/historicas",
                request);

            return response?.Data ?? new List<TentativaEnvioDto>();
        }

        /// <summary>
        /// A null Data becomes an empty string.
        /// </summary>
        public async Task<string> GetTentativaNFeXmlAssinadoAsync(TentativaEnvioNFeRequest request)
        {
            var response = await PostAsync<ApiResponse<string>>(
                "api/NFe/tentativa/xml-assinado",
                request);

            return response?.Data ?? string.Empty;
        }

        /// <summary>
        /// A null Data becomes a new, empty result object instead of null.
        /// </summary>
        public async Task<RecuperacaoProtocoloResultadoDto> GetEvidenciasNFePorProtocoloAsync(RecuperacaoProtocoloRequest request)
        {
            var response = await PostAsync<ApiResponse<RecuperacaoProtocoloResultadoDto>>(
                "api/NFe/recuperacao/evidencias-protocolo",
                request);

            return response?.Data ?? new RecuperacaoProtocoloResultadoDto();
        }

        /// <summary>
        /// The created attempt must come back. A null Data throws InvalidDataException.
        /// </summary>
        public async Task<TentativaEnvioDto> InsertTentativaNFeGeradaAsync(TentativaEnvioNFeRequest request)
        {
            var response = await PostAsync<ApiResponse<TentativaEnvioDto>>(
                "api/NFe/tentativa/gerada",
                request);

            return RequireData(response.Data, "api/NFe/tentativa/gerada");
        }

        /// <summary>
        /// State transition. A false Data throws instead of returning false.
        /// </summary>
        public async Task<bool> MarcarTentativaNFeTransmitidaAsync(TentativaEnvioNFeRequest request)
        {
            var response = await PostAsync<ApiResponse<bool>>(
                "api/NFe/tentativa/transmitida",
                request);

            return RequireTrue(response.Data, "api/NFe/tentativa/transmitida");
        }

        /// <summary>
        /// State transition checked with RequireTrue, like the other tentativa updates.
        /// </summary>
        public async Task<bool> FinalizarTentativaNFeAsync(TentativaEnvioNFeRequest request)
        {
            var response = await PostAsync<ApiResponse<bool>>(
                "api/NFe/tentativa/finalizar",
                request);

            return RequireTrue(response.Data, "api/NFe/tentativa/finalizar");
        }

        /// <summary>
        /// State transition checked with RequireTrue.
        /// </summary>
        public async Task<bool> MarcarTentativaNFeErroManualAsync(TentativaEnvioNFeRequest request)
        {
            var response = await PostAsync<ApiResponse<bool>>(
                "api/NFe/tentativa/erro-manual",
                request);

            return RequireTrue(response.Data, "api/NFe/tentativa/erro-manual");
        }

        /// <summary>
        /// Uses the long finalization timeout instead of 60 seconds. RequireFinalizacao checks the
        /// completion flags, the echoed attempt id and the saved XML path.
        /// </summary>
        public async Task<AutorizacaoFinalizadaDto> FinalizarAutorizacaoNFeAsync(AutorizacaoFinalizarRequest request)
        {
            var response = await PostAsync<ApiResponse<AutorizacaoFinalizadaDto>>(
                "api/NFe/autorizacao/finalizar",
                request,
                requestTimeout: _nfComFinalizationTimeout);

            return RequireFinalizacao(response.Data, request.TentativaEnvioID, "api/NFe/autorizacao/finalizar");
        }

        /// <summary>
        /// Accepts the reply only when it echoes both request ids and at least one of the three
        /// flags is true.
        /// </summary>
        public async Task<NFePrepararReenvioDto> PrepararReenvioNFeAsync(NFePrepararReenvioRequest request)
        {
            var response = await PostAsync<ApiResponse<NFePrepararReenvioDto>>(
                "api/NFe/autorizacao/reenvio/preparar",
                request);
            const string endpoint = "api/NFe/autorizacao/reenvio/preparar";
            NFePrepararReenvioDto data = RequireData(response.Data, endpoint);
            // Example: a request with TentativaEnvioID 15 and NotaFiscalID 8 and a reply with 15
            // and 9 throws. A request id of 0 throws whatever the reply says.
            if (request.TentativaEnvioID <= 0
                || data.TentativaEnvioID != request.TentativaEnvioID
                || request.NotaFiscalID <= 0
                || data.NotaFiscalID != request.NotaFiscalID)
            {
                throw new InvalidDataException("O WebService confirmou outra NFe ao preparar a retransmissao.");
            }

            // Any one of ReenvioPreparado, JaPreparado or FiscalJaFinalizado is enough, so
            // repeating the call after an earlier success is accepted.
            if (!data.ReenvioPreparado && !data.JaPreparado && !data.FiscalJaFinalizado)
            {
                throw new InvalidDataException("O WebService nao confirmou a preparacao da retransmissao NFe.");
            }

            return data;
        }

        /// <summary>
        /// Requires the echoed attempt id to match a positive request id, and accepts either an
        /// already finalized authorization or a newly registered failure.
        /// </summary>
        public async Task<AutorizacaoFalhaFinalizacaoDto> RegistrarFalhaFinalizacaoNFeAsync(AutorizacaoFalhaFinalizacaoRequest request)
        {
            var response = await PostAsync<ApiResponse<AutorizacaoFalhaFinalizacaoDto>>(
                "api/NFe/autorizacao/falha-finalizacao",
                request);
            const string endpoint = "api/NFe/autorizacao/falha-finalizacao";
            AutorizacaoFalhaFinalizacaoDto data = RequireData(response.Data, endpoint);
            if (request.TentativaEnvioID <= 0 || data.TentativaEnvioID != request.TentativaEnvioID)
            {
                throw new InvalidDataException("O WebService confirmou outra tentativa ao registrar a falha de finalizacao NFe.");
            }

            if (!data.AutorizacaoJaFinalizada && !data.FalhaRegistrada)
            {
                throw new InvalidDataException("O WebService nao confirmou a liberacao da reserva NFe.");
            }

            return data;
        }

        /// <summary>
        /// Overload that sends no event XML.
        /// </summary>
        public async Task<bool> SetNFeCancelarAsync(string key)
        {
            return await SetNFeCancelarAsync(key, null);
        }

        /// <summary>
        /// Returns Success and ignores the bool in Data.
        /// </summary>
        public async Task<bool> SetNFeCancelarAsync(string key, string xmlEvento)
        {
            var response = await PostAsync<ApiResponse<bool>>("api/NFe/cancelar", new KeyRequest { Key = key, XmlEvento = xmlEvento });
            return response?.Success ?? false;
        }

        /// <summary>
        /// Returns Success and ignores Data.
        /// </summary>
        public async Task<bool> SetNFeInutilizarAsync(string key)
        {
            var response = await PostAsync<ApiResponse<bool>>("api/NFe/inutilizar", new KeyRequest { Key = key });
            return response?.Success ?? false;
        }

        /// <summary>
        /// Overload that sends no event XML.
        /// </summary>
        public async Task<bool> SetNFeCartaCorrecaoAsync(string key)
        {
            return await SetNFeCartaCorrecaoAsync(key, null);
        }

        public async Task<bool> SetNFeCartaCorrecaoAsync(string key, string xmlEvento)
        {
            var response = await PostAsync<ApiResponse<bool>>("api/NFe/carta-correcao", new KeyRequest { Key = key, XmlEvento = xmlEvento });
            return response?.Success ?? false;
        }

        /// <summary>
        /// Reuses XmlUploadRequest without content as a lookup by key and relative path. A null
        /// Data becomes an empty array.
        /// </summary>
        public async Task<string[]> GetXMLAsync(string key, string xmlPathMin)
        {
            var response = await PostAsync<ApiResponse<string[]>>(
                "api/NFe/get-xml",
                new XmlUploadRequest { Key = key, XmlPathMin = xmlPathMin });

            return response?.Data ?? Array.Empty<string>();
        }

        /// <summary>
        /// Uploads the XML content under the given relative path and returns Success.
        /// </summary>
        public async Task<bool> SetXMLAsync(string key, string xmlPathMin, string xmlContent, string fileName)
        {
            var response = await PostAsync<ApiResponse<bool>>(
                "api/NFe/set-xml",
                new XmlUploadRequest { Key = key, XmlPathMin = xmlPathMin, XmlContent = xmlContent, FileName = fileName });

            return response?.Success ?? false;
        }

        #endregion

        #region NFCom Metodos

       
        /// <summary>
        /// The NFCom methods mirror the NFe ones under api/NFCom, with the same defaults for null
        /// data and the same Require checks.
        /// </summary>
        public async Task<string[]> GetNFComXMLAsync(string key)
        {
            var response = await PostAsync<ApiResponse<string[]>>("api/NFCom/xml", new KeyRequest { Key = key });
            return response?.Data ?? Array.Empty<string>();
        }

        public async Task<List<NFComCacheDto>> GetCancelamentoNFComAsync(string key)
        {
            var response = await PostAsync<ApiResponse<List<NFComCacheDto>>>("api/NFCom/cancelamento", new KeyRequest { Key = key });
            return response?.Data ?? new List<NFComCacheDto>();
        }

        /// <summary>
        /// True only when both Success and Data are true.
        /// </summary>
        public async Task<bool> SetNFComEnviadaComErroAsync(string key)
        {
            // Compatibilidade exclusiva para leiautes antigos do WebService.
            var response = await PostAsync<ApiResponse<bool>>("api/NFCom/enviada-com-erro", new KeyRequest { Key = key });
            return response.Success && response.Data;
        }

        public async Task<bool> SetNFComInsertErroAsync(string key)
        {
            // Compatibilidade exclusiva para leiautes antigos do WebService.
            var response = await PostAsync<ApiResponse<bool>>("api/NFCom/insert-erro", new KeyRequest { Key = key });
            return response.Success && response.Data;
        }

        /// <summary>
        /// A false Data throws through RequireTrue.
        /// </summary>
        public async Task<bool> RegistrarErroPreparacaoNFComAsync(ErroPreparacaoFiscalRequest request)
        {
            var response = await PostAsync<ApiResponse<bool>>("api/NFCom/erro-preparacao", request);
            return RequireTrue(response.Data, "api/NFCom/erro-preparacao");
        }

        public async Task<bool> RegistrarFalhaTransmissaoNFComAsync(FalhaTransmissaoFiscalRequest request)
        {
            var response = await PostAsync<ApiResponse<bool>>("api/NFCom/falha-transmissao", request);
            return RequireTrue(response.Data, "api/NFCom/falha-transmissao");
        }

        /// <summary>
        /// Reuses the NFe envio request type for the NFCom endpoint.
        /// </summary>
        public async Task<bool> SetNFComInsertEnvioAsync(string key, string xmlPathMin, string xmlContent, string fileName)
        {
            var response = await PostAsync<ApiResponse<bool>>(
                "api/NFCom/insert-envio",
                new NFeEnvioRequest { Key = key, XmlPathMin = xmlPathMin, XmlContent = xmlContent, FileName = fileName});

            return response?.Success ?? false;
        }

        /// <summary>
        /// A null Data is returned as null.
        /// </summary>
        public async Task<TentativaEnvioDto> GetTentativaNFComAtivaAsync(TentativaEnvioNFComRequest request)
        {
            var response = await PostAsync<ApiResponse<TentativaEnvioDto>>(
                "api/NFCom/tentativa/ativa",
                request);

            return response?.Data;
        }

        public async Task<TentativaEnvioDto> GetTentativaNFComByChaveAsync(TentativaEnvioNFComRequest request)
        {
            var response = await PostAsync<ApiResponse<TentativaEnvioDto>>(
                "api/NFCom/tentativa/by-chave",
                request);

            return response?.Data;
        }

        /// <summary>
        /// A null Data becomes an empty list.
        /// </summary>
        public async Task<List<TentativaEnvioDto>> GetTentativasNFComHistoricasAsync(TentativaEnvioNFComRequest request)
        {
            var response = await PostAsync<ApiResponse<List<TentativaEnvioDto>>>(
                "api/NFCom/tentativa/historicas",
                request);

            return response?.Data ?? new List<TentativaEnvioDto>();
        }

        public async Task<string> GetTentativaNFComXmlAssinadoAsync(TentativaEnvioNFComRequest request)
        {
            var response = await PostAsync<ApiResponse<string>>(
                "api/NFCom/tentativa/xml-assinado",
                request);

            return response?.Data ?? string.Empty;
        }

        public async Task<RecuperacaoProtocoloResultadoDto> GetEvidenciasNFComPorProtocoloAsync(RecuperacaoProtocoloRequest request)
        {
            var response = await PostAsync<ApiResponse<RecuperacaoProtocoloResultadoDto>>(
                "api/NFCom/recuperacao/evidencias-protocolo",
                request);

            return response?.Data ?? new RecuperacaoProtocoloResultadoDto();
        }

        /// <summary>
        /// A null Data throws InvalidDataException.
        /// </summary>
        public async Task<TentativaEnvioDto> InsertTentativaNFComGeradaAsync(TentativaEnvioNFComRequest request)
        {
            var response = await PostAsync<ApiResponse<TentativaEnvioDto>>(
                "api/NFCom/tentativa/gerada",
                request);

            return RequireData(response.Data, "api/NFCom/tentativa/gerada");
        }

        /// <summary>
        /// State transition. A false Data throws InvalidOperationException.
        /// </summary>
        public async Task<bool> MarcarTentativaNFComTransmitidaAsync(TentativaEnvioNFComRequest request)
        {
            var response = await PostAsync<ApiResponse<bool>>(
                "api/NFCom/tentativa/transmitida",
                request);

            return RequireTrue(response.Data, "api/NFCom/tentativa/transmitida");
        }

        public async Task<bool> FinalizarTentativaNFComAsync(TentativaEnvioNFComRequest request)
        {
            var response = await PostAsync<ApiResponse<bool>>(
                "api/NFCom/tentativa/finalizar",
                request);

            return RequireTrue(response.Data, "api/NFCom/tentativa/finalizar");
        }

        public async Task<bool> MarcarTentativaNFComErroManualAsync(TentativaEnvioNFComRequest request)
        {
            var response = await PostAsync<ApiResponse<bool>>(
                "api/NFCom/tentativa/erro-manual",
                request);

            return RequireTrue(response.Data, "api/NFCom/tentativa/erro-manual");
        }

        /// <summary>
        /// The reply passes the same RequireFinalizacao checks as the NFe finalization.
        /// </summary>
        public async Task<AutorizacaoFinalizadaDto> FinalizarAutorizacaoNFComAsync(AutorizacaoFinalizarRequest request)
        {
            // Finalizar NFe* manda o XML assinado, depois gera e grava o XML processado fiscal antes de Task.Delay(1s) servidor-side. Default 60s (do PostAsync) derrubava a conexao.
            var response = await PostAsync<ApiResponse<AutorizacaoFinalizadaDto>>(
                "api/NFCom/autorizacao/finalizar",
                request,
                requestTimeout: _nfComFinalizationTimeout);

            return RequireFinalizacao(response.Data, request.TentativaEnvioID, "api/NFCom/autorizacao/finalizar");
        }

        /// <summary>
        /// Same checks as the NFe variant: both echoed ids must match positive request ids, and at
        /// least one preparation flag must be true.
        /// </summary>
        public async Task<NFComPrepararReenvioDto> PrepararReenvioNFComAsync(NFComPrepararReenvioRequest request)
        {
            var response = await PostAsync<ApiResponse<NFComPrepararReenvioDto>>(
                "api/NFCom/autorizacao/reenvio/preparar",
                request);
            const string endpoint = "api/NFCom/autorizacao/reenvio/preparar";
            NFComPrepararReenvioDto data = RequireData(response.Data, endpoint);
            if (request.TentativaEnvioID <= 0
                || data.TentativaEnvioID != request.TentativaEnvioID
                || request.NotaFiscalID <= 0
                || data.NotaFiscalID != request.NotaFiscalID)
            {
                throw new InvalidDataException("O WebService confirmou outra NFCom ao preparar a retransmissao.");
            }

            if (!data.ReenvioPreparado && !data.JaPreparado && !data.FiscalJaFinalizado)
            {
                throw new InvalidDataException("O WebService nao confirmou a preparacao da retransmissao NFCom.");
            }

            return data;
        }

        /// <summary>
        /// Takes the NFCom-specific request type, but applies the same echo and flag checks as the
        /// NFe variant.
        /// </summary>
        public async Task<AutorizacaoFalhaFinalizacaoDto> RegistrarFalhaFinalizacaoNFComAsync(AutorizacaoFalhaFinalizacaoNFComRequest request)
        {
            var response = await PostAsync<ApiResponse<AutorizacaoFalhaFinalizacaoDto>>(
                "api/NFCom/autorizacao/falha-finalizacao",
                request);
            const string endpoint = "api/NFCom/autorizacao/falha-finalizacao";
            AutorizacaoFalhaFinalizacaoDto data = RequireData(response.Data, endpoint);
            if (request.TentativaEnvioID <= 0 || data.TentativaEnvioID != request.TentativaEnvioID)
            {
                throw new InvalidDataException("O WebService confirmou outra tentativa ao registrar a falha de finalizacao NFCom.");
            }

            if (!data.AutorizacaoJaFinalizada && !data.FalhaRegistrada)
            {
                throw new InvalidDataException("O WebService nao confirmou a liberacao da reserva NFCom.");
            }

            return data;
        }

        /// <summary>
        /// Unlike the NFe cancel, this sends no event XML. It returns Success.
        /// </summary>
        public async Task<bool> SetNFComCancelarAsync(string key)
        {
            var response = await PostAsync<ApiResponse<bool>>("api/NFCom/cancelar", new KeyRequest { Key = key });
            return response?.Success ?? false;
        }

        /// <summary>
        /// A null Data is returned as null.
        /// </summary>
        public async Task<NFComCacheDto> GetChaveNFComByNotaFiscalIDAsync(string key)
        {
            var response = await PostAsync<ApiResponse<NFComCacheDto>>("api/NFCom/chave-by-notafiscalid", new KeyRequest { Key = key });
            return response?.Data;
        }

        /// <summary>
        /// A null Data becomes an empty array.
        /// </summary>
        public async Task<string[]> GetXMLNFComAsync(string key, string xmlPathMin)
        {
            var response = await PostAsync<ApiResponse<string[]>>(
                "api/NFCom/get-xml",
                new XmlUploadRequest { Key = key, XmlPathMin = xmlPathMin });

            return response?.Data ?? Array.Empty<string>();
        }

        /// <summary>
        /// Returns the envelope's Success flag.
        /// </summary>
        public async Task<bool> SetXMLNFComAsync(string key, string xmlPathMin, string xmlContent, string fileName)
        {
            var response = await PostAsync<ApiResponse<bool>>(
                "api/NFCom/set-xml",
                new XmlUploadRequest { Key = key, XmlPathMin = xmlPathMin, XmlContent = xmlContent, FileName = fileName });

            return response?.Success ?? false;
        }

        #endregion

        #region NFSe Nacional Fila

        /// <summary>
        /// Example: Send posts to api/NFSeNacional/xml. A null Data throws, with the label "fila
        /// NFS-e Nacional" in place of the endpoint.
        /// </summary>
        public async Task<long[]> ListNfseAsync(
            string key,
            NfseOperation operation,
            CancellationToken ct = default)
        {
            // Every operation other than Send is routed to "cancelamento".
            string route = operation == NfseOperation.Send
                ? "xml"
                : "cancelamento";
            var request = new KeyRequest { Key = key };
            var response = await PostNfseAsync<long[]>(route, request, ct);
            return RequireData(response, "fila NFS-e Nacional");
        }

        /// <summary>
        /// Data is returned unchecked, so a null Data reaches the caller as null.
        /// </summary>
        public Task<NfseEmissorWork> ClaimNfseAsync(
            NfseEmissorClaimRequest request,
            CancellationToken ct)
        {
            return PostNfseAsync<NfseEmissorWork>("reservar", request, ct);
        }

        /// <summary>
        /// A null Data throws InvalidDataException.
        /// </summary>
        public async Task<NfseEmissorXml> PrepareNfseAsync(
            NfseEmissorRequest request,
            CancellationToken ct)
        {
            var response = await PostNfseAsync<NfseEmissorXml>(
                "preparar", request, ct);
            return RequireData(response, "preparar NFS-e Nacional");
        }

        /// <summary>
        /// A null Data throws InvalidDataException.
        /// </summary>
        public async Task<NfseAttempt> CreateNfseAttemptAsync(
            NfseEmissorAttemptRequest request,
            CancellationToken ct)
        {
            var response = await PostNfseAsync<NfseAttempt>(
                "tentativa/gerada", request, ct);
            return RequireData(response, "tentativa NFS-e Nacional");
        }

        /// <summary>
        /// No RequireData check is possible because long is a value type, so whatever Data
        /// deserialized to is returned.
        /// </summary>
        public Task<long> CreateNfseCancellationAsync(
            NfseEmissorAttemptRequest request,
            CancellationToken ct)
        {
            return PostNfseAsync<long>(
                "cancelamento/tentativa/gerada", request, ct);
        }

        /// <summary>
        /// The bool in Data is discarded. The task fails only through the status, body and envelope
        /// checks in PostAsync.
        /// </summary>
        public Task RecordNfseResultAsync(
            NfseEmissorResultRequest request,
            CancellationToken ct)
        {
            return PostNfseAsync<bool>(
                "tentativa/resultado", request, ct);
        }

        public Task FinalizeNfseAsync(NfseEmissorFinalizeRequest request, CancellationToken ct)
        {
            // Send uses the authorization route. Every other operation uses the cancellation
            // route. A null Claim throws before any request is sent.
            return PostNfseAsync<bool>(
                request.Claim.Operation == NfseOperation.Send
                    ? "autorizacao/finalizar"
                    : "cancelamento/finalizar",
                request,
                ct);
        }

        /// <summary>
        /// Like the other record calls, only PostAsync's own checks can fail it.
        /// </summary>
        public Task RecordNfseCancellationErrorAsync(
            NfseEmissorErrorRequest request,
            CancellationToken ct)
        {
            return PostNfseAsync<bool>(
                "cancelamento/erro", request, ct);
        }

        /// <summary>
        /// Data is discarded.
        /// </summary>
        public Task RecordNfsePreparationErrorAsync(
            NfseEmissorErrorRequest request,
            CancellationToken ct)
        {
            return PostNfseAsync<bool>(
                "erro-preparacao", request, ct);
        }

        /// <summary>
        /// Data is discarded.
        /// </summary>
        public Task RecordNfseAlertAsync(
            NfseEmissorAlertRequest request,
            CancellationToken ct)
        {
            return PostNfseAsync<bool>(
                "alerta", request, ct);
        }

        /// <summary>
        /// Data is discarded.
        /// </summary>
        public Task ReleaseNfseAsync(NfseEmissorRequest request, CancellationToken ct)
        {
            return PostNfseAsync<bool>(
                "liberar", request, ct);
        }

        /// <summary>
        /// Adds the NFS-e route prefix and unwraps Data. The caller's token is linked to the
        /// 60-second default timeout, so cancelling it raises OperationCanceledException and not
        /// TimeoutException.
        /// </summary>
        private async Task<T> PostNfseAsync<T>(
            string route,
            object request,
            CancellationToken ct)
        {
            string endpoint = "api/NFSeNacional/" + route;
            var response = await PostAsync<ApiResponse<T>>(
                endpoint, request, cancellationToken: ct).ConfigureAwait(false);
            return response.Data;
        }

        #endregion

        /// <summary>
        /// Applies to every PostAsync call that passes no requestTimeout, which means all calls
        /// except the two finalizations.
        /// </summary>
        private static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Limit for IsApiReachableAsync, which bypasses PostAsync.
        /// </summary>
        private static readonly TimeSpan HealthCheckTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Mantém compatibilidade com os nomes de propriedade do C# (case-insensitive).
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Shared request pipeline. allowApiFailure lets a refused envelope return to the caller.
        /// allowedFailureStatus lets one HTTP status skip the exception path. allowAnonymous skips
        /// the session check. establishSessionOnSuccess lets an anonymous call capture the session
        /// token and mark the client authenticated.
        /// </summary>
        private async Task<T> PostAsync<T>(
            string endpoint,
            object payload,
            bool allowApiFailure = false,
            HttpStatusCode? allowedFailureStatus = null,
            TimeSpan? requestTimeout = null,
            bool allowAnonymous = false,
            bool establishSessionOnSuccess = false,
            CancellationToken cancellationToken = default)
        {
            // No naming policy is set, so property names are written in their C# casing. The
            // case-insensitive option only affects reading responses.
            string json = JsonSerializer.Serialize(payload, _jsonOptions);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = content
            };

            try
            {
                // The legacy login endpoint is exempt from the session check even though it is not
                // marked anonymous, because it is the call that starts a session.
                bool isLegacyLogin = string.Equals(endpoint, "api/Auth/login", StringComparison.OrdinalIgnoreCase);
                if (!isLegacyLogin && !allowAnonymous)
                {
                    // Fails before any network traffic, so no request leaves the client without an
                    // established session.
                    if (Volatile.Read(ref _authenticated) != 1)
                    {
                        throw new EmissorSessionNotStartedException();
                    }

                    string sessionToken = Volatile.Read(ref _sessionToken);
                    // After a legacy login without a session header the token is null, and the
                    // request is sent with no Authorization header.
                    if (!string.IsNullOrWhiteSpace(sessionToken))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue(
                            "Bearer",
                            sessionToken);
                    }
                }

                TimeSpan effectiveTimeout = requestTimeout ?? DefaultRequestTimeout;
                using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                try
                {
                    // One timer covers both sending and reading the body, so a slow body counts
                    // against the same budget.
                    timeoutSource.CancelAfter(effectiveTimeout);
                    using var response = await _httpClient
                        .SendAsync(request, timeoutSource.Token)
                        .ConfigureAwait(false);
                    string responseJson = await response.Content
                        .ReadAsStringAsync(timeoutSource.Token)
                        .ConfigureAwait(false);

                    // Only the first value of the header is used when several are present.
                    string responseSessionToken = response.Headers.TryGetValues(
                        SessionHeaderName,
                        out var headerSessionTokens)
                        ? headerSessionTokens.FirstOrDefault()
                        : null;
                    // The token is captured before the status is checked, so a token sent along
                    // with an error reply is still stored. Anonymous calls without
                    // establishSessionOnSuccess ignore the header.
                    if ((!allowAnonymous || isLegacyLogin || establishSessionOnSuccess)
                        && !string.IsNullOrWhiteSpace(responseSessionToken))
                    {
                        AtualizarSessionToken(responseSessionToken);
                    }

                    // Example: the login endpoints pass Unauthorized, so a 401 falls through to
                    // normal deserialization and the caller reads Success false.
                    bool isExpectedFailure = allowedFailureStatus.HasValue
                        && response.StatusCode == allowedFailureStatus.Value;

                    if (!response.IsSuccessStatusCode && !isExpectedFailure)
                    {
                        // Detecta envelope padronizado {Success,Data,Error,ErrorCode,TechnicalError}.
                        // Se bem-sucedido, mantemos a mensagem legada em Error; o caminho de
                        // contrato novo lê ErrorCode/TechnicalError por linha de erro na exceção.
                        if (response.StatusCode == HttpStatusCode.Unauthorized
                            && !isLegacyLogin
                            && !allowAnonymous)
                        {
                            Interlocked.Exchange(ref _sessionToken, null);
                            Volatile.Write(ref _authenticated, 0);
                        }

                        // Copies errorCode, error and technicalError from the body into the
                        // exception, or empty strings when the body is not a usable envelope.
                        var envelope = TryGetApiFailure(responseJson);
                        throw new WebServiceApiException(
                            endpoint,
                            response.StatusCode,
                            response.ReasonPhrase,
                            envelope.ErrorCode,
                            envelope.Error,
                            envelope.TechnicalError);
                    }

                    // Reached on a success status or the allowed failure status. Either way an
                    // empty body throws.
                    if (string.IsNullOrWhiteSpace(responseJson))
                    {
                        throw new InvalidDataException($"O WebService retornou uma resposta vazia para '{endpoint}'.");
                    }

                    T result;
                    try
                    {
                        // A body of "null" deserializes to null and is rejected by the next check.
                        result = JsonSerializer.Deserialize<T>(responseJson, _jsonOptions);
                    }
                    catch (JsonException ex)
                    {
                        throw new InvalidDataException(
                            $"O WebService retornou JSON inválido para '{endpoint}'.",
                            ex);
                    }

                    if (result == null)
                    {
                        throw new InvalidDataException($"O WebService retornou resposta nula para '{endpoint}'.");
                    }

                    // A refused envelope becomes an InvalidOperationException with the trimmed
                    // error, or "erro não informado" when it is blank, unless the caller asked to
                    // inspect failures itself.
                    if (result is IApiResponse apiResponse && !apiResponse.Success && !allowApiFailure)
                    {
                        string technicalError = string.IsNullOrWhiteSpace(apiResponse.Error)
                            ? "erro não informado"
                            : apiResponse.Error.Trim();
                        throw new InvalidOperationException(
                            $"O WebService recusou a operação '{endpoint}': {technicalError}");
                    }

                    // Session state changes only after an accepted envelope. A refused login
                    // leaves _authenticated as it was.
                    if (result is IApiResponse acceptedApiResponse && acceptedApiResponse.Success)
                    {
                        if (isLegacyLogin)
                        {
                            // Without a header the previous token is dropped, so the legacy
                            // session never reuses a bearer token from an earlier session.
                            if (string.IsNullOrWhiteSpace(responseSessionToken))
                            {
                                Interlocked.Exchange(ref _sessionToken, null);
                            }

                            Volatile.Write(ref _authenticated, 1);
                        }
                        else if (establishSessionOnSuccess && !string.IsNullOrWhiteSpace(responseSessionToken))
                        {
                            Volatile.Write(ref _authenticated, 1);
                        }
                    }

                    return result;
                }
                catch (OperationCanceledException ex) when (
                    timeoutSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException(
                        $"O WebService não respondeu em até {effectiveTimeout.TotalSeconds:0} segundos.",
                        ex);
                }
            }
            finally
            {
                // Runs even when the session check throws before the send.
                request.Dispose();
            }
        }

        /// <summary>
        /// Stores the trimmed token in memory and in the store keyed by base address. With a store
        /// and no base address this throws after the in-memory token is already updated.
        /// </summary>
        private void AtualizarSessionToken(string sessionToken)
        {
            string normalized = sessionToken.Trim();
            Interlocked.Exchange(ref _sessionToken, normalized);
            _sessionStore?.Save(GetApiBaseAddress(), normalized);
        }

        /// <summary>
        /// The base address is the key under which the store saves and loads tokens, so each API
        /// server keeps its own session.
        /// </summary>
        private Uri GetApiBaseAddress()
        {
            var baseAddress = _httpClient.BaseAddress;
            if (baseAddress == null)
            {
                throw new InvalidOperationException("A URL base da API não foi configurada.");
            }

            return baseAddress;
        }

        /// <summary>
        /// The class constraint limits this to reference types, which is why value-type results
        /// such as long are returned unchecked.
        /// </summary>
        private static TData RequireData<TData>(TData data, string endpoint)
            where TData : class
        {
            if (data == null)
            {
                throw new InvalidDataException($"O WebService não retornou os dados obrigatórios para '{endpoint}'.");
            }

            return data;
        }

        /// <summary>
        /// Returns true or throws, so callers never see false from a transition.
        /// </summary>
        private static bool RequireTrue(bool value, string endpoint)
        {
            if (!value)
            {
                throw new InvalidOperationException($"O WebService retornou falha para a transição '{endpoint}'.");
            }

            return true;
        }

        /// <summary>
        /// Example: "  Chave inválida " becomes "Chave inválida", while null or blank text yields
        /// the fallback.
        /// </summary>
        private static string NormalizeApiError(string error, string fallback)
        {
            return string.IsNullOrWhiteSpace(error)
                ? fallback
                : error.Trim();
        }

        /// <summary>
        /// Checks run in this order: both FiscalFinalizado and XmlProcessadoSalvo must be true,
        /// then a positive attempt id must be echoed, then a relative XML path must be present.
        /// Example: a reply for attempt 7 when 8 was sent throws InvalidDataException, but only
        /// once both flags are true.
        /// </summary>
        private static AutorizacaoFinalizadaDto RequireFinalizacao(
            AutorizacaoFinalizadaDto data,
            long tentativaEnvioID,
            string endpoint)
        {
            AutorizacaoFinalizadaDto confirmation = RequireData(data, endpoint);
            if (!confirmation.FiscalFinalizado || !confirmation.XmlProcessadoSalvo)
            {
                throw new InvalidOperationException(
                    $"O WebService não confirmou a finalização fiscal completa em '{endpoint}'.");
            }
            if (tentativaEnvioID <= 0 || confirmation.TentativaEnvioID != tentativaEnvioID)
            {
                throw new InvalidDataException(
                    $"O WebService confirmou outra tentativa ao responder '{endpoint}'.");
            }
            if (string.IsNullOrWhiteSpace(confirmation.CaminhoXmlRelativo))
            {
                throw new InvalidDataException(
                    $"O WebService não informou o XML processado salvo em '{endpoint}'.");
            }

            return confirmation;
        }

        /// <summary>
        /// Property lookups are case-sensitive, so only the camelCase names are read. Values that
        /// are not JSON strings are ignored.
        /// </summary>
        private static (string ErrorCode, string Error, string TechnicalError) TryGetApiFailure(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                // An empty body yields three empty strings without trying to parse anything.
                return (string.Empty, string.Empty, string.Empty);
            }

            try
            {
                using var document = JsonDocument.Parse(json);
                string errorCode = string.Empty;
                string error = string.Empty;
                string technicalError = string.Empty;

                if (document.RootElement.TryGetProperty("errorCode", out var codeProperty)
                    && codeProperty.ValueKind == JsonValueKind.String)
                {
                    errorCode = codeProperty.GetString()?.Trim() ?? string.Empty;
                }

                if (document.RootElement.TryGetProperty("error", out var errorProperty)
                    && errorProperty.ValueKind == JsonValueKind.String)
                {
                    error = errorProperty.GetString()?.Trim() ?? string.Empty;
                }

                if (document.RootElement.TryGetProperty("technicalError", out var technicalProperty)
                    && technicalProperty.ValueKind == JsonValueKind.String)
                {
                    technicalError = technicalProperty.GetString()?.Trim() ?? string.Empty;
                }

                return (errorCode, error, technicalError);
            }
            catch (JsonException)
            {
            }

            // Reached when the JSON cannot be parsed, so the WebServiceApiException still carries
            // the status and reason phrase, with empty envelope fields.
            return (string.Empty, string.Empty, string.Empty);
        }
    }
}
