/*
 * Checks that a byte array holds an NFCom processing XML whose note and protocol both match a
 * given 44-digit access key and emitter CNPJ. Cheap string checks on the key and CNPJ run first,
 * and the XML is parsed only when they pass. Parsing prohibits DTDs and uses no resolver, and
 * fields are read with namespace-qualified XPath. Any mismatch or malformed XML yields false
 * instead of an exception.
 */
using System.IO;
using System.Linq;
using System.Xml;

namespace SyriVia.Services.Invoices;

public static class AuthorizedNFComXmlValidator
{
    private const string Namespace = "http://www.portalfiscal.inf.br/nfcom";

    public static bool IsValid(byte[]? content, string? key, string? cnpj)
    {
        // The key must be exactly 44 ASCII digits; a null key fails because null?.Length is never
        // 44.
        if (content == null || content.Length == 0 || key?.Length != 44 || !key.All(c => c is >= '0' and <= '9'))
            return false;
        // Keeps only the digits, so "11.222.333/0001-81" becomes "11222333000181"; a null CNPJ
        // becomes empty and then fails the length check.
        var emitter = new string((cnpj ?? string.Empty).Where(c => c is >= '0' and <= '9').ToArray());
        // Key characters 6 to 19 must equal the 14 CNPJ digits, and characters 20 to 21 must be
        // "62".
        if (emitter.Length != 14 || key.Substring(6, 14) != emitter || key.Substring(20, 2) != "62")
            return false;
        try
        {
            using var stream = new MemoryStream(content, false);
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var reader = XmlReader.Create(stream, settings);
            var document = new XmlDocument { XmlResolver = null };
            document.Load(reader);
            var ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("n", Namespace);
            if (document.DocumentElement?.LocalName != "nfcomProc" || document.DocumentElement.NamespaceURI != Namespace)
                return false;
            var infNfcoms = document.SelectNodes("/n:nfcomProc/n:NFCom/n:infNFCom", ns);
            var infProts = document.SelectNodes("/n:nfcomProc/n:protNFCom/n:infProt", ns);
            // Exactly one infNFCom and one infProt are required; zero or duplicate nodes fail, so
            // the indexing below always has an element.
            if (infNfcoms?.Count != 1 || infProts?.Count != 1) return false;
            var infNfcom = infNfcoms[0]!;
            var infProt = infProts[0]!;
            // All of these must hold: Id is "NFCom" plus the key, emit/CNPJ equals the digits,
            // chNFCom equals the key, cStat is "100" and nProt is not blank. Comparisons are
            // exact, so padded node text fails.
            return infNfcom.Attributes?["Id"]?.Value == "NFCom" + key &&
                   infNfcom.SelectSingleNode("n:emit/n:CNPJ", ns)?.InnerText == emitter &&
                   infProt.SelectSingleNode("n:chNFCom", ns)?.InnerText == key &&
                   infProt.SelectSingleNode("n:cStat", ns)?.InnerText == "100" &&
                   !string.IsNullOrWhiteSpace(infProt.SelectSingleNode("n:nProt", ns)?.InnerText);
        }
        catch (XmlException) { return false; }
    }
}
