/*
 * Validates DPS or cancellation-request XML against XSD files read only from a local schema
 * folder. The folder is either fixed by the constructor or chosen per document from its tpAmb
 * value. Validate builds a schema set whose imports go through LocalSchemaResolver, so every
 * referenced XSD must lie inside the same folder. It then reads the whole document with DTDs
 * prohibited and no external resolver. All validation messages are collected and thrown together
 * as one exception.
 */
using System.Net;
using System.Xml;
using System.Xml.Schema;

namespace NFModeloServicoNacional_lib;

public sealed class NfseSchemaValidator
{
    private readonly string? _schemaRoot;

    public NfseSchemaValidator(string? schemaRoot = null)
    {
        _schemaRoot = schemaRoot;
    }

    public void ValidateDps(string xml) => Validate(xml, "DPS_v1.01.xsd");

    public void ValidateCancellation(string xml) => Validate(xml, "pedRegEvento_v1.01.xsd");

    private void Validate(string xml, string rootSchema)
    {
        // With no root from the constructor, each call parses the XML once to pick the folder,
        // then parses it again for validation.
        string root = _schemaRoot ?? ResolveSchemaRoot(xml);
        string schemaPath = Path.GetFullPath(Path.Combine(root, rootSchema));
        string schemaRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The full-path prefix check rejects a root schema name that escapes the folder through
        // ".." segments. A missing file is reported the same way.
        if (!schemaPath.StartsWith(schemaRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(schemaPath))
        {
            throw new FileNotFoundException("Pacote XSD oficial da NFS-e Nacional não encontrado.", schemaPath);
        }

        var schemaSet = new XmlSchemaSet { XmlResolver = new LocalSchemaResolver(root) };
        schemaSet.Add("http://www.sped.fazenda.gov.br/nfse", schemaPath);
        schemaSet.Compile();

        var errors = new List<string>();
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            Schemas = schemaSet,
            ValidationType = ValidationType.Schema
        };
        // Errors are gathered rather than thrown one at a time, so a single exception lists every
        // schema problem, one per line.
        settings.ValidationEventHandler += (_, e) => errors.Add(e.Message);
        using var text = new StringReader(xml);
        using var reader = XmlReader.Create(text, settings);
        // Reading to the end is what drives validation; the nodes themselves are discarded.
        while (reader.Read()) { }
        if (errors.Count > 0)
        {
            throw new XmlSchemaValidationException(string.Join(Environment.NewLine, errors));
        }
    }

    private static string ResolveSchemaRoot(string xml)
    {
        var documentElement = NfseXmlSigner.SecureLoad(xml).DocumentElement;
        // Both lookups use SingleOrDefault, so a duplicated infDPS, infPedReg or tpAmb element
        // makes this throw. A missing one leaves environment null and falls to the
        // invalid-environment case.
        var info = documentElement?.ChildNodes.OfType<XmlElement>().SingleOrDefault(e =>
            e.NamespaceURI == "http://www.sped.fazenda.gov.br/nfse" && e.LocalName is "infDPS" or "infPedReg");
        string? environment = info?.ChildNodes.OfType<XmlElement>().SingleOrDefault(e =>
            e.NamespaceURI == "http://www.sped.fazenda.gov.br/nfse" && e.LocalName == "tpAmb")?.InnerText;
        string packageRoot = Path.Combine(AppContext.BaseDirectory, "Schemas", "NFSeNacional");
        // For example, tpAmb "2" resolves to BaseDirectory/Schemas/NFSeNacional/1.01, and "1"
        // inserts a Producao folder before the version.
        return environment switch
        {
            "1" => Path.Combine(packageRoot, "Producao", "1.01"),
            "2" => Path.Combine(packageRoot, "1.01"),
            _ => throw new InvalidDataException("Ambiente fiscal da NFS-e inválido para selecionar o pacote XSD.")
        };
    }

    private sealed class LocalSchemaResolver : XmlResolver
    {
        private readonly string _root;

        public LocalSchemaResolver(string root)
        {
            _root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        public override System.Net.ICredentials? Credentials { set { } }

        /// <summary>
        /// Every include or import is served from disk only when it is a file URI under the schema
        /// root with an .xsd extension. Anything else aborts schema compilation with an
        /// XmlException.
        /// </summary>
        public override object GetEntity(Uri absoluteUri, string? role, Type? ofObjectToReturn)
        {
            if (!absoluteUri.IsFile)
            {
                throw new XmlException("Somente imports XSD locais são permitidos.");
            }

            string path = Path.GetFullPath(absoluteUri.LocalPath);
            if (!path.StartsWith(_root, StringComparison.OrdinalIgnoreCase) ||
                !path.EndsWith(".xsd", StringComparison.OrdinalIgnoreCase))
            {
                throw new XmlException("Import XSD fora do pacote oficial.");
            }

            return File.OpenRead(path);
        }
    }

}
