/*
 * Turns the HTTP response to a cancellation confirmation query into an NfseTransportResult.
 * Non-2xx responses go to NfseResponseParser. A 2xx body may be raw XML, a JSON array or an
 * "eventos" wrapper, a JSON string holding XML or compressed base64, or an object carrying
 * "arquivoXml". Each unwrapped layer recurses into Parse with the inner text, and the outer body
 * is then put back as RawResponse. A result confirms only when Matches proves it is an evento for
 * the same key. Anything else becomes Uncertain, and GetRequest extracts the pedRegEvento from a
 * matched result.
 */
using System.Net;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace NFModeloServicoNacional_lib;

public static class NfseCancellationConfirmation
{
    public static NfseTransportResult Parse(HttpStatusCode status, string body, string key)
    {
        // Fallback result that keeps the status and raw body but has no FinalXml or key, so
        // Matches can never accept it.
        NfseTransportResult Uncertain()
            => new(NfseOutcomeKind.Uncertain, (int)status, body, null, null, "Resposta sem evento de cancelamento correlacionável.");

        // Error statuses are parsed generically and returned without any key check.
        if ((int)status < 200 || (int)status >= 300) return NfseResponseParser.Parse(status, body);
        try
        {
            // A body starting with '<' is wrapped as Authorized with itself as FinalXml, but it is
            // kept only if Matches confirms it.
            if (body.TrimStart().StartsWith("<", StringComparison.Ordinal))
            {
                var direct = new NfseTransportResult(NfseOutcomeKind.Authorized, (int)status, body, body, key, null);
                return Matches(direct, key) ? direct : Uncertain();
            }
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("eventos", out var events)) root = events;
            if (root.ValueKind == JsonValueKind.Array)
            {
                // An empty array reports NotFound, which is distinct from Uncertain.
                if (root.GetArrayLength() == 0) return new NfseTransportResult(NfseOutcomeKind.NotFound, (int)status, body, null, null, null);
                foreach (var item in root.EnumerateArray())
                {
                    // Each element is parsed as its own body and the first match wins. For
                    // example, with [event for another key, event for key] the first fails Matches
                    // and the second is returned with RawResponse set to the whole array.
                    var result = Parse(status, item.GetRawText(), key);
                    if (Matches(result, key)) return result with { RawResponse = body };
                }
                return Uncertain();
            }
            if (root.ValueKind == JsonValueKind.String)
            {
                var xml = root.GetString();
                // A string that is not XML is taken as compressed base64.
                if (!xml.TrimStart().StartsWith("<", StringComparison.Ordinal)) xml = NfsePayloadCodec.DecompressBase64(xml, 16 * 1024 * 1024);
                return Parse(status, xml, key) with { RawResponse = body };
            }
            // Numbers, booleans and null at the root cannot carry an event.
            if (root.ValueKind != JsonValueKind.Object) return Uncertain();
            if (root.TryGetProperty("arquivoXml", out var archive) && archive.ValueKind == JsonValueKind.String)
            {
                var text = archive.GetString();
                string xml;
                if (text.TrimStart().StartsWith("<", StringComparison.Ordinal)) xml = text;
                else
                {
                    try
                    {
                        xml = NfsePayloadCodec.DecompressBase64(text, 16 * 1024 * 1024);
                    }
                    catch (InvalidDataException)
                    {
                        // Fallback for base64 whose decoded text is itself XML or another
                        // compressed base64 layer; non-base64 input throws FormatException, which
                        // becomes Uncertain.
                        var bytes = Convert.FromBase64String(text);
                        var decoded = System.Text.Encoding.UTF8.GetString(bytes);
                        xml = decoded.TrimStart().StartsWith("<", StringComparison.Ordinal) ? decoded : NfsePayloadCodec.DecompressBase64(decoded, 16 * 1024 * 1024);
                    }
                }
                return Parse(status, xml, key) with { RawResponse = body };
            }
            var parsed = NfseResponseParser.Parse(status, root.GetRawText());
            // Rejections pass through without a key match, so the service's refusal is not hidden
            // behind Uncertain.
            if (parsed.Kind == NfseOutcomeKind.Rejected) return parsed with { RawResponse = body };
            return Matches(parsed, key) ? parsed with { RawResponse = body } : Uncertain();
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidDataException or InvalidOperationException)
        {
            return Uncertain();
        }
    }

    /// <summary>
    /// Garante que a confirmação pertence à mesma NFS-e; evento de outra chave não confirma cancelamento.
    /// </summary>
    public static bool Matches(NfseTransportResult result, string key)
    {
        // Only the key length is checked here, not its characters.
        if (string.IsNullOrWhiteSpace(result.FinalXml) || key.Length != 50) return false;
        try
        {
            XNamespace ns = "http://www.sped.fazenda.gov.br/nfse";
            var root = NfseCorrelation.SecureParse(result.FinalXml).Root;
            if (root?.Name != ns + "evento") return false;
            var info = root.Element(ns + "infEvento");
            // Requires infEvento with a chNFSe equal to key and an e101101 element somewhere below
            // it.
            if (info is null || !info.Descendants(ns + "chNFSe").Any(e => e.Value == key) || !info.Descendants(ns + "e101101").Any()) return false;
            // If there is more than one infPedReg, SingleOrDefault throws
            // InvalidOperationException, which is caught below and yields false.
            var request = info.Descendants(ns + "infPedReg").SingleOrDefault();
            // An absent infPedReg is accepted; a present one needs Id "PRE" + key + "101101", and
            // a missing Id compares as null and fails.
            return request is null || (string)request.Attribute("Id") == "PRE" + key + "101101";
        }
        catch (XmlException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reparses FinalXml only after Matches succeeds and returns the pedRegEvento unformatted, or
    /// null when there is no match or no such element.
    /// </summary>
    public static string GetRequest(NfseTransportResult result, string key)
        => !Matches(result, key) ? null : NfseCorrelation.SecureParse(result.FinalXml).Descendants("{http://www.sped.fazenda.gov.br/nfse}pedRegEvento").SingleOrDefault()?.ToString(SaveOptions.DisableFormatting);
}
