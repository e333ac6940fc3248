namespace NFModeloServicoNacional_lib.SEFIN;

/// <summary>
/// A SEFIN transport that NFSeNacionalWS wraps: the members of ISefinNacionalClient (send DPS,
/// look up by DPS and key, send and look up the cancel event, observe exchanges, dispose).
/// </summary>
public interface INfseNacionalWS : ISefinNacionalClient
{
}
