/*
 * Correlates NFS-e XML returned by the service with what was prepared and signed locally. Every
 * parse goes through SecureParse, and element comparisons use NormalizeElement so that attribute
 * order, namespace declarations and whitespace-only text do not count. MatchesPreparedXml compares
 * the infDPS or infPedReg child of two documents. MatchesAuthorizedDps checks the structure of an
 * authorized result and then delegates to Matches, which compares identifying fields against an
 * NfseDocument and, when given a signed attempt, the whole infDPS. NetValueWarning recomputes the
 * net amount from the DPS and describes any difference.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace NFModeloServicoNacional_lib;

public sealed record NfseClaim(long NoteId, DateTime StartedAtUtc, NfseOperation Operation);

public static class NfseCorrelation
{
    public static bool MatchesPreparedXml(string expected, string signed, NfseOperation operation)
    {
        // Send compares infDPS; every other operation compares infPedReg, looked up only as a
        // direct child of the root.
        var element = (XNamespace)"http://www.sped.fazenda.gov.br/nfse" + (operation == NfseOperation.Send ? "infDPS" : "infPedReg");
        var expectedElement = SecureParse(expected).Root?.Element(element);
        var signedElement = SecureParse(signed).Root?.Element(element);
        return expectedElement is not null && signedElement is not null && XNode.DeepEquals(NormalizeElement(expectedElement), NormalizeElement(signedElement));
    }

    public static bool MatchesAuthorizedDps(NfseDocument expected, NfseAttempt attempt, NfseTransportResult result)
    {
        // Requires Authorized, a positive Number, a 50-character ASCII alphanumeric key and
        // non-empty FinalXml.
        if (result.Kind != NfseOutcomeKind.Authorized || result.Number is null or <= 0 || result.Key?.Length is not 50 || result.Key.Any(c => !char.IsAsciiLetterOrDigit(c)) || string.IsNullOrWhiteSpace(result.FinalXml)) return false;
        XNamespace ns = "http://www.sped.fazenda.gov.br/nfse";
        var root = SecureParse(result.FinalXml).Root;
        var info = root?.Element(ns + "infNFSe");
        // The root must be NFSe with infNFSe Id "NFS" + key. nNFSe is parsed with
        // NumberStyles.None, so only plain digits pass; "0042" becomes 42 and must equal Number.
        if (root?.Name != ns + "NFSe" || info?.Attribute("Id")?.Value != "NFS" + result.Key || !long.TryParse(info.Element(ns + "nNFSe")?.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number != result.Number) return false;
        // Passing SignedXml forces the returned infDPS to equal the signed one exactly.
        return Matches(expected, result.FinalXml, result.Key, out _, attempt.SignedXml);
    }

    public static string NetValueWarning(string xml)
    {
        var info = SecureParse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == "infNFSe");
        var values = info?.Elements().FirstOrDefault(e => e.Name.LocalName == "valores");
        var dps = info?.Descendants().FirstOrDefault(e => e.Name.LocalName == "infDPS");
        // Takes the first descendant with that local name, ignoring namespace; an absent or
        // unparseable value gives null.
        decimal? Amount(XElement root, string name) => decimal.TryParse(root.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;
        if (values is null || dps is null) return null;
        var net = Amount(values, "vLiq");
        var service = Amount(dps, "vServ");
        if (net is null || service is null) return null;
        var ret = dps.Descendants().FirstOrDefault(e => e.Name.LocalName == "tpRetISSQN")?.Value;
        // Example: vServ 1000, vDescIncond 50, vRetIRRF 15, tpRetISSQN "2" and vISSQN 20 give 915;
        // a vLiq of 915 yields null. ISS is read from valores and subtracted only for "2" or "3".
        var expected = service.Value
            - (Amount(dps, "vDescIncond") ?? 0m)
            - (Amount(dps, "vDescCond") ?? 0m)
            - (Amount(dps, "vRetCP") ?? 0m)
            - (Amount(dps, "vRetIRRF") ?? 0m)
            - (Amount(dps, "vRetCSLL") ?? 0m)
            - ((ret == "2" || ret == "3") ? Amount(values, "vISSQN") ?? 0m : 0m);
        // Exact decimal equality; any difference yields the pt-BR currency-formatted warning.
        return expected == net.Value ? null : string.Format(CultureInfo.GetCultureInfo("pt-BR"), "Divergência no XML autorizado: líquido retornado {0:C2}; líquido calculado pelos descontos e retenções da DPS {1:C2}. Autorização preservada; revisar o retorno fiscal, sem retransmitir.", net, expected);
    }

    public static bool Matches(NfseDocument expected, string xml, string? returnedKey, out string error, string? signedAttempt = null)
    {
        error = string.Empty;
        try
        {
            var document = SecureParse(xml);
            // Falls back to the infDPS Id attribute when no IdDPS element exists.
            var id = Value(document, "IdDPS") ?? document.Descendants().FirstOrDefault(e => e.Name.LocalName == "infDPS")?.Attribute("Id")?.Value;
            // The first CNPJ or CPF in document order is treated as the issuer.
            var issuer = document.Descendants().FirstOrDefault(e => e.Name.LocalName is "CNPJ" or "CPF")?.Value;
            var series = Value(document, "serie");
            var number = Value(document, "nDPS");
            var service = Value(document, "vServ");
            // Replace removes every "NFS" in the Id, not only a prefix.
            var key = returnedKey ?? document.Descendants().FirstOrDefault(e => e.Name.LocalName == "infNFSe")?.Attribute("Id")?.Value?.Replace("NFS", "");
            var differences = new List<string>();
            if (signedAttempt is not null)
            {
                var sentDps = SecureParse(signedAttempt).Descendants().FirstOrDefault(e => e.Name.LocalName == "infDPS");
                var returnedDps = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "infDPS");
                if (sentDps is null || returnedDps is null || !XNode.DeepEquals(NormalizeElement(sentDps), NormalizeElement(returnedDps))) differences.Add("conteúdo da DPS assinada (tomador, serviço, tributos e valores)");
            }
            // Each field check is skipped when the field is absent from the XML.
            if (!string.IsNullOrWhiteSpace(id) && !string.Equals(id, expected.IdDps, StringComparison.OrdinalIgnoreCase)) differences.Add("IdDPS");
            // Both sides keep only letters and digits, uppercased, so "12.345.678/0001-90" matches
            // "12345678000190".
            if (!string.IsNullOrWhiteSpace(issuer) && !string.Equals(Normalize(issuer), Normalize(expected.IssuerDocument), StringComparison.OrdinalIgnoreCase)) differences.Add("emitente");
            // Leading zeros are ignored, so "001" and "1" match.
            if (!string.IsNullOrWhiteSpace(series) && !string.Equals(series.TrimStart('0'), expected.Series.TrimStart('0'), StringComparison.Ordinal)) differences.Add("série");
            if (!string.IsNullOrWhiteSpace(number) && expected.Number.HasValue && number.TrimStart('0') != expected.Number.Value.ToString(CultureInfo.InvariantCulture)) differences.Add("número");
            if (!string.IsNullOrWhiteSpace(service) && decimal.TryParse(service, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && value != expected.ServiceValue) differences.Add("valor");
            if (!string.IsNullOrWhiteSpace(key) && key.Length != 50) differences.Add("chave");
            if (differences.Count > 0) { error = "NFS-e não corresponde à tentativa: " + string.Join(", ", differences); return false; }
            // Even with no differences, at least one of id or key is needed to correlate.
            if (string.IsNullOrWhiteSpace(id) && string.IsNullOrWhiteSpace(key)) { error = "Resposta sem IdDPS ou chave correlacionável."; return false; }
            return true;
        }
        catch (Exception ex)
        {
            error = "XML de retorno inválido: " + ex.Message;
            return false;
        }
    }

    internal static XDocument SecureParse(string xml)
    {
        using var reader = new StringReader(xml);
        // DTDs are prohibited, there is no resolver and documents are capped at 32M characters;
        // whitespace is kept and only dropped later by NormalizeElement.
        using var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32 * 1024 * 1024 });
        return XDocument.Load(xmlReader, LoadOptions.PreserveWhitespace);
    }

    private static string Value(XDocument d, string name) => d.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
    /// <summary>
    /// Example: "12.345.678/0001-90" becomes "12345678000190".
    /// </summary>
    private static string Normalize(string value) => new(value.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Ordena atributos e ignora apenas indentação; texto e estrutura permanecem obrigatórios.
    /// </summary>
    private static XElement NormalizeElement(XElement source)
        => new(source.Name,
            source.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.ToString()),
            source.Nodes().Where(n => n is not XText text || !string.IsNullOrWhiteSpace(text.Value)).Select(n => n is XElement child ? NormalizeElement(child) : (XNode)new XText(((XText)n).Value)));
}
