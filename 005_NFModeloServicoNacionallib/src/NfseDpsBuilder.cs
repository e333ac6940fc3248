/*
 * Turns an NfseDocument into serialized DPS XML by wrapping its id, version and InfoDPS content in
 * an NFSeNacional root and returning the serializer's document text. Cancellation XML goes to a
 * separate static serializer method, so the two outputs share no state.
 */
using NFModeloServicoNacional_lib.SEFIN;

namespace NFModeloServicoNacional_lib;

public sealed class NfseDpsBuilder
{
    public const string Namespace = "http://www.sped.fazenda.gov.br/nfse";

    public string Build(NfseDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var nfse = new NFSeNacional
        {
            NFModeloServicoNacionalID = document.Id,
            Versao = document.Version,
            InfoDps = new InfoDPS().GetInfoDPS(document)
        };
        var serializer = new NFSeNacionalSerializer(nfse);
        return serializer.Document.OuterXml;
    }

    public string BuildCancellation(NfseDocument document, string eventId, DateTimeOffset? eventTime = null) =>
        NFSeNacionalSerializer.SerializeCancellation(document, eventId, eventTime);
}
