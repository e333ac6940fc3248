/*
 * Converts between NFCom (modelo 62) XML and the NFCom object model, in both directions. The model
 * constructor first checks the fiscal-benefit rules. It then builds infNFCom section by section,
 * recomputes the totals from the det elements it has just written, and appends infNFComSupl with
 * the QR code. Finally it signs the tree when a certificate is present. The XmlDocument
 * constructor walks an existing document with the "nfcom" prefix and fills a new model. Validate
 * replays the document through the embedded XSDs and collects the messages. Static helpers compute
 * the access key, find a protocol inside a consultation reply and wrap a note with its protocol in
 * nfcomProc.
 */
using NFModelo62_lib.ItemNF;
using NFModelo62_lib.ItemNF.Impostos;
using NFModelo62_lib.NF;
using NFModelo62_lib.TotalNF;
using SyriVia.Classes.Funcoes.CertLib;
using SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62;
using SyriVia.Models.Funcoes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace NFModelo62_lib.SEFAZ
{
    /// <summary>
    /// Which fields are meaningful depends on the constructor used. The model path fills _nf,
    /// _certificate and _versao and produces _document. The XmlDocument path fills _document and
    /// _nsmgr and rebuilds _nf. Only the reading path binds the namespace prefix used by the set*
    /// readers.
    /// </summary>
    public class NFComSerializer
    {
        /// <summary>
        /// Written as the default namespace on the built root, bound to the "nfcom" prefix for
        /// every namespace-aware XPath here, and used to register four of the five validation
        /// schemas.
        /// </summary>
        private const string NamespaceNFCom = "http://www.portalfiscal.inf.br/nfcom";

        /// <summary>
        /// Signing certificate. When it is null the built document is returned unsigned, and ide
        /// also receives the NotaFiscalID element, which is written only in that case.
        /// </summary>
        private System.Security.Cryptography.X509Certificates.X509Certificate2 _certificate;
        /// <summary>
        /// Message buffer shared by Validate and val_ValidationEventHandler. Validate recreates it
        /// at the start of each call, so it only holds messages from the latest validation.
        /// </summary>
        private StringBuilder logErros;
        /// <summary>
        /// Assigned only by the XmlDocument constructor. getXmlNode and every set* reader resolve
        /// the "nfcom" prefix through it, so those methods work only on an instance created from a
        /// document.
        /// </summary>
        private XmlNamespaceManager _nsmgr;
        private string _versao;
        /// <summary>
        /// Output of the building path (signed or re-parsed tree) or the document given to the
        /// reading constructor. It is what the parameterless Validate checks.
        /// </summary>
        private XmlDocument _document;

        private NFCom _nf;
        public NFCom NF { get { return _nf; } set { _nf = value; } }
        /// <summary>
        /// Assigning a new document does not re-read it into NF. The two properties are independent
        /// once the constructor has finished.
        /// </summary>
        public XmlDocument Document { get { return _document; } set { _document = value; } }

        /// <summary>
        /// Builds the XML immediately. The three fields must be assigned before NFComSerializerXML
        /// runs because it reads all of them. Exceptions from the benefit check, from missing model
        /// parts or from signing propagate out of this constructor, so no half-built instance is
        /// returned.
        /// </summary>
        public NFComSerializer(NFCom nf, System.Security.Cryptography.X509Certificates.X509Certificate2 cert, string versao)
        {
            _versao = versao;
            _certificate = cert;
            _nf = nf;
            NFComSerializerXML();
        }

        /// <summary>
        /// Reading constructor. It keeps the caller's document as _document and rebuilds a fresh
        /// NFCom model from it. It throws when the root is not NFCom/infNFCom in the NFCom
        /// namespace.
        /// </summary>
        public NFComSerializer(XmlDocument nfe)
        {
            // This changes the flag on the caller's own document object, which also affects how
            // that document is saved later.
            nfe.PreserveWhitespace = false;

            // Binds the prefix "nfcom" to the NFCom namespace. Every "./nfcom:..." path in the
            // set* methods depends on this binding against the document's name table.
            _nsmgr = new XmlNamespaceManager(nfe.NameTable);
            _nsmgr.AddNamespace("nfcom", NamespaceNFCom);

            _document = nfe;

            // Fills _versao and _nf from the document. It must run after _document and _nsmgr are
            // set, since getXmlNode reads both.
            setInfoNFCom();
        }

        /// <summary>
        /// Returns the existing key when Identificacao.Chave is already filled, so repeated calls
        /// are cheap and stable. Otherwise it concatenates nine fields with no separators. These
        /// are the IBGE UF code, the emission year and month as yyMM, the issuer CNPJ, the model
        /// (2), series (3), number (9), emission type, authorizer site and the numeric code (7),
        /// with widths as passed to int2str. It then appends the check digit. It returns an empty
        /// string when Identificacao or Emitente is missing.
        /// </summary>
        public static string calcChaveNfe(NFModelo62_lib.NF.InfoNFCom nfe)
        {
            if (string.IsNullOrEmpty(nfe.Identificacao.Chave))
            {
                if (nfe.Identificacao != null && nfe.Emitente != null)
                {
                    string uf = NFModelo62_lib.Extension.uf2codIBGE(nfe.Identificacao.Uf);
                    string anomes = nfe.Identificacao.Emissao.ToString("yyMM");
                    string cnpj = nfe.Emitente.Cnpj;
                    string modelo = NFModelo62_lib.Extension.int2str(nfe.Identificacao.Modelo, 2);
                    string serie = NFModelo62_lib.Extension.int2str(nfe.Identificacao.Serie, 3);
                    string nf = NFModelo62_lib.Extension.int2str(nfe.Identificacao.Numero, 9);
                    // The emission type enum is written as its integer value. The same conversion
                    // is used for tpEmis in ide, so key and element agree.
                    string tipoEmissao = ((int)nfe.Identificacao.Tipo).ToString();
                    string sac = nfe.Identificacao.Site_Autorizador.ToString();
                    string codigoNFe = NFModelo62_lib.Extension.int2str(nfe.Identificacao.Codigo, 7);
                    StringBuilder chave = new StringBuilder();

                    // The check digit is not part of this base string. It is computed over the
                    // string and appended afterwards.
                    chave.AppendFormat("{0}{1}{2}{3}{4}{5}{6}{7}{8}", uf, anomes, cnpj, modelo, serie, nf, tipoEmissao, sac, codigoNFe);

                    // Utils.calcDV receives only the base string, never a string that already
                    // contains a digit.
                    int dv = Utils.calcDV(chave.ToString());

                    chave.Append(dv);

                    // Caching the digit and the key on the model is what lets getIdentificacao
                    // write cDV and getinfNFComSupl read Chave later. Both run after getInfoNfcom
                    // has called this method.
                    nfe.Identificacao.Digito_Verificador = dv;
                    nfe.Identificacao.Chave = chave.ToString();

                    return chave.ToString();
                }
                else { return ""; }
            }
            else { return nfe.Identificacao.Chave; }
        }

        /// <summary>
        /// True only when a document exists and schema validation produced no message. An empty
        /// file name means nothing is written to the log.
        /// </summary>
        public bool Validate()
        {
            return this._document != null && Validate(this._document, "") == "";
        }

        /// <summary>
        /// Returns every schema message joined by line breaks, or an empty string when the document
        /// is valid. A null document yields a single message instead of an exception. The log file
        /// is written only when a file name is given and there is at least one message.
        /// </summary>
        public string Validate(XmlDocument doc, string fileName)
        {
            // A new buffer per call keeps messages from an earlier validation out of this result.
            logErros = new StringBuilder();

            if (doc == null)
            {
                logErros.AppendLine("Documento NFCom nulo para validação.");
                if (!string.IsNullOrEmpty(fileName))
                {
                    SyriVia.Services.Logging.ResilientFileLogWriter.Append(fileName, logErros.ToString());
                }
                return logErros.ToString();
            }

            XmlReader tiposGeralNFCom;
            XmlReader DFeTiposBasicos;
            XmlReader nfcomTiposBasico;
            XmlReader xmldsigcoreschema;
            XmlReader nfcom_v1;
            XmlReaderSettings settings = new XmlReaderSettings();

            // Each schema is loaded from an embedded resource. CreateSchemaReader throws when a
            // resource is absent, so a build without the schema files fails here and not during
            // reading.
            tiposGeralNFCom = CreateSchemaReader("tiposGeralNFCom_v1.00.xsd");
            DFeTiposBasicos = CreateSchemaReader("DFeTiposBasicos_v1.00.xsd");
            nfcomTiposBasico = CreateSchemaReader("nfcomTiposBasico_v1.00.xsd");
            xmldsigcoreschema = CreateSchemaReader("xmldsig-core-schema_v1.01.xsd");
            nfcom_v1 = CreateSchemaReader("nfcom_v1.00.xsd");

            settings.ValidationType = ValidationType.Schema;
            // The three type libraries are added before the main nfcom_v1 schema, all under the
            // NFCom namespace. The signature schema goes under the XML-DSig namespace so a
            // Signature element in a signed note can be validated too.
            settings.Schemas.Add(NamespaceNFCom, tiposGeralNFCom);
            settings.Schemas.Add(NamespaceNFCom, DFeTiposBasicos);
            settings.Schemas.Add(NamespaceNFCom, nfcomTiposBasico);
            settings.Schemas.Add("http://www.w3.org/2000/09/xmldsig#", xmldsigcoreschema);
            settings.Schemas.Add(NamespaceNFCom, nfcom_v1);
            // With a handler attached, the reader reports schema errors to it instead of throwing,
            // so validation runs to the end and collects every message.
            settings.ValidationEventHandler += new ValidationEventHandler(val_ValidationEventHandler);

            // The DOM is serialized to text and re-read through a validating reader. What is
            // checked is the markup produced by InnerXml, not the in-memory node objects.
            XmlReader reader = XmlReader.Create(NFModelo62_lib.Extension.ToStream(doc.InnerXml), settings);
            // The loop body is empty on purpose. Reading every node to the end is what drives the
            // validation callbacks.
            while (reader.Read()) { }
            if (fileName != "" && logErros.Length > 0)
            {
                SyriVia.Services.Logging.ResilientFileLogWriter.Append(fileName, logErros.ToString());
            }

            return logErros.ToString();
        }

        /// <summary>
        /// Resolves the manifest resource named "NFModelo62_lib.SEFAZ.schemas." plus the file name.
        /// For example, "nfcom_v1.00.xsd" becomes "NFModelo62_lib.SEFAZ.schemas.nfcom_v1.00.xsd".
        /// The stream is handed to the returned reader and not disposed here.
        /// </summary>
        internal static XmlReader CreateSchemaReader(string schemaFileName)
        {
            string resourceName = "NFModelo62_lib.SEFAZ.schemas." + schemaFileName;
            Assembly assembly = Assembly.GetExecutingAssembly();
            Stream schemaStream = assembly.GetManifestResourceStream(resourceName);
            if (schemaStream == null)
            {
                throw new Exception("Resource " + resourceName + " not found");
            }
            return XmlReader.Create(schemaStream);
        }

        /// <summary>
        /// Answers whether any IBSCBS element in the NFCom namespace appears anywhere in the
        /// document. A null document or a document without a root gives false instead of an
        /// exception.
        /// </summary>
        private static bool XmlTemIBSCBS(XmlDocument doc)
        {
            if (doc?.DocumentElement == null) return false;
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("nfcom", NamespaceNFCom);
            return doc.SelectSingleNode("//nfcom:IBSCBS", nsmgr) != null;
        }

        /// <summary>
        /// Severity is not checked, so every reported event ends up in logErros and makes the
        /// parameterless Validate return false.
        /// </summary>
        private void val_ValidationEventHandler(object sender, ValidationEventArgs e)
        {
            logErros.AppendLine(e.Message);
        }

        /// <summary>
        /// Produces a separate document by re-parsing the source markup, with whitespace not
        /// preserved. The built tree is therefore handed on as freshly parsed text and not as the
        /// nodes created by the builders.
        /// </summary>
        private static XmlDocument CloneDocumentPreservingUnicode(XmlDocument source)
        {
            var clone = new XmlDocument
            {
                PreserveWhitespace = false
            };

            clone.LoadXml(source.InnerXml);
            return clone;
        }

        /// <summary>
        /// Looks for the infProt whose chNFCom equals the key. It first tries the fixed path under
        /// retConsSitNFCom/protNFCom, then any infProt anywhere in the reply. A null reply gives an
        /// empty NFComProtocolo, while a reply with no match gives null, so callers must handle
        /// both. The key is placed inside a single-quoted XPath literal, so it must not contain an
        /// apostrophe.
        /// </summary>
        public static NFComProtocolo GetProtocoloDeConsultaNFCom(string chave, XmlDocument proto)
        {
            if (proto == null) return new NFComProtocolo();

            var nsmgr = new XmlNamespaceManager(proto.NameTable);
            nsmgr.AddNamespace("nfcom", NamespaceNFCom);

            string xpath = string.Format("/nfcom:retConsSitNFCom/nfcom:protNFCom/nfcom:infProt[nfcom:chNFCom='{0}']", chave);
            XmlNode node = proto.SelectSingleNode(xpath, nsmgr);

            if (node == null)
            {
                // The fallback search ignores where infProt sits, so replies wrapped differently
                // from retConsSitNFCom still match as long as the namespace and key agree.
                node = proto.SelectSingleNode(string.Format("//nfcom:infProt[nfcom:chNFCom='{0}']", chave), nsmgr);
            }

            if (node == null) return null;

            return new NFComProtocolo(node, nsmgr);
        }

        /// <summary>
        /// Creates a new document holding the NFCom root and the protocol node side by side under
        /// nfcomProc. ImportNode copies both inputs deeply, so the source documents are not
        /// changed.
        /// </summary>
        public static XmlDocument GetNFcomProcessada(XmlDocument nfcom, XmlNode protocolo)
        {
            XmlDocument v = new XmlDocument
            {
                PreserveWhitespace = false
            };

            XmlDeclaration dec = v.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement nfcomProc = v.CreateElement("nfcomProc", NamespaceNFCom);
            XmlElement protNFCom = v.CreateElement("protNFCom", NamespaceNFCom);

            // Importing is required because nodes from another document cannot be appended
            // directly into this one.
            XmlElement NFCom = (XmlElement)v.ImportNode(nfcom.DocumentElement, true);
            XmlElement prot = (XmlElement)v.ImportNode(protocolo, true);

            // Takes the version from the first child of the NFCom root, which must be infNFCom
            // carrying a versao attribute. That value is copied onto both nfcomProc and protNFCom
            // so all three agree.
            string versao = NFCom.ChildNodes[0].Attributes.GetNamedItem("versao").InnerText;

            // The declaration is appended before nfcomProc so it stays the first node of the
            // document.
            v.AppendChild(dec);
            v.AppendChild(nfcomProc);
            nfcomProc.SetAttribute("versao", versao);
            nfcomProc.AppendChild(NFCom);
            nfcomProc.AppendChild(protNFCom);

            // The imported protocol becomes the only child of the newly created protNFCom element.
            protNFCom.AppendChild(prot);
            protNFCom.SetAttribute("versao", versao);

            return v;
        }


        /// <summary>
        /// Runs the full build in a fixed order. The benefit check comes first, so an invalid item
        /// throws before any XML exists. infNFCom is built next and infNFComSupl after it, because
        /// the QR code needs the key that building infNFCom stores on the model. Signing or cloning
        /// comes last.
        /// </summary>
        private void NFComSerializerXML()
        {
            ValidarBeneficiosFiscais();

            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = false;

            XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            // The root is created without a namespace and receives the namespace as a literal
            // xmlns attribute. Child elements are created by local name only, and later lookups by
            // local-name() do not depend on the namespace.
            XmlElement NFCome = doc.CreateElement("NFCom");
            NFCome.SetAttribute("xmlns", NamespaceNFCom);
            doc.AppendChild(dec);
            doc.AppendChild(NFCome);
            getInfoNfcom(doc, NFCome);

            getinfNFComSupl(doc, NFCome);

            // The signer receives the re-parsed markup, the name of the element to sign (infNFCom)
            // and a label. The document it returns becomes _document.
            if (_certificate != null)
            {
                var assinatura = CloneDocumentPreservingUnicode(doc);
                this._document = AssinadorXmlFiscal.AssinarOuFalhar(assinatura.InnerXml, "infNFCom", _certificate, "NFCom 62");
            }
            else
            {
                // Without a certificate, a failure while cloning is only logged. _document then
                // stays null, and the parameterless Validate returns false.
                try
                {
                    this._document = CloneDocumentPreservingUnicode(doc);
                }
                catch (Exception ex)
                {
                    Utils.Log.Write("2:" + ex.Message + " " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Builds infNFCom with versao and Id attributes and then every child section. The calls
        /// run in the same order as the elements in the output, so moving a call reorders the XML.
        /// getTotaisComSomatorio must stay after getItens because it sums the det elements already
        /// appended to this node.
        /// </summary>
        private void getInfoNfcom(XmlDocument doc, XmlNode node)
        {
            XmlElement emitente = doc.CreateElement("infNFCom");
            XmlAttribute Id = doc.CreateAttribute("Id");
            XmlAttribute versao = doc.CreateAttribute("versao");
            // Attributes are appended versao first and Id second, which is the order they appear
            // in the serialized element.
            emitente.Attributes.Append(versao);
            emitente.Attributes.Append(Id);
            Utils.appendChild(doc, node, emitente);

            versao.InnerText = _versao;
            // Id is "NFCom" followed by the access key. Computing the key here also stores the
            // check digit that getIdentificacao writes as cDV a few calls later.
            Id.InnerText = Id.InnerText = string.Format("NFCom{0}", calcChaveNfe(_nf.InfoNfcom));

            getIdentificacao(doc, emitente);
            getEmitente(doc, emitente);
            getDestinatario(doc, emitente);
            getAssinante(doc, emitente);
            getSubstituicao(doc, emitente);
            getCofaturamento(doc, emitente);
            getItens(doc, emitente);
            getTotaisComSomatorio(doc, emitente);
            // Notes whose finality is adjustment get no billing group. For every other finality,
            // getFaturamento chooses between gFat and gFatCentral based on the billing type.
            if (_nf.InfoNfcom.Identificacao.Finalidade != eFinalidade.NFCom_Ajuste)
                getFaturamento(doc, emitente);
            getInfoAdicional(doc, emitente);
            getResponsavelTec(doc, emitente);
        }

        /// <summary>
        /// Appends infNFComSupl as a sibling of infNFCom under the root. It reads
        /// Identificacao.Chave, which is filled only after getInfoNfcom has run calcChaveNfe, so
        /// calling this first would produce a QR code without a key.
        /// </summary>
        private void getinfNFComSupl(XmlDocument doc, XmlNode node)
        {
            XmlElement infNFComSupl = doc.CreateElement("infNFComSupl");
            Utils.appendChild(doc, node, infNFComSupl);
            // NT-2025/002: qrCodNFCom é OBRIGATÓRIO em infNFComSupl (grupo, não na raiz).
            string qrCodNFCom = Utils.UrlQRCode(
                _nf.InfoNfcom.Emitente.Endereco.Uf,
                _nf.InfoNfcom.Identificacao.Ambiente,
                _nf.InfoNfcom.Identificacao.Chave);
            // The URL built from issuer UF, environment and key is stored as the only child of the
            // group.
            Utils.insertXmlElement(doc, infNFComSupl, "qrCodNFCom", qrCodNFCom);
        }

        /// <summary>
        /// Builds ide and appends it to infNFCom only after all children are in place. Enum fields
        /// are written as their integer values. The element order written here is the order in the
        /// output.
        /// </summary>
        private void getIdentificacao(XmlDocument doc, XmlNode node)
        {

            XmlElement ide = doc.CreateElement("ide");

            // The NotaFiscalID element is written only in unsigned output. A signed note never
            // carries it.
            if (_certificate == null)
            {
                Utils.insertXmlElement(doc, ide, "NotaFiscalID", _nf.InfoNfcom.Identificacao.NotaFiscalID.ToString());
            }

            Utils.insertXmlElement(doc, ide, "cUF", NFModelo62_lib.Extension.uf2codIBGE(_nf.InfoNfcom.Identificacao.Uf));
            Utils.insertXmlElement(doc, ide, "tpAmb", ((int)_nf.InfoNfcom.Identificacao.Ambiente).ToString());
            Utils.insertXmlElement(doc, ide, "mod", _nf.InfoNfcom.Identificacao.Modelo.ToString());
            Utils.insertXmlElement(doc, ide, "serie", _nf.InfoNfcom.Identificacao.Serie.ToString());
            Utils.insertXmlElement(doc, ide, "nNF", _nf.InfoNfcom.Identificacao.Numero.ToString());
            // cNF uses the same 7-digit int2str formatting as the access key, so the element and
            // the key segment match.
            Utils.insertXmlElement(doc, ide, "cNF", NFModelo62_lib.Extension.int2str(_nf.InfoNfcom.Identificacao.Codigo, 7));
            // This reads the digit cached by calcChaveNfe. It reads whatever the model already
            // held when a key was supplied by the caller.
            Utils.insertXmlElement(doc, ide, "cDV", _nf.InfoNfcom.Identificacao.Digito_Verificador.ToString());
            // The emission time is written with seconds and a UTC offset (the zzz part), in the
            // form yyyy-MM-ddTHH:mm:ss±hh:mm.
            Utils.insertXmlElement(doc, ide, "dhEmi", _nf.InfoNfcom.Identificacao.Emissao.ToString("yyyy-MM-ddTHH:mm:sszzz"));
            Utils.insertXmlElement(doc, ide, "tpEmis", ((int)_nf.InfoNfcom.Identificacao.Tipo).ToString());
            Utils.insertXmlElement(doc, ide, "nSiteAutoriz", _nf.InfoNfcom.Identificacao.Site_Autorizador.ToString());
            // The custom format pads to at least seven digits. For example, 123456 becomes
            // "0123456", while a seven-digit code is written unchanged.
            Utils.insertXmlElement(doc, ide, "cMunFG", _nf.InfoNfcom.Identificacao.Codigo_Municipio.ToString("0######"));
            Utils.insertXmlElement(doc, ide, "finNFCom", ((int)_nf.InfoNfcom.Identificacao.Finalidade).ToString());
            Utils.insertXmlElement(doc, ide, "tpFat", ((int)_nf.InfoNfcom.Identificacao.Faturamento_Tipo).ToString());
            // The process version is a fixed literal and not the _versao passed to the
            // constructor.
            Utils.insertXmlElement(doc, ide, "verProc", "1.00");
            if (_nf.InfoNfcom.Identificacao.IndPrePago > 0) //opcional
            {
                Utils.insertXmlElement(doc, ide, "indPrePago", _nf.InfoNfcom.Identificacao.IndPrePago.ToString());
            }

            // gCompraGov is nested inside ide only when the model carries a government purchase.
            // The same object is later passed to IBSCBS so the reduction in pRedutor also lowers
            // the effective rates.
            if (_nf.InfoNfcom.Identificacao.CompraGovernamental != null)
            {
                var gcg = _nf.InfoNfcom.Identificacao.CompraGovernamental;
                XmlElement gCompraGov = doc.CreateElement("gCompraGov");
                Utils.insertXmlElement(doc, gCompraGov, "tpEnteGov", ((int)gcg.TipoEnteGovernamental).ToString());
                // pRedutor always uses a dot and two decimals regardless of the machine culture.
                // For example, 12.5 becomes "12.50".
                Utils.insertXmlElement(doc, gCompraGov, "pRedutor", gcg.PercentualReducao.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));

                ide.AppendChild(gCompraGov);
            }
            node.AppendChild(ide);
        }

        /// <summary>
        /// Builds dest. The name comes first, then one identifier chosen in priority order:
        /// idOutros for a foreign recipient with an id, a 14-digit CNPJ, or a CPF of up to 11
        /// digits. indIEDest and IE follow, and then the address. If none of the identifier
        /// conditions hold, no identifier element is written.
        /// </summary>
        private void getDestinatario(XmlDocument doc, XmlNode node)
        {
            XmlElement dest = doc.CreateElement("dest");
            node.AppendChild(dest);

            Utils.insertXmlElement(doc, dest, "xNome", NormalizeTextForSchema(_nf.InfoNfcom.Destinatario.Nome)); //Razão Social (obrigatório se pessoa jurídica e se indIEDest=1,2); Se indIEDest=9 e CPF não informado, preencher com NÃO CONTRIBUINTE;
            // Non-digits are stripped before checking lengths, so a formatted value such as
            // "11.222.333/0001-44" becomes 14 digits and passes the CNPJ test.
            string cnpjDestinatario = Utils.limpaNaoNumerico(_nf.InfoNfcom.Destinatario.Cnpj ?? string.Empty);
            string cpfDestinatario = Utils.limpaNaoNumerico(_nf.InfoNfcom.Destinatario.Cpf ?? string.Empty);
            string idEstrangeiroDestinatario = NormalizeTextForSchema(_nf.InfoNfcom.Destinatario.IdEstrangeiro);
            // A recipient counts as foreign only when an address exists and its UF is "EX".
            bool destinatarioEstrangeiro = _nf.InfoNfcom.Destinatario.Endereco != null && _nf.InfoNfcom.Destinatario.Endereco.Uf == "EX";

            if (destinatarioEstrangeiro && !string.IsNullOrWhiteSpace(idEstrangeiroDestinatario))
            {
                Utils.insertXmlElement(doc, dest, "idOutros", idEstrangeiroDestinatario);
            }
            else if (!string.IsNullOrEmpty(cnpjDestinatario) && cnpjDestinatario.Length == 14)
            {
                Utils.insertXmlElement(doc, dest, "CNPJ", cnpjDestinatario);
            }
            else if (!string.IsNullOrEmpty(cpfDestinatario) && cpfDestinatario.Length <= 11)
            {
                Utils.insertXmlElement(doc, dest, "CPF", cpfDestinatario);
            }

            // In these UFs an exempt recipient gets indIEDest 2 with IE "ISENTO". In every other
            // UF the same recipient falls back to indIEDest 9 with no IE.
            string[] aliquotasReduzidas = { "RJ", "GO", "MT", "PA", "TO", "ES" };

            // With no explicit indicator the value is derived: foreign gives 9, and CPF holders
            // give 9 unless they are rural producers. The remaining PJ path depends on whether IE
            // and CNPJ are filled and on the exemption flag.
            if (_nf.InfoNfcom.Destinatario.IndicadorIE == null)
            {
                if (destinatarioEstrangeiro)
                {
                    Utils.insertXmlElement(doc, dest, "indIEDest", "9");
                }
                else if (!string.IsNullOrEmpty(cpfDestinatario) && cpfDestinatario.Length <= 11)
                {
                    // Destinatário pessoa física: apenas produtor rural informa a IE.

                    if (_nf.InfoNfcom.Destinatario.ProdutorRural && !_nf.InfoNfcom.Destinatario.IE_ISENTO)
                    {
                        Utils.insertXmlElement(doc, dest, "indIEDest", "1");  // Contribuinte ICMS (informar a IE do destinatário)
                        Utils.insertIfNotEmpty(doc, dest, "IE", _nf.InfoNfcom.Destinatario.IE);
                    }
                    else if (_nf.InfoNfcom.Destinatario.ProdutorRural && _nf.InfoNfcom.Destinatario.IE_ISENTO)
                    {
                        // This branch reads Destinatario.Endereco.Uf without a null check, so an
                        // exempt rural producer must have an address.
                        if (aliquotasReduzidas.Contains(_nf.InfoNfcom.Destinatario.Endereco.Uf))
                        {
                            Utils.insertXmlElement(doc, dest, "indIEDest", "2");  // Contribuinte isento de Inscrição no cadastro de Contribuintes do ICMS (OBS: No caso de NFC-e informar indIEDest=9)
                            Utils.insertXmlElement(doc, dest, "IE", "ISENTO");
                        }
                        else
                        {
                            Utils.insertXmlElement(doc, dest, "indIEDest", "9");  // Não Contribuinte, que pode ou não possuir Inscrição Estadual no Cadastro de Contribuintes do ICMS 
                        }
                    }
                    else
                    {
                        Utils.insertXmlElement(doc, dest, "indIEDest", "9");
                    }
                }
                else
                {
                    //Destinatario PJ ou estrangeiro
                    if (string.IsNullOrWhiteSpace(_nf.InfoNfcom.Destinatario.IE) || string.IsNullOrWhiteSpace(_nf.InfoNfcom.Destinatario.Cnpj))
                    {
                        Utils.insertXmlElement(doc, dest, "indIEDest", "9");
                    }
                    else if (_nf.InfoNfcom.Destinatario.IE_ISENTO)
                    {
                        if (aliquotasReduzidas.Contains(_nf.InfoNfcom.Destinatario.Endereco.Uf))
                        {
                            Utils.insertXmlElement(doc, dest, "indIEDest", "2");  // Contribuinte isento de Inscrição no cadastro de Contribuintes do ICMS (OBS: No caso de NFC-e informar indIEDest=9)
                            Utils.insertXmlElement(doc, dest, "IE", "ISENTO");
                        }
                        else
                        {
                            Utils.insertXmlElement(doc, dest, "indIEDest", "9");  // Não Contribuinte, que pode ou não possuir Inscrição Estadual no Cadastro de Contribuintes do ICMS 
                        }
                    }
                    else
                    {
                        Utils.insertXmlElement(doc, dest, "indIEDest", "1");  // Contribuinte ICMS (informar a IE do destinatário)
                        Utils.insertIfNotEmpty(doc, dest, "IE", _nf.InfoNfcom.Destinatario.IE);
                    }
                }
            }
            else
            {
                // An explicit indicator is overridden by the foreign case: "EX" always produces 9.
                // This branch also requires Endereco to be non-null.
                if (_nf.InfoNfcom.Destinatario.Endereco.Uf == "EX")
                {
                    Utils.insertXmlElement(doc, dest, "indIEDest", "9");
                }
                else if (_nf.InfoNfcom.Destinatario.IndicadorIE == 1)
                {
                    Utils.insertXmlElement(doc, dest, "indIEDest", "1");  // Contribuinte ICMS (informar a IE do destinatário)
                    // With indicator 1, IE is omitted when it is empty or the exemption flag is
                    // set, even though the indicator says contributor.
                    if (_nf.InfoNfcom.Destinatario.IE != "" && !_nf.InfoNfcom.Destinatario.IE_ISENTO)
                    {
                        Utils.insertIfNotEmpty(doc, dest, "IE", _nf.InfoNfcom.Destinatario.IE);
                    }
                }
                else if (_nf.InfoNfcom.Destinatario.IndicadorIE == 2)
                {
                    Utils.insertXmlElement(doc, dest, "indIEDest", "2");  // Contribuinte isento de Inscrição no cadastro de Contribuintes do ICMS (OBS: No caso de NFC-e informar indIEDest=9)
                    Utils.insertIfNotEmpty(doc, dest, "IE", "ISENTO");
                }
                else if (_nf.InfoNfcom.Destinatario.IndicadorIE == 9)
                {
                    Utils.insertXmlElement(doc, dest, "indIEDest", "9");  // Não Contribuinte, que pode ou não possuir Inscrição Estadual no Cadastro de Contribuintes do ICMS 
                }
                else
                {
                    // Indicator values other than 1, 2 and 9 are written as given. IE follows
                    // under the same conditions as indicator 1.
                    Utils.insertXmlElement(doc, dest, "indIEDest", _nf.InfoNfcom.Destinatario.IndicadorIE.ToString());
                    if (_nf.InfoNfcom.Destinatario.IE != "" && !_nf.InfoNfcom.Destinatario.IE_ISENTO)
                    {
                        Utils.insertIfNotEmpty(doc, dest, "IE", _nf.InfoNfcom.Destinatario.IE);
                    }
                }
            }

            // enderDest is appended only when an address exists. The address phone is passed as
            // telefone, so getEndereco's fallback to endereco.Fone gives the same value.
            if (_nf.InfoNfcom.Destinatario.Endereco != null)
            {
                XmlElement enderDest = doc.CreateElement("enderDest");

                dest.AppendChild(enderDest);

                getEndereco(doc, enderDest, _nf.InfoNfcom.Destinatario.Endereco, _nf.InfoNfcom.Destinatario.Endereco.Fone, _nf.InfoNfcom.Destinatario.Email);
            }
        }

        /// <summary>
        /// Builds emit in the fixed order CNPJ, IE, optional IEUFDest, CRT, xNome, xFant and the
        /// address. Names go through the shared text normalization. The address is written without
        /// country fields.
        /// </summary>
        private void getEmitente(XmlDocument doc, XmlNode node)
        {
            XmlElement emit = doc.CreateElement("emit");
            node.AppendChild(emit);

            Utils.insertXmlElement(doc, emit, "CNPJ", _nf.InfoNfcom.Emitente.Cnpj);

            Utils.insertXmlElement(doc, emit, "IE", _nf.InfoNfcom.Emitente.IE);

            if (!string.IsNullOrWhiteSpace(_nf.InfoNfcom.Emitente.IE_UF_Destino))
            {
                // The IE for the destination UF is left-padded with zeros to 14 characters. For
                // example, "12345" becomes "00000000012345".
                Utils.insertIfNotEmpty(doc, emit, "IEUFDest", _nf.InfoNfcom.Emitente.IE_UF_Destino.PadLeft(14, '0'));
            }

            Utils.insertXmlElement(doc, emit, "CRT", _nf.InfoNfcom.Emitente.CRT.ToString());
            Utils.insertXmlElement(doc, emit, "xNome", NormalizeTextForSchema(_nf.InfoNfcom.Emitente.Nome));
            Utils.insertXmlElement(doc, emit, "xFant", NormalizeTextForSchema(_nf.InfoNfcom.Emitente.Fantasia));
            if (_nf.InfoNfcom.Emitente.Endereco != null)
            {
                XmlElement enderEmit = doc.CreateElement("enderEmit");
                emit.AppendChild(enderEmit);
                // The final argument false suppresses cPais and xPais for the issuer address.
                getEndereco(doc, enderEmit, _nf.InfoNfcom.Emitente.Endereco, _nf.InfoNfcom.Emitente.Endereco.Fone, _nf.InfoNfcom.Emitente.Email, false);
            }
        }

        /// <summary>
        /// Writes the address children in schema order. Free-text parts are normalized, the
        /// complement, country, phone and e-mail are optional, and country fields also require
        /// incluirPais and a positive country code.
        /// </summary>
        private void getEndereco(XmlDocument doc, XmlElement ender, NFModelo62_lib.NF.Endereco endereco, string telefone = "", string email = "", bool incluirPais = true)
        {
            Utils.insertXmlElement(doc, ender, "xLgr", NormalizeTextForSchema(endereco.Logradouro));
            Utils.insertXmlElement(doc, ender, "nro", NormalizeTextForSchema(endereco.Numero));
            Utils.insertIfNotEmpty(doc, ender, "xCpl", LimparComplementoXml(endereco.Complemento));
            Utils.insertXmlElement(doc, ender, "xBairro", NormalizeTextForSchema(endereco.Bairro));
            Utils.insertXmlElement(doc, ender, "cMun", endereco.Codigo_municipio.ToString());
            Utils.insertXmlElement(doc, ender, "xMun", NormalizeTextForSchema(endereco.Municipio));
            Utils.insertXmlElement(doc, ender, "CEP", endereco.Cep);
            Utils.insertXmlElement(doc, ender, "UF", endereco.Uf);
            if (incluirPais && endereco.Codigo_pais > 0)
            {
                Utils.insertIfNotEmpty(doc, ender, "cPais", endereco.Codigo_pais.ToString());
                Utils.insertIfNotEmpty(doc, ender, "xPais", NormalizeTextForSchema(endereco.Pais));
            }
            // A blank telefone argument falls back to the address's own phone. A null result
            // becomes an empty string before truncation.
            string foneParaTag = string.IsNullOrWhiteSpace(telefone) ? endereco.Fone : telefone;
            // The phone is cut to 12 characters before Extension.Clear runs, so any characters
            // Clear removes still count toward those 12.
            Utils.insertIfNotEmpty(doc, ender, "fone", Extension.Clear(Extension.MaxLenght(foneParaTag ?? string.Empty, 12)));
            // The e-mail is normalized first and then limited to 60 characters.
            Utils.insertIfNotEmpty(doc, ender, "email", Extension.MaxLenght(NormalizeTextForSchema(email), 60));
        }

        /// <summary>
        /// Delegates to the same normalization used for every other free-text field, so the
        /// complement follows the same character rules.
        /// </summary>
        private static string LimparComplementoXml(string complemento)
        {
            return NormalizeTextForSchema(complemento);
        }

        /// <summary>
        /// Builds assinante from Destinatario.Assinante, which must be non-null. Code, type and
        /// usage type are always written. The contract number and dates are written only when
        /// filled.
        /// </summary>
        private void getAssinante(XmlDocument doc, XmlNode node)
        {
            XmlElement assinante = doc.CreateElement("assinante");
            node.AppendChild(assinante);

            Utils.insertXmlElement(doc, assinante, "iCodAssinante", NormalizeTextForSchema(_nf.InfoNfcom.Destinatario.Assinante.Codigo_Assinante));
            Utils.insertXmlElement(doc, assinante, "tpAssinante", _nf.InfoNfcom.Destinatario.Assinante.Tipo_Assinante.ToString());
            Utils.insertXmlElement(doc, assinante, "tpServUtil", _nf.InfoNfcom.Destinatario.Assinante.Tipo_Utilizacao.ToString());
            string nContrato = NormalizeTextForSchema(_nf.InfoNfcom.Destinatario.Assinante.Num_Contrato);
            if (!string.IsNullOrEmpty(nContrato))
            {
                Utils.insertXmlElement(doc, assinante, "nContrato", nContrato);
            }
            // DateTime.MinValue, the default of an unset date, counts as no start date, and the
            // element is omitted.
            if (_nf.InfoNfcom.Destinatario.Assinante.Data_Inicio_Contrato != DateTime.MinValue)
            {
                Utils.insertXmlElement(doc, assinante, "dContratoIni", _nf.InfoNfcom.Destinatario.Assinante.Data_Inicio_Contrato.ToString("yyyy-MM-dd"));
            }
            // The end date is nullable. Both null and MinValue leave dContratoFim out.
            if (_nf.InfoNfcom.Destinatario.Assinante.Data_Fim_Contrato != null && _nf.InfoNfcom.Destinatario.Assinante.Data_Fim_Contrato != DateTime.MinValue)
            {
                Utils.insertXmlElement(doc, assinante, "dContratoFim", _nf.InfoNfcom.Destinatario.Assinante.Data_Fim_Contrato.Value.ToString("yyyy-MM-dd"));
            }
        }

        /// <summary>
        /// SHA-256 over the UTF-8 bytes of the text, returned as Base64. The 32-byte digest always
        /// yields 44 characters: 11 groups of 4, the last one padded with "=".
        /// </summary>
        private static string GerarHash115Base64(string conteudo)
        {
            using (var sha256 = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(conteudo);
                byte[] hash = sha256.ComputeHash(bytes);
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Writes gSub only for substitution notes that carry Substituicao data. It holds either
        /// the original key in chNFCom or, when that key is empty, a gNF group describing the
        /// earlier paper document. motSub closes the group.
        /// </summary>
        private void getSubstituicao(XmlDocument doc, XmlNode node)
        {
            if (_nf.InfoNfcom.Identificacao.Finalidade == eFinalidade.NFCom_Substituicao && _nf.InfoNfcom.Substituicao != null)
            {
                XmlElement gSub = doc.CreateElement("gSub");
                node.AppendChild(gSub);
                Utils.insertIfNotEmpty(doc, gSub, "chNFCom", _nf.InfoNfcom.Substituicao.ChaveNFComOriginal_Sub);
                // gNF is the alternative to chNFCom. It is built only when no original key was
                // given.
                if (string.IsNullOrEmpty(_nf.InfoNfcom.Substituicao.ChaveNFComOriginal_Sub))
                {
                    XmlElement gNF = doc.CreateElement("gNF");
                    gSub.AppendChild(gNF);
                    Utils.insertIfNotEmpty(doc, gNF, "CNPJ", _nf.InfoNfcom.Substituicao.CNPJFiscal_Sub);
                    Utils.insertIfNotEmpty(doc, gNF, "mod", _nf.InfoNfcom.Substituicao.ModeloDocumento_Sub);
                    Utils.insertIfNotEmpty(doc, gNF, "serie", _nf.InfoNfcom.Substituicao.SerieDocumento_Sub);
                    // The document number is written through Convert.ToString, so only a non-null
                    // number reaches the element.
                    if (_nf.InfoNfcom.Substituicao.NumeroDocumentoFiscal_Sub != null)
                    {
                        if (_nf.InfoNfcom.Substituicao.NumeroDocumentoFiscal_Sub.ToString() != "")
                            Utils.insertIfNotEmpty(doc, gNF, "nNF", Convert.ToString(_nf.InfoNfcom.Substituicao.NumeroDocumentoFiscal_Sub));
                    }
                    Utils.insertIfNotEmpty(doc, gNF, "CompetEmis", _nf.InfoNfcom.Substituicao.CompetenciaEmissao_Sub);
                    // The hash is computed only when Hash115_Sub is filled in, so a null or empty
                    // value leaves hash115 out.
                    Utils.insertIfNotEmpty(doc, gNF, "hash115", string.IsNullOrEmpty(_nf.InfoNfcom.Substituicao.Hash115_Sub) ? _nf.InfoNfcom.Substituicao.Hash115_Sub : GerarHash115Base64(_nf.InfoNfcom.Substituicao.Hash115_Sub));
                }

                // The reason is appended after chNFCom or gNF, keeping it last inside gSub.
                Utils.insertIfNotEmpty(doc, gSub, "motSub", _nf.InfoNfcom.Substituicao.Motivo_Sub);
            }
        }

        /// <summary>
        /// Writes gCofat only for the co-billing type, and reads Faturamento, which must be
        /// non-null then. Each child is written only when its value is filled.
        /// </summary>
        private void getCofaturamento(XmlDocument doc, XmlNode node)
        {
            if (_nf.InfoNfcom.Identificacao.Faturamento_Tipo == eTipoFaturamento.Cofaturamento)
            {
                XmlElement gCofat = doc.CreateElement("gCofat");
                node.AppendChild(gCofat);

                if (!string.IsNullOrEmpty(_nf.InfoNfcom.Faturamento.ChaveNFComLocal_Cofat))
                {
                    Utils.insertXmlElement(doc, gCofat, "chNFComLocal", _nf.InfoNfcom.Faturamento.ChaveNFComLocal_Cofat);
                }
                // GrupoNFModelo_Cofat works as a switch for gNF. Any non-empty value builds the
                // group, and the reader sets it to "1" when it finds gNF.
                if (!string.IsNullOrEmpty(_nf.InfoNfcom.Faturamento.GrupoNFModelo_Cofat))
                {
                    XmlElement gNF = doc.CreateElement("gNF");
                    gCofat.AppendChild(gNF);
                    if (!string.IsNullOrEmpty(_nf.InfoNfcom.Faturamento.CNPJFiscal_Cofat))
                    {
                        Utils.insertXmlElement(doc, gNF, "CNPJ", _nf.InfoNfcom.Faturamento.CNPJFiscal_Cofat);
                    }
                    if (!string.IsNullOrEmpty(_nf.InfoNfcom.Faturamento.ModeloDocumento_Cofat))
                    {
                        Utils.insertXmlElement(doc, gNF, "mod", _nf.InfoNfcom.Faturamento.ModeloDocumento_Cofat);
                    }
                    if (!string.IsNullOrEmpty(_nf.InfoNfcom.Faturamento.SerieDocumento_Cofat))
                    {
                        Utils.insertXmlElement(doc, gNF, "serie", _nf.InfoNfcom.Faturamento.SerieDocumento_Cofat);
                    }

                    if (_nf.InfoNfcom.Faturamento.NumeroDocumentoFiscal_Cofat != null)
                    {
                        if (_nf.InfoNfcom.Faturamento.NumeroDocumentoFiscal_Cofat.ToString() != "")
                            Utils.insertXmlElement(doc, gNF, "nNF", Convert.ToString(_nf.InfoNfcom.Faturamento.NumeroDocumentoFiscal_Cofat));
                    }
                    if (!string.IsNullOrEmpty(_nf.InfoNfcom.Faturamento.CompetenciaEmissao_Cofat))
                    {
                        Utils.insertXmlElement(doc, gNF, "CompetEmis", _nf.InfoNfcom.Faturamento.CompetenciaEmissao_Cofat);
                    }

                    // Unlike the substitution group, the co-billing hash115 is written exactly as
                    // stored and is not hashed here.
                    if (!string.IsNullOrEmpty(_nf.InfoNfcom.Faturamento.Hash115_Cofat))
                    {
                        Utils.insertXmlElement(doc, gNF, "hash115", _nf.InfoNfcom.Faturamento.Hash115_Cofat);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one det per model item, in list order, with nItem and the optional previous-key
        /// attributes. Each det holds prod and then imposto. Tax groups are appended in a fixed
        /// order: ICMS, ICMSUFDest, PIS, COFINS, FUST, FUNTTEL, retTrib and IBSCBS.
        /// GetTotaisSomatorios later reads these groups back.
        /// </summary>
        private void getItens(XmlDocument doc, XmlNode node)
        {
            foreach (ItemNFCom item in _nf.InfoNfcom.Produtos)
            {
                XmlElement det = doc.CreateElement("det");
                det.SetAttribute("nItem", item.N_Item.ToString());
                if (!string.IsNullOrEmpty(item.Chave_Acesso_Anterior))
                {
                    det.SetAttribute("chNFComAnt", item.Chave_Acesso_Anterior);
                }
                if (!string.IsNullOrEmpty(item.N_Item_Anterior))
                {
                    det.SetAttribute("nItemAnt", item.N_Item_Anterior);
                }
                node.AppendChild(det);

                XmlElement prod = doc.CreateElement("prod");
                det.AppendChild(prod);
                getProdutos(doc, prod, item);

                XmlElement imposto = doc.CreateElement("imposto");
                det.AppendChild(imposto);
                // The interstate group is written only together with an ICMS group. That keeps the
                // regular ICMS group as the first child whose name starts with "ICMS", which
                // GetTotaisSomatorios relies on.
                if (item.Produto.ICMS != null)
                {
                    getImpostosICMS(doc, imposto, item.Produto.ICMS);
                    // The interstate data and RetTrib are fetched by property name through
                    // reflection. A missing or null property yields null, and the group is
                    // skipped.
                    getImpostosICMS_InterEstadual(doc, imposto, GetObjectProperty(item.Produto, "ICMSINTERESTADUAL"));
                }
                else
                {
                    // Items without ICMS get indSemCST set to 1 in place of any ICMS group.
                    XmlElement indSemCST = doc.CreateElement("indSemCST");
                    indSemCST.InnerText = "1";
                    imposto.AppendChild(indSemCST);
                }

                if (item.Produto.PIS != null)
                {
                    getImpostosPIS(doc, imposto, item.Produto.PIS);
                }

                if (item.Produto.COFINS != null)
                {
                    getImpostosCOFINS(doc, imposto, item.Produto.COFINS);
                }

                if (item.Produto.FUST != null)
                {
                    getImpostosFUST(doc, imposto, item.Produto.FUST);
                }

                if (item.Produto.FUNTTEL != null)
                {
                    getImpostosFUNTTEL(doc, imposto, item.Produto.FUNTTEL);
                }
                getImpostosRetTrib(doc, imposto, GetObjectProperty(item.Produto, "RetTrib"));

                if (item.Produto.IBSCBS != null)
                {
                    // The note-level government purchase is passed down so the reduced-rate groups
                    // can apply its reduction percentage.
                    getIBSCBS(doc, imposto, item.Produto.IBSCBS, _nf.InfoNfcom.Identificacao.CompraGovernamental);
                }
            }
        }

        /// <summary>
        /// Writes prod. CFOP, CNPJLD, vDesc, vOutro, dExpiracao, indDevolucao and CNPJCobrTerc are
        /// each conditional. Quantity uses 4 decimals and unit value 8. vProd comes from
        /// NFModelo62ItemTotalCalculator and is the value later summed into the note total.
        /// </summary>
        private void getProdutos(XmlDocument doc, XmlNode prod, NFModelo62_lib.ItemNF.ItemNFCom item)
        {
            Utils.insertXmlElement(doc, prod, "cProd", item.Produto.Codigo);
            Utils.insertXmlElement(doc, prod, "xProd", NormalizeXProdForSchema(item.Produto.Descricao));
            Utils.insertXmlElement(doc, prod, "cClass", item.Produto.Cod_Classificacao);

            var cfopProd = item.Produto.CFOP;
            // A blank CFOP or the literal "0" omits the element.
            if (!string.IsNullOrWhiteSpace(cfopProd) && cfopProd != "0")
            {
                Utils.insertXmlElement(doc, prod, "CFOP", cfopProd);
            }
            if (!string.IsNullOrWhiteSpace(item.Produto.CNPJLD))
            {
                // CNPJLD is written only for classification codes beginning with "130". A null
                // code is treated as not matching.
                if (item.Produto.Cod_Classificacao?.StartsWith("130") ?? false)
                {//Código de Classificação do Item: 130
                    Utils.insertXmlElement(doc, prod, "CNPJLD", item.Produto.CNPJLD);
                }
            }
            Utils.insertXmlElement(doc, prod, "uMed", item.Produto.Unidade_Med.ToString());
            Utils.insertXmlElement(doc, prod, "qFaturada", NFModelo62_lib.Extension.dec2str(item.Produto.Quantidade_Fat, 4, true));
            Utils.insertXmlElement(doc, prod, "vItem", NFModelo62_lib.Extension.dec2str(item.Produto.Valor_unitario_item, 8, true));
            // Discount and other charges appear only when positive, so zero and negative values
            // leave the elements out.
            if (item.Produto.Desconto > 0)
            {
                Utils.insertXmlElement(doc, prod, "vDesc", NFModelo62_lib.Extension.dec2str(item.Produto.Desconto, 2, true));
            }
            if (item.Produto.Valor_Outro > 0)
            {
                Utils.insertXmlElement(doc, prod, "vOutro", NFModelo62_lib.Extension.dec2str(item.Produto.Valor_Outro, 2, true));
            }
            // vProd is derived from quantity, unit value, discount and other charges by the
            // calculator, not read from the model. It is formatted with two decimals and invariant
            // culture, so a dot is always the separator.
            decimal vProd = SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62.NFModelo62ItemTotalCalculator.Calculate(
                item.Produto.Quantidade_Fat,
                item.Produto.Valor_unitario_item,
                item.Produto.Desconto,
                item.Produto.Valor_Outro);
            Utils.insertXmlElement(doc, prod, "vProd", vProd.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
            if (item.Produto.Data_Expiracao != null)
            {
                Utils.insertXmlElement(doc, prod, "dExpiracao", item.Produto.Data_Expiracao.Value.ToString("yyyy-MM-dd"));
            }
            if (item.Produto.Indicador_Devolucao != null)
            {
                Utils.insertXmlElement(doc, prod, "indDevolucao", item.Produto.Indicador_Devolucao.ToString());
            }
            // CNPJCobrTerc is written only in the Homologacao environment, after normalization
            // against the item's classification code. An empty normalized result omits it.
            if (_nf.InfoNfcom.Identificacao.Ambiente == eAmbienteNFCom.Homologacao)
            {
                var cnpjCob = CnpjCobrancaTerceiros62.Normalizar(item.Produto.Cod_Classificacao, item.Produto.CNPJCobrTerc);
                if (!string.IsNullOrWhiteSpace(cnpjCob))
                {
                    Utils.insertXmlElement(doc, prod, "CNPJCobrTerc", cnpjCob);
                }
            }
        }

        /// <summary>
        /// Product descriptions share the same normalization as every other free-text field.
        /// </summary>
        private static string NormalizeXProdForSchema(string descricao)
        {
            return NormalizeTextForSchema(descricao);
        }

        /// <summary>
        /// Single point where free text is normalized before it reaches the XML. Names, address
        /// parts, contract number, complement and e-mail all pass through it.
        /// </summary>
        private static string NormalizeTextForSchema(string value)
        {
            return StringUtils.NormalizeCadastroDescricao55_62(value);
        }

        /// <summary>
        /// Reads a public property by name through reflection. It returns null for a null source, a
        /// missing property or a null value, so a renamed property in the model silently drops the
        /// group that depends on it.
        /// </summary>
        private static object GetObjectProperty(object source, string propertyName)
        {
            if (source == null)
            {
                return null;
            }

            var property = source.GetType().GetProperty(propertyName);
            return property != null ? property.GetValue(source, null) : null;
        }

        /// <summary>
        /// Converts through ToString and decimal.TryParse in the current culture, which round-trips
        /// a decimal value. Null or unparsable values give 0.
        /// </summary>
        private static decimal GetDecimalProperty(object source, string propertyName)
        {
            object value = GetObjectProperty(source, propertyName);
            if (value == null)
            {
                return 0;
            }
            decimal result;
            return decimal.TryParse(value.ToString(), out result) ? result : 0;
        }

        /// <summary>
        /// Same approach for integers. A value whose text is not an integer, such as "1.5", gives
        /// 0.
        /// </summary>
        private static int GetIntProperty(object source, string propertyName)
        {
            object value = GetObjectProperty(source, propertyName);
            if (value == null)
            {
                return 0;
            }
            int result;
            return int.TryParse(value.ToString(), out result) ? result : 0;
        }

        /// <summary>
        /// Null becomes an empty string, so optional elements fed by this helper receive an empty
        /// value.
        /// </summary>
        private static string GetStringProperty(object source, string propertyName)
        {
            object value = GetObjectProperty(source, propertyName);
            return value == null ? string.Empty : value.ToString();
        }

        /// <summary>
        /// Writes ICMSUFDest only when the destination UF code is positive. cUFDest goes on the
        /// element as an attribute, followed by the base, FCP rate, ICMS rate, FCP value,
        /// destination value and issuer value, each with two decimals. The benefit code is
        /// optional.
        /// </summary>
        private void getImpostosICMS_InterEstadual(XmlDocument doc, XmlNode imposto, object icms_interestadual)
        {
            if (icms_interestadual != null && GetIntProperty(icms_interestadual, "CodigoUFDestino") > 0)
            {
                XmlElement ICMSUFDest = doc.CreateElement("ICMSUFDest");

                ICMSUFDest.SetAttribute("cUFDest", GetIntProperty(icms_interestadual, "CodigoUFDestino").ToString());
                Utils.insertXmlElement(doc, ICMSUFDest, "vBCUFDest", NFModelo62_lib.Extension.dec2str(GetDecimalProperty(icms_interestadual, "BaseCalculoICMSUFDestino"), 2, true));
                Utils.insertXmlElement(doc, ICMSUFDest, "pFCPUFDest", NFModelo62_lib.Extension.dec2str(GetDecimalProperty(icms_interestadual, "PercICMSFCPUFDestino"), 2, true));
                Utils.insertXmlElement(doc, ICMSUFDest, "pICMSUFDest", NFModelo62_lib.Extension.dec2str(GetDecimalProperty(icms_interestadual, "AliquotaICMSUFDestino"), 2, true));
                Utils.insertXmlElement(doc, ICMSUFDest, "vFCPUFDest", NFModelo62_lib.Extension.dec2str(GetDecimalProperty(icms_interestadual, "ValorFCPUFDestino"), 2, true));
                Utils.insertXmlElement(doc, ICMSUFDest, "vICMSUFDest", NFModelo62_lib.Extension.dec2str(GetDecimalProperty(icms_interestadual, "ValorICMSUFDestino"), 2, true));
                Utils.insertXmlElement(doc, ICMSUFDest, "vICMSUFEmi", NFModelo62_lib.Extension.dec2str(GetDecimalProperty(icms_interestadual, "ValorICMSUFRemetente"), 2, true));
                Utils.insertIfNotEmpty(doc, ICMSUFDest, "cBenefUFDest", GetStringProperty(icms_interestadual, "CodigoBeneficioFiscalUFDest"));

                imposto.AppendChild(ICMSUFDest);


            }
        }

        /// <summary>
        /// FUST group with base, rate and value at two decimals. Null input writes nothing.
        /// getItens already checks for null before calling.
        /// </summary>
        private void getImpostosFUST(XmlDocument doc, XmlNode imposto, FUST fust)
        {
            if (fust != null)
            {
                XmlElement FUST = doc.CreateElement("FUST");
                imposto.AppendChild(FUST);
                Utils.insertIfNotEmpty(doc, FUST, "vBC", NFModelo62_lib.Extension.dec2str(fust.Base_FUST, 2, true));
                Utils.insertIfNotEmpty(doc, FUST, "pFUST", NFModelo62_lib.Extension.dec2str(fust.Aliquota_FUST, 2, true));
                Utils.insertIfNotEmpty(doc, FUST, "vFUST", NFModelo62_lib.Extension.dec2str(fust.Valor_FUST, 2, true));

            }
        }

        /// <summary>
        /// FUNTTEL group, built the same way as FUST with its own element names.
        /// </summary>
        private void getImpostosFUNTTEL(XmlDocument doc, XmlNode imposto, FUNTTEL funttel)
        {
            if (funttel != null)
            {
                XmlElement FUNTTEL = doc.CreateElement("FUNTTEL");
                imposto.AppendChild(FUNTTEL);
                Utils.insertIfNotEmpty(doc, FUNTTEL, "vBC", NFModelo62_lib.Extension.dec2str(funttel.Base_FUNTTEL, 2, true));
                Utils.insertIfNotEmpty(doc, FUNTTEL, "pFUNTTEL", NFModelo62_lib.Extension.dec2str(funttel.Aliquota_FUNTTEL, 2, true));
                Utils.insertIfNotEmpty(doc, FUNTTEL, "vFUNTTEL", NFModelo62_lib.Extension.dec2str(funttel.Valor_FUNTTEL, 2, true));
            }
        }

        /// <summary>
        /// Writes retTrib from reflected values. The IRRF base and IRRF use 8 decimals while the
        /// other retentions use 2. The total builder rounds vIRRF to 2 decimals per item before
        /// summing it.
        /// </summary>
        private void getImpostosRetTrib(XmlDocument doc, XmlNode imposto, object ret)
        {
            if (ret != null)
            {
                XmlElement retTrib = doc.CreateElement("retTrib");
                imposto.AppendChild(retTrib);
                Utils.insertIfNotEmpty(doc, retTrib, "vRetPIS", NFModelo62_lib.Extension.dec2str(GetDecimalProperty(ret, "PIS_Retencao"), 2, true));
                Utils.insertIfNotEmpty(doc, retTrib, "vRetCofins", NFModelo62_lib.Extension.dec2str(GetDecimalProperty(ret, "COFINS_Retencao"), 2, true));
                Utils.insertIfNotEmpty(doc, retTrib, "vRetCSLL", NFModelo62_lib.Extension.dec2str(GetDecimalProperty(ret, "CSLL_Retencao"), 2, true));
                Utils.insertIfNotEmpty(doc, retTrib, "vBCIRRF", NFModelo62_lib.Extension.dec2str(GetDecimalProperty(ret, "Base_IRRF_Retencao"), 8, true));
                Utils.insertIfNotEmpty(doc, retTrib, "vIRRF", NFModelo62_lib.Extension.dec2str(GetDecimalProperty(ret, "IRRF_Retencao"), 8, true));
            }
        }

        /// <summary>
        /// Picks the ICMS group element from the CST, then fills that group's children in a second
        /// switch. Both the ISENTA and NAOTRIBUTADA CSTs map to ICMS40. Only these six CSTs have a
        /// group, so the item's CST must be one of them.
        /// </summary>
        private void getImpostosICMS(XmlDocument doc, XmlNode imposto, ICMS icms)
        {
            XmlElement tag = null;
            //Modelo 62 atualmente utiliza somente CST 00,20,40,51,90
            switch (icms.CST)
            {
                case eTributacaoICMS.INTEGRAL:
                    tag = doc.CreateElement("ICMS00");
                    break;
                case eTributacaoICMS.REDUCAOBC:
                    tag = doc.CreateElement("ICMS20");
                    break;
                case eTributacaoICMS.NAOTRIBUTADA:
                case eTributacaoICMS.ISENTA:
                    tag = doc.CreateElement("ICMS40");
                    break;
                case eTributacaoICMS.DIFERIMENTO:
                    tag = doc.CreateElement("ICMS51");
                    break;
                case eTributacaoICMS.OUTROS:
                    tag = doc.CreateElement("ICMS90");
                    break;
                case eTributacaoICMS.OUTROS_SN:
                    tag = doc.CreateElement("ICMSSN");
                    break;
            }

            imposto.AppendChild(tag);
            switch (icms.CST)
            {
                case eTributacaoICMS.INTEGRAL:
                    // CST is the enum's integer value written with two digits through int2str.
                    Utils.insertXmlElement(doc, tag, "CST", NFModelo62_lib.Extension.int2str((int)icms.CST, 2));
                    Utils.insertXmlElement(doc, tag, "vBC", NFModelo62_lib.Extension.dec2str(icms.Base_ICMS, 2, true));
                    Utils.insertXmlElement(doc, tag, "pICMS", NFModelo62_lib.Extension.dec2str(icms.Aliquota_ICMS, 2, true));
                    Utils.insertXmlElement(doc, tag, "vICMS", NFModelo62_lib.Extension.dec2str(icms.Valor_ICMS, 2, true));
                    AppendFcp(doc, tag, icms);
                    break;
                case eTributacaoICMS.REDUCAOBC:
                    Utils.insertXmlElement(doc, tag, "CST", NFModelo62_lib.Extension.int2str((int)icms.CST, 2));
                    // ICMS20 puts pRedBC before the base. Benefit data comes before the FCP pair.
                    Utils.insertXmlElement(doc, tag, "pRedBC", NFModelo62_lib.Extension.dec2str(icms.Percentual_Reducao_BC, 2, true));
                    Utils.insertXmlElement(doc, tag, "vBC", NFModelo62_lib.Extension.dec2str(icms.Base_ICMS, 2, true));
                    Utils.insertXmlElement(doc, tag, "pICMS", NFModelo62_lib.Extension.dec2str(icms.Aliquota_ICMS, 2, true));
                    Utils.insertXmlElement(doc, tag, "vICMS", NFModelo62_lib.Extension.dec2str(icms.Valor_ICMS, 2, true));
                    AppendBeneficioFiscal(doc, tag, icms);
                    AppendFcp(doc, tag, icms);
                    break;
                case eTributacaoICMS.ISENTA:
                case eTributacaoICMS.NAOTRIBUTADA:
                    Utils.insertXmlElement(doc, tag, "CST", NFModelo62_lib.Extension.int2str((int)icms.CST, 2));
                    // ICMS40 (exempt or non-taxed) holds only CST and optional benefit data, with
                    // no base or value.
                    AppendBeneficioFiscal(doc, tag, icms);
                    break;
                case eTributacaoICMS.DIFERIMENTO:
                    Utils.insertXmlElement(doc, tag, "CST", NFModelo62_lib.Extension.int2str((int)icms.CST, 2));
                    AppendBeneficioFiscal(doc, tag, icms);
                    break;
                case eTributacaoICMS.OUTROS:
                    Utils.insertXmlElement(doc, tag, "CST", NFModelo62_lib.Extension.int2str((int)icms.CST, 2));
                    Utils.insertXmlElement(doc, tag, "vBC", NFModelo62_lib.Extension.dec2str(icms.Base_ICMS, 2, true));
                    Utils.insertXmlElement(doc, tag, "pICMS", NFModelo62_lib.Extension.dec2str(icms.Aliquota_ICMS, 2, true));
                    Utils.insertXmlElement(doc, tag, "vICMS", NFModelo62_lib.Extension.dec2str(icms.Valor_ICMS, 2, true));
                    AppendBeneficioFiscal(doc, tag, icms);
                    break;
                // ICMSSN holds only CST and the Simples Nacional indicator.
                case eTributacaoICMS.OUTROS_SN:
                    Utils.insertXmlElement(doc, tag, "CST", NFModelo62_lib.Extension.int2str((int)icms.CST, 2));
                    Utils.insertXmlElement(doc, tag, "indSN", icms.Indicador_SN.ToString());
                    break;
            }
        }

        /// <summary>
        /// Lists the CSTs whose groups carry vICMSDeson and cBenef: reduced base, exempt,
        /// non-taxed, deferred and others. Full taxation and Simples Nacional are excluded, so the
        /// benefit check ignores them.
        /// </summary>
        private static bool PermiteBeneficioFiscal(eTributacaoICMS cst)
        {
            switch (cst)
            {
                case eTributacaoICMS.REDUCAOBC:
                case eTributacaoICMS.ISENTA:
                case eTributacaoICMS.NAOTRIBUTADA:
                case eTributacaoICMS.DIFERIMENTO:
                case eTributacaoICMS.OUTROS:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Runs before any XML is built. It throws NFComBeneficioFiscalException at the first item
        /// whose CST allows a benefit, which has a positive relieved ICMS value but no benefit
        /// code. Items without a product or ICMS are skipped.
        /// </summary>
        private void ValidarBeneficiosFiscais()
        {
            foreach (ItemNFCom item in _nf.InfoNfcom.Produtos)
            {
                ICMS icms = item.Produto?.ICMS;
                if (icms == null || !PermiteBeneficioFiscal(icms.CST))
                {
                    continue;
                }

                if (icms.Valor_ICMS_Deson > 0 && string.IsNullOrWhiteSpace(icms.CodBeneficio))
                {
                    // The message names the item and the CST with two digits, for example "Item 3,
                    // CST 20: ...".
                    throw new NFComBeneficioFiscalException(
                        $"Item {item.N_Item}, CST {(int)icms.CST:D2}: informe o código de benefício fiscal para o valor de ICMS desonerado informado.");
                }

            }
        }

        /// <summary>
        /// Writes vICMSDeson and cBenef together, or neither when the code is blank and the
        /// relieved value is zero. A code with a zero value still writes "0.00". The relieved value
        /// is rounded with Math.Round's default to-even rule, so 10.565 becomes "10.56".
        /// </summary>
        private static void AppendBeneficioFiscal(XmlDocument doc, XmlNode icmsNode, ICMS icms)
        {
            string codBeneficio = icms.CodBeneficio?.Trim() ?? string.Empty;
            if (codBeneficio.Length == 0 && icms.Valor_ICMS_Deson == 0)
            {
                return;
            }

            Utils.insertXmlElement(doc, icmsNode, "vICMSDeson", Math.Round(icms.Valor_ICMS_Deson, 2).ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
            Utils.insertXmlElement(doc, icmsNode, "cBenef", codBeneficio);
        }

        /// <summary>
        /// pFCP and vFCP are always written for ICMS00 and ICMS20, even when both are zero.
        /// </summary>
        private static void AppendFcp(XmlDocument doc, XmlNode icmsNode, ICMS icms)
        {
            Utils.insertXmlElement(doc, icmsNode, "pFCP", NFModelo62_lib.Extension.dec2str(icms.Aliquota_FCP, 2, true));
            Utils.insertXmlElement(doc, icmsNode, "vFCP", NFModelo62_lib.Extension.dec2str(icms.Valor_FCP, 2, true));
        }

        /// <summary>
        /// Writes the PIS group only for a positive value. A record read from XML with an invalid
        /// CST is dropped when all its amounts are zero, and raises InvalidOperationException
        /// otherwise. A zero or negative value leaves no PIS element, so that item adds nothing to
        /// the vPIS total.
        /// </summary>
        private void getImpostosPIS(XmlDocument doc, XmlNode imposto, PIS pis)
        {

            if (pis == null)
            {
                return;
            }

            // CSTValido and RegistroInformado are set by setImpostosPIS. Objects created elsewhere
            // keep their own values for these flags.
            if (pis.RegistroInformado && !pis.CSTValido)
            {
                if (!PossuiValoresPis(pis))
                {
                    return;
                }

                throw new InvalidOperationException(NFModelo62PisCofinsCst.CriarMensagemCodigoBancoInvalido("PIS"));
            }

            if (pis.Valor_PIS <= 0)
            {
                return;
            }

            // Regime Normal.
            XmlElement PIS = doc.CreateElement("PIS");
            imposto.AppendChild(PIS);

            // The CST code is formatted for XML by NFModelo62PisCofinsCst, not by int2str as in
            // ICMS.
            Utils.insertXmlElement(doc, PIS, "CST", NFModelo62PisCofinsCst.FormatarCodigoXml((int)pis.CST));
            Utils.insertXmlElement(doc, PIS, "vBC", NFModelo62_lib.Extension.dec2str(pis.Base_PIS, 2, true));
            Utils.insertXmlElement(doc, PIS, "pPIS", NFModelo62_lib.Extension.dec2str(pis.Aliquota_PIS, 2, true));
            Utils.insertXmlElement(doc, PIS, "vPIS", NFModelo62_lib.Extension.dec2str(pis.Valor_PIS, 2, true));

        }

        /// <summary>
        /// Mirrors getImpostosPIS for COFINS: a silent drop or an exception for an invalid CST, no
        /// group for a non-positive value, otherwise CST, base, rate and value.
        /// </summary>
        private void getImpostosCOFINS(XmlDocument doc, XmlNode imposto, COFINS cofins)
        {
            if (cofins == null)
            {
                return;
            }

            if (cofins.RegistroInformado && !cofins.CSTValido)
            {
                if (!PossuiValoresCofins(cofins))
                {
                    return;
                }

                throw new InvalidOperationException(NFModelo62PisCofinsCst.CriarMensagemCodigoBancoInvalido("COFINS"));
            }

            if (cofins.Valor_COFINS <= 0)
            {
                return;
            }

            // Regime Normal.
            XmlElement COFINS = doc.CreateElement("COFINS");
            imposto.AppendChild(COFINS);

            Utils.insertXmlElement(doc, COFINS, "CST", NFModelo62PisCofinsCst.FormatarCodigoXml((int)cofins.CST));
            Utils.insertXmlElement(doc, COFINS, "vBC", NFModelo62_lib.Extension.dec2str(cofins.Base_COFINS, 2, true));
            Utils.insertXmlElement(doc, COFINS, "pCOFINS", NFModelo62_lib.Extension.dec2str(cofins.Aliquota_COFINS, 2, true));
            Utils.insertXmlElement(doc, COFINS, "vCOFINS", NFModelo62_lib.Extension.dec2str(cofins.Valor_COFINS, 2, true));

        }

        /// <summary>
        /// True when any of base, rate or value is non-zero, whatever its sign.
        /// </summary>
        private static bool PossuiValoresPis(PIS pis)
        {
            return pis.Base_PIS != 0 || pis.Aliquota_PIS != 0 || pis.Valor_PIS != 0;
        }

        /// <summary>
        /// COFINS counterpart of PossuiValoresPis, with the same any-non-zero rule.
        /// </summary>
        private static bool PossuiValoresCofins(COFINS cofins)
        {
            return cofins.Base_COFINS != 0 || cofins.Aliquota_COFINS != 0 || cofins.Valor_COFINS != 0;
        }

        /// <summary>
        /// Writes IBSCBS only when both the CST and cClassTrib are non-blank after trimming.
        /// Otherwise the item has no IBSCBS group at all. If no item has one,
        /// GetTotaisIBSCBSSomatorios returns null and neither IBSCBSTot nor vTotDFe is written.
        /// </summary>
        private void getIBSCBS(XmlDocument doc, XmlNode imposto, IBSCBS ibs, CompraGovernamental compraGov)
        {
            if (ibs == null)
            {
                return;
            }

            string cstIbs = ibs.CST?.Trim() ?? string.Empty;
            string ccTribIbs = ibs.ClassificacaoTributaria?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(cstIbs) || string.IsNullOrWhiteSpace(ccTribIbs))
            {
                return;
            }

            XmlElement tag = doc.CreateElement("IBSCBS");
            imposto.AppendChild(tag);

            Utils.insertXmlElement(doc, tag, "CST", cstIbs);
            Utils.insertXmlElement(doc, tag, "cClassTrib", ccTribIbs);

            // indDoacao is written only for a positive value. Null and zero both omit it.
            if (ibs.IndicadorDoacao != null && ibs.IndicadorDoacao > 0)
            {
                Utils.insertXmlElement(doc, tag, "indDoacao", ibs.IndicadorDoacao.ToString());
            }

            if (ibs.Geral != null)
            {
                getIBSCBS_Geral(doc, tag, ibs.Geral, compraGov);
            }
        }

        /// <summary>
        /// Builds gIBSCBS in a fixed order: vBC, gIBSUF, gIBSMun, vIBS, gCBS, then the optional
        /// government, regular-taxation and credit-reversal groups. vIBS is taken as stored on the
        /// model and is not recomputed from the UF and municipal values.
        /// </summary>
        private void getIBSCBS_Geral(XmlDocument doc, XmlNode parent, IBSCBS_Geral geral, CompraGovernamental compraGov)
        {
            XmlElement tag = doc.CreateElement("gIBSCBS");
            parent.AppendChild(tag);

            Utils.insertXmlElement(doc, tag, "vBC", NFModelo62_lib.Extension.dec2str(geral.BaseCalculo, 2, true));

            getIBSCBS_UF(doc, tag, geral.IBSUF, compraGov);
            getIBSCBS_Municipio(doc, tag, geral.IBSMun, compraGov);

            Utils.insertXmlElement(doc, tag, "vIBS", NFModelo62_lib.Extension.dec2str(geral.ValorIBS, 2, true));

            getIBSCBS_CBS(doc, tag, geral.CBS, compraGov);

            // gTribCompraGov requires both a government purchase on ide and the group data on the
            // item. Either one alone writes nothing.
            if (compraGov != null && geral.TribCompraGov != null)
            {
                getIBSCBS_TribCompraGov(doc, tag, geral.TribCompraGov);
            }

            if (geral.TribRegular != null)
            {
                getIBSCBS_TribRegular(doc, tag, geral.TribRegular);
            }

            if (geral.EstornoCredito != null)
            {
                getIBSCBS_EstornoCred(doc, tag, geral.EstornoCredito);
            }
        }

        /// <summary>
        /// Writes gIBSUF: rate with 4 decimals, optional deferral and refund groups, optional gRed,
        /// then the UF value with 2 decimals.
        /// </summary>
        private void getIBSCBS_UF(XmlDocument doc, XmlNode parent, IBSCBS_UF uf, CompraGovernamental compraGov)
        {
            if (uf == null) return;

            XmlElement tag = doc.CreateElement("gIBSUF");
            parent.AppendChild(tag);

            Utils.insertXmlElement(doc, tag, "pIBSUF", NFModelo62_lib.Extension.dec2str(uf.Aliquota, 4, true));

            if (uf.Diferimento != null) getIBSCBS_Diferimento(doc, tag, uf.Diferimento);
            if (uf.Devolucao != null) getIBSCBS_Devolucao(doc, tag, uf.Devolucao);

            // A reduction is written only when both the base rate and the reduction percentage are
            // positive. A zero rate never produces gRed.
            if (uf.Reducao != null && uf.Aliquota > 0 && uf.Reducao.PercentualReducao > 0)
            {
                getIBSCBS_Reducao(doc, tag, uf.Reducao, compraGov, uf.Aliquota);
            }

            Utils.insertXmlElement(doc, tag, "vIBSUF", NFModelo62_lib.Extension.dec2str(uf.Valor, 2, true));
        }

        /// <summary>
        /// Writes pRedAliq and an effective rate computed here, not read from the model. For
        /// example, a rate of 0.1 with a 60% reduction gives 0.1 × 0.4 = 0.04. A further 20%
        /// government reduction gives 0.04 × 0.8 = 0.032.
        /// </summary>
        private void getIBSCBS_Reducao(XmlDocument doc, XmlNode parent, IBSCBS_Reducao red, CompraGovernamental compraGov, decimal aliquota)
        {
            XmlElement tag = doc.CreateElement("gRed");
            parent.AppendChild(tag);
            Utils.insertXmlElement(doc, tag, "pRedAliq", NFModelo62_lib.Extension.dec2str(red.PercentualReducao, 4, true));

            // The UF rate is reduced by pRedAliq, as CBS and municipal do with their own Aliquota.
            decimal aliquotaEfetiva = aliquota * (1 - (red.PercentualReducao / 100m));
            if (compraGov != null)
            {
                aliquotaEfetiva = aliquotaEfetiva * (1 - (compraGov.PercentualReducao / 100m));
            }
            // The effective rate is written with 4 decimals, so 0.032 is written with four decimal
            // places.
            Utils.insertXmlElement(doc, tag, "pAliqEfet", NFModelo62_lib.Extension.dec2str(aliquotaEfetiva, 4, true));
        }

        /// <summary>
        /// gDif holds the deferral percentage (4 decimals) and the deferred value (2 decimals). It
        /// is nested inside the UF, municipal or CBS group that called it.
        /// </summary>
        private void getIBSCBS_Diferimento(XmlDocument doc, XmlNode parent, IBSCBS_Diferimento dif)
        {
            if (dif == null) return;
            XmlElement tag = doc.CreateElement("gDif");
            parent.AppendChild(tag);
            Utils.insertXmlElement(doc, tag, "pDif", NFModelo62_lib.Extension.dec2str(dif.PercentualDiferimento, 4, true));
            Utils.insertXmlElement(doc, tag, "vDif", NFModelo62_lib.Extension.dec2str(dif.ValorDiferimento, 2, true));
        }

        /// <summary>
        /// gDevTrib holds only the refunded tax value with 2 decimals.
        /// </summary>
        private void getIBSCBS_Devolucao(XmlDocument doc, XmlNode parent, IBSCBS_Devolucao dev)
        {
            if (dev == null) return;
            XmlElement tag = doc.CreateElement("gDevTrib");
            parent.AppendChild(tag);
            Utils.insertXmlElement(doc, tag, "vDevTrib", NFModelo62_lib.Extension.dec2str(dev.ValorDevolvido, 2, true));
        }

        /// <summary>
        /// Same layout as gIBSUF for CBS: rate, optional gDif and gDevTrib, an inline gRed under
        /// the same positivity rule, then vCBS.
        /// </summary>
        private void getIBSCBS_CBS(XmlDocument doc, XmlNode parent, IBSCBS_CBS cbs, CompraGovernamental compraGov)
        {
            if (cbs == null) return;

            XmlElement tag = doc.CreateElement("gCBS");
            parent.AppendChild(tag);

            Utils.insertXmlElement(doc, tag, "pCBS", NFModelo62_lib.Extension.dec2str(cbs.Aliquota, 4, true));

            if (cbs.Diferimento != null) getIBSCBS_Diferimento(doc, tag, cbs.Diferimento);
            if (cbs.Devolucao != null) getIBSCBS_Devolucao(doc, tag, cbs.Devolucao);

            if (cbs.Reducao != null && cbs.Aliquota > 0 && cbs.Reducao.PercentualReducao > 0)
            {
                XmlElement red = doc.CreateElement("gRed");
                tag.AppendChild(red);
                Utils.insertXmlElement(doc, red, "pRedAliq", NFModelo62_lib.Extension.dec2str(cbs.Reducao.PercentualReducao, 4, true));

                // With pCBS 0.9 and a 60% reduction the effective rate is 0.9 × 0.4 = 0.36. Any
                // government reduction multiplies it again.
                decimal aliquotaEfetiva = cbs.Aliquota * (1 - (cbs.Reducao.PercentualReducao / 100m));
                if (compraGov != null)
                {
                    aliquotaEfetiva = aliquotaEfetiva * (1 - (compraGov.PercentualReducao / 100m));
                }
                Utils.insertXmlElement(doc, red, "pAliqEfet", NFModelo62_lib.Extension.dec2str(aliquotaEfetiva, 4, true));
            }

            Utils.insertXmlElement(doc, tag, "vCBS", NFModelo62_lib.Extension.dec2str(cbs.Valor, 2, true));
        }

        /// <summary>
        /// Municipal IBS group, following the UF pattern with its own element names and an inline
        /// reduced-rate calculation.
        /// </summary>
        private void getIBSCBS_Municipio(XmlDocument doc, XmlNode parent, IBSCBS_Municipio mun, CompraGovernamental compraGov)
        {
            if (mun == null) return;
            XmlElement tag = doc.CreateElement("gIBSMun");
            parent.AppendChild(tag);

            Utils.insertXmlElement(doc, tag, "pIBSMun", NFModelo62_lib.Extension.dec2str(mun.Aliquota, 4, true));
            if (mun.Diferimento != null) getIBSCBS_Diferimento(doc, tag, mun.Diferimento);
            if (mun.Devolucao != null) getIBSCBS_Devolucao(doc, tag, mun.Devolucao);

            if (mun.Reducao != null && mun.Aliquota > 0 && mun.Reducao.PercentualReducao > 0)
            {
                XmlElement red = doc.CreateElement("gRed");
                tag.AppendChild(red);
                Utils.insertXmlElement(doc, red, "pRedAliq", NFModelo62_lib.Extension.dec2str(mun.Reducao.PercentualReducao, 4, true));
                decimal aliquotaEfetiva = mun.Aliquota * (1 - (mun.Reducao.PercentualReducao / 100m));
                if (compraGov != null)
                {
                    aliquotaEfetiva = aliquotaEfetiva * (1 - (compraGov.PercentualReducao / 100m));
                }
                Utils.insertXmlElement(doc, red, "pAliqEfet", NFModelo62_lib.Extension.dec2str(aliquotaEfetiva, 4, true));
            }

            Utils.insertXmlElement(doc, tag, "vIBSMun", NFModelo62_lib.Extension.dec2str(mun.Valor, 2, true));
        }

        /// <summary>
        /// Writes three rate/value pairs for UF, municipal and CBS under government purchase, with
        /// rates at 4 decimals and values at 2.
        /// </summary>
        private void getIBSCBS_TribCompraGov(XmlDocument doc, XmlNode parent, IBSCBS_TribCompraGov trib)
        {
            if (trib == null) return;
            XmlElement tag = doc.CreateElement("gTribCompraGov");
            parent.AppendChild(tag);
            Utils.insertXmlElement(doc, tag, "pAliqIBSUF", NFModelo62_lib.Extension.dec2str(trib.AliquotaIBSUF, 4, true));
            Utils.insertXmlElement(doc, tag, "vTribIBSUF", NFModelo62_lib.Extension.dec2str(trib.ValorIBSUF, 2, true));
            Utils.insertXmlElement(doc, tag, "pAliqIBSMun", NFModelo62_lib.Extension.dec2str(trib.AliquotaIBSMun, 4, true));
            Utils.insertXmlElement(doc, tag, "vTribIBSMun", NFModelo62_lib.Extension.dec2str(trib.ValorIBSMun, 2, true));
            Utils.insertXmlElement(doc, tag, "pAliqCBS", NFModelo62_lib.Extension.dec2str(trib.AliquotaCBS, 4, true));
            Utils.insertXmlElement(doc, tag, "vTribCBS", NFModelo62_lib.Extension.dec2str(trib.ValorCBS, 2, true));
        }

        /// <summary>
        /// Writes the regular-taxation group. CSTReg and cClassTribReg go in as stored, followed by
        /// effective rate and value pairs for UF, municipal and CBS.
        /// </summary>
        private void getIBSCBS_TribRegular(XmlDocument doc, XmlNode parent, IBSCBS_TribRegular reg)
        {
            if (reg == null) return;
            XmlElement tag = doc.CreateElement("gTribRegular");
            parent.AppendChild(tag);

            Utils.insertXmlElement(doc, tag, "CSTReg", reg.CSTReg);
            Utils.insertXmlElement(doc, tag, "cClassTribReg", reg.ClassificacaoTributariaReg);
            Utils.insertXmlElement(doc, tag, "pAliqEfetRegIBSUF", NFModelo62_lib.Extension.dec2str(reg.AliqEfetUF, 4, true));
            Utils.insertXmlElement(doc, tag, "vTribRegIBSUF", NFModelo62_lib.Extension.dec2str(reg.ValorUF, 2, true));
            Utils.insertXmlElement(doc, tag, "pAliqEfetRegIBSMun", NFModelo62_lib.Extension.dec2str(reg.AliqEfetMun, 4, true));
            Utils.insertXmlElement(doc, tag, "vTribRegIBSMun", NFModelo62_lib.Extension.dec2str(reg.ValorMun, 2, true));
            Utils.insertXmlElement(doc, tag, "pAliqEfetRegCBS", NFModelo62_lib.Extension.dec2str(reg.AliqEfetCBS, 4, true));
            Utils.insertXmlElement(doc, tag, "vTribRegCBS", NFModelo62_lib.Extension.dec2str(reg.ValorCBS, 2, true));
        }

        /// <summary>
        /// Writes the reversed IBS and CBS credit values with 2 decimals.
        /// </summary>
        private void getIBSCBS_EstornoCred(XmlDocument doc, XmlNode parent, IBSCBS_EstornoCred est)
        {
            if (est == null) return;
            XmlElement tag = doc.CreateElement("gEstornoCred");
            parent.AppendChild(tag);
            Utils.insertXmlElement(doc, tag, "vIBSEstCred", NFModelo62_lib.Extension.dec2str(est.ValorIBSEstornado, 2, true));
            Utils.insertXmlElement(doc, tag, "vCBSEstCred", NFModelo62_lib.Extension.dec2str(est.ValorCBSEstornado, 2, true));
        }

        /// <summary>
        /// Builds a total group from the model's own Totais instead of summing the det elements.
        /// The retention totals are fixed at zero. The IBS/CBS totals still come from the det
        /// elements already in node.
        /// </summary>
        private void getTotais(XmlDocument doc, XmlNode node)
        {
            XmlElement total = doc.CreateElement("total");
            node.AppendChild(total);

            Utils.insertXmlElement(doc, total, "vProd", NFModelo62_lib.Extension.dec2str(_nf.InfoNfcom.Totais.Total_Prod_Serv, 2, true));

            XmlElement ICMSTot = doc.CreateElement("ICMSTot");
            total.AppendChild(ICMSTot);
            getTotaisICMS(doc, ICMSTot, _nf.InfoNfcom.Totais.ICMS);

            Utils.insertXmlElement(doc, total, "vCOFINS", NFModelo62_lib.Extension.dec2str(_nf.InfoNfcom.Totais.ICMS.COFINS, 2));
            Utils.insertXmlElement(doc, total, "vPIS", NFModelo62_lib.Extension.dec2str(_nf.InfoNfcom.Totais.ICMS.PIS, 2));
            Utils.insertXmlElement(doc, total, "vFUNTTEL", _nf.InfoNfcom.Totais.ICMS.Valor_Funttel != null ? NFModelo62_lib.Extension.dec2str(Convert.ToDecimal(_nf.InfoNfcom.Totais.ICMS.Valor_Funttel), 2) : NFModelo62_lib.Extension.dec2str(0, 2));
            Utils.insertXmlElement(doc, total, "vFUST", _nf.InfoNfcom.Totais.ICMS.Valor_Fust != null ? NFModelo62_lib.Extension.dec2str(Convert.ToDecimal(_nf.InfoNfcom.Totais.ICMS.Valor_Fust), 2) : NFModelo62_lib.Extension.dec2str(0, 2));

            XmlElement vRetTribTot = doc.CreateElement("vRetTribTot");
            total.AppendChild(vRetTribTot);
            Utils.insertXmlElement(doc, vRetTribTot, "vRetPIS", "0.00");
            Utils.insertXmlElement(doc, vRetTribTot, "vRetCofins", "0.00");
            Utils.insertXmlElement(doc, vRetTribTot, "vRetCSLL", "0.00");
            Utils.insertXmlElement(doc, vRetTribTot, "vIRRF", "0.00");

            Utils.insertXmlElement(doc, total, "vDesc", NFModelo62_lib.Extension.dec2str(_nf.InfoNfcom.Totais.ICMS.Desconto, 2, true));
            Utils.insertXmlElement(doc, total, "vOutro", NFModelo62_lib.Extension.dec2str(_nf.InfoNfcom.Totais.ICMS.Outro, 2, true));
            Utils.insertXmlElement(doc, total, "vNF", NFModelo62_lib.Extension.dec2str(_nf.InfoNfcom.Totais.Total_NF, 2, true));

            // IBSCBSTot and vTotDFe appear only when at least one item carries an IBSCBS group.
            var ibsTot = GetTotaisIBSCBSSomatorios(node);
            if (ibsTot != null)
            {
                getTotaisIBSCBSTot(doc, total, ibsTot);
                getvTotDFe(doc, total, ibsTot, _nf.InfoNfcom.Totais.Total_NF, _nf.InfoNfcom.Identificacao.Emissao);
            }
        }

        /// <summary>
        /// Monta o grupo &lt;total&gt; a partir dos somatórios dos itens já gerados (vProd, impostos, retenções e vNF).
        /// </summary>
        private void getTotaisComSomatorio(XmlDocument doc, XmlNode node)
        {
            // The sums come from the det elements already appended to node, so this must run after
            // getItens. Values that getItens left out (for example a zero PIS) contribute nothing.
            Totais somados = GetTotaisSomatorios(node);

            XmlElement total = doc.CreateElement("total");
            node.AppendChild(total);

            Utils.insertXmlElement(doc, total, "vProd", NFModelo62_lib.Extension.dec2str(somados.Total_Prod_Serv, 2, true));

            XmlElement icmsTot = doc.CreateElement("ICMSTot");
            total.AppendChild(icmsTot);
            getTotaisICMSComSomatorio(doc, icmsTot, somados.ICMS);

            // The PIS, COFINS, FUST and FUNTTEL totals sit at total level in the XML, even though
            // the summing method carries them inside the ICMS total object.
            Utils.insertXmlElement(doc, total, "vCOFINS", NFModelo62_lib.Extension.dec2str(somados.ICMS.COFINS, 2));
            Utils.insertXmlElement(doc, total, "vPIS", NFModelo62_lib.Extension.dec2str(somados.ICMS.PIS, 2));
            Utils.insertXmlElement(doc, total, "vFUNTTEL", somados.ICMS.Valor_Funttel != null ? NFModelo62_lib.Extension.dec2str(Convert.ToDecimal(somados.ICMS.Valor_Funttel), 2) : NFModelo62_lib.Extension.dec2str(0, 2));
            Utils.insertXmlElement(doc, total, "vFUST", somados.ICMS.Valor_Fust != null ? NFModelo62_lib.Extension.dec2str(Convert.ToDecimal(somados.ICMS.Valor_Fust), 2) : NFModelo62_lib.Extension.dec2str(0, 2));

            XmlElement vRetTribTot = doc.CreateElement("vRetTribTot");
            total.AppendChild(vRetTribTot);
            Utils.insertXmlElement(doc, vRetTribTot, "vRetPIS", NFModelo62_lib.Extension.dec2str(somados.RetTrib.PIS_Retencao, 2));
            Utils.insertXmlElement(doc, vRetTribTot, "vRetCofins", NFModelo62_lib.Extension.dec2str(somados.RetTrib.COFINS_Retencao, 2));
            Utils.insertXmlElement(doc, vRetTribTot, "vRetCSLL", NFModelo62_lib.Extension.dec2str(somados.RetTrib.CSLL_Retencao, 2));
            Utils.insertXmlElement(doc, vRetTribTot, "vIRRF", NFModelo62_lib.Extension.dec2str(somados.RetTrib.IRRF_Retencao, 2));

            // vDesc uses the summed item discounts, while vOutro uses the summed other charges
            // held in the ICMS total object.
            Utils.insertXmlElement(doc, total, "vDesc", NFModelo62_lib.Extension.dec2str(somados.Total_Desconto, 2, true));
            Utils.insertXmlElement(doc, total, "vOutro", NFModelo62_lib.Extension.dec2str(somados.ICMS.Outro, 2, true));
            // vNF is the product total minus the four retentions, as computed in
            // GetTotaisSomatorios.
            Utils.insertXmlElement(doc, total, "vNF", NFModelo62_lib.Extension.dec2str(somados.Total_NF, 2, true));

            var ibsTot = GetTotaisIBSCBSSomatorios(node);
            if (ibsTot != null)
            {
                getTotaisIBSCBSTot(doc, total, ibsTot);
                // The vTotDFe base is the same summed vNF written just above.
                getvTotDFe(doc, total, ibsTot, somados.Total_NF, _nf.InfoNfcom.Identificacao.Emissao);
            }
        }

        /// <summary>
        /// Writes ICMSTot from the model totals for getTotais: base, ICMS, relieved ICMS and FCP.
        /// </summary>
        private void getTotaisICMS(XmlDocument doc, XmlNode ICMSTot, ICMSTotal ICMS)
        {
            Utils.insertXmlElement(doc, ICMSTot, "vBC", NFModelo62_lib.Extension.dec2str(ICMS.Base_Calculo, 2));
            Utils.insertXmlElement(doc, ICMSTot, "vICMS", NFModelo62_lib.Extension.dec2str(ICMS.Valor_ICMS, 2));
            Utils.insertXmlElement(doc, ICMSTot, "vICMSDeson", NFModelo62_lib.Extension.dec2str(ICMS.ICMSDeson, 2));
            Utils.insertXmlElement(doc, ICMSTot, "vFCP", NFModelo62_lib.Extension.dec2str(ICMS.Valor_FCP, 2));
        }

        /// <summary>
        /// Writes ICMSTot from the summed values, with the same four elements in the same order as
        /// getTotaisICMS.
        /// </summary>
        private void getTotaisICMSComSomatorio(XmlDocument doc, XmlNode ICMSTot, ICMSTotal ICMS)
        {
            Utils.insertXmlElement(doc, ICMSTot, "vBC", NFModelo62_lib.Extension.dec2str(ICMS.Base_Calculo, 2));
            Utils.insertXmlElement(doc, ICMSTot, "vICMS", NFModelo62_lib.Extension.dec2str(ICMS.Valor_ICMS, 2));
            Utils.insertXmlElement(doc, ICMSTot, "vICMSDeson", NFModelo62_lib.Extension.dec2str(ICMS.ICMSDeson, 2));
            Utils.insertXmlElement(doc, ICMSTot, "vFCP", NFModelo62_lib.Extension.dec2str(ICMS.Valor_FCP, 2));
        }

        /// <summary>
        /// Reads back every det under infNFCom and adds up product, discount, other charges, ICMS,
        /// PIS, COFINS, FUST, FUNTTEL and retentions. Matching is by local-name(), so it does not
        /// depend on the namespace of the freshly built elements. Missing elements count as zero.
        /// </summary>
        private Totais GetTotaisSomatorios(XmlNode infNFCom)
        {
            decimal totalProd = 0m;
            decimal totalDesconto = 0m;
            decimal totalOutro = 0m;
            decimal baseIcms = 0m;
            decimal valorIcms = 0m;
            decimal valorIcmsDeson = 0m;
            decimal valorFcp = 0m;
            decimal valorCofins = 0m;
            decimal valorPis = 0m;
            decimal valorFust = 0m;
            decimal valorFunttel = 0m;
            decimal valorIrrf = 0m;
            decimal valorCsll = 0m;
            decimal valorRetPis = 0m;
            decimal valorRetCofins = 0m;

            XmlNodeList detNodes = infNFCom?.SelectNodes("./*[local-name()='det']");
            if (detNodes != null)
            {
                foreach (XmlNode det in detNodes)
                {
                    XmlNode prod = det.SelectSingleNode("./*[local-name()='prod']");
                    if (prod != null)
                    {
                        // vProd is rounded away from zero to 2 decimals before summing. The
                        // builder already writes it with two decimals, so this keeps the sum at
                        // cent precision.
                        totalProd += Math.Round(GetDecimalValue(prod, "vProd"), 2, MidpointRounding.AwayFromZero);
                        totalDesconto += GetDecimalValue(prod, "vDesc");
                        totalOutro += GetDecimalValue(prod, "vOutro");
                    }

                    XmlNode imposto = det.SelectSingleNode("./*[local-name()='imposto']");
                    if (imposto == null)
                    {
                        continue;
                    }

                    // Takes the first imposto child whose name starts with "ICMS". getItens always
                    // writes the ICMS group before ICMSUFDest, so the interstate group is not
                    // picked up here.
                    XmlNode icms = imposto.SelectSingleNode("./*[starts-with(local-name(), 'ICMS')]");
                    if (icms != null)
                    {
                        baseIcms += GetDecimalValue(icms, "vBC");
                        valorIcms += GetDecimalValue(icms, "vICMS");
                        valorIcmsDeson += GetDecimalValue(icms, "vICMSDeson");
                        valorFcp += GetDecimalValue(icms, "vFCP");
                    }

                    XmlNode pis = imposto.SelectSingleNode("./*[local-name()='PIS']");
                    if (pis != null)
                    {
                        valorPis += GetDecimalValue(pis, "vPIS");
                    }

                    XmlNode cofins = imposto.SelectSingleNode("./*[local-name()='COFINS']");
                    if (cofins != null)
                    {
                        valorCofins += GetDecimalValue(cofins, "vCOFINS");
                    }

                    XmlNode fust = imposto.SelectSingleNode("./*[local-name()='FUST']");
                    if (fust != null)
                    {
                        valorFust += GetDecimalValue(fust, "vFUST");
                    }

                    XmlNode funttel = imposto.SelectSingleNode("./*[local-name()='FUNTTEL']");
                    if (funttel != null)
                    {
                        valorFunttel += GetDecimalValue(funttel, "vFUNTTEL");
                    }

                    XmlNode retTrib = imposto.SelectSingleNode("./*[local-name()='retTrib']");
                    if (retTrib != null)
                    {
                        valorRetPis += GetDecimalValue(retTrib, "vRetPIS");
                        valorRetCofins += GetDecimalValue(retTrib, "vRetCofins");
                        valorCsll += GetDecimalValue(retTrib, "vRetCSLL");
                        // vIRRF is written with 8 decimals but rounded to 2 per item, with
                        // Math.Round's default to-even rule, before it is added.
                        valorIrrf += Math.Round(GetDecimalValue(retTrib, "vIRRF"), 2);
                    }
                }
            }

            // Packs the sums into the model types. COFINS, PIS, FUST, FUNTTEL and the other
            // charges travel inside ICMSTotal, and getTotaisComSomatorio reads them from there.
            var icmsTotal = new ICMSTotal
            {
                Base_Calculo = baseIcms,
                Valor_ICMS = valorIcms,
                ICMSDeson = valorIcmsDeson,
                Valor_FCP = valorFcp,
                COFINS = valorCofins,
                PIS = valorPis,
                Valor_Fust = valorFust,
                Valor_Funttel = valorFunttel,
                Outro = totalOutro
            };

            var retTribTotal = new RetTribTotal
            {
                PIS_Retencao = valorRetPis,
                COFINS_Retencao = valorRetCofins,
                CSLL_Retencao = valorCsll,
                IRRF_Retencao = valorIrrf
            };

            // The note value subtracts all four retentions from the product total. For example,
            // 100.00 − (0.65 + 3.00 + 1.00 + 1.50) = 93.85.
            return new Totais
            {
                Total_Prod_Serv = totalProd,
                Total_Desconto = totalDesconto,
                OUTRO = totalOutro,
                ICMS = icmsTotal,
                RetTrib = retTribTotal,
                Total_NF = totalProd - (valorRetPis + valorRetCofins + valorCsll + valorIrrf)
            };
        }

        /// <summary>
        /// Writes IBSCBSTot: the base, gIBS with UF and municipal subgroups plus vIBS, then gCBS.
        /// gEstornoCred is added only when either reversed credit is positive.
        /// </summary>
        private void getTotaisIBSCBSTot(XmlDocument doc, XmlNode total, IBSCBSTotal ibsTot)
        {
            if (ibsTot == null) return;
            XmlElement tag = doc.CreateElement("IBSCBSTot");
            total.AppendChild(tag);

            Utils.insertXmlElement(doc, tag, "vBCIBSCBS", NFModelo62_lib.Extension.dec2str(ibsTot.BaseCalculo, 2, true));

            XmlElement gIBS = doc.CreateElement("gIBS");
            tag.AppendChild(gIBS);

            XmlElement gIBSUF = doc.CreateElement("gIBSUF");
            gIBS.AppendChild(gIBSUF);
            Utils.insertXmlElement(doc, gIBSUF, "vDif", NFModelo62_lib.Extension.dec2str(ibsTot.IBSUF_Diferimento, 2, true));
            Utils.insertXmlElement(doc, gIBSUF, "vDevTrib", NFModelo62_lib.Extension.dec2str(ibsTot.IBSUF_Devolucao, 2, true));
            Utils.insertXmlElement(doc, gIBSUF, "vIBSUF", NFModelo62_lib.Extension.dec2str(ibsTot.IBSUF, 2, true));

            XmlElement gIBSMun = doc.CreateElement("gIBSMun");
            gIBS.AppendChild(gIBSMun);
            Utils.insertXmlElement(doc, gIBSMun, "vDif", NFModelo62_lib.Extension.dec2str(ibsTot.IBSMun_Diferimento, 2, true));
            Utils.insertXmlElement(doc, gIBSMun, "vDevTrib", NFModelo62_lib.Extension.dec2str(ibsTot.IBSMun_Devolucao, 2, true));
            Utils.insertXmlElement(doc, gIBSMun, "vIBSMun", NFModelo62_lib.Extension.dec2str(ibsTot.IBSMun, 2, true));

            Utils.insertXmlElement(doc, gIBS, "vIBS", NFModelo62_lib.Extension.dec2str(ibsTot.IBS, 2, true));

            XmlElement gCBS = doc.CreateElement("gCBS");
            tag.AppendChild(gCBS);
            Utils.insertXmlElement(doc, gCBS, "vDif", NFModelo62_lib.Extension.dec2str(ibsTot.CBS_Diferimento, 2, true));
            Utils.insertXmlElement(doc, gCBS, "vDevTrib", NFModelo62_lib.Extension.dec2str(ibsTot.CBS_Devolucao, 2, true));
            Utils.insertXmlElement(doc, gCBS, "vCBS", NFModelo62_lib.Extension.dec2str(ibsTot.CBS, 2, true));

            // Zero credit reversals leave gEstornoCred out of the totals entirely.
            if (ibsTot.IBS_Estorno > 0 || ibsTot.CBS_Estorno > 0)
            {
                XmlElement gEstrono = doc.CreateElement("gEstornoCred");
                tag.AppendChild(gEstrono);
                Utils.insertXmlElement(doc, gEstrono, "vIBSEstCred", NFModelo62_lib.Extension.dec2str(ibsTot.IBS_Estorno, 2, true));
                Utils.insertXmlElement(doc, gEstrono, "vCBSEstCred", NFModelo62_lib.Extension.dec2str(ibsTot.CBS_Estorno, 2, true));
            }
        }

        /// <summary>
        /// Sums the IBS/CBS values of every det that has an IBSCBS group. It returns null when no
        /// item has one, so callers skip the total groups. An item with IBSCBS but no gIBSCBS still
        /// counts as present and contributes zeros.
        /// </summary>
        private IBSCBSTotal GetTotaisIBSCBSSomatorios(XmlNode infNFCom)
        {
            IBSCBSTotal ibsTot = new IBSCBSTotal();

            if (infNFCom == null) return null;

            bool temMetadados = false;

            foreach (XmlNode det in infNFCom.SelectNodes("./*[local-name()='det']"))
            {
                XmlNode imposto = det.SelectSingleNode("./*[local-name()='imposto']/*[local-name()='IBSCBS']");
                if (imposto != null)
                {
                    temMetadados = true;
                    XmlNode gIBSCBS = imposto.SelectSingleNode("./*[local-name()='gIBSCBS']");
                    if (gIBSCBS != null)
                    {
                        ibsTot.BaseCalculo += GetDecimalValue(gIBSCBS, "vBC");

                        // Values are read as direct children of gIBSUF, gIBSMun and gCBS by local
                        // name. Missing children count as zero.
                        XmlNode gIBSUF = gIBSCBS.SelectSingleNode("./*[local-name()='gIBSUF']");
                        if (gIBSUF != null)
                        {
                            ibsTot.IBSUF += GetDecimalValue(gIBSUF, "vIBSUF");
                            ibsTot.IBSUF_Diferimento += GetDecimalValue(gIBSUF, "vDif");
                            ibsTot.IBSUF_Devolucao += GetDecimalValue(gIBSUF, "vDevTrib");
                        }

                        XmlNode gIBSMun = gIBSCBS.SelectSingleNode("./*[local-name()='gIBSMun']");
                        if (gIBSMun != null)
                        {
                            ibsTot.IBSMun += GetDecimalValue(gIBSMun, "vIBSMun");
                            ibsTot.IBSMun_Diferimento += GetDecimalValue(gIBSMun, "vDif");
                            ibsTot.IBSMun_Devolucao += GetDecimalValue(gIBSMun, "vDevTrib");
                        }

                        XmlNode gCBS = gIBSCBS.SelectSingleNode("./*[local-name()='gCBS']");
                        if (gCBS != null)
                        {
                            ibsTot.CBS += GetDecimalValue(gCBS, "vCBS");
                            ibsTot.CBS_Diferimento += GetDecimalValue(gCBS, "vDif");
                            ibsTot.CBS_Devolucao += GetDecimalValue(gCBS, "vDevTrib");
                        }

                        XmlNode gEstrono = gIBSCBS.SelectSingleNode("./*[local-name()='gEstornoCred']");
                        if (gEstrono != null)
                        {
                            ibsTot.IBS_Estorno += GetDecimalValue(gEstrono, "vIBSEstCred");
                            ibsTot.CBS_Estorno += GetDecimalValue(gEstrono, "vCBSEstCred");
                        }
                    }
                }
            }
            if (!temMetadados) return null;

            // The note's vIBS total is the UF plus municipal sum rounded to 2 decimals. It is not
            // the sum of the per-item vIBS values.
            ibsTot.IBS = Math.Round(ibsTot.IBSUF + ibsTot.IBSMun, 2);
            return ibsTot;
        }

        /// <summary>
        /// Writes vTotDFe as vNF. From the emission year tested in the code onward, the IBS and CBS
        /// totals are added. For example, with vNF 93.85, IBS 0.10 and CBS 0.90 the value is 94.85
        /// in those years and 93.85 before them.
        /// </summary>
        private void getvTotDFe(XmlDocument doc, XmlNode total, IBSCBSTotal ibsTot, decimal vNF, DateTime dataEmissao)
        {
            if (ibsTot == null) return;
            decimal vTotDFe = vNF;
            if (dataEmissao.Year >= 2027)
            {
                vTotDFe += ibsTot.IBS + ibsTot.CBS;
            }
            Utils.insertXmlElement(doc, total, "vTotDFe", NFModelo62_lib.Extension.dec2str(vTotDFe, 2, true));
        }

        /// <summary>
        /// Finds a direct child by local name and parses it through Utils.ParseXmlDecimal. A
        /// missing element or blank text gives 0 without calling the parser. The element name is
        /// placed into a quoted XPath literal.
        /// </summary>
        private static decimal GetDecimalValue(XmlNode parent, string elementName)
        {
            var node = parent.SelectSingleNode("./*[local-name()='" + elementName + "']");
            if (node == null)
            {
                return 0m;
            }

            string value = node.InnerText?.Trim();
            if (string.IsNullOrEmpty(value))
            {
                return 0m;
            }

            return Utils.ParseXmlDecimal(value, elementName);
        }

        /// <summary>
        /// Writes the billing group chosen by type: gFat for normal billing, with optional
        /// competence, dates, codes, agency and PIX URL, or gFatCentral with CNPJ and UF code. Any
        /// other type writes nothing. Both supported branches read Faturamento, which must be
        /// non-null.
        /// </summary>
        private void getFaturamento(XmlDocument doc, XmlNode node)
        {
            XmlElement gFat = null;
            switch (this.NF.InfoNfcom.Identificacao.Faturamento_Tipo)
            {
                case eTipoFaturamento.Normal:
                    gFat = doc.CreateElement("gFat");
                    node.AppendChild(gFat);
                    if (!string.IsNullOrEmpty(this.NF.InfoNfcom.Faturamento.Competencia_Fat))
                    {
                        Utils.insertXmlElement(doc, gFat, "CompetFat", this.NF.InfoNfcom.Faturamento.Competencia_Fat);

                    }
                    // Each date is written only when it is neither null nor DateTime.MinValue, as
                    // yyyy-MM-dd.
                    if (this.NF.InfoNfcom.Faturamento.Data_Vencimento_Fat != null && this.NF.InfoNfcom.Faturamento.Data_Vencimento_Fat != DateTime.MinValue)
                    {
                        Utils.insertXmlElement(doc, gFat, "dVencFat", Convert.ToDateTime(this.NF.InfoNfcom.Faturamento.Data_Vencimento_Fat).ToString("yyyy-MM-dd"));
                    }
                    if (this.NF.InfoNfcom.Faturamento.Inicio_Periodo_uso != null && this.NF.InfoNfcom.Faturamento.Inicio_Periodo_uso != DateTime.MinValue)
                    {
                        Utils.insertXmlElement(doc, gFat, "dPerUsoIni", Convert.ToDateTime(this.NF.InfoNfcom.Faturamento.Inicio_Periodo_uso).ToString("yyyy-MM-dd"));
                    }
                    if (this.NF.InfoNfcom.Faturamento.Fim_Periodo_uso != null && this.NF.InfoNfcom.Faturamento.Fim_Periodo_uso != DateTime.MinValue)
                    {
                        Utils.insertXmlElement(doc, gFat, "dPerUsoFim", Convert.ToDateTime(this.NF.InfoNfcom.Faturamento.Fim_Periodo_uso).ToString("yyyy-MM-dd"));
                    }
                    if (!string.IsNullOrEmpty(this.NF.InfoNfcom.Faturamento.Codigo_De_Barra))
                    {
                        Utils.insertXmlElement(doc, gFat, "codBarras", this.NF.InfoNfcom.Faturamento.Codigo_De_Barra);
                    }
                    if (!string.IsNullOrEmpty(this.NF.InfoNfcom.Faturamento.Cod_Debito_Automatico))
                    {
                        Utils.insertXmlElement(doc, gFat, "codDebAuto", this.NF.InfoNfcom.Faturamento.Cod_Debito_Automatico);
                    }
                    if (!string.IsNullOrEmpty(this.NF.InfoNfcom.Faturamento.Cod_Banco))
                    {
                        Utils.insertXmlElement(doc, gFat, "codBanco", this.NF.InfoNfcom.Faturamento.Cod_Banco);
                    }
                    // The agency code is written only when positive.
                    if (this.NF.InfoNfcom.Faturamento.Agencia > 0)
                    {
                        Utils.insertXmlElement(doc, gFat, "codAgencia", this.NF.InfoNfcom.Faturamento.Agencia.ToString());
                    }
                    if (!string.IsNullOrEmpty(this.NF.InfoNfcom.Faturamento.URLQRCodePIX))
                    {
                        Utils.insertXmlElement(doc, gFat, "urlQRCodePIX", this.NF.InfoNfcom.Faturamento.URLQRCodePIX);
                    }
                    break;
                case eTipoFaturamento.Centralizado:
                    gFat = doc.CreateElement("gFatCentral");
                    node.AppendChild(gFat);
                    Utils.insertXmlElement(doc, gFat, "CNPJ", this.NF.InfoNfcom.Faturamento.CNPJFiscal_FatCentral);
                    Utils.insertXmlElement(doc, gFat, "cUF", this.NF.InfoNfcom.Faturamento.CodigoUF_FatCentral);
                    break;
            }
        }

        /// <summary>
        /// Writes gRespTec only when the issuer address UF is "MG", compared case-insensitively.
        /// ResponsavelTec must be set in that case. The issuer address must always be non-null here
        /// because Uf is read unconditionally.
        /// </summary>
        private void getResponsavelTec(XmlDocument doc, XmlNode node)
        {
            if (this.NF.InfoNfcom.Emitente.Endereco.Uf.ToUpper().Equals("MG"))
            {
                XmlElement gRespTec = null;
                gRespTec = doc.CreateElement("gRespTec");
                node.AppendChild(gRespTec);
                Utils.insertIfNotEmpty(doc, gRespTec, "CNPJ", this.NF.InfoNfcom.ResponsavelTec.CNPJ);
                Utils.insertIfNotEmpty(doc, gRespTec, "xContato", this.NF.InfoNfcom.ResponsavelTec.NomeContato);
                Utils.insertIfNotEmpty(doc, gRespTec, "email", this.NF.InfoNfcom.ResponsavelTec.Email);
                Utils.insertIfNotEmpty(doc, gRespTec, "fone", this.NF.InfoNfcom.ResponsavelTec.Fone);
            }
        }

        /// <summary>
        /// Writes infAdic only when the model reports some information. infAdFisco is cut to 2000
        /// characters before cleaning. Then up to five non-blank contributor texts follow, each cut
        /// to 3000 characters.
        /// </summary>
        private void getInfoAdicional(XmlDocument doc, XmlNode node)
        {
            NFModelo62_lib.NF.InformacoesAdicionais informacoesAdicionais = this.NF.InfoNfcom.InformacoesAdicionais;

            if (informacoesAdicionais != null && informacoesAdicionais.HasInformacao())
            {
                XmlElement infAdic = doc.CreateElement("infAdic");
                Utils.appendChild(doc, node, infAdic);
                Utils.insertIfNotEmpty(doc, infAdic, "infAdFisco", NFModelo62_lib.Extension.ClearNFSchema(NFModelo62_lib.Extension.MaxLenght(informacoesAdicionais.Info_Fisco, 2000)));

                if (informacoesAdicionais.Infos_Contribuintes != null)
                {
                    int count = 0;

                    // Blank entries are filtered before counting. With seven entries where one is
                    // blank, the first five non-blank ones are written.
                    foreach (string infoContrib in informacoesAdicionais.Infos_Contribuintes.Where(x => !string.IsNullOrWhiteSpace(x)))
                    {
                        if (count >= 5)  //maximo de 5
                        {
                            // Returning here ends the whole method. That is harmless only because
                            // nothing follows the loop.
                            return;
                        }

                        Utils.insertIfNotEmpty(
                            doc,
                            infAdic,
                            "infCpl",
                            NFModelo62_lib.Extension.ClearNFSchema(NFModelo62_lib.Extension.MaxLenght(infoContrib, 3000))
                        );
                        count++;
                    }
                }
            }
        }

        /// <summary>
        /// Tries each XPath in order against _document and returns the first node found, or null
        /// when none match. It needs _nsmgr, so it works only after the XmlDocument constructor has
        /// set it.
        /// </summary>
        private XmlNode getXmlNode(string[] xPaths)
        {
            XmlNode node = null;
            foreach (string xpath in xPaths)
            {
                node = this._document.SelectSingleNode(xpath, this._nsmgr);
                if (node != null)
                {
                    return node;
                }
            }
            return node;
        }

        /// <summary>
        /// Rebuilds the model from infNFCom. It throws when infNFCom is missing, and expects a
        /// versao attribute. The key is the Id value with the "NFCom" text removed. setDestinatario
        /// must run before setAssinante because the subscriber is stored on Destinatario.
        /// setFaturamento runs after setCofaturamento and assigns a new Faturamento when gFat or
        /// gFatCentral exists.
        /// </summary>
        private void setInfoNFCom()
        {
            string _chave = "";
            XmlNode infNFCom = getXmlNode(new[]
            {
                "/nfcom:NFCom/nfcom:infNFCom"
            });

            if (infNFCom == null)
            {
                throw new Exception("O documento xml não corresponde ao formato esperado!");
            }

            this._versao = infNFCom.Attributes.GetNamedItem("versao").InnerText;
            this._nf = new NFCom();
            this._nf.InfoNfcom = new NFModelo62_lib.NF.InfoNFCom();
            foreach (XmlAttribute attr in infNFCom.Attributes)
            {
                if (attr.Name == "Id")
                {
                    // Replace removes every occurrence of "NFCom", which for a purely numeric key
                    // leaves just the digits.
                    _chave = attr.InnerText.Replace("NFCom", "");
                    break;
                }
            }
            setIdentificacao(infNFCom, _chave);
            setDestinatario(infNFCom);
            setEmitente(infNFCom);
            setAssinante(infNFCom);
            setCofaturamento(infNFCom);
            setSubstituicao(infNFCom);
            setItens(infNFCom);
            setTotais(infNFCom);
            setFaturamento(infNFCom);
            setInfoAdicional(infNFCom);
            setResponsavelTec(infNFCom);
        }

        /// <summary>
        /// Reads ide into a new Identificacao, together with the key taken from Id. Integer codes
        /// are cast straight to their enums, so any number read becomes an enum value without a
        /// range check. When ide is missing, Identificacao stays unset.
        /// </summary>
        private void setIdentificacao(XmlNode infNFCom, string _chave)
        {
            XmlNode ide = infNFCom.SelectSingleNode("./nfcom:ide", this._nsmgr);
            XmlNode infSuplem = infNFCom.SelectSingleNode("./nfcom:infNFComSupl", this._nsmgr);
            string qrCodNFCom = null;//qrCODE

            if (infSuplem != null)
            {
                qrCodNFCom = Utils.getElementText(infSuplem, this._nsmgr, "./nfcomSupl:qrCodNFCom");
            }

            if (ide != null)
            {
                long NotaFiscalID = 0;
                Utils.getElementText(ide, this._nsmgr, "./nfcom:NotaFiscalID", out NotaFiscalID);

                int cUF = 0;
                Utils.getElementText(ide, this._nsmgr, "./nfcom:cUF", out cUF);
                int tpAmb = 0;
                Utils.getElementText(ide, this._nsmgr, "./nfcom:tpAmb", out tpAmb);
                int mod = 0;
                Utils.getElementText(ide, this._nsmgr, "./nfcom:mod", out mod);
                int serie = 0;
                Utils.getElementText(ide, this._nsmgr, "./nfcom:serie", out serie);
                int nNF = 0;
                Utils.getElementText(ide, this._nsmgr, "./nfcom:nNF", out nNF);
                int cNF = 0;
                Utils.getElementText(ide, this._nsmgr, "./nfcom:cNF", out cNF);
                int dv = 0;
                Utils.getElementText(ide, this._nsmgr, "./nfcom:cDV", out dv);
                DateTime dhEmi;
                Utils.getElementText(ide, this._nsmgr, "./nfcom:dhEmi", out dhEmi);
                int tipoEmissaoNormalOuContigencia = 0;
                Utils.getElementText(ide, this._nsmgr, "./nfcom:tpEmis", out tipoEmissaoNormalOuContigencia);
                int sac = 0;
                Utils.getElementText(ide, this._nsmgr, "./nfcom:nSiteAutoriz", out sac);
                int cMunFG = 0;
                Utils.getElementText(ide, this._nsmgr, "./nfcom:cMunFG", out cMunFG);

                int finNFCom = 0;
                Utils.getElementText(ide, _nsmgr, "./nfcom:finNFCom", out finNFCom);
                int tpFat = 0;
                Utils.getElementText(ide, _nsmgr, "./nfcom:tpFat", out tpFat);

                // The UF code is turned back into its acronym with codIBGE2uf, which reverses the
                // uf2codIBGE conversion used when writing.
                this._nf.InfoNfcom.Identificacao = new NFModelo62_lib.NF.Identificacao
                {
                    NotaFiscalID = NotaFiscalID,
                    Chave = _chave,
                    Uf = NFModelo62_lib.Extension.codIBGE2uf(cUF).ToString(),
                    Ambiente = (eAmbienteNFCom)tpAmb,
                    Modelo = mod,
                    Serie = serie,
                    Numero = nNF,
                    Codigo = cNF,
                    Digito_Verificador = dv,
                    Emissao = dhEmi,
                    Tipo = (eTipoEmissao)tipoEmissaoNormalOuContigencia,
                    Site_Autorizador = sac,
                    Codigo_Municipio = cMunFG,
                    Finalidade = (eFinalidade)finNFCom,
                    Faturamento_Tipo = (eTipoFaturamento)tpFat,
                };
            }
        }

        /// <summary>
        /// Reads dest into a new Destinatario. indIEDest is stored as an explicit IndicadorIE, so
        /// serializing this model again takes the explicit-indicator branch. An Endereco is always
        /// created, and int.Parse requires enderDest/cMun to be present and numeric.
        /// </summary>
        private void setDestinatario(XmlNode infNFCom)
        {
            XmlNode dest = infNFCom.SelectSingleNode("./nfcom:dest", this._nsmgr);
            if (dest != null)
            {
                int indIEDest = 0;
                Utils.getElementText(dest, this._nsmgr, "./nfcom:indIEDest", out indIEDest);

                int cPais = 0;
                Utils.getElementText(dest, this._nsmgr, "./nfcom:enderDest/nfcom:cPais", out cPais);

                this._nf.InfoNfcom.Destinatario = new NFModelo62_lib.NF.Destinatario
                {
                    Nome = Utils.getElementText(dest, this._nsmgr, "./nfcom:xNome"),
                    Cnpj = Utils.getElementText(dest, this._nsmgr, "./nfcom:CNPJ"),
                    Cpf = Utils.getElementText(dest, this._nsmgr, "./nfcom:CPF"),
                    IdEstrangeiro = Utils.getElementText(dest, this._nsmgr, "./nfcom:idOutros"),
                    IndicadorIE = indIEDest,
                    IE = Utils.getElementText(dest, this._nsmgr, "./nfcom:IE"),
                    Email = Utils.getElementText(dest, this._nsmgr, "./nfcom:enderDest/nfcom:email"),
                    Endereco = new NFModelo62_lib.NF.Endereco
                    {
                        Logradouro = Utils.getElementText(dest, this._nsmgr, "./nfcom:enderDest/nfcom:xLgr"),
                        Numero = Utils.getElementText(dest, this._nsmgr, "./nfcom:enderDest/nfcom:nro"),
                        Complemento = Utils.getElementText(dest, this._nsmgr, "./nfcom:enderDest/nfcom:xCpl"),
                        Bairro = Utils.getElementText(dest, this._nsmgr, "./nfcom:enderDest/nfcom:xBairro"),
                        Codigo_municipio = int.Parse(Utils.getElementText(dest, this._nsmgr, "./nfcom:enderDest/nfcom:cMun")),
                        Municipio = Utils.getElementText(dest, this._nsmgr, "./nfcom:enderDest/nfcom:xMun"),
                        Cep = Utils.getElementText(dest, this._nsmgr, "./nfcom:enderDest/nfcom:CEP"),
                        Uf = Utils.getElementText(dest, this._nsmgr, "./nfcom:enderDest/nfcom:UF"),
                        Fone = Utils.getElementText(dest, this._nsmgr, "./nfcom:enderDest/nfcom:fone"),
                        Codigo_pais = cPais,
                        Pais = Utils.getElementText(dest, this._nsmgr, "./nfcom:enderDest/nfcom:xPais")
                    }
                };

            }
        }

        /// <summary>
        /// Reads emit into a new Emitente. CRT and the address municipality code go through
        /// int.Parse and must be numeric. Phone, e-mail and country are not read back.
        /// </summary>
        private void setEmitente(XmlNode infNFCom)
        {
            XmlNode emit = infNFCom.SelectSingleNode("./nfcom:emit", this._nsmgr);
            if (emit != null)
            {
                this._nf.InfoNfcom.Emitente = new NFModelo62_lib.NF.Emitente
                {
                    Cnpj = Utils.getElementText(emit, this._nsmgr, "./nfcom:CNPJ"),
                    IE = Utils.getElementText(emit, this._nsmgr, "./nfcom:IE"),
                    CRT = int.Parse(Utils.getElementText(emit, this._nsmgr, "./nfcom:CRT")),
                    Nome = Utils.getElementText(emit, this._nsmgr, "./nfcom:xNome"),
                    Fantasia = Utils.getElementText(emit, this._nsmgr, "./nfcom:xFant"),
                    Endereco = new NFModelo62_lib.NF.Endereco
                    {
                        Logradouro = Utils.getElementText(emit, this._nsmgr, "./nfcom:enderEmit/nfcom:xLgr"),
                        Numero = Utils.getElementText(emit, this._nsmgr, "./nfcom:enderEmit/nfcom:nro"),
                        Complemento = Utils.getElementText(emit, this._nsmgr, "./nfcom:enderEmit/nfcom:xCpl"),
                        Bairro = Utils.getElementText(emit, this._nsmgr, "./nfcom:enderEmit/nfcom:xBairro"),
                        Codigo_municipio = int.Parse(Utils.getElementText(emit, this._nsmgr, "./nfcom:enderEmit/nfcom:cMun")),
                        Municipio = Utils.getElementText(emit, this._nsmgr, "./nfcom:enderEmit/nfcom:xMun"),
                        Cep = Utils.getElementText(emit, this._nsmgr, "./nfcom:enderEmit/nfcom:CEP"),
                        Uf = Utils.getElementText(emit, this._nsmgr, "./nfcom:enderEmit/nfcom:UF"),
                    }
                };
            }
        }

        /// <summary>
        /// Reads assinante into Destinatario.Assinante, so dest must have been read first. An end
        /// date equal to DateTime.MinValue becomes null, matching the writer's rule.
        /// </summary>
        private void setAssinante(XmlNode infNFCom)
        {
            XmlNode assinante = infNFCom.SelectSingleNode("./nfcom:assinante", this._nsmgr);
            if (assinante != null)
            {
                int tpAssinante = 0;
                Utils.getElementText(assinante, this._nsmgr, "./nfcom:tpAssinante", out tpAssinante);

                int tpServUtil = 0;
                Utils.getElementText(assinante, this._nsmgr, "./nfcom:tpServUtil", out tpServUtil);

                DateTime dContratoIni;
                Utils.getElementText(assinante, this._nsmgr, "./nfcom:dContratoIni", out dContratoIni);

                DateTime dContratoFim;
                Utils.getElementText(assinante, this._nsmgr, "./nfcom:dContratoFim", out dContratoFim);

                this._nf.InfoNfcom.Destinatario.Assinante = new NFModelo62_lib.NF.Assinante
                {
                    Codigo_Assinante = Utils.getElementText(assinante, this._nsmgr, "./nfcom:iCodAssinante"),
                    Tipo_Assinante = tpAssinante,
                    Tipo_Utilizacao = tpServUtil,
                    Num_Contrato = Utils.getElementText(assinante, this._nsmgr, "./nfcom:nContrato"),
                    Data_Inicio_Contrato = dContratoIni,
                    Data_Fim_Contrato = !dContratoFim.Equals(DateTime.MinValue) ? dContratoFim : null,
                };
            }

        }

        /// <summary>
        /// Reads gSub. The number defaults to 0 when gNF/nNF is absent. hash115 is kept as written
        /// and is not reversed into its source text.
        /// </summary>
        private void setSubstituicao(XmlNode infNFCom)
        {
            XmlNode gSub = infNFCom.SelectSingleNode("./nfcom:gSub", this._nsmgr);
            if (gSub != null)
            {
                int nNF = 0;
                Utils.getElementText(gSub, this._nsmgr, "./nfcom:gNF/nfcom:nNF", out nNF);

                this._nf.InfoNfcom.Substituicao = new NFModelo62_lib.NF.Substituicao
                {
                    ChaveNFComOriginal_Sub = Utils.getElementText(gSub, this._nsmgr, "./nfcom:chNFCom"),
                    CNPJFiscal_Sub = Utils.getElementText(gSub, this._nsmgr, "./nfcom:gNF/nfcom:CNPJ"),
                    ModeloDocumento_Sub = Utils.getElementText(gSub, this._nsmgr, "./nfcom:gNF/nfcom:mod"),
                    SerieDocumento_Sub = Utils.getElementText(gSub, this._nsmgr, "./nfcom:gNF/nfcom:serie"),
                    NumeroDocumentoFiscal_Sub = nNF,
                    CompetenciaEmissao_Sub = Utils.getElementText(gSub, this._nsmgr, "./nfcom:gNF/nfcom:CompetEmis"),
                    Hash115_Sub = Utils.getElementText(gSub, this._nsmgr, "./nfcom:gNF/nfcom:hash115"),
                    Motivo_Sub = Utils.getElementText(gSub, this._nsmgr, "./nfcom:motSub")
                };
            }
        }

        /// <summary>
        /// Reads gCofat into a new Faturamento. GrupoNFModelo_Cofat becomes "1" when gNF exists,
        /// which is the value that makes getCofaturamento write gNF again.
        /// </summary>
        private void setCofaturamento(XmlNode infNFCom)
        {
            XmlNode gCofat = infNFCom.SelectSingleNode("./nfcom:gCofat", this._nsmgr);
            if (gCofat != null)
            {
                int nNF = 0;
                Utils.getElementText(gCofat, this._nsmgr, "./nfcom:gNF/nfcom:nNF", out nNF);

                this._nf.InfoNfcom.Faturamento = new NFModelo62_lib.NF.Faturamento
                {
                    ChaveNFComLocal_Cofat = Utils.getElementText(gCofat, this._nsmgr, "./nfcom:chNFComLocal"),
                    CNPJFiscal_Cofat = Utils.getElementText(gCofat, this._nsmgr, "./nfcom:gNF/nfcom:CNPJ"),
                    ModeloDocumento_Cofat = Utils.getElementText(gCofat, this._nsmgr, "./nfcom:gNF/nfcom:mod"),
                    SerieDocumento_Cofat = Utils.getElementText(gCofat, this._nsmgr, "./nfcom:gNF/nfcom:serie"),
                    NumeroDocumentoFiscal_Cofat = nNF,
                    CompetenciaEmissao_Cofat = Utils.getElementText(gCofat, this._nsmgr, "./nfcom:gNF/nfcom:CompetEmis"),
                    Hash115_Cofat = Utils.getElementText(gCofat, this._nsmgr, "./nfcom:gNF/nfcom:hash115"),
                    GrupoNFModelo_Cofat = gCofat.SelectSingleNode("./nfcom:gNF", this._nsmgr) != null ? "1" : null
                };
            }
        }

        /// <summary>
        /// Rebuilds the item list from every det. nItem must be present and numeric. A det with
        /// imposto must also have prod, because the taxes are stored on item.Produto.
        /// </summary>
        private void setItens(XmlNode infNFCom)
        {
            XmlNodeList dets = infNFCom.SelectNodes("./nfcom:det", this._nsmgr);
            if (dets != null)
            {
                this._nf.InfoNfcom.Produtos = new List<NFModelo62_lib.ItemNF.ItemNFCom>();

                foreach (XmlNode det in dets)
                {
                    NFModelo62_lib.ItemNF.ItemNFCom item = new NFModelo62_lib.ItemNF.ItemNFCom();
                    item.N_Item = int.Parse(det.Attributes.GetNamedItem("nItem").InnerText);
                    item.Chave_Acesso_Anterior = det.Attributes.GetNamedItem("chNFComAnt")?.InnerText;
                    item.N_Item_Anterior = det.Attributes.GetNamedItem("nItemAnt")?.InnerText;

                    if (det.SelectSingleNode("./nfcom:prod", this._nsmgr) != null)
                    {
                        item.Produto = this.setProdutos(det);
                    }
                    if (det.SelectSingleNode("./nfcom:imposto", this._nsmgr) != null)
                    {
                        // The taxes are assigned again here from the det, replacing the ICMS, PIS
                        // and COFINS already set inside setProdutos.
                        item.Produto.ICMS = this.setImpostosICMS(det);
                        item.Produto.ICMSINTERESTADUAL = this.setImpostosIcms_InterEstadual(det);
                        item.Produto.PIS = this.setImpostosPIS(det);
                        item.Produto.COFINS = this.setImpostosCOFINS(det);
                        item.Produto.FUST = this.setImpostosFUST(det);
                        item.Produto.FUNTTEL = this.setImpostosFUNTTEL(det);
                        item.Produto.RetTrib = this.setImpostosRetTrib(det);
                        item.Produto.IBSCBS = this.setIBSCBS(det);
                    }
                    this._nf.InfoNfcom.Produtos.Add(item);
                }
            }
        }

        /// <summary>
        /// Reads prod into a new Produto. uMed goes through int.Parse and must be numeric. vProd is
        /// kept as Valor_Total_Produto, but the writer recomputes vProd from quantity, value,
        /// discount and other charges. dExpiracao and indDevolucao are parsed only when present.
        /// </summary>
        private Produto setProdutos(XmlNode det)
        {
            decimal qFaturada = 0;
            Utils.getElementText(det, this._nsmgr, "./nfcom:prod/nfcom:qFaturada", out qFaturada);
            decimal vItem = 0;
            Utils.getElementText(det, this._nsmgr, "./nfcom:prod/nfcom:vItem", out vItem);

            decimal vProd = 0;
            Utils.getElementText(det, this._nsmgr, "./nfcom:prod/nfcom:vProd", out vProd);

            NFModelo62_lib.ItemNF.Produto produto = new NFModelo62_lib.ItemNF.Produto
            {
                Codigo = Utils.getElementText(det, this._nsmgr, "./nfcom:prod/nfcom:cProd"),
                Descricao = Utils.getElementText(det, this._nsmgr, "./nfcom:prod/nfcom:xProd"),
                Cod_Classificacao = Utils.getElementText(det, this._nsmgr, "./nfcom:prod/nfcom:cClass"),
                CFOP = Utils.getElementText(det, this._nsmgr, "./nfcom:prod/nfcom:CFOP"),
                CNPJLD = Utils.getElementText(det, this._nsmgr, "./nfcom:prod/nfcom:CNPJLD"),
                CNPJCobrTerc = Utils.getElementText(det, this._nsmgr, "./nfcom:prod/nfcom:CNPJCobrTerc"),
                Unidade_Med = int.Parse(Utils.getElementText(det, this._nsmgr, "./nfcom:prod/nfcom:uMed")),
                Quantidade_Fat = qFaturada,
                Valor_unitario_item = vItem
            };
            decimal desconto = 0;
            Utils.getElementText(det, this._nsmgr, "./nfcom:prod/nfcom:vDesc", out desconto);

            decimal valor_outro = 0;
            Utils.getElementText(det, this._nsmgr, "./nfcom:prod/nfcom:vOutro", out valor_outro);

            produto.Desconto = desconto;
            produto.Valor_Outro = valor_outro;
            produto.Valor_Total_Produto = vProd;
            // DateTime.Parse uses the current culture, which accepts the ISO yyyy-MM-dd form the
            // writer produces.
            produto.Data_Expiracao = det.SelectSingleNode("./nfcom:prod/nfcom:dExpiracao", this._nsmgr) != null ? (DateTime?)DateTime.Parse(Utils.getElementText(det, this._nsmgr, "./nfcom:prod/nfcom:dExpiracao")) : null;
            produto.Indicador_Devolucao = det.SelectSingleNode("./nfcom:prod/nfcom:indDevolucao", this._nsmgr) != null ? (int?)int.Parse(Utils.getElementText(det, this._nsmgr, "./nfcom:prod/nfcom:indDevolucao")) : null;
            produto.ICMS = setImpostosICMS(det);
            produto.PIS = setImpostosPIS(det);
            produto.COFINS = setImpostosCOFINS(det);

            return produto;
        }

        /// <summary>
        /// Checks the ICMS groups in order (00, 20, 40, 51, 90, SN) and returns the first one
        /// found. It returns null when none exists, for example for items written with indSemCST.
        /// Base_FCP is set to 0 in every group that carries FCP.
        /// </summary>
        private NFModelo62_lib.ItemNF.Impostos.ICMS setImpostosICMS(XmlNode det)
        {
            if (det.SelectSingleNode("./nfcom:imposto/nfcom:ICMS00", this._nsmgr) != null)
            {
                NFModelo62_lib.ItemNF.Impostos.ICMS ICMS = new NFModelo62_lib.ItemNF.Impostos.ICMS();
                int cst = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS00/nfcom:CST", out cst);
                decimal vBC = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS00/nfcom:vBC", out vBC);
                decimal pICMS = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS00/nfcom:pICMS", out pICMS);
                decimal vICMS = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS00/nfcom:vICMS", out vICMS);
                decimal pFCP = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS00/nfcom:pFCP", out pFCP);
                decimal vFCP = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS00/nfcom:vFCP", out vFCP);

                ICMS.CST = (eTributacaoICMS)cst;
                ICMS.Base_ICMS = vBC;
                ICMS.Aliquota_ICMS = pICMS;
                ICMS.Valor_ICMS = vICMS;
                ICMS.Aliquota_FCP = pFCP;
                ICMS.Valor_FCP = vFCP;
                ICMS.Base_FCP = 0;
                return ICMS;
            }
            else if (det.SelectSingleNode("./nfcom:imposto/nfcom:ICMS20", this._nsmgr) != null)
            {
                NFModelo62_lib.ItemNF.Impostos.ICMS ICMS = new NFModelo62_lib.ItemNF.Impostos.ICMS();
                int cst = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS20/nfcom:CST", out cst);
                decimal vBC = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS20/nfcom:vBC", out vBC);
                decimal pICMS = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS20/nfcom:pICMS", out pICMS);
                decimal vICMS = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS20/nfcom:vICMS", out vICMS);
                decimal vICMSDeson = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS20/nfcom:vICMSDeson", out vICMSDeson);
                decimal pFCP = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS20/nfcom:pFCP", out pFCP);
                decimal vFCP = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS20/nfcom:vFCP", out vFCP);
                decimal pRedBC = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS20/nfcom:pRedBC", out pRedBC);

                ICMS.CST = (eTributacaoICMS)cst;
                ICMS.Percentual_Reducao_BC = pRedBC;
                ICMS.Base_ICMS = vBC;
                ICMS.Aliquota_ICMS = pICMS;
                ICMS.Valor_ICMS = vICMS;
                ICMS.Aliquota_FCP = pFCP;
                ICMS.Valor_FCP = vFCP;
                ICMS.Base_FCP = 0;
                ICMS.Valor_ICMS_Deson = vICMSDeson;
                // The benefit code is read back for the groups that can carry it, which pairs with
                // the benefit check done on the next serialization.
                ICMS.CodBeneficio = Utils.getElementText(det, _nsmgr, "./nfcom:imposto/nfcom:ICMS20/nfcom:cBenef");
                return ICMS;
            }
            else if (det.SelectSingleNode("./nfcom:imposto/nfcom:ICMS40", _nsmgr) != null)
            {
                NFModelo62_lib.ItemNF.Impostos.ICMS ICMS = new NFModelo62_lib.ItemNF.Impostos.ICMS();
                int cst = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS40/nfcom:CST", out cst);
                decimal vICMSDeson = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS40/nfcom:vICMSDeson", out vICMSDeson);
                ICMS.CST = (eTributacaoICMS)cst;
                ICMS.Valor_ICMS_Deson = vICMSDeson;
                ICMS.CodBeneficio = Utils.getElementText(det, _nsmgr, "./nfcom:imposto/nfcom:ICMS40/nfcom:cBenef");
                return ICMS;
            }
            else if (det.SelectSingleNode("./nfcom:imposto/nfcom:ICMS51", _nsmgr) != null)
            {
                NFModelo62_lib.ItemNF.Impostos.ICMS ICMS = new NFModelo62_lib.ItemNF.Impostos.ICMS();
                int cst = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS51/nfcom:CST", out cst);
                decimal vICMSDeson = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS51/nfcom:vICMSDeson", out vICMSDeson);
                ICMS.CST = (eTributacaoICMS)cst;
                ICMS.Valor_ICMS_Deson = vICMSDeson;
                ICMS.CodBeneficio = Utils.getElementText(det, _nsmgr, "./nfcom:imposto/nfcom:ICMS51/nfcom:cBenef");
                return ICMS;
            }
            else if (det.SelectSingleNode("./nfcom:imposto/nfcom:ICMS90", this._nsmgr) != null)
            {
                NFModelo62_lib.ItemNF.Impostos.ICMS ICMS = new NFModelo62_lib.ItemNF.Impostos.ICMS();
                int cst = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS90/nfcom:CST", out cst);
                decimal vBC = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS90/nfcom:vBC", out vBC);
                decimal pICMS = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS90/nfcom:pICMS", out pICMS);
                decimal vICMS = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS90/nfcom:vICMS", out vICMS);
                decimal vICMSDeson = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS90/nfcom:vICMSDeson", out vICMSDeson);
                decimal pFCP = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS90/nfcom:pFCP", out pFCP);
                decimal vFCP = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS90/nfcom:vFCP", out vFCP);

                ICMS.CST = (eTributacaoICMS)cst;
                ICMS.Base_ICMS = vBC;
                ICMS.Aliquota_ICMS = pICMS;
                ICMS.Valor_ICMS = vICMS;
                ICMS.Aliquota_FCP = pFCP;
                ICMS.Valor_FCP = vFCP;
                ICMS.Base_FCP = 0;
                ICMS.Valor_ICMS_Deson = vICMSDeson;
                ICMS.CodBeneficio = Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMS90/nfcom:cBenef");
                return ICMS;
            }
            else if (det.SelectSingleNode("./nfcom:imposto/nfcom:ICMSSN", this._nsmgr) != null)
            {
                NFModelo62_lib.ItemNF.Impostos.ICMS ICMS = new NFModelo62_lib.ItemNF.Impostos.ICMS();
                int cst = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMSSN/nfcom:CST", out cst);
                int indSN = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMSSN/nfcom:indSN", out indSN);
                ICMS.CST = (eTributacaoICMS)cst;
                // indSN is stored in Base_ICMS on the model.
                ICMS.Base_ICMS = indSN;
                return ICMS;
            }
            return null;
        }

        /// <summary>
        /// Always returns a PIS object. Without a PIS element, RegistroInformado stays false and
        /// the value stays zero, so writing the item again emits no PIS group. The original CST
        /// text is kept in CSTOriginal. CSTValido records whether NFModelo62PisCofinsCst could
        /// normalize it, and an unparsable code leaves CST at 0.
        /// </summary>
        private NFModelo62_lib.ItemNF.Impostos.PIS setImpostosPIS(XmlNode det)
        {
            NFModelo62_lib.ItemNF.Impostos.PIS PIS = new NFModelo62_lib.ItemNF.Impostos.PIS();
            if (det.SelectSingleNode("./nfcom:imposto/nfcom:PIS", this._nsmgr) != null)
            {
                string cstTexto = Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:PIS/nfcom:CST");
                NFModelo62PisCofinsCst.TryNormalizarCodigoBanco(cstTexto, out string cstNormalizado);
                int.TryParse(cstNormalizado, out int cst);
                decimal vBC = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:PIS/nfcom:vBC", out vBC);
                decimal pPIS = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:PIS/nfcom:pPIS", out pPIS);
                decimal vPIS = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:PIS/nfcom:vPIS", out vPIS);

                PIS.RegistroInformado = true;
                PIS.CSTOriginal = cstTexto ?? string.Empty;
                PIS.CSTValido = NFModelo62PisCofinsCst.TryNormalizarCodigoBanco(cstTexto, out _);
                PIS.CST = (eTributacaoPIS_COFINS)cst;
                PIS.Base_PIS = vBC;
                PIS.Aliquota_PIS = pPIS;
                PIS.Valor_PIS = vPIS;
            }
            return PIS;
        }

        /// <summary>
        /// COFINS counterpart of setImpostosPIS, with the same flags and the same fallback to CST
        /// 0.
        /// </summary>
        private NFModelo62_lib.ItemNF.Impostos.COFINS setImpostosCOFINS(XmlNode det)
        {
            NFModelo62_lib.ItemNF.Impostos.COFINS COFINS = new NFModelo62_lib.ItemNF.Impostos.COFINS();
            if (det.SelectSingleNode("./nfcom:imposto/nfcom:COFINS", this._nsmgr) != null)
            {
                string cstTexto = Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:COFINS/nfcom:CST");
                NFModelo62PisCofinsCst.TryNormalizarCodigoBanco(cstTexto, out string cstNormalizado);
                int.TryParse(cstNormalizado, out int cst);
                decimal vBC = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:COFINS/nfcom:vBC", out vBC);
                decimal pCOFINS = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:COFINS/nfcom:pCOFINS", out pCOFINS);
                decimal vCOFINS = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:COFINS/nfcom:vCOFINS", out vCOFINS);

                COFINS.RegistroInformado = true;
                COFINS.CSTOriginal = cstTexto ?? string.Empty;
                COFINS.CSTValido = NFModelo62PisCofinsCst.TryNormalizarCodigoBanco(cstTexto, out _);
                COFINS.CST = (eTributacaoPIS_COFINS)cst;
                COFINS.Base_COFINS = vBC;
                COFINS.Aliquota_COFINS = pCOFINS;
                COFINS.Valor_COFINS = vCOFINS;
            }
            return COFINS;
        }

        /// <summary>
        /// Reads ICMSUFDest and returns null when it is absent. cUFDest is looked up as a child
        /// element here, and a blank benefit code is stored as null.
        /// </summary>
        private NFModelo62_lib.ItemNF.Impostos.ICMSINTERESTADUAL setImpostosIcms_InterEstadual(XmlNode det)
        {
            if (det.SelectSingleNode("./nfcom:imposto/nfcom:ICMSUFDest", this._nsmgr) != null)
            {
                NFModelo62_lib.ItemNF.Impostos.ICMSINTERESTADUAL icms_interestadual = new NFModelo62_lib.ItemNF.Impostos.ICMSINTERESTADUAL();

                int cUFDest = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMSUFDest/nfcom:cUFDest", out cUFDest);
                decimal vBCUFDest = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMSUFDest/nfcom:vBCUFDest", out vBCUFDest);
                decimal pFCPUFDest = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMSUFDest/nfcom:pFCPUFDest", out pFCPUFDest);
                decimal pICMSUFDest = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMSUFDest/nfcom:pICMSUFDest", out pICMSUFDest);
                decimal vFCPUFDest = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMSUFDest/nfcom:vFCPUFDest", out vFCPUFDest);
                decimal vICMSUFDest = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMSUFDest/nfcom:vICMSUFDest", out vICMSUFDest);
                decimal vICMSUFEmi = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:ICMSUFDest/nfcom:vICMSUFEmi", out vICMSUFEmi);
                string cBenefUFDest = Utils.getElementText(det, _nsmgr, "./nfcom:imposto/nfcom:ICMSUFDest/nfcom:cBenefUFDest");

                icms_interestadual.CodigoUFDestino = cUFDest;
                icms_interestadual.BaseCalculoICMSUFDestino = vBCUFDest;
                icms_interestadual.PercICMSFCPUFDestino = pFCPUFDest;
                icms_interestadual.AliquotaICMSUFDestino = pICMSUFDest;
                icms_interestadual.ValorFCPUFDestino = vFCPUFDest;
                icms_interestadual.ValorICMSUFDestino = vICMSUFDest;
                icms_interestadual.ValorICMSUFRemetente = vICMSUFEmi;
                icms_interestadual.CodigoBeneficioFiscalUFDest = string.IsNullOrWhiteSpace(cBenefUFDest) ? null : cBenefUFDest;

                return icms_interestadual;
            }

            return null;
        }

        /// <summary>
        /// Returns null when the item has no FUST group, so getItens skips it when writing the item
        /// again.
        /// </summary>
        private NFModelo62_lib.ItemNF.Impostos.FUST setImpostosFUST(XmlNode det)
        {
            if (det.SelectSingleNode("./nfcom:imposto/nfcom:FUST", this._nsmgr) != null)
            {
                NFModelo62_lib.ItemNF.Impostos.FUST FUST = new NFModelo62_lib.ItemNF.Impostos.FUST();

                decimal vBC = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:FUST/nfcom:vBC", out vBC);
                decimal pFUST = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:FUST/nfcom:pFUST", out pFUST);
                decimal vFUST = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:FUST/nfcom:vFUST", out vFUST);

                FUST.Base_FUST = vBC;
                FUST.Aliquota_FUST = pFUST;
                FUST.Valor_FUST = vFUST;

                return FUST;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when the item has no FUNTTEL group, with the same effect as for FUST.
        /// </summary>
        private NFModelo62_lib.ItemNF.Impostos.FUNTTEL setImpostosFUNTTEL(XmlNode det)
        {
            if (det.SelectSingleNode("./nfcom:imposto/nfcom:FUNTTEL", this._nsmgr) != null)
            {
                NFModelo62_lib.ItemNF.Impostos.FUNTTEL FUNTTEL = new NFModelo62_lib.ItemNF.Impostos.FUNTTEL();

                decimal vBC = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:FUNTTEL/nfcom:vBC", out vBC);
                decimal pFUNTTEL = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:FUNTTEL/nfcom:pFUNTTEL", out pFUNTTEL);
                decimal vFUNTTEL = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:FUNTTEL/nfcom:vFUNTTEL", out vFUNTTEL);

                FUNTTEL.Base_FUNTTEL = vBC;
                FUNTTEL.Aliquota_FUNTTEL = pFUNTTEL;
                FUNTTEL.Valor_FUNTTEL = vFUNTTEL;

                return FUNTTEL;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Reads all five retention values, including the 8-decimal IRRF base, and returns null
        /// when retTrib is absent.
        /// </summary>
        private NFModelo62_lib.ItemNF.Impostos.RetTrib setImpostosRetTrib(XmlNode det)
        {
            if (det.SelectSingleNode("./nfcom:imposto/nfcom:retTrib", this._nsmgr) != null)
            {
                NFModelo62_lib.ItemNF.Impostos.RetTrib retTrib = new NFModelo62_lib.ItemNF.Impostos.RetTrib();

                decimal vRetPIS = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:retTrib/nfcom:vRetPIS", out vRetPIS);
                decimal vRetCofins = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:retTrib/nfcom:vRetCofins", out vRetCofins);
                decimal vRetCSLL = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:retTrib/nfcom:vRetCSLL", out vRetCSLL);
                decimal vBCIRRF = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:retTrib/nfcom:vBCIRRF", out vBCIRRF);
                decimal vIRRF = 0;
                Utils.getElementText(det, this._nsmgr, "./nfcom:imposto/nfcom:retTrib/nfcom:vIRRF", out vIRRF);

                retTrib.PIS_Retencao = vRetPIS;
                retTrib.COFINS_Retencao = vRetCofins;
                retTrib.CSLL_Retencao = vRetCSLL;
                retTrib.Base_IRRF_Retencao = vBCIRRF;
                retTrib.IRRF_Retencao = vIRRF;

                return retTrib;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts either an imposto node or a det node: it tries ./IBSCBS first and then
        /// ./imposto/IBSCBS. setItens passes the det, so the second lookup is the one that matches
        /// there. indDoacao is kept only when positive.
        /// </summary>
        private IBSCBS setIBSCBS(XmlNode imposto)
        {
            if (imposto == null) return null;
            XmlNode node = imposto.SelectSingleNode("./nfcom:IBSCBS", this._nsmgr);
            if (node == null)
            {
                node = imposto.SelectSingleNode("./nfcom:imposto/nfcom:IBSCBS", this._nsmgr);
            }
            if (node == null) return null;

            IBSCBS ibs = new IBSCBS();

            ibs.CST = Utils.getElementText(node, this._nsmgr, "./nfcom:CST");
            ibs.ClassificacaoTributaria = Utils.getElementText(node, this._nsmgr, "./nfcom:cClassTrib");

            int indDoacao = 0;
            Utils.getElementText(node, this._nsmgr, "./nfcom:indDoacao", out indDoacao);
            if (indDoacao > 0) ibs.IndicadorDoacao = indDoacao;

            XmlNode gIBSCBS = node.SelectSingleNode("./nfcom:gIBSCBS", this._nsmgr);
            if (gIBSCBS != null) ibs.Geral = setIBSCBS_Geral(gIBSCBS);

            return ibs;
        }

        /// <summary>
        /// Reads gIBSCBS: base, UF and municipal groups, stored vIBS, CBS, and the optional
        /// government, regular and credit-reversal groups. Each is read only when its element
        /// exists.
        /// </summary>
        private IBSCBS_Geral setIBSCBS_Geral(XmlNode g)
        {
            IBSCBS_Geral geral = new IBSCBS_Geral();

            decimal vBC = 0;
            Utils.getElementText(g, this._nsmgr, "./nfcom:vBC", out vBC);
            geral.BaseCalculo = vBC;

            XmlNode gIBSUF = g.SelectSingleNode("./nfcom:gIBSUF", this._nsmgr);
            if (gIBSUF != null) geral.IBSUF = setIBSCBS_UF(gIBSUF);

            XmlNode gIBSMun = g.SelectSingleNode("./nfcom:gIBSMun", this._nsmgr);
            if (gIBSMun != null) geral.IBSMun = setIBSCBS_Municipio(gIBSMun);

            decimal vIBS = 0;
            Utils.getElementText(g, this._nsmgr, "./nfcom:vIBS", out vIBS);
            geral.ValorIBS = vIBS;

            XmlNode gCBS = g.SelectSingleNode("./nfcom:gCBS", this._nsmgr);
            if (gCBS != null) geral.CBS = setIBSCBS_CBS(gCBS);

            XmlNode gCompraG = g.SelectSingleNode("./nfcom:gTribCompraGov", this._nsmgr);
            if (gCompraG != null) geral.TribCompraGov = setIBSCBS_TribCompraGov(gCompraG);

            XmlNode gTribR = g.SelectSingleNode("./nfcom:gTribRegular", this._nsmgr);
            if (gTribR != null) geral.TribRegular = setIBSCBS_TribRegular(gTribR);

            XmlNode gEstorno = g.SelectSingleNode("./nfcom:gEstornoCred", this._nsmgr);
            if (gEstorno != null) geral.EstornoCredito = setIBSCBS_EstornoCred(gEstorno);

            return geral;
        }

        /// <summary>
        /// Reads rate, value and the optional deferral, refund and reduction groups of gIBSUF.
        /// </summary>
        private IBSCBS_UF setIBSCBS_UF(XmlNode n)
        {
            IBSCBS_UF uf = new IBSCBS_UF();

            decimal pIBSUF = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:pIBSUF", out pIBSUF);
            uf.Aliquota = pIBSUF;
            decimal vIBSUF = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:vIBSUF", out vIBSUF);
            uf.Valor = vIBSUF;

            XmlNode gDif = n.SelectSingleNode("./nfcom:gDif", this._nsmgr);
            if (gDif != null) uf.Diferimento = setIBSCBS_Diferimento(gDif);

            XmlNode gDevTrib = n.SelectSingleNode("./nfcom:gDevTrib", this._nsmgr);
            if (gDevTrib != null) uf.Devolucao = setIBSCBS_Devolucao(gDevTrib);

            XmlNode gRed = n.SelectSingleNode("./nfcom:gRed", this._nsmgr);
            if (gRed != null) uf.Reducao = setIBSCBS_Reducao(gRed);

            return uf;
        }

        /// <summary>
        /// Reads the municipal group with the same layout as gIBSUF.
        /// </summary>
        private IBSCBS_Municipio setIBSCBS_Municipio(XmlNode n)
        {
            IBSCBS_Municipio mun = new IBSCBS_Municipio();
            decimal pIBSMun = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:pIBSMun", out pIBSMun);
            mun.Aliquota = pIBSMun;
            decimal vIBSMun = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:vIBSMun", out vIBSMun);
            mun.Valor = vIBSMun;

            XmlNode gDif = n.SelectSingleNode("./nfcom:gDif", this._nsmgr);
            if (gDif != null) mun.Diferimento = setIBSCBS_Diferimento(gDif);

            XmlNode gDevTrib = n.SelectSingleNode("./nfcom:gDevTrib", this._nsmgr);
            if (gDevTrib != null) mun.Devolucao = setIBSCBS_Devolucao(gDevTrib);

            XmlNode gRed = n.SelectSingleNode("./nfcom:gRed", this._nsmgr);
            if (gRed != null) mun.Reducao = setIBSCBS_Reducao(gRed);

            return mun;
        }

        /// <summary>
        /// Reads the CBS group with the same layout as gIBSUF.
        /// </summary>
        private IBSCBS_CBS setIBSCBS_CBS(XmlNode n)
        {
            IBSCBS_CBS cbs = new IBSCBS_CBS();
            decimal pCBS = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:pCBS", out pCBS);
            cbs.Aliquota = pCBS;
            decimal vCBS = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:vCBS", out vCBS);
            cbs.Valor = vCBS;

            XmlNode gDif = n.SelectSingleNode("./nfcom:gDif", this._nsmgr);
            if (gDif != null) cbs.Diferimento = setIBSCBS_Diferimento(gDif);

            XmlNode gDevTrib = n.SelectSingleNode("./nfcom:gDevTrib", this._nsmgr);
            if (gDevTrib != null) cbs.Devolucao = setIBSCBS_Devolucao(gDevTrib);

            XmlNode gRed = n.SelectSingleNode("./nfcom:gRed", this._nsmgr);
            if (gRed != null) cbs.Reducao = setIBSCBS_Reducao(gRed);

            return cbs;
        }

        /// <summary>
        /// Reads the deferral percentage and value from gDif.
        /// </summary>
        private IBSCBS_Diferimento setIBSCBS_Diferimento(XmlNode n)
        {
            IBSCBS_Diferimento dif = new IBSCBS_Diferimento();

            decimal pDif = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:pDif", out pDif);
            dif.PercentualDiferimento = pDif;

            decimal vDif = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:vDif", out vDif);
            dif.ValorDiferimento = vDif;

            return dif;
        }

        /// <summary>
        /// Reads the refunded value from gDevTrib.
        /// </summary>
        private IBSCBS_Devolucao setIBSCBS_Devolucao(XmlNode n)
        {
            IBSCBS_Devolucao dev = new IBSCBS_Devolucao();
            decimal vDev = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:vDevTrib", out vDev);
            dev.ValorDevolvido = vDev;
            return dev;
        }

        /// <summary>
        /// Keeps both the reduction and the stored effective rate. The writer recomputes pAliqEfet
        /// from the base rate and does not use AliquotaEfetiva.
        /// </summary>
        private IBSCBS_Reducao setIBSCBS_Reducao(XmlNode n)
        {
            IBSCBS_Reducao red = new IBSCBS_Reducao();
            decimal pRedAliq = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:pRedAliq", out pRedAliq);
            red.PercentualReducao = pRedAliq;
            decimal pAliqEfet = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:pAliqEfet", out pAliqEfet);
            red.AliquotaEfetiva = pAliqEfet;
            return red;
        }

        /// <summary>
        /// Reads the three rate/value pairs of gTribCompraGov.
        /// </summary>
        private IBSCBS_TribCompraGov setIBSCBS_TribCompraGov(XmlNode n)
        {
            IBSCBS_TribCompraGov compraG = new IBSCBS_TribCompraGov();

            decimal pAliqIBSUF = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:pAliqIBSUF", out pAliqIBSUF);
            compraG.AliquotaIBSUF = pAliqIBSUF;
            decimal vTribIBSUF = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:vTribIBSUF", out vTribIBSUF);
            compraG.ValorIBSUF = vTribIBSUF;

            decimal pAliqIBSMun = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:pAliqIBSMun", out pAliqIBSMun);
            compraG.AliquotaIBSMun = pAliqIBSMun;
            decimal vTribIBSMun = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:vTribIBSMun", out vTribIBSMun);
            compraG.ValorIBSMun = vTribIBSMun;

            decimal pAliqCBS = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:pAliqCBS", out pAliqCBS);
            compraG.AliquotaCBS = pAliqCBS;
            decimal vTribCBS = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:vTribCBS", out vTribCBS);
            compraG.ValorCBS = vTribCBS;

            return compraG;
        }

        /// <summary>
        /// Reads the regular-taxation codes as text and the three effective rate/value pairs.
        /// </summary>
        private IBSCBS_TribRegular setIBSCBS_TribRegular(XmlNode n)
        {
            IBSCBS_TribRegular reg = new IBSCBS_TribRegular();
            reg.CSTReg = Utils.getElementText(n, this._nsmgr, "./nfcom:CSTReg");
            reg.ClassificacaoTributariaReg = Utils.getElementText(n, this._nsmgr, "./nfcom:cClassTribReg");

            decimal pAliqEfetRegIBSUF = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:pAliqEfetRegIBSUF", out pAliqEfetRegIBSUF);
            reg.AliqEfetUF = pAliqEfetRegIBSUF;
            decimal vTribRegIBSUF = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:vTribRegIBSUF", out vTribRegIBSUF);
            reg.ValorUF = vTribRegIBSUF;

            decimal pAliqEfetRegIBSMun = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:pAliqEfetRegIBSMun", out pAliqEfetRegIBSMun);
            reg.AliqEfetMun = pAliqEfetRegIBSMun;
            decimal vTribRegIBSMun = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:vTribRegIBSMun", out vTribRegIBSMun);
            reg.ValorMun = vTribRegIBSMun;

            decimal pAliqEfetRegCBS = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:pAliqEfetRegCBS", out pAliqEfetRegCBS);
            reg.AliqEfetCBS = pAliqEfetRegCBS;
            decimal vTribRegCBS = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:vTribRegCBS", out vTribRegCBS);
            reg.ValorCBS = vTribRegCBS;

            return reg;
        }

        /// <summary>
        /// Reads the reversed IBS and CBS credits.
        /// </summary>
        private IBSCBS_EstornoCred setIBSCBS_EstornoCred(XmlNode n)
        {
            IBSCBS_EstornoCred est = new IBSCBS_EstornoCred();
            decimal vIBSEstCred = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:vIBSEstCred", out vIBSEstCred);
            est.ValorIBSEstornado = vIBSEstCred;
            decimal vCBSEstCred = 0;
            Utils.getElementText(n, this._nsmgr, "./nfcom:vCBSEstCred", out vCBSEstCred);
            est.ValorCBSEstornado = vCBSEstCred;
            return est;
        }

        /// <summary>
        /// Always replaces Totais with a new object and returns it. The PIS, COFINS, FUST and
        /// FUNTTEL totals are read at total level but stored only inside ICMSTotal, and only when
        /// ICMSTot exists. vOutro is not read back.
        /// </summary>
        private Totais setTotais(XmlNode infNFCom)
        {
            this._nf.InfoNfcom.Totais = new Totais();
            if (infNFCom.SelectSingleNode("./nfcom:total", this._nsmgr) != null)
            {
                decimal vProd = 0;
                Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:vProd", out vProd);

                decimal vBC, vICMS, vICMSDeson, vFCP, vCOFINS, vPIS, vFUNTTEL, vFUST, vDesc, vNF;
                Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:vCOFINS", out vCOFINS);
                Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:vPIS", out vPIS);
                Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:vFUNTTEL", out vFUNTTEL);
                Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:vFUST", out vFUST);
                Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:vDesc", out vDesc);
                Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:vNF", out vNF);

                this._nf.InfoNfcom.Totais.Total_Prod_Serv = vProd;
                this._nf.InfoNfcom.Totais.Total_NF = vNF;
                this._nf.InfoNfcom.Totais.Total_Desconto = vDesc;

                if (infNFCom.SelectSingleNode("./nfcom:total/nfcom:ICMSTot", this._nsmgr) != null)
                {
                    Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:ICMSTot/nfcom:vBC", out vBC);
                    Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:ICMSTot/nfcom:vICMS", out vICMS);
                    Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:ICMSTot/nfcom:vICMSDeson", out vICMSDeson);
                    Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:ICMSTot/nfcom:vFCP", out vFCP);

                    this._nf.InfoNfcom.Totais.ICMS = new NFModelo62_lib.TotalNF.ICMSTotal
                    {
                        Base_Calculo = vBC,
                        Valor_ICMS = vICMS,
                        ICMSDeson = vICMSDeson,
                        Valor_FCP = vFCP,
                        COFINS = vCOFINS,
                        PIS = vPIS,
                        Valor_Funttel = vFUNTTEL,
                        Valor_Fust = vFUST
                    };
                }

                if (infNFCom.SelectSingleNode("./nfcom:total/nfcom:vRetTribTot", this._nsmgr) != null)
                {
                    NFModelo62_lib.TotalNF.RetTribTotal retido = new NFModelo62_lib.TotalNF.RetTribTotal();
                    decimal vRetPIS, vRetCofins, vRetCSLL, vIRRF;
                    Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:vRetTribTot/nfcom:vRetPIS", out vRetPIS);
                    Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:vRetTribTot/nfcom:vRetCofins", out vRetCofins);
                    Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:vRetTribTot/nfcom:vRetCSLL", out vRetCSLL);
                    Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:vRetTribTot/nfcom:vIRRF", out vIRRF);

                    retido.PIS_Retencao = vRetPIS;
                    retido.COFINS_Retencao = vRetCofins;
                    retido.CSLL_Retencao = vRetCSLL;
                    retido.IRRF_Retencao = vIRRF;
                    this._nf.InfoNfcom.Totais.RetTrib = retido;
                }

                if (infNFCom.SelectSingleNode("./nfcom:total/nfcom:IBSCBSTot", this._nsmgr) != null)
                {
                    IBSCBSTotal ibsTot = new IBSCBSTotal();

                    decimal vBCIBSCBS = 0;
                    Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:IBSCBSTot/nfcom:vBCIBSCBS", out vBCIBSCBS);
                    ibsTot.BaseCalculo = vBCIBSCBS;

                    decimal vIBSUF = 0, vIBSUF_Dif = 0, vIBSUF_Dev = 0;
                    Utils.getElementText(infNFCom, _nsmgr, "./nfcom:total/nfcom:IBSCBSTot/nfcom:gIBS/nfcom:gIBSUF/nfcom:vIBSUF", out vIBSUF);
                    Utils.getElementText(infNFCom, _nsmgr, "./nfcom:total/nfcom:IBSCBSTot/nfcom:gIBS/nfcom:gIBSUF/nfcom:vDif", out vIBSUF_Dif);
                    Utils.getElementText(infNFCom, _nsmgr, "./nfcom:total/nfcom:IBSCBSTot/nfcom:gIBS/nfcom:gIBSUF/nfcom:vDevTrib", out vIBSUF_Dev);
                    ibsTot.IBSUF = vIBSUF;
                    ibsTot.IBSUF_Diferimento = vIBSUF_Dif;
                    ibsTot.IBSUF_Devolucao = vIBSUF_Dev;

                    decimal vIBSMun = 0, vIBSMun_Dif = 0, vIBSMun_Dev = 0;
                    Utils.getElementText(infNFCom, _nsmgr, "./nfcom:total/nfcom:IBSCBSTot/nfcom:gIBS/nfcom:gIBSMun/nfcom:vIBSMun", out vIBSMun);
                    Utils.getElementText(infNFCom, _nsmgr, "./nfcom:total/nfcom:IBSCBSTot/nfcom:gIBS/nfcom:gIBSMun/nfcom:vDif", out vIBSMun_Dif);
                    Utils.getElementText(infNFCom, _nsmgr, "./nfcom:total/nfcom:IBSCBSTot/nfcom:gIBS/nfcom:gIBSMun/nfcom:vDevTrib", out vIBSMun_Dev);
                    ibsTot.IBSMun = vIBSMun;
                    ibsTot.IBSMun_Diferimento = vIBSMun_Dif;
                    ibsTot.IBSMun_Devolucao = vIBSMun_Dev;

                    // The IBS total is the UF plus municipal sum without the 2-decimal rounding
                    // the builder applies.
                    ibsTot.IBS = ibsTot.IBSUF + ibsTot.IBSMun;

                    decimal vCBS = 0, vCBS_Dif = 0, vCBS_Dev = 0;
                    Utils.getElementText(infNFCom, _nsmgr, "./nfcom:total/nfcom:IBSCBSTot/nfcom:gCBS/nfcom:vCBS", out vCBS);
                    Utils.getElementText(infNFCom, _nsmgr, "./nfcom:total/nfcom:IBSCBSTot/nfcom:gCBS/nfcom:vDif", out vCBS_Dif);
                    Utils.getElementText(infNFCom, _nsmgr, "./nfcom:total/nfcom:IBSCBSTot/nfcom:gCBS/nfcom:vDevTrib", out vCBS_Dev);
                    ibsTot.CBS = vCBS;
                    ibsTot.CBS_Diferimento = vCBS_Dif;
                    ibsTot.CBS_Devolucao = vCBS_Dev;

                    if (infNFCom.SelectSingleNode("./nfcom:total/nfcom:IBSCBSTot/nfcom:gEstornoCred", this._nsmgr) != null)
                    {
                        decimal vIBS_Estorno = 0;
                        Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:IBSCBSTot/nfcom:gEstornoCred/nfcom:vIBSEstCred", out vIBS_Estorno);
                        decimal vCBS_Estorno = 0;
                        Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:IBSCBSTot/nfcom:gEstornoCred/nfcom:vCBSEstCred", out vCBS_Estorno);
                        ibsTot.IBS_Estorno = vIBS_Estorno;
                        ibsTot.CBS_Estorno = vCBS_Estorno;
                    }

                    this._nf.InfoNfcom.Totais.IBSCBSTot = ibsTot;
                }

                if (infNFCom.SelectSingleNode("./nfcom:total/nfcom:vTotDFe", this._nsmgr) != null)
                {
                    decimal vTotDFe = 0;
                    Utils.getElementText(infNFCom, this._nsmgr, "./nfcom:total/nfcom:vTotDFe", out vTotDFe);
                    this._nf.InfoNfcom.Totais.vTotDFe = vTotDFe;
                }
            }
            return this._nf.InfoNfcom.Totais;
        }

        /// <summary>
        /// Reads gFat, or gFatCentral when gFat is absent, into a new Faturamento that replaces any
        /// co-billing data read earlier. codBarras and urlQRCodePIX are read only when their
        /// elements exist.
        /// </summary>
        private void setFaturamento(XmlNode infNFCom)
        {
            XmlNode faturamento = null;
            if (infNFCom.SelectSingleNode("./nfcom:gFat", this._nsmgr) != null)
            {
                faturamento = infNFCom.SelectSingleNode("./nfcom:gFat", this._nsmgr);
                DateTime dVencFat;
                Utils.getElementText(faturamento, this._nsmgr, "./nfcom:dVencFat", out dVencFat);

                DateTime dPerUsoIni;
                Utils.getElementText(faturamento, this._nsmgr, "./nfcom:dPerUsoIni", out dPerUsoIni);

                DateTime dPerUsoFim;
                Utils.getElementText(faturamento, this._nsmgr, "./nfcom:dPerUsoFim", out dPerUsoFim);

                int codAgencia = 0;
                Utils.getElementText(faturamento, this._nsmgr, "./nfcom:codAgencia", out codAgencia);

                this._nf.InfoNfcom.Faturamento = new NFModelo62_lib.NF.Faturamento();
                this._nf.InfoNfcom.Faturamento.Competencia_Fat = Utils.getElementText(faturamento, this._nsmgr, "./nfcom:CompetFat");
                this._nf.InfoNfcom.Faturamento.Data_Vencimento_Fat = dVencFat;
                this._nf.InfoNfcom.Faturamento.Inicio_Periodo_uso = dPerUsoIni;
                this._nf.InfoNfcom.Faturamento.Fim_Periodo_uso = dPerUsoFim;
                if (infNFCom.SelectSingleNode("./nfcom:gFat/nfcom:codBarras", this._nsmgr) != null)
                {
                    this._nf.InfoNfcom.Faturamento.Codigo_De_Barra = Utils.getElementText(faturamento, this._nsmgr, "./nfcom:codBarras");
                }

                this._nf.InfoNfcom.Faturamento.Cod_Debito_Automatico = Utils.getElementText(faturamento, this._nsmgr, "./nfcom:codDebAuto");
                this._nf.InfoNfcom.Faturamento.Cod_Banco = Utils.getElementText(faturamento, this._nsmgr, "./nfcom:codBanco");
                this._nf.InfoNfcom.Faturamento.Agencia = codAgencia;

                if (infNFCom.SelectSingleNode("./nfcom:gFat/nfcom:urlQRCodePIX", this._nsmgr) != null)
                {
                    this._nf.InfoNfcom.Faturamento.URLQRCodePIX = Utils.getElementText(faturamento, this._nsmgr, "./nfcom:urlQRCodePIX");
                }
            }
            else if (infNFCom.SelectSingleNode("./nfcom:gFatCentral", this._nsmgr) != null)
            {
                faturamento = infNFCom.SelectSingleNode("./nfcom:gFatCentral", this._nsmgr);
                this._nf.InfoNfcom.Faturamento = new NFModelo62_lib.NF.Faturamento
                {
                    CNPJFiscal_FatCentral = Utils.getElementText(faturamento, this._nsmgr, "./nfcom:CNPJ"),
                    CodigoUF_FatCentral = Utils.getElementText(faturamento, this._nsmgr, "./nfcom:cUF")
                };
            }
        }

        /// <summary>
        /// Reads infAdic, cleaning each text with ClearNFSchema. The model keeps the object only
        /// when it reports some information, so an empty infAdic leaves InformacoesAdicionais
        /// unset.
        /// </summary>
        private void setInfoAdicional(XmlNode infNFCom)
        {
            XmlNode infoAdicional = null;
            infoAdicional = infNFCom.SelectSingleNode("./nfcom:infAdic", this._nsmgr);
            if (infoAdicional != null)
            {
                NFModelo62_lib.NF.InformacoesAdicionais info = new NFModelo62_lib.NF.InformacoesAdicionais();
                info.Info_Fisco = Extension.ClearNFSchema(Utils.getElementText(infoAdicional, this._nsmgr, "./nfcom:infAdFisco"));

                XmlNodeList infCpl = infoAdicional.SelectNodes("./nfcom:infCpl", this._nsmgr);

                if (infCpl != null)
                {
                    foreach (XmlNode infoC in infCpl)
                    {
                        info.AddInfoContribuinte(Extension.ClearNFSchema(infoC?.InnerText ?? string.Empty));
                    }
                }

                if (info.HasInformacao())
                {
                    this._nf.InfoNfcom.InformacoesAdicionais = info;
                }
            }
        }

        /// <summary>
        /// Reads gRespTec into a new ResponsavelTec when the group exists. Otherwise the property
        /// keeps its previous value.
        /// </summary>
        private void setResponsavelTec(XmlNode infNFCom)
        {
            XmlNode responsavelTec = null;
            responsavelTec = infNFCom.SelectSingleNode("./nfcom:gRespTec", this._nsmgr);

            if (responsavelTec != null)
            {
                this._nf.InfoNfcom.ResponsavelTec = new NFModelo62_lib.NF.ResponsavelTec
                {
                    NomeContato = Utils.getElementText(responsavelTec, this._nsmgr, "./nfcom:xContato"),
                    CNPJ = Utils.getElementText(responsavelTec, this._nsmgr, "./nfcom:CNPJ"),
                    Email = Utils.getElementText(responsavelTec, this._nsmgr, "./nfcom:email"),
                    Fone = Utils.getElementText(responsavelTec, this._nsmgr, "./nfcom:fone")
                };
            }
        }
    }
}
