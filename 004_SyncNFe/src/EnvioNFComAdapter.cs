/*
 * Connects one NFCom model 62 note to the unified fiscal send flow. It reads identification fields
 * from the wrapped note, turns them into TentativaEnvioNFComRequest objects and calls the NFCom
 * endpoints of IWebServiceNFeClient, blocking on each call. Every member shares the same note
 * instance, so AplicarChaveCanonica changes what ChaveAtual, Registrar and later requests report.
 * GerarXmlAssinado builds and validates the signed XML. Registrar then records the attempt with
 * the digest taken from that XML, so generation comes first.
 */
using Emissor.Core.Interfaces;
using Emissor.Core.Models;
using NFModelo62_lib;
using NFModelo62_lib.SEFAZ;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace SyncNFe
{
    // Adapta NFCom ao fluxo fiscal unificado.
    internal sealed class EnvioNFComAdapter : IEnvioFiscalAdapter
    {
        /// <summary>
        /// The model is fixed at 62 rather than read from the note, so Modelo and every request
        /// built by CriarRequest carry 62.
        /// </summary>
        private const int ModeloNFCom = 62;

        private readonly IWebServiceNFeClient _client;
        private readonly NFCom _nota;
        private readonly X509Certificate2 _certificado;
        private readonly string _versao;
        private readonly int _empresaID;
        /// <summary>
        /// Called once for every request built, so each request gets a freshly produced Key value.
        /// </summary>
        private readonly Func<string> _keyFactory;

        public EnvioNFComAdapter(
            IWebServiceNFeClient client,
            NFCom nota,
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

        public string Descricao => "NFCom 62";
        public long NotaFiscalID => _nota.NotaFiscalID;
        /// <summary>
        /// Casts the note's environment enum to its integer value for the requests.
        /// </summary>
        public int TipoAmbiente => (int)_nota.InfoNfcom.Identificacao.Ambiente;
        public int Modelo => ModeloNFCom;
        public int Serie => _nota.InfoNfcom.Identificacao.Serie;
        public int NumeroNF => _nota.InfoNfcom.Identificacao.Numero;
        /// <summary>
        /// The emitter is cast to NFModelo62_lib.NF.Pessoa; an emitter of any other type makes this
        /// getter throw InvalidCastException.
        /// </summary>
        public string Cnpj => ((NFModelo62_lib.NF.Pessoa)_nota.InfoNfcom.Emitente).Cnpj;
        public string PrefixoArquivo => "NFcom";
        public string ChaveAtual => _nota.InfoNfcom.Identificacao.Chave;

        /// <summary>
        /// GetAwaiter().GetResult() blocks the calling thread until the server answers and rethrows
        /// the task's exception directly, not wrapped in AggregateException; every client call in
        /// this class follows this pattern.
        /// </summary>
        public TentativaEnvioDto ConsultarAtiva()
            => _client.GetTentativaNFComAtivaAsync(CriarRequest()).GetAwaiter().GetResult();

        public TentativaEnvioDto ConsultarPorChave(string chave)
        {
            var request = CriarRequest();
            request.Chave = chave;
            return _client.GetTentativaNFComByChaveAsync(request).GetAwaiter().GetResult();
        }

        public IReadOnlyList<TentativaEnvioDto> ConsultarHistoricas()
            => _client.GetTentativasNFComHistoricasAsync(CriarRequest()).GetAwaiter().GetResult();

        public string ObterXmlAssinado(TentativaEnvioDto tentativa)
        {
            // A missing attempt, or one without a positive ID, yields an empty string with no
            // server call.
            if (tentativa == null || tentativa.ID <= 0)
            {
                return string.Empty;
            }

            var request = CriarRequest();
            request.TentativaEnvioID = tentativa.ID;
            request.Chave = tentativa.Chave;
            return _client.GetTentativaNFComXmlAssinadoAsync(request).GetAwaiter().GetResult();
        }

        public RecuperacaoProtocoloResultadoDto ConsultarEvidenciasPorProtocolo(string numeroProtocolo, string numeroLote)
        {
            // Builds its own RecuperacaoProtocoloRequest instead of using CriarRequest; null
            // protocol or lote numbers are sent as empty strings.
            return _client.GetEvidenciasNFComPorProtocoloAsync(new RecuperacaoProtocoloRequest
            {
                Key = _keyFactory(),
                NotaFiscalID = NotaFiscalID,
                TipoAmbiente = TipoAmbiente,
                Modelo = ModeloNFCom,
                NumeroLote = numeroLote ?? string.Empty,
                NumeroProtocolo = numeroProtocolo ?? string.Empty
            }).GetAwaiter().GetResult();
        }

        public TentativaEnvioDto Registrar(string numeroLote, XmlDocument xmlAssinado, string arquivoXml, string caminhoXmlRelativo)
        {
            var request = CriarRequest();
            // Uses the key held by the note at call time, so a key from AplicarChaveCanonica must
            // be applied before this runs to be recorded.
            request.Chave = ChaveAtual;
            request.DigestValue = EnvioFiscalCoordinator.ObterDigestValue(xmlAssinado);
            request.NumeroLote = numeroLote;
            request.ArquivoXml = arquivoXml;
            request.CaminhoXmlRelativo = caminhoXmlRelativo;
            request.Origem = "Emissor";
            // The machine name identifies which workstation produced the attempt.
            request.IdentificadorOrigem = Environment.MachineName;
            return _client.InsertTentativaNFComGeradaAsync(request).GetAwaiter().GetResult();
        }

        public XmlDocument GerarXmlAssinado()
        {
            // The certificate is set on the note before the serializer is built from it.
            _nota.Certificate = _certificado;
            var serializer = new NFComSerializer(_nota, _certificado, _versao);
            var document = serializer.Document;
            // The document and a callback running serializer.Validate are handed to
            // GarantirXsdValido before the document is returned.
            EnvioFiscalCoordinator.GarantirXsdValido("NFCom", document, doc => serializer.Validate(doc, string.Empty));
            return document;
        }

        /// <summary>
        /// The serializer is built from the document itself, not from the note or _versao.
        /// </summary>
        public string ValidarXsd(XmlDocument document) => new NFComSerializer(document).Validate(document, string.Empty);

        public void AplicarChaveCanonica(string chave)
        {
            var chaveNormalizada = EnvioFiscalCoordinator.NormalizarChave(chave);
            _nota.InfoNfcom.Identificacao.Chave = chaveNormalizada;
            // Code and check digit are refreshed only for a 44-character normalized key; any other
            // length is stored without touching them. Characters at indexes 36 to 42 (7 digits)
            // become Codigo and index 43 becomes Digito_Verificador.
            if (chaveNormalizada.Length == 44)
            {
                _nota.InfoNfcom.Identificacao.Codigo = int.Parse(chaveNormalizada.Substring(36, 7));
                _nota.InfoNfcom.Identificacao.Digito_Verificador = int.Parse(chaveNormalizada.Substring(43, 1));
            }
        }

        public void MarcarTransmitida(long tentativaEnvioID, string numeroLote)
        {
            // Sends only the key, attempt ID and lote, without the note identification that
            // CriarRequest adds.
            _client.MarcarTentativaNFComTransmitidaAsync(
                    new TentativaEnvioNFComRequest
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
            _client.MarcarTentativaNFComErroManualAsync(
                new TentativaEnvioNFComRequest
                {
                    Key = _keyFactory(),
                    TentativaEnvioID = tentativaEnvioID,
                    Motivo = motivo,
                    StatusProtocolo = statusProtocolo ?? 0
                })
                .GetAwaiter().GetResult();
        }

        /// <summary>
        /// Base request for the query and registration methods: note ID, company, environment,
        /// model, series and number. Callers add Chave, attempt ID or file data as each operation
        /// needs.
        /// </summary>
        private TentativaEnvioNFComRequest CriarRequest()
            => new TentativaEnvioNFComRequest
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
