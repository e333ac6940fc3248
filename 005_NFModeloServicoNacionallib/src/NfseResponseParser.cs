/*
 * Turns one HTTP status and response body from the national service into an NfseTransportResult
 * that carries an outcome kind. A 404 becomes NotFound. Other non-2xx codes become Rejected or
 * Uncertain, with a message taken from the error body. A 2xx body is read as a JSON object: NFS-e
 * or event XML is pulled from compressed or plain fields, then the access key and the note number
 * are read from fields or from that XML. The presence of XML or a key decides authorization, not
 * the status code. A 2xx body that is not JSON but starts with '<' is treated as the XML itself.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace NFModeloServicoNacional_lib;

public static class NfseResponseParser
{
    public static NfseTransportResult Parse(System.Net.HttpStatusCode statusCode, string body)
    {
        // The integer form is needed for the range checks below, because the enum itself has no
        // ordering helpers.
        int status = (int)statusCode;
        if (statusCode == System.Net.HttpStatusCode.NotFound)
            return new NfseTransportResult(NfseOutcomeKind.NotFound, status, body, null, null, "Documento não encontrado.", null);
        if (status < 200 || status >= 300)
        {
            // Only 4xx codes other than 408 and 429 count as Rejected. For example, 400 and 422
            // give Rejected, while 408, 429, 500, 503 and any 1xx or 3xx give Uncertain.
            NfseOutcomeKind kind = status >= 400 && status < 500 && statusCode != System.Net.HttpStatusCode.RequestTimeout && statusCode != (System.Net.HttpStatusCode)429
                ? NfseOutcomeKind.Rejected
                : NfseOutcomeKind.Uncertain;
            // The string overload falls back to the raw body, so a non-JSON error page still
            // yields a non-null message.
            return new NfseTransportResult(kind, status, body, null, null, ExtractMessage(body), null);
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            // A JSON array or scalar root is reported as Uncertain and is not treated as a parse
            // error.
            if (root.ValueKind != JsonValueKind.Object)
                return new NfseTransportResult(NfseOutcomeKind.Uncertain, status, body, null, null, "Resposta da SEFIN em formato inesperado.", null);

            // The compressed field wins over the plain one. If the payload codec throws a
            // FormatException or InvalidDataException, control lands in the catch below.
            string? xml = Read(root, "nfseXmlGZipB64") is { } xmlCompressed
                ? NfsePayloadCodec.DecompressBase64(xmlCompressed, 16777216)
                : Read(root, "nfseXml");
            // Event XML is looked at only when no NFS-e XML was found, so a response carrying both
            // keeps the NFS-e XML.
            xml ??= Read(root, "eventoXmlGZipB64") is { } eventCompressed
                ? NfsePayloadCodec.DecompressBase64(eventCompressed, 16777216)
                : Read(root, "eventoXml");
            // An explicit key field takes precedence over the Id taken from the XML. Both field
            // reads here are case-sensitive, unlike the error lookups.
            string? accessKey = NormalizeKey(Read(root, "chaveAcesso") ?? Read(root, "chNFSe") ?? ExtractKey(xml));
            long? number = ExtractNumber(xml);
            string? message = ExtractMessage(root);

            // A 200 that contains a key and also a non-empty erros array is still Authorized,
            // because errors are only consulted when both the XML and the key are blank.
            return !string.IsNullOrWhiteSpace(xml) || !string.IsNullOrWhiteSpace(accessKey)
                ? new NfseTransportResult(NfseOutcomeKind.Authorized, status, body, xml, accessKey, message, number)
                : HasErrors(root)
                    ? new NfseTransportResult(NfseOutcomeKind.Rejected, status, body, null, null, message ?? "Rejeição retornada pela SEFIN Nacional.", null)
                    : new NfseTransportResult(NfseOutcomeKind.Uncertain, status, body, null, null, "Resposta de sucesso sem autorização correlacionável.", null);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidDataException)
        {
            // Neither the key nor the number is required. Malformed XML still gives Authorized,
            // with a null key and a null number.
            if (body.TrimStart().StartsWith("<", StringComparison.Ordinal))
                return new NfseTransportResult(NfseOutcomeKind.Authorized, status, body, body, NormalizeKey(ExtractKey(body)), null, ExtractNumber(body));
            return new NfseTransportResult(NfseOutcomeKind.Uncertain, status, body, null, null, "Resposta não interpretável: " + ex.Message, null);
        }
    }

    /// <summary>
    /// A missing erros property, a non-array value, or an empty array all count as no errors.
    /// </summary>
    private static bool HasErrors(JsonElement root) =>
        TryGetPropertyIgnoreCase(root, "erros", out JsonElement errors)
        && errors.ValueKind == JsonValueKind.Array
        && errors.GetArrayLength() > 0;

    /// <summary>
    /// The name match is exact and case-sensitive. Numbers, null and objects under that name yield
    /// null.
    /// </summary>
    private static string? Read(JsonElement root, string name) => root.TryGetProperty(name, out JsonElement value)
        && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Structured erros entries take priority over mensagem, which in turn takes priority over
    /// message.
    /// </summary>
    private static string? ExtractMessage(JsonElement root) =>
        ExtractStructuredErrors(root)
        ?? Read(root, "mensagem")
        ?? Read(root, "message");

    private static string? ExtractMessage(string body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            // Any failure, including Read on a root that is not an object, ends in the bare catch
            // and returns the raw body.
            return ExtractMessage(document.RootElement) ?? body;
        }
        catch { return body; }
    }

    /// <summary>
    /// Constrói mensagem legível a partir do array 'erros' da resposta da SEFIN.
    /// Cada item vira "CODIGO - DESCRICAO", concatenado por "; ".
    /// </summary>
    private static string? ExtractStructuredErrors(JsonElement root)
    {
        if (!TryGetPropertyIgnoreCase(root, "erros", out JsonElement errors)) return null;
        if (errors.ValueKind != JsonValueKind.Array) return null;

        // For example, [{"codigo":"E1","descricao":" x "},{"descricao":"y"},5] becomes "E1 - x;
        // y". Items that are not objects, and objects with both fields blank, are skipped.
        List<string> messages = [];
        foreach (JsonElement item in errors.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            string? codigo = ReadIgnoreCase(item, "codigo");
            string? descricao = ReadIgnoreCase(item, "descricao");
            if (!string.IsNullOrWhiteSpace(codigo) && !string.IsNullOrWhiteSpace(descricao))
                messages.Add(codigo.Trim() + " - " + descricao.Trim());
            else if (!string.IsNullOrWhiteSpace(codigo))
                messages.Add(codigo.Trim());
            else if (!string.IsNullOrWhiteSpace(descricao))
                messages.Add(descricao.Trim());
        }

        // Returning null instead of an empty string lets ExtractMessage fall through to mensagem.
        return messages.Count > 0 ? string.Join("; ", messages) : null;
    }

    private static string? ReadIgnoreCase(JsonElement root, string name) =>
        TryGetPropertyIgnoreCase(root, name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// This is a linear scan in which the first property matching in any casing wins. A non-object
    /// root returns false and leaves value as default.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement root, string name, out JsonElement value)
    {
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in root.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }
        value = default;
        return false;
    }

    private static string? ExtractKey(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;
        try
        {
            using StringReader reader = new(xml);
            using XmlReader safe = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            // The first infNFSe element is matched by local name in any namespace. An Id of
            // "NFS123" becomes "123"; an Id without that exact uppercase prefix is returned
            // unchanged.
            string? id = XDocument.Load(safe).Descendants().FirstOrDefault(e => e.Name.LocalName == "infNFSe")?.Attribute("Id")?.Value;
            return id?.StartsWith("NFS", StringComparison.Ordinal) == true ? id[3..] : id;
        }
        catch { return null; }
    }

    private static long? ExtractNumber(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;
        try
        {
            using StringReader reader = new(xml);
            using XmlReader safe = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            // NumberStyles.None accepts only bare digits. Element text such as " 42", "-1", or a
            // value beyond the range of long fails the parse and yields null.
            return long.TryParse(XDocument.Load(safe).Descendants().FirstOrDefault(e => e.Name.LocalName == "nNFSe")?.Value, NumberStyles.None, CultureInfo.InvariantCulture, out long value) ? value : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The prefix check ignores case, so "nfs987" becomes "987". A null key stays null, and any
    /// other value is returned as is.
    /// </summary>
    private static string? NormalizeKey(string? key) => key?.StartsWith("NFS", StringComparison.OrdinalIgnoreCase) == true ? key[3..] : key;
}
