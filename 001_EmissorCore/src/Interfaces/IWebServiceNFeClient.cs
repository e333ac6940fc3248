/*
 * Declares the client contract for the remote fiscal service, with an NF-e group of members and a
 * parallel NFCom group. Login can take two steps: StartEmissorLoginAsync returns a response that
 * may hold an identity and a list of company options, and SelectEmissorCompanyAsync takes the
 * string each option carries as TokenSelecao. Most fiscal calls take the company key string or a
 * request object from the models, and answer with a bool, a DTO, or a nullable DTO that callers
 * must check for null. ClearStoredSession is the only synchronous member, and IsApiReachableAsync
 * is the only one that accepts a CancellationToken.
 */
using Emissor.Core.Models;

namespace Emissor.Core.Interfaces
{
    public interface IWebServiceNFeClient
    {
        Task<string> GetUserAsync(string key);
        Task<EmissorLoginStartResponse> StartEmissorLoginAsync(string key);
        /// <summary>
        /// The argument matches the TokenSelecao of one EmissorEmpresaLoginOptionDto returned by
        /// StartEmissorLoginAsync, and the result type is not nullable.
        /// </summary>
        Task<EmissorIdentityDto> SelectEmissorCompanyAsync(string tokenSelecao);
        Task<EmissorIdentityDto> ResumeSessionAsync(string sessionToken);
        /// <summary>
        /// Returns EmissorIdentityDto?, so null is an expected outcome here, while
        /// ResumeSessionAsync, which is given an explicit token, declares a non-null identity.
        /// </summary>
        Task<EmissorIdentityDto?> TryResumeStoredSessionAsync();
        void ClearStoredSession();
        /// <summary>
        /// The default parameter lets callers check reachability without supplying a token.
        /// </summary>
        Task<bool> IsApiReachableAsync(CancellationToken cancellationToken = default);
        Task<CertificadoA1StatusDto> GetCertificadoA1StatusAsync(string key);
        Task<string[]> GetNFeXMLAsync(string key); 
        Task<List<NFeCacheDto>> GetCancelamentoNFeAsync(string key);
        /// <summary>
        /// Takes the whole NFeCacheDto rather than only its NotaFiscalID, so every cached field,
        /// including the active attempt fields, reaches the implementation.
        /// </summary>
        Task<string> GetCancelamentoNFeXMLAsync(string key, NFeCacheDto notaFiscal);
        Task<List<NFeCacheDto>> GetInutilizarNFeAsync(string key);
        Task<List<NFeCacheDto>> GetCartaCorrecaoNFeAsync(string key);
        /// <summary>
        /// A call with a single string resolves to this overload, not to the one with xmlEvento;
        /// the same holds for the SetNFeCartaCorrecaoAsync pair.
        /// </summary>
        Task<bool> SetNFeCancelarAsync(string key);
        /// <summary>
        /// Sends the signed event XML along with the key (each implementation provides it).
        /// </summary>
        Task<bool> SetNFeCancelarAsync(string key, string xmlEvento);
        Task<bool> SetNFeInutilizarAsync(string key);
        Task<bool> SetNFeCartaCorrecaoAsync(string key);
        /// <summary>
        /// The same applies here: the event XML goes along with the key.
        /// </summary>
        Task<bool> SetNFeCartaCorrecaoAsync(string key, string xmlEvento);
        Task<string[]> GetXMLAsync(string key, string xmlPathMin);
        Task<bool> SetXMLAsync(string key, string xmlPathMin, string xmlContent, string fileName);

        Task<bool> SetNFeEnviadaComErroAsync(string key);
        Task<bool> SetNFeInsertErroAsync(string key);
        Task<bool> RegistrarErroPreparacaoNFeAsync(ErroPreparacaoFiscalRequest request);
        Task<bool> RegistrarFalhaTransmissaoNFeAsync(FalhaTransmissaoFiscalRequest request);
        Task<bool> SetNFeUpdateEmTransmissaoAsync(string key);
        Task<bool> SetNFeInsertEnvioAsync(string key, string xmlPathMin, string xmlContent, string fileName);
        /// <summary>
        /// The attempt lookups and the signed XML query return nullable results, so callers must
        /// handle null; the historic query returns a list instead.
        /// </summary>
        Task<TentativaEnvioDto?> GetTentativaNFeAtivaAsync(TentativaEnvioNFeRequest request);
        Task<TentativaEnvioDto?> GetTentativaNFeByChaveAsync(TentativaEnvioNFeRequest request);
        Task<List<TentativaEnvioDto>> GetTentativasNFeHistoricasAsync(TentativaEnvioNFeRequest request);
        Task<string?> GetTentativaNFeXmlAssinadoAsync(TentativaEnvioNFeRequest request);
        
        Task<RecuperacaoProtocoloResultadoDto> GetEvidenciasNFePorProtocoloAsync(RecuperacaoProtocoloRequest request);
        Task<TentativaEnvioDto?> InsertTentativaNFeGeradaAsync(TentativaEnvioNFeRequest request);
        Task<bool> MarcarTentativaNFeTransmitidaAsync(TentativaEnvioNFeRequest request);
        Task<bool> FinalizarTentativaNFeAsync(TentativaEnvioNFeRequest request);
        Task<bool> MarcarTentativaNFeErroManualAsync(TentativaEnvioNFeRequest request);
        Task<AutorizacaoFinalizadaDto?> FinalizarAutorizacaoNFeAsync(AutorizacaoFinalizarRequest request);
        Task<NFePrepararReenvioDto?> PrepararReenvioNFeAsync(NFePrepararReenvioRequest request);
        Task<AutorizacaoFalhaFinalizacaoDto?> RegistrarFalhaFinalizacaoNFeAsync(AutorizacaoFalhaFinalizacaoRequest request);

        /// <summary>
        /// The NFCom members mirror the NF-e ones, but they take TentativaEnvioNFComRequest, whose
        /// Modelo defaults to 62, and they return NFComCacheDto rows.
        /// </summary>
        Task<string[]> GetNFComXMLAsync(string key);
        Task<List<NFComCacheDto>> GetCancelamentoNFComAsync(string key);
        Task<bool> SetNFComEnviadaComErroAsync(string key);
        Task<bool> SetNFComInsertErroAsync(string key);
        Task<bool> RegistrarErroPreparacaoNFComAsync(ErroPreparacaoFiscalRequest request);
        Task<bool> RegistrarFalhaTransmissaoNFComAsync(FalhaTransmissaoFiscalRequest request);
        Task<bool> SetNFComInsertEnvioAsync(string key, string xmlPathMin, string xmlContent, string fileName);
        Task<TentativaEnvioDto?> GetTentativaNFComAtivaAsync(TentativaEnvioNFComRequest request);
        Task<TentativaEnvioDto?> GetTentativaNFComByChaveAsync(TentativaEnvioNFComRequest request);
        Task<List<TentativaEnvioDto>> GetTentativasNFComHistoricasAsync(TentativaEnvioNFComRequest request);
        Task<string?> GetTentativaNFComXmlAssinadoAsync(TentativaEnvioNFComRequest request);
        Task<RecuperacaoProtocoloResultadoDto> GetEvidenciasNFComPorProtocoloAsync(RecuperacaoProtocoloRequest request);
        Task<TentativaEnvioDto?> InsertTentativaNFComGeradaAsync(TentativaEnvioNFComRequest request);
        Task<bool> MarcarTentativaNFComTransmitidaAsync(TentativaEnvioNFComRequest request);
        Task<bool> FinalizarTentativaNFComAsync(TentativaEnvioNFComRequest request);
        Task<bool> MarcarTentativaNFComErroManualAsync(TentativaEnvioNFComRequest request);
        Task<AutorizacaoFinalizadaDto?> FinalizarAutorizacaoNFComAsync(AutorizacaoFinalizarRequest request);
        Task<NFComPrepararReenvioDto?> PrepararReenvioNFComAsync(NFComPrepararReenvioRequest request);
        /// <summary>
        /// Unlike the NF-e version, this takes a subclass that adds XmlProcessado to
        /// AutorizacaoFalhaFinalizacaoRequest.
        /// </summary>
        Task<AutorizacaoFalhaFinalizacaoDto?> RegistrarFalhaFinalizacaoNFComAsync(AutorizacaoFalhaFinalizacaoNFComRequest request);
        Task<bool> SetNFComCancelarAsync(string key);
        Task<NFComCacheDto?> GetChaveNFComByNotaFiscalIDAsync(string key);
        Task<string[]> GetXMLNFComAsync(string key, string xmlPathMin);
        Task<bool> SetXMLNFComAsync(string key, string xmlPathMin, string xmlContent, string fileName);
    }
}
