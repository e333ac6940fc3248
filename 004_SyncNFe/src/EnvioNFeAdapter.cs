/*
 * Connects one NF-e or NFC-e note to the unified fiscal send flow, converting its identification
 * into TentativaEnvioNFeRequest objects and calling the NFe endpoints of IWebServiceNFeClient
 * synchronously. The model is read from the note and defaults to 55. Historical attempts, stored
 * signed XML and protocol evidence are fetched from the server only for model 55; other models get
 * empty results locally. The wrapped note is shared state: AplicarChaveCanonica rewrites its key,
 * which Registrar then sends together with the digest of the XML built by GerarXmlAssinado.
 */
using Emissor.Core.Interfaces;
using Emissor.Core.Models;
using NFModelo5565_lib;
using NFModelo5565_lib.SEFAZ;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace SyncNFe
{
    // Adapta notas NF-e/NFC-e 55/65 ao fluxo fiscal unificado.
    internal sealed class EnvioNFeAdapter : IEnvioFiscalAdapter
    {
        private readonly IWebServiceNFeClient _client;
        private readonly NFe _nota;
        private readonly X509Certificate2 _certificado;
        private readonly string _versao;
        private readonly int _empresaID;
        /// <summary>
        /// Invoked for every request, so each server call carries a newly produced Key.
        /// </summary>
        private readonly Func<string> _keyFactory;

        public EnvioNFeAdapter(
            IWebServiceNFeClient client,
            NFe nota,
            X509Certificate2 certificado,
            string versao,
            int empresaID,
            Func<string> keyFactory)
        {
            _client = client;
            _nota = nota;
            _certificado = certificado;
            _versao = versao;
            _empresaID = empresaID;
            _keyFactory = keyFactory;
        }

        /// <summary>
        /// The name comes from DocumentoFiscalMensagem.ObterNome for the current model, followed by
        /// the model number.
        /// </summary>
        public string Descricao => $"{DocumentoFiscalMensagem.ObterNome(Modelo)} {Modelo}";
        public long NotaFiscalID => _nota.NotaFiscalID;
        public int TipoAmbiente => (int)_nota.InfoNfe.Identificacao.Ambiente;
        /// <summary>
        /// A note whose Modelo is 0 or negative is treated as 55. This value feeds Descricao, the
        /// model-55 checks below and CriarRequest.
        /// </summary>
        public int Modelo => _nota.InfoNfe.Identificacao.Modelo > 0 ? _nota.InfoNfe.Identificacao.Modelo : 55;
        public int Serie => _nota.InfoNfe.Identificacao.Serie;
        public int NumeroNF => _nota.InfoNfe.Identificacao.Numero;
        /// <summary>
        /// The cast to Pessoa throws InvalidCastException if the emitter is of another type.
        /// </summary>
        public string Cnpj => ((Pessoa)_nota.InfoNfe.Emitente).Cnpj;
        public string PrefixoArquivo => "NFe";
        public string ChaveAtual => _nota.InfoNfe.Identificacao.Chave;

        /// <summary>
        /// GetAwaiter().GetResult() blocks until the server answers and rethrows the task's
        /// exception unwrapped; all client calls here do the same.
        /// </summary>
        public TentativaEnvioDto ConsultarAtiva()
            => _client.GetTentativaNFeAtivaAsync(CriarRequest()).GetAwaiter().GetResult();

        public TentativaEnvioDto ConsultarPorChave(string chave)
        {
            var request = CriarRequest();
            request.Chave = chave;
            return _client.GetTentativaNFeByChaveAsync(request).GetAwaiter().GetResult();
        }

        /// <summary>
        /// For any model other than 55, such as 65, an empty array is returned without calling the
        /// server.
        /// </summary>
        public IReadOnlyList<TentativaEnvioDto> ConsultarHistoricas()
            => Modelo == 55
                ? _client.GetTentativasNFeHistoricasAsync(CriarRequest()).GetAwaiter().GetResult()
                : Array.Empty<TentativaEnvioDto>();

        public string ObterXmlAssinado(TentativaEnvioDto tentativa)
        {
            // Returns an empty string with no server call when the model is not 55, the attempt is
            // null or its ID is not positive.
            if (Modelo != 55
                || tentativa == null || tentativa.ID <= 0)
            {
                return string.Empty;
            }

            var request = CriarRequest();
            request.TentativaEnvioID = tentativa.ID;
            request.Chave = tentativa.Chave;
            return _client.GetTentativaNFeXmlAssinadoAsync(request).GetAwaiter().GetResult();
        }

        public RecuperacaoProtocoloResultadoDto ConsultarEvidenciasPorProtocolo(string numeroProtocolo, string numeroLote)
        {
            // Non-55 models get a new, empty result object instead of a server query.
            if (Modelo != 55)
            {
                return new RecuperacaoProtocoloResultadoDto();
            }

            // Built by hand with Modelo fixed at 55, which matches because only model 55 reaches
            // this point; null protocol or lote numbers are sent as empty strings.
            return _client.GetEvidenciasNFePorProtocoloAsync(new RecuperacaoProtocoloRequest
            {
                Key = _keyFactory(),
                NotaFiscalID = NotaFiscalID,
                TipoAmbiente = TipoAmbiente,
                Modelo = 55,
                NumeroLote = numeroLote ?? string.Empty,
                NumeroProtocolo = numeroProtocolo ?? string.Empty
            }).GetAwaiter().GetResult();
        }

        public TentativaEnvioDto Registrar(string numeroLote, XmlDocument xmlAssinado, string arquivoXml, string caminhoXmlRelativo)
        {
            var request = CriarRequest();
            // Sends the key held by the note at call time, so AplicarChaveCanonica must run first
            // for a normalized key to be recorded.
            request.Chave = ChaveAtual;
            request.DigestValue = EnvioFiscalCoordinator.ObterDigestValue(xmlAssinado);
            request.NumeroLote = numeroLote;
            request.ArquivoXml = arquivoXml;
            request.CaminhoXmlRelativo = caminhoXmlRelativo;
            request.Origem = "Emissor";
            // The machine name identifies which workstation produced the attempt.
            request.IdentificadorOrigem = Environment.MachineName;
            return _client.InsertTentativaNFeGeradaAsync(request).GetAwaiter().GetResult();
        }

        public XmlDocument GerarXmlAssinado()
        {
            // The certificate is set on the note before the serializer reads it.
            _nota.Certificate = _certificado;
            var serializer = new NFeSerializer(_nota, _certificado, false, _versao);
            var document = serializer.Document;
            // The name given to GarantirXsdValido follows the model, and validation runs through
            // the same serializer that built the document.
            EnvioFiscalCoordinator.GarantirXsdValido(
                DocumentoFiscalMensagem.ObterNome(Modelo),
                document,
                doc => serializer.Validate(doc, string.Empty));
            return document;
        }

        /// <summary>
        /// Validation uses a serializer built only from _versao, independent of the wrapped note.
        /// </summary>
        public string ValidarXsd(XmlDocument document) => new NFeSerializer(_versao).Validate(document, string.Empty);

        public void AplicarChaveCanonica(string chave)
        {
            var chaveNormalizada = EnvioFiscalCoordinator.NormalizarChave(chave);
            _nota.InfoNfe.Identificacao.Chave = chaveNormalizada;
            // Codigo and the check digit are updated only for a 44-character normalized key; other
            // lengths leave them as they were. Indexes 35 to 42 (8 digits) become Codigo and index
            // 43 becomes Digito_Verificador. If the last nine characters are "123456789", Codigo
            // becomes 12345678 and the digit 9.
            if (chaveNormalizada.Length == 44)
            {
                _nota.InfoNfe.Identificacao.Codigo = int.Parse(chaveNormalizada.Substring(35, 8));
                _nota.InfoNfe.Identificacao.Digito_Verificador = int.Parse(chaveNormalizada.Substring(43, 1));
            }
        }

        public void MarcarTransmitida(long tentativaEnvioID, string numeroLote)
        {
            // Sends only the key, attempt ID and lote, without the note identification that
            // CriarRequest fills.
            _client.MarcarTentativaNFeTransmitidaAsync(
                    new TentativaEnvioNFeRequest
                    {
                        Key = _keyFactory(),
                        TentativaEnvioID = tentativaEnvioID,
                        NumeroLote = numeroLote
                    })
                .GetAwaiter().GetResult();
        }

        public void MarcarErroManual(long tentativaEnvioID, string motivo, int? statusProtocolo = null)
        {
            // A null statusProtocolo is sent as 0.
            _client.MarcarTentativaNFeErroManualAsync(
                new TentativaEnvioNFeRequest
                {
                    Key = _keyFactory(),
                    TentativaEnvioID = tentativaEnvioID,
                    Motivo = motivo,
                    StatusProtocolo = statusProtocolo ?? 0
                })
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// Base request for queries and registration. Modelo here is the defaulted value, so a note
        /// with no model is sent as 55.
        /// </summary>
        private TentativaEnvioNFeRequest CriarRequest()
            => new TentativaEnvioNFeRequest
            {
                Key = _keyFactory(),
                NotaFiscalID = NotaFiscalID,
                EmpresaID = _empresaID,
                TipoAmbiente = TipoAmbiente,
                Modelo = Modelo,
                Serie = Serie,
                NumeroNF = NumeroNF
            };
    }
}
