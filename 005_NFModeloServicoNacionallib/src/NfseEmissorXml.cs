/*
 * Pairs an XML string with its IdDps and an optional number.
 */
namespace NFModeloServicoNacional_lib
{
    public sealed record NfseEmissorXml(string Xml, long? Number, string IdDps);
}
