/*
 * Decides whether an NFS-e returned by a query matches the RPS that was sent, and locates CompNfse
 * elements for AbrasfAuthorizedNfseParser. Provider document and registration, RPS number, series
 * and type, service value, description and recipient are read from the first descendant with each
 * local name and compared field by field. An empty response or one without CompNfse yields
 * NotFound; any mismatch yields Different.
 */
using System.Xml;

namespace NFServicoABRASF;

public enum AbrasfComparisonResult
{
    Same,
    Different,
    NotFound
}

public static class AbrasfNfseComparer
{
    public static AbrasfComparisonResult Compare(string sentXml, string queryResponseXml)
    {
        // Only the query response is checked for blankness; an empty or malformed sent XML makes
        // LoadXml throw.
        if (string.IsNullOrWhiteSpace(queryResponseXml)) return AbrasfComparisonResult.NotFound;

        var sent = Load(sentXml);
        var remote = Load(queryResponseXml);
        var comp = Find(remote, "CompNfse");
        if (comp == null) return AbrasfComparisonResult.NotFound;

        // The sent side is searched under Prestador while the remote side uses
        // IdentificacaoPrestador inside CompNfse.
        var sentProviderDoc = DocumentInside(sent, "Prestador");
        var remoteProviderDoc = DocumentInside(comp, "IdentificacaoPrestador");
        var sentRecipient = DocumentInside(sent, "IdentificacaoTomador");
        var remoteRecipient = DocumentInside(comp, "IdentificacaoTomador");
        // Absent fields read as empty strings: two empty texts compare equal, but SameDecimal
        // returns false for empty values, so a missing ValorServicos makes the result Different.
        var same =
            SameDigits(sentProviderDoc, remoteProviderDoc) &&
            SameRegistration(
                ValueInside(sent, "Prestador", "InscricaoMunicipal"),
                ValueInside(comp, "IdentificacaoPrestador", "InscricaoMunicipal")) &&
            SameText(ValueInside(sent, "IdentificacaoRps", "Numero"), ValueInside(comp, "IdentificacaoRps", "Numero")) &&
            SameText(ValueInside(sent, "IdentificacaoRps", "Serie"), ValueInside(comp, "IdentificacaoRps", "Serie")) &&
            SameText(ValueInside(sent, "IdentificacaoRps", "Tipo"), ValueInside(comp, "IdentificacaoRps", "Tipo")) &&
            SameDecimal(Value(sent, "ValorServicos"), Value(comp, "ValorServicos")) &&
            SameText(Value(sent, "Discriminacao"), Value(comp, "Discriminacao")) &&
            SameRecipient(sentRecipient, remoteRecipient);

        return same ? AbrasfComparisonResult.Same : AbrasfComparisonResult.Different;
    }

    /// <summary>
    /// Accepts a document whose root is CompNfse itself, otherwise takes the first CompNfse at any
    /// depth; the result is null when none exists.
    /// </summary>
    public static XmlElement? GetCompNfse(XmlDocument document) =>
        string.Equals(document.DocumentElement?.LocalName, "CompNfse", StringComparison.Ordinal)
            ? document.DocumentElement
            : Find(document, "CompNfse") as XmlElement;

    private static XmlDocument Load(string xml)
    {
        var document = new XmlDocument { PreserveWhitespace = true };
        document.LoadXml(xml);
        return document;
    }

    private static XmlNode? Find(XmlNode node, string localName) =>
        node.SelectSingleNode(".//*[local-name()='" + localName + "']");

    private static string Value(XmlNode node, string localName) =>
        Find(node, localName)?.InnerText?.Trim() ?? string.Empty;

    private static string ValueInside(XmlNode node, string container, string localName) =>
        Find(node, container) is { } child ? Value(child, localName) : string.Empty;

    private static string DocumentInside(XmlNode node, string container)
    {
        // Cnpj is preferred; Cpf is read only when the Cnpj under the container is missing or
        // blank.
        if (Find(node, container) is not { } child) return string.Empty;
        var cnpj = Value(child, "Cnpj");
        return string.IsNullOrWhiteSpace(cnpj) ? Value(child, "Cpf") : cnpj;
    }

    private static bool SameDigits(string left, string right) =>
        string.Equals(Digits(left), Digits(right), StringComparison.Ordinal);

    private static bool SameRecipient(string left, string right)
    {
        var l = Digits(left);
        var r = Digits(right);
        // Recipients match when their digits are equal, or when each side is either empty or the
        // fixed digit string tested in IsUnidentifiedRecipient.
        return string.Equals(l, r, StringComparison.Ordinal) ||
            (IsUnidentifiedRecipient(l) && IsUnidentifiedRecipient(r));
    }

    private static bool IsUnidentifiedRecipient(string value) =>
        string.IsNullOrEmpty(value) || string.Equals(value, "77777777777", StringComparison.Ordinal);

    private static bool SameText(string left, string right) =>
        string.Equals(NormalizeText(left), NormalizeText(right), StringComparison.OrdinalIgnoreCase);

    private static bool SameRegistration(string left, string right) =>
        AbrasfPendingIdentity.ValidRegistration(left) && AbrasfPendingIdentity.ValidRegistration(right) &&
        string.Equals(Digits(left).TrimStart('0'), Digits(right).TrimStart('0'), StringComparison.Ordinal);

    private static bool SameDecimal(string left, string right) =>
        decimal.TryParse(left, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var l) &&
        decimal.TryParse(right, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var r) &&
        l == r;

    private static string Digits(string value) => new(
        (value ?? string.Empty).Where(char.IsDigit).ToArray());

    private static string NormalizeText(string value) =>
        string.Join(' ', (value ?? string.Empty).Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
}
