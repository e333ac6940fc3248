/*
 * Chooses one of two XML signature profiles, national or Campinas.
 */
namespace NFModeloServicoNacional_lib;

public enum NfseXmlSignatureProfile
{
    SefinNacional = 0,
    Campinas = 1
}
