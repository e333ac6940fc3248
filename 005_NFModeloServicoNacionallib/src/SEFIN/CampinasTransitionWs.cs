/*
 * Routes NFS-e calls first to the national client and falls back to a municipal client built from
 * the same certificate and environment. A DPS send is retried against the municipal client only
 * when the national result is Rejected and its raw response mentions E0039. Lookups by DPS or by
 * key fall back only on NotFound. Events and cancellation queries go to the national client alone.
 */
using System.Security.Cryptography.X509Certificates;

namespace NFModeloServicoNacional_lib.SEFIN;

/// <summary>
/// Selects the concrete Campinas/IMA endpoint family while preserving identical NFS-e JSON components.
///
/// Municipal homologation is in IMA preprod.
/// Municipal production is //novanfse.campinas.sp.gov.br/notafiscal-adn-ws/api/adn/.
/// A Nacional E0039 rejection on send, or a not-found lookup, falls back to the municipal adapter.
/// </summary>
internal sealed class CampinasTransitionWs : INfseNacionalWS, ISefinNacionalClient
{
    private static readonly Uri Homologacao = new("https://preprod-nfse.ima.sp.gov.br/notafiscal-ws/api/adn/");
    private static readonly Uri Producao = new("https://novanfse.campinas.sp.gov.br/notafiscal-adn-ws/api/adn/");

    /// <summary>
    /// This field holds the first-choice client for every operation, using its default endpoints.
    /// </summary>
    private readonly ISefinNacionalClient _nacional;
    private readonly ISefinNacionalClient _municipal;

    /// <summary>
    /// Both clients are called before the results are combined, so the observer is attached to each
    /// of them even if the first one declines. The method reports true only when both accept.
    /// </summary>
    public bool TryObserveExchange(Action<NfseHttpExchange> observer)
    {
        bool nativeConfigured = _nacional.TryObserveExchange(observer);
        bool municipalConfigured = _municipal.TryObserveExchange(observer);
        return nativeConfigured && municipalConfigured;
    }

    /// <summary>
    /// An ambiente of 2 selects the homologation base address, and any other value selects
    /// production.
    /// </summary>
    public CampinasTransitionWs(X509Certificate2 certificate, int ambiente)
    {
        _nacional = new SefinNacionalClient(certificate, ambiente);
        // Municipal client posts DPS to the "dps" segment, looks DPS up without the "DPS" prefix
        // and sends no events; the national client uses its defaults.
        _municipal = new SefinNacionalClient(certificate, ambiente == 2 ? Homologacao : Producao, sendDpsPath: "dps", stripDpsPrefix: true, supportsEvents: false);
    }

    public async Task<NfseTransportResult> SendDpsAsync(string requestJson, CancellationToken cancellationToken = default)
    {
        NfseTransportResult nacional = await _nacional.SendDpsAsync(requestJson, cancellationToken).ConfigureAwait(false);
        // The request JSON is passed through unchanged, so the municipal send receives exactly
        // what the national endpoint rejected.
        return IsMunicipalEmitterDisabled(nacional)
            ? await _municipal.SendDpsAsync(requestJson, cancellationToken).ConfigureAwait(false)
            : nacional;
    }

    public async Task<NfseTransportResult> GetByDpsAsync(string idDps, CancellationToken cancellationToken = default)
    {
        NfseTransportResult nacional = await _nacional.GetByDpsAsync(idDps, cancellationToken).ConfigureAwait(false);
        // Rejected or Uncertain lookups are returned as they are. Only a NotFound triggers the
        // second query.
        return nacional.Kind == NfseOutcomeKind.NotFound
            ? await _municipal.GetByDpsAsync(idDps, cancellationToken).ConfigureAwait(false)
            : nacional;
    }

    public async Task<NfseTransportResult> GetByKeyAsync(string key, CancellationToken cancellationToken = default)
    {
        NfseTransportResult nacional = await _nacional.GetByKeyAsync(key, cancellationToken).ConfigureAwait(false);
        return nacional.Kind == NfseOutcomeKind.NotFound
            ? await _municipal.GetByKeyAsync(key, cancellationToken).ConfigureAwait(false)
            : nacional;
    }

    /// <summary>
    /// This call is never routed to the municipal client, which is built with supportsEvents set to
    /// false.
    /// </summary>
    public Task<NfseTransportResult> SendEventAsync(string key, string requestJson, CancellationToken cancellationToken = default) =>
        _nacional.SendEventAsync(key, requestJson, cancellationToken);

    public void Dispose()
    {
        // The municipal client is disposed first and then the national one. Both are owned by this
        // instance.
        _municipal.Dispose();
        _nacional.Dispose();
    }

    public Task<NfseTransportResult> GetCancellationAsync(string key, CancellationToken cancellationToken = default) =>
        _nacional.GetCancellationAsync(key, cancellationToken);

    /// <summary>
    /// The code is searched anywhere in the raw response, ignoring case. A Rejected result without
    /// it, or an Uncertain one that contains it, does not fall back.
    /// </summary>
    private static bool IsMunicipalEmitterDisabled(NfseTransportResult result) =>
        result.Kind == NfseOutcomeKind.Rejected
        && result.RawResponse.Contains("E0039", StringComparison.OrdinalIgnoreCase);
}
