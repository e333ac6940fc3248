namespace NFModeloServicoNacional_lib;

/// <summary>
/// One HTTP exchange with SEFIN as the transport saw it: status and body of the answer, or, when
/// no answer arrived, a null status and the error text. Handed to the observer registered through
/// ISefinNacionalClient.TryObserveExchange.
/// </summary>
public sealed record NfseHttpExchange(int? Status, string Body, string? MediaType, string? Url, string? Error = null);
