/*
 * Exposes national service-note operations through ISefinNacionalClient by forwarding every call
 * to one INfseNacionalWS backend fixed at construction. The two public constructors build that
 * backend from a certificate and environment code, and the city-code overload matches "3509502" by
 * ordinal comparison to pick CampinasTransitionWs instead of SefinNacionalWs. The internal
 * constructor accepts any backend. Disposing the wrapper disposes the backend, so the wrapper owns
 * it.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace NFModeloServicoNacional_lib
{
    public sealed class NFSeNacionalWS : ISefinNacionalClient, IDisposable
    {
        /// <summary>
        /// Never null after construction; the same backend handles every call and is disposed with
        /// this wrapper.
        /// </summary>
        private readonly NFModeloServicoNacional_lib.SEFIN.INfseNacionalWS _sefin;

        /// <summary>
        /// The backend decides whether the observer is accepted; its boolean result is returned
        /// unchanged.
        /// </summary>
        public bool TryObserveExchange(Action<NfseHttpExchange> observer)
        {
            return _sefin.TryObserveExchange(observer);
        }

        /// <summary>
        /// Always builds SefinNacionalWs, whatever city issued the note.
        /// </summary>
        public NFSeNacionalWS(X509Certificate2 certificate, int ambiente)
            : this(new NFModeloServicoNacional_lib.SEFIN.SefinNacionalWs(certificate, ambiente)) { }

        /// <summary>
        /// Notes issued in Campinas (IBGE 3509502) go through the Campinas transition adapter,
        /// which falls back to the municipal ADN on E0039 or not-found; every other city uses
        /// SEFIN Nacional.
        /// </summary>
        public NFSeNacionalWS(X509Certificate2 certificate, int ambiente, string issuingCityCode)
            : this(string.Equals(issuingCityCode, "3509502", StringComparison.Ordinal)
                ? new NFModeloServicoNacional_lib.SEFIN.CampinasTransitionWs(certificate, ambiente)
                : new NFModeloServicoNacional_lib.SEFIN.SefinNacionalWs(certificate, ambiente)) { }

        /// <summary>
        /// Lets a caller supply the backend directly; a null backend throws ArgumentNullException
        /// at once.
        /// </summary>
        internal NFSeNacionalWS(NFModeloServicoNacional_lib.SEFIN.INfseNacionalWS sefin)
        {
            _sefin = sefin ?? throw new ArgumentNullException(nameof(sefin));
        }

        /// <summary>
        /// Each operation passes its arguments and cancellation token straight through, with no
        /// retry or result mapping here.
        /// </summary>
        public Task<NfseTransportResult> SendDpsAsync(string requestJson, CancellationToken cancellationToken = default) => _sefin.SendDpsAsync(requestJson, cancellationToken);
        public Task<NfseTransportResult> GetByDpsAsync(string idDps, CancellationToken cancellationToken = default) => _sefin.GetByDpsAsync(idDps, cancellationToken);
        public Task<NfseTransportResult> GetByKeyAsync(string key, CancellationToken cancellationToken = default) => _sefin.GetByKeyAsync(key, cancellationToken);
        public Task<NfseTransportResult> SendEventAsync(string key, string requestJson, CancellationToken cancellationToken = default) => _sefin.SendEventAsync(key, requestJson, cancellationToken);
        public Task<NfseTransportResult> GetCancellationAsync(string key, CancellationToken cancellationToken = default) => _sefin.GetCancellationAsync(key, cancellationToken);
        /// <summary>
        /// Disposes the backend too, so a backend given to the internal constructor must not be
        /// reused afterwards.
        /// </summary>
        public void Dispose() => _sefin.Dispose();
    }
}
