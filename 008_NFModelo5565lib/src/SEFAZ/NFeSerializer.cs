/*
 * Turns NF-e model objects into NF-e XML elements, computes the access key, validates documents
 * against embedded XSD schemas, and assembles distribution documents from a signed note plus its
 * authorization, cancellation or event responses. An instance holds the version string, the note
 * model and the working XmlDocument, and the version steers both which optional elements the get*
 * helpers write and which schema set Validate loads. Each get* helper takes the target document
 * and a parent node and appends children in a fixed order, so the order of calls matches the
 * schema's element sequence. Helpers for import declarations and fuel data throw
 * InvalidOperationException when the data fails the policy checks. The static members build keys,
 * look up protocols and wrap documents without needing an instance.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Schema;
using NFModelo5565_lib.ItemNF;
using NFModelo5565_lib.NF;
using SyriVia;
using SyriVia.Services.Logging;

namespace NFModelo5565_lib.SEFAZ {

    public partial class NFeSerializer {

        /// <summary>
        /// Canonical text written to cEAN and cEANTrib when a product has no barcode; NormalizeGtin
        /// maps blank and differently-cased input onto it.
        /// </summary>
        private const string SemGtinValue = "SEM GTIN";

        #region Atributtes
        /// <summary>
        /// Certificate handed to the note-building constructors and kept on the instance.
        /// </summary>
        private X509Certificate2 _certificate;
        /// <summary>
        /// Error buffer that Validate replaces at the start of each call and
        /// val_ValidationEventHandler appends to, so every Validate call on one instance shares
        /// this field.
        /// </summary>
        private StringBuilder logErros;
        /// <summary>
        /// Prefix map with "nfe" bound to the NF-e namespace, created only by the constructor that
        /// takes an existing XmlDocument.
        /// </summary>
        private XmlNamespaceManager _nsmgr;
        #endregion
        #region Lets
        /// <summary>
        /// Version string compared literally against "1.10", "3.10" and "4.00"; it picks schemas in
        /// Validate, the key layout in callers of calcChaveNfe, and version-specific elements in
        /// getProduto and getCombustivel.
        /// </summary>
        private string _versao;
        private bool _enviaRG, _criaInfIntermed, _distribuicao;
        /// <summary>
        /// Note model; getPessoa reads its environment to decide the recipient name, so it must be
        /// set before that helper runs.
        /// </summary>
        private NFe _nfe;
        private XmlDocument _document;
        #endregion
        #region Properties

        public bool EnviaRG {
            get { return _enviaRG; }
        }

        public bool CriaInfIntermed {
            get { return _criaInfIntermed; }

        }

        public bool Distribuicao {
            get { return _distribuicao; }
            set { _distribuicao = value; }

        }
        public NFe NFe {
            get { return _nfe; }
            set { _nfe = value; }
        }

        public XmlDocument Document {
            get { return _document; }
            set { _document = value; }
        }

        #endregion
        #region Constructors

        #region NF
        /// <summary>
        /// Chains to the four-argument constructor with RG sending off and version "1.10".
        /// </summary>
        public NFeSerializer(NFe nfe, X509Certificate2 cert) : this(nfe, cert, false) { }

        public NFeSerializer(NFe nfe, X509Certificate2 cert, bool enviaRg) : this(nfe, cert, enviaRg, "1.10") { }

        /// <summary>
        /// Fields are assigned before nfeSerialize is called, so it runs with this note,
        /// certificate, flag and version already in place.
        /// </summary>
        public NFeSerializer(NFe nfe, X509Certificate2 cert, bool enviaRg, string versao) {
            _nfe = nfe;
            _certificate = cert;
            _enviaRG = enviaRg;
            _versao = versao;
            nfeSerialize();

        }

        #endregion

        #region From NF Assinada
        /// <summary>
        /// Wraps an existing, typically signed, NF-e document instead of building one from a model.
        /// </summary>
        public NFeSerializer(XmlDocument nfe) {
            // This changes the caller's document object, not a copy.
            nfe.PreserveWhitespace = false;

            // NF-e elements sit in a default namespace, so XPath queries need a bound prefix;
            // unprefixed names in XPath 1.0 would match only elements with no namespace.
            _nsmgr = new XmlNamespaceManager(nfe.NameTable);
            _nsmgr.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

            _document = nfe;
            // Called last, after _document and _nsmgr are set.
            setInfoNFe();
        }


        #endregion

        #region Static Methods

        /// <summary>
        /// Holds only a version; Validate(XmlDocument, string) needs nothing else, so this instance
        /// can validate a document built elsewhere.
        /// </summary>
        public NFeSerializer(string versao) {
            _versao = versao;
        }

        /// <summary>
        /// Null, empty or whitespace input becomes "SEM GTIN"; other values are trimmed, so "
        /// 7891234 " becomes "7891234".
        /// </summary>
        private static string NormalizeGtin(string value) {
            var normalized = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized)) {
                return SemGtinValue;
            }

            // Input such as "sem gtin" is rewritten to the exact uppercase form rather than passed
            // through with its original casing.
            if (string.Equals(normalized, SemGtinValue, StringComparison.OrdinalIgnoreCase)) {
                return SemGtinValue;
            }

            return normalized;
        }

        /// <summary>
        /// Builds the access key from the note's identification and issuer, appends a check digit,
        /// and caches both on the model, so a second call returns the stored key unchanged.
        /// </summary>
        public static string calcChaveNfe(NF.InfoNFe nfe, string versao) {
            // A key already present wins; nothing is recomputed even if the fields it came from
            // have since changed.
            if (string.IsNullOrEmpty(nfe.Identificacao.Chave)) {
                if (nfe.Identificacao != null && nfe.Emitente != null) {
                    string cUF = Extensions.uf2codIBGE(nfe.Identificacao.Uf);
                    // Year and month of the issue date as four digits, yyMM.
                    string AAMM = nfe.Identificacao.Emissao.ToString("yyMM");
                    string CNPJ = SyriVia.Utils.NormalizarDocumentoAlfanumerico(nfe.Emitente.Cnpj);
                    string mod = Extensions.int2str(nfe.Identificacao.Modelo, 2);
                    string serie = Extensions.int2str(nfe.Identificacao.Serie, 3);
                    string nNF = Extensions.int2str(nfe.Identificacao.Numero, 9);
                    // Emission form as its integer value; only the non-"1.10" layout places it in
                    // the key.
                    string tpEmis_vers2 = ((int)nfe.Identificacao.Forma_emissao).ToString();
                    // The numeric code takes nine digits in the "1.10" layout and eight otherwise,
                    // which leaves room for the emission-form digit.
                    string cNF = versao == "1.10" ? Extensions.int2str(nfe.Identificacao.Codigo, 9) : Extensions.int2str(nfe.Identificacao.Codigo, 8);
                    StringBuilder str = new StringBuilder();
                    // Both layouts give a 43-character body when the UF code has two characters
                    // and the CNPJ fourteen: 2+4+14+2+3+9+9 for "1.10", or 2+4+14+2+3+9+1+8 for
                    // other versions; the check digit then makes 44.
                    if (versao == "1.10") {
                        str.AppendFormat("{0}{1}{2}{3}{4}{5}{6}", cUF, AAMM, CNPJ, mod, serie, nNF, cNF);
                    } else {
                        str.AppendFormat("{0}{1}{2}{3}{4}{5}{6}{7}", cUF, AAMM, CNPJ, mod, serie, nNF, tpEmis_vers2, cNF);
                    }

                    // The check digit is computed over the body alone and appended as its decimal
                    // text.
                    int dv = Utils.calcDV(str.ToString());
                    str.Append(dv);
                    // Writing back both values is what makes later calls take the cached branch.
                    nfe.Identificacao.Digito_Verificador = dv;
                    nfe.Identificacao.Chave = str.ToString();
                    return str.ToString();
                }
                else {
                    // Without an issuer the key cannot be formed; the empty string is returned and
                    // nothing is stored.
                    return "";
                }
            }
            else {
                return nfe.Identificacao.Chave;
            }
        }

        /// <summary>
        /// Picks the infProt whose chNFe equals the key from a receipt-query response; if none
        /// matches, the Protocolo is built from a null node.
        /// </summary>
        public static Protocolo GetProtocolo(string chave, XmlDocument proto) {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(proto.NameTable);
            nsmgr.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

            // The key is inserted straight into the XPath literal, so a key containing a single
            // quote breaks the expression.
            string xpathProt = string.Format("/nfe:retConsReciNFe/nfe:protNFe/nfe:infProt[nfe:chNFe='{0}']", chave);
            return new Protocolo(proto.SelectSingleNode(xpathProt, nsmgr), nsmgr);
        }

        /// <summary>
        /// Same lookup for a status-query response, with a second attempt that ignores namespaces.
        /// </summary>
        public static Protocolo GetProtocoloDeConsultaNFe(string chave, XmlDocument proto) {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(proto.NameTable);
            nsmgr.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

            string xpathProt = string.Format("/nfe:retConsSitNFe/nfe:protNFe/nfe:infProt[nfe:chNFe='{0}']", chave);
            XmlNode node = proto.SelectSingleNode(xpathProt, nsmgr);

            // The fallback matches elements by local name only, so it still finds infProt when the
            // response's elements are not in the namespace bound to "nfe".
            if (node == null) {
                string fallbackXPath = string.Format("//*[local-name()='retConsSitNFe']/*[local-name()='protNFe']/*[local-name()='infProt'][*[local-name()='chNFe' and text()='{0}']]", chave);
                node = proto.SelectSingleNode(fallbackXPath);
            }

            return new Protocolo(node, nsmgr);
        }

        /// <summary>
        /// Monta um XmlDocument de distribuição a partir de uma NFe (assinada) e seu protocolo
        /// </summary>
        /// <param name="nfe">NFe assinada</param>
        /// <param name="protocolo">Protocolo de autorização da nfe</param>
        /// <returns>XmlDocument do tipo nfeProc - Distribuição</returns>
        public static XmlDocument GetNFeDistribuicao(XmlDocument nfe, XmlNode protocolo) {
            // The wrapper is built as text and parsed again, so the note and protocol XML are
            // copied into a new document rather than moved.
            XmlDocument xDoc = new XmlDocument();
            xDoc.PreserveWhitespace = false;
            // The version comes from the first infNFe element and is reused for both nfeProc and
            // protNFe.
            string versao = ((XmlElement)nfe.GetElementsByTagName("infNFe")[0]).GetAttribute("versao");

            string body = String.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"{0}\">{1}<protNFe versao=\"{0}\">{2}</protNFe></nfeProc>",
                versao, nfe.DocumentElement.OuterXml, protocolo.OuterXml);

            // LoadXml throws if the combined text is not well-formed.
            xDoc.LoadXml(body);

            return xDoc;
        }

        /// <summary>
        /// Wraps a note and its cancellation request and response into nfeProc, with the request
        /// and response placed in procCancNFe after the note.
        /// </summary>
        public static XmlDocument GetNFeDistribuicaoCancel(XmlDocument nfe, XmlElement pedido, XmlElement protocolo) {
            XmlDocument ret = new XmlDocument();
            ret.PreserveWhitespace = false;
            XmlDeclaration xmldecl = ret.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement nfeProc = ret.CreateElement("nfeProc", "http://www.portalfiscal.inf.br/nfe");
            XmlElement procEvReg = ret.CreateElement("procCancNFe", "http://www.portalfiscal.inf.br/nfe");
            // Nodes from other documents must be imported before they can be appended here; the
            // deep import copies their whole subtrees.
            XmlElement nfeT = (XmlElement)ret.ImportNode(nfe.DocumentElement, true);
            XmlElement canT = (XmlElement)ret.ImportNode(pedido, true);
            XmlElement pCanT = (XmlElement)ret.ImportNode(protocolo, true);
            // The version is read from the note root's first child, so that child must carry a
            // versao attribute; a leading comment or whitespace node there breaks this lookup.
            string versao = nfeT.ChildNodes[0].Attributes.GetNamedItem("versao").InnerText;

            // The declaration goes in before the root element, since XmlDocument requires the
            // declaration to come first.
            ret.AppendChild(xmldecl);
            ret.AppendChild(nfeProc);
            // The wrapper elements are created in the NF-e namespace; the xmlns attribute declares
            // it on output.
            nfeProc.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            nfeProc.SetAttribute("versao", versao);
            nfeProc.AppendChild(nfeT);
            nfeProc.AppendChild(procEvReg);
            procEvReg.SetAttribute("versao", versao);
            procEvReg.AppendChild(canT);
            procEvReg.AppendChild(pCanT);
            return ret;
        }

        /// <summary>
        /// Builds procEventoNFe from an event request and its response, copying one evento and one
        /// retEvento into it.
        /// </summary>
        public static XmlDocument GetNFeDistribuicaoEvento(XmlElement pedido, XmlElement protocolo) {
            XmlDocument ret = new XmlDocument();
            ret.PreserveWhitespace = false;
            XmlDeclaration xmldecl = ret.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement procEvento = ret.CreateElement("procEventoNFe", "http://www.portalfiscal.inf.br/nfe");
            // ".//" searches the descendants of the given element, not the element itself, so
            // passing an evento element directly finds nothing.
            XmlElement evento = pedido.SelectSingleNode(".//*[local-name()='evento']") as XmlElement;
            XmlElement retEvento = protocolo.SelectSingleNode(".//*[local-name()='retEvento']") as XmlElement;

            // Missing either part stops the build instead of producing a half-filled wrapper.
            if (evento == null || retEvento == null) {
                throw new InvalidOperationException("Nao foi possivel localizar os nos de evento para distribuicao.");
            }

            // The wrapper version is fixed and does not depend on the event's own version.
            string versao = "1.00";

            ret.AppendChild(xmldecl);
            ret.AppendChild(procEvento);
            procEvento.SetAttribute("versao", versao);
            procEvento.AppendChild((XmlElement)ret.ImportNode(evento, true));
            procEvento.AppendChild((XmlElement)ret.ImportNode(retEvento, true));
            return ret;
        }

        #endregion
        #endregion
        #region Methods

        #region Public
        /// <summary>
        /// True only when a document exists and validation reports no messages; the empty file name
        /// means nothing is written to a log.
        /// </summary>
        public bool Validate() {
            return _document != null && Validate(_document, "") == "";
        }


        /// <summary>
        /// Validates doc against the embedded schema set for _versao and returns the collected
        /// messages, one per line, or "" when it is valid.
        /// </summary>
        public string Validate(XmlDocument doc, string fileName) {

            // Replaced on every call, so the messages returned belong only to this validation.
            logErros = new StringBuilder();
            XmlReader nfe;
            XmlReader nfeSefazTipos;
            XmlReader nfeSefazEnviNfe;
            XmlReader xmldsigSchema;
            XmlReader nfeSefazDFeTipos = null;

            string nfeSchemaResource, enviNfeSchemaResource, nfTiposSchemaResource, xmldsigSchemaResource, dFeTiposSchemaResource = null;
            System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();

            // Only "4.00" selects the v4.00 set plus the DFe basic types; any other value, null
            // included, falls back to the v3.10 schemas.
            if (_versao == "4.00") {
                nfeSchemaResource = "nfe_v4.00";
                enviNfeSchemaResource = "leiauteNFe_v4.00";
                nfTiposSchemaResource = "tiposBasico_v4.00";
                xmldsigSchemaResource = "xmldsig-core-schema_v1.01";
                dFeTiposSchemaResource = "DFeTiposBasicos_v1.00";
            }
            else {
                nfeSchemaResource = "nfe_v3.10";
                enviNfeSchemaResource = "leiauteNFe_v3.10";
                nfTiposSchemaResource = "tiposBasico_v3.10";
                xmldsigSchemaResource = "xmldsig-core-schema_v1.01";
            }

            // Schemas are read from embedded resources under a fixed prefix, and a missing
            // resource raises an Exception naming the file.
            nfe = XmlReader.Create(a.GetManifestResourceStream("NFModelo5565_lib.SEFAZ.schemas." + nfeSchemaResource + ".xsd") ?? throw new Exception("Resource " + nfeSchemaResource + ".xsd not found"));
            nfeSefazEnviNfe = XmlReader.Create(a.GetManifestResourceStream("NFModelo5565_lib.SEFAZ.schemas." + enviNfeSchemaResource + ".xsd") ?? throw new Exception("Resource " + enviNfeSchemaResource + ".xsd not found"));
            nfeSefazTipos = XmlReader.Create(a.GetManifestResourceStream("NFModelo5565_lib.SEFAZ.schemas." + nfTiposSchemaResource + ".xsd") ?? throw new Exception("Resource " + nfTiposSchemaResource + ".xsd not found"));
            xmldsigSchema = XmlReader.Create(a.GetManifestResourceStream("NFModelo5565_lib.SEFAZ.schemas." + xmldsigSchemaResource + ".xsd") ?? throw new Exception("Resource " + xmldsigSchemaResource + ".xsd not found"));

            // Set only in the v4.00 branch, so v3.10 validation loads four schemas and v4.00 loads
            // five.
            if (!string.IsNullOrWhiteSpace(dFeTiposSchemaResource)) {
                nfeSefazDFeTipos = XmlReader.Create(a.GetManifestResourceStream("NFModelo5565_lib.SEFAZ.schemas." + dFeTiposSchemaResource + ".xsd") ?? throw new Exception("Resource " + dFeTiposSchemaResource + ".xsd not found"));
            }

            // All NF-e schemas share one target namespace; the signature schema is added under the
            // XML-DSig namespace so the Signature element can be checked too.
            XmlReaderSettings conf = new XmlReaderSettings();
            conf.ValidationType = ValidationType.Schema;
            conf.Schemas.Add("http://www.portalfiscal.inf.br/nfe", nfeSefazTipos);
            if (nfeSefazDFeTipos != null) {
                conf.Schemas.Add("http://www.portalfiscal.inf.br/nfe", nfeSefazDFeTipos);
            }
            conf.Schemas.Add("http://www.portalfiscal.inf.br/nfe", nfeSefazEnviNfe);
            conf.Schemas.Add("http://www.w3.org/2000/09/xmldsig#", xmldsigSchema);
            conf.Schemas.Add("http://www.portalfiscal.inf.br/nfe", nfe);
            // With a handler attached, validation problems are passed to it instead of being
            // thrown, so one pass can collect several errors.
            conf.ValidationEventHandler += new ValidationEventHandler(val_ValidationEventHandler);

            // The document is serialized and read again, so errors are reported against that text,
            // not against the in-memory nodes.
            XmlReader reader = XmlReader.Create(Extensions.ToStream(doc.InnerXml), conf);

            // Reading to the end is what drives validation; the loop body needs nothing.
            while (reader.Read()) { }

            // The log file is appended to only when a name is given and at least one message was
            // collected.
            if (fileName != "" && logErros.Length > 0) {
                ResilientFileLogWriter.Append(fileName, logErros.ToString());
            }
            return logErros.ToString();
        }
        #endregion
        #region Private
        /// <summary>
        /// Adds one line per validation event to the buffer Validate returns.
        /// </summary>
        private void val_ValidationEventHandler(object sender, ValidationEventArgs e) {
            logErros.AppendLine(e.Message);
        }


        /// <summary>
        /// Writes the address children in the schema's order: street, number, complement, district,
        /// city code and name, UF, CEP, optional country, phone.
        /// </summary>
        private void getEndereco(XmlDocument doc, XmlNode node, Endereco endereco) {
            Utils.insertIfNotEmpty(doc, node, "xLgr", endereco.Logradouro);
            // A missing house number is written as "S/N".
            Utils.insertIfNotEmpty(doc, node, "nro", string.IsNullOrEmpty(endereco.Numero) ? "S/N" : endereco.Numero);
            Utils.insertIfNotEmpty(doc, node, "xCpl", LimparComplementoXml(endereco.Complemento));
            Utils.insertIfNotEmpty(doc, node, "xBairro", endereco.Bairro);
            Utils.insertIfNotEmpty(doc, node, "cMun", endereco.Codigo_municipio.ToString());
            Utils.insertIfNotEmpty(doc, node, "xMun", endereco.Municipio);
            Utils.insertIfNotEmpty(doc, node, "UF", endereco.Uf);
            Utils.insertIfNotEmpty(doc, node, "CEP", endereco.Cep);
            // Country code and name are written together and only for a positive country code, so
            // zero omits both.
            if (endereco.Codigo_pais > 0) {
                Utils.insertIfNotEmpty(doc, node, "cPais", endereco.Codigo_pais.ToString());
                Utils.insertIfNotEmpty(doc, node, "xPais", endereco.Pais);
            }
            Utils.insertIfNotEmpty(doc, node, "fone", endereco.Fone);
        }

        /// <summary>
        /// Writes the identification, name, optional trade name and address of a party; the caller
        /// picks the address element name through uriEndereco.
        /// </summary>
        private void getPessoa(XmlDocument doc, XmlNode node, Pessoa pessoa, string uriEndereco, bool incluiFantasia) {
            // A party whose address UF is "EX" is identified by idEstrangeiro, and neither CPF nor
            // CNPJ is written.
            if (pessoa.Endereco != null && pessoa.Endereco.Uf == "EX") {
                Utils.insertXmlElement(doc, node, "idEstrangeiro", pessoa.IdEstrangeiro);
            }
            else {
                // A CPF, when present, takes precedence; otherwise the CNPJ is written after
                // normalization.
                if (string.IsNullOrEmpty(pessoa.Cpf)) {
                    Utils.insertXmlElement(doc, node, "CNPJ", SyriVia.Utils.NormalizarDocumentoAlfanumerico(pessoa.Cnpj));
                }
                else {
                    Utils.insertXmlElement(doc, node, "CPF", pessoa.Cpf);
                }
            }
            // In the test environment, only the element named "dest" gets this fixed name in place
            // of the real one; the issuer keeps its own.
            if (_nfe.InfoNfe.Identificacao.Ambiente == eAmbiente.Homologacao && node.Name.Equals("dest")) {
                Utils.insertXmlElement(doc, node, "xNome", "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL");
            }
            else {
                Utils.insertXmlElement(doc, node, "xNome", pessoa.Nome);
            }

            if (incluiFantasia) {
                Utils.insertIfNotEmpty(doc, node, "xFant", pessoa.Fantasia);
            }
            // The address element is created and appended before it is filled, so its children
            // land inside it.
            if (pessoa.Endereco != null) {
                XmlElement end = doc.CreateElement(uriEndereco);
                node.AppendChild(end);
                getEndereco(doc, end, pessoa.Endereco);
            }
        }

        /// <summary>
        /// Writes a delivery or pickup location into node; with a null location or an empty street,
        /// node is left untouched.
        /// </summary>
        private void getLocal(XmlDocument doc, XmlNode node, Local local) {
            // A null street is not equal to "", so it passes this check.
            if (local != null && local.Logradouro != "") {
                string cnpj = SyriVia.Utils.NormalizarDocumentoAlfanumerico(local.Cnpj);
                // A CNPJ is used only when it normalizes to exactly 14 characters; otherwise a
                // CPF, and failing both an empty CNPJ element.
                if (!string.IsNullOrEmpty(cnpj) && cnpj.Length == 14) {
                    Utils.insertXmlElement(doc, node, "CNPJ", cnpj);
                }
                else if (!string.IsNullOrEmpty(local.CPF)) {
                    Utils.insertXmlElement(doc, node, "CPF", local.CPF);
                }
                else {
                    Utils.insertXmlElement(doc, node, "CNPJ", "");
                }
                Utils.insertXmlElement(doc, node, "xLgr", local.Logradouro);
                Utils.insertXmlElement(doc, node, "nro", string.IsNullOrEmpty(local.Numero) ? "S/N" : local.Numero);
                Utils.insertIfNotEmpty(doc, node, "xCpl", LimparComplementoXml(local.Complemento));
                Utils.insertXmlElement(doc, node, "xBairro", local.Bairro);
                //se o endereço é do exterior, preenche os campos obrigatórios com valores padrões
                if (local.Exterior) {
                    Utils.insertXmlElement(doc, node, "cMun", "9999999");
                    Utils.insertXmlElement(doc, node, "xMun", "EXTERIOR");
                    Utils.insertXmlElement(doc, node, "UF", "EX");
                }
                else {
                    Utils.insertIfNotEmpty(doc, node, "cMun", local.Codigo_municipio.ToString());
                    Utils.insertIfNotEmpty(doc, node, "xMun", local.Municipio);
                    Utils.insertIfNotEmpty(doc, node, "UF", local.Uf);
                }
            }
        }

        /// <summary>
        /// Null, empty or whitespace-only complements become "", and others are trimmed.
        /// </summary>
        private static string LimparComplementoXml(string complemento) {
            if (!string.IsNullOrWhiteSpace(complemento)) {
                return complemento.Trim();
            }

            return string.Empty;
        }

        #endregion

        /// <summary>
        /// Builds the prod element of an item; the caller's Produto is changed in place when its
        /// units are blank.
        /// </summary>
        private void getProduto(XmlDocument doc, XmlNode node, Produto produto, NFModelo5565_lib.ItemNF.Impostos.ICMS p_icms) {

            XmlElement prod = doc.CreateElement("prod");
            node.AppendChild(prod);

            // O Schema não aceita uma UF em branco, por isso que, caso a UF esteja em branco, atribui-se unidade como UN(unidade)
            produto.Unidade = string.IsNullOrEmpty(produto.Unidade) ? "UN" : produto.Unidade;
            // mesma situação citada acima.
            produto.Unidade_Tributaria = string.IsNullOrEmpty(produto.Unidade_Tributaria) ? "UN" : produto.Unidade_Tributaria;

            // Element order follows the schema: code, GTIN, description, NCM, then
            // version-specific fields, CFOP, commercial and taxable units, optional values, totals
            // flag, import data, order data and fuel.
            Utils.insertXmlElement(doc, prod, "cProd", produto.Codigo);
            Utils.insertXmlElement(doc, prod, "cEAN", NormalizeGtin(produto.EAN));
            Utils.insertXmlElement(doc, prod, "xProd", NormalizeXProdForSchema(produto.Descricao));

            Utils.insertIfNotEmpty(doc, prod, "NCM", Extensions.MinLenght(produto.NCM, 8, '0', "left"));
         

            // CEST, scale indicator, manufacturer CNPJ and benefit code are written only for
            // version "4.00".
            if (_versao == "4.00") {
                if (p_icms != null) {
                    // CEST is written only for the listed ICMS situations; a null ICMS writes no
                    // CEST at all.
                    switch (p_icms.CST) {
                        case ItemNF.Impostos.eTributacaoICMS.ICMS_ST:
                        case ItemNF.Impostos.eTributacaoICMS.Isenta_ST:
                        case ItemNF.Impostos.eTributacaoICMS.ICMS_Anterior_ST:
                        case ItemNF.Impostos.eTributacaoICMS.ReducaoBC_ICMS_ST:
                        case ItemNF.Impostos.eTributacaoICMS.Outros:
                        case ItemNF.Impostos.eTributacaoICMS.SN_201:
                        case ItemNF.Impostos.eTributacaoICMS.SN_202:
                        case ItemNF.Impostos.eTributacaoICMS.SN_203:
                        case ItemNF.Impostos.eTributacaoICMS.SN_500:
                        case ItemNF.Impostos.eTributacaoICMS.SN_900:
                            Utils.insertIfNotEmpty(doc, prod, "CEST", produto.CEST);
                            break;
                    }
                }

                Utils.insertIfNotEmpty(doc, prod, "indEscala", produto.Indicador_Escala);
                Utils.insertIfNotEmpty(doc, prod, "CNPJFab", SyriVia.Utils.NormalizarDocumentoAlfanumerico(produto.CNPJ_Fabricante));
                Utils.insertIfNotEmpty(doc, prod, "cBenef", produto.Codigo_Beneficio);
            }

            Utils.insertIfNotEmpty(doc, prod, "EXTIPI", produto.Ex_tipi);

            Utils.insertXmlElement(doc, prod, "CFOP", produto.CFOP.ToString());

            Utils.insertXmlElement(doc, prod, "uCom", produto.Unidade);
            Utils.insertXmlElement(doc, prod, "qCom", Extensions.dec2str(produto.Quantidade, 4));
            Utils.insertXmlElement(doc, prod, "vUnCom", Extensions.dec2str(produto.Valor_unitario, 10));
            // The product value is computed here from quantity times unit price, e.g. 3 × 2.50
            // gives 7.50, rather than read from the model.
            Utils.insertXmlElement(doc, prod, "vProd", Extensions.dec2str((produto.Quantidade * produto.Valor_unitario), 2, true));

            // The taxable GTIN follows the same "SEM GTIN" rule as cEAN.
            Utils.insertXmlElement(doc, prod, "cEANTrib", NormalizeGtin(produto.EAN_Tributario));
            Utils.insertXmlElement(doc, prod, "uTrib", Extensions.MaxLenght(produto.Unidade_Tributaria, 6));
            Utils.insertXmlElement(doc, prod, "qTrib", Extensions.dec2str(produto.Qtd_Tributaria, 4));
            Utils.insertXmlElement(doc, prod, "vUnTrib", Extensions.dec2str(produto.Valor_Unit_tributaria, 10));


            Utils.insertIfNotEmpty(doc, prod, "vFrete", Extensions.dec2str(produto.Frete));
            Utils.insertIfNotEmpty(doc, prod, "vSeg", Extensions.dec2str(produto.Seguro));
            Utils.insertIfNotEmpty(doc, prod, "vDesc", Extensions.dec2str(produto.Desconto));
            Utils.insertIfNotEmpty(doc, prod, "vOutro", Extensions.dec2str(produto.OutrasDesp));

            // The totals flag is "1" when true and "0" when false, never omitted.
            Utils.insertXmlElement(doc, prod, "indTot", produto.IndTotal ? "1" : "0");
            // Import declarations go between indTot and the order number, and fuel data comes
            // last.
            getDI(doc, prod, produto.DI);
            Utils.insertIfNotEmpty(doc, prod, "xPed", produto.NumPedido);
            Utils.insertIfNotEmpty(doc, prod, "nItemPed", produto.NumItemPedido);
            Utils.insertIfNotEmpty(doc, prod, "nFCI", produto.NumFCI);
            getCombustivel(doc, prod, produto.Combustiveis);
        }

        /// <summary>
        /// Prepares a description for xProd: dashes become hyphens, line breaks and tabs become
        /// spaces, characters outside U+0021–U+00FF other than space are dropped, and spaces are
        /// collapsed and trimmed.
        /// </summary>
        private static string NormalizeXProdForSchema(string descricao) {
            if (string.IsNullOrEmpty(descricao)) {
                return string.Empty;
            }

            // En and em dashes lie outside Latin-1 and would otherwise be removed; mapping them to
            // "-" keeps the separator, so "Café – 1kg\n" ends as "Café - 1kg".
            var normalized = descricao
                .Replace('–', '-')
                .Replace('—', '-')
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Replace("\t", " ");

            // O schema da SEFAZ aceita caracteres Latin1 imprimiveis; remove caracteres fora desse
            // intervalo para evitar falhas determinísticas de validacao do XML.
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"[^\u0021-\u00FF ]", "");
            // Runs left behind by removal are collapsed, so "Caixa 😀 grande" becomes "Caixa
            // grande" rather than keeping two spaces.
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\s{2,}", " ");

            return normalized.Trim();
        }

        /// <summary>
        /// Writes one DI element per import declaration with its adições; a null list writes
        /// nothing.
        /// </summary>
        private void getDI(XmlDocument doc, XmlNode node, System.Collections.Generic.List<DeclaracaoImportacao> dis) {
            if (dis != null) {
                foreach (var item in dis) {
                    XmlElement DI = doc.CreateElement("DI");
                    node.AppendChild(DI);
                    // The declaration number is normalized by the import policy, and the same raw
                    // number later decides whether it is a DUImp.
                    Utils.insertXmlElement(doc, DI, "nDI", SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565.NFModelo5565ImportacaoPolicy.NormalizarDocumento(item.Numero));
                    Utils.insertXmlElement(doc, DI, "dDI", Extensions.date2str(item.Data));
                    Utils.insertXmlElement(doc, DI, "xLocDesemb", item.Local_Desembaraco);
                    Utils.insertXmlElement(doc, DI, "UFDesemb", item.UF_Desembaraco);
                    Utils.insertXmlElement(doc, DI, "dDesemb", Extensions.date2str(item.Data_Desembaraco));
                    Utils.insertXmlElement(doc, DI, "tpViaTransp", ((int)item.Via_Transporte).ToString());
                    // The merchant-marine fee is written only for sea transport.
                    if (item.Via_Transporte == eViaEransporteInternacional.Maritima) {
                        Utils.insertXmlElement(doc, DI, "vAFRMM", Extensions.dec2str(item.AFRMM, 2));
                    }
                    Utils.insertXmlElement(doc, DI, "tpIntermedio", ((int)item.TipoIntermedio).ToString());
                    // Third-party CNPJ and UF are written for every intermediation type other than
                    // import on own account.
                    if (item.TipoIntermedio != eIntermedio.ImportacaoContaPropria) {
                        Utils.insertXmlElement(doc, DI, "CNPJ", SyriVia.Utils.NormalizarDocumentoAlfanumerico(item.CNPJTerceito));
                        Utils.insertXmlElement(doc, DI, "UFTerceiro", item.UFTerceito);
                    }

                    Utils.insertXmlElement(doc, DI, "cExportador", item.Codigo_Exportador);

                    // Each adição element is appended before its check, so a failing check throws
                    // with an empty adi already in the document.
                    foreach (var add in item.Adicoes) {
                        XmlElement adi = doc.CreateElement("adi");
                        DI.AppendChild(adi);

                        // The check gets both the declaration number and the adição number, and a
                        // failure stops the whole build.
                        if (!SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565.NFModelo5565ImportacaoPolicy.AdicaoValida(item.Numero, add.Numero))
                            throw new InvalidOperationException(
                                "Adição inválida: informe 1 a 999 para DI ou omita na DUImp.");

                        // For a DUImp number the adição number is left out entirely.
                        if (!SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565.NFModelo5565ImportacaoPolicy.EhDuimp(item.Numero)) {
                            Utils.insertXmlElement(doc, adi, "nAdicao", add.Numero);
                        }

                        Utils.insertXmlElement(doc, adi, "nSeqAdic", add.Sequencia);
                        Utils.insertXmlElement(doc, adi, "cFabricante", add.CodigoFabricante);
                        Utils.insertIfNotEmpty(doc, adi, "vDescDI", Extensions.dec2str(add.ValorDesconto));
                    }
                }
            }
        }

        /// <summary>
        /// Writes the comb group; nothing is written when the fuel data is null.
        /// </summary>
        private void getCombustivel(XmlDocument doc, XmlNode node, NFModelo5565_lib.ItemNF.OperacoesCombustiveis combu) {
            if (combu != null) {
                // Validation runs before any element is created, so invalid fuel data throws
                // without leaving a partial comb element.
                if (!SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565.NFModelo5565CombustivelPolicy.TryNormalizeAndValidate(
                    combu.UFConsumo,
                    combu.Indicador_Importacao,
                    combu.Cod_UF_Importador,
                    combu.Percentual_Origem_UF,
                    out string ufConsumoNormalizada,
                    out string erroValidacaoCombustivel))
                    throw new InvalidOperationException(erroValidacaoCombustivel);

                XmlElement comb = doc.CreateElement("comb");
                Utils.appendChild(doc, node, comb);
                Utils.insertXmlElement(doc, comb, "cProdANP", combu.Codigo_ANP);

                //mixGN – Percentual do Gás Natural para o produto GLP
                //(Definido pela Lei nº 12.490 de 16/09/2011, em vigor a partir de 1º.05.2016. (Retirado na versão 4.00, mas 
                // apenas por não ser um campo de GLP)
                if (_versao == "3.10" && combu.Percentual_GasNatural_GLP > 0) {
                    Utils.insertXmlElement(doc, comb, "pMixGN", Extensions.dec2str(combu.Percentual_GasNatural_GLP, 2, true));
                }

                // Version "4.00" adds the ANP description, the three optional percentages and the
                // starting value; the gas percentage goes out as pMixGN in "3.10" and as pGNn in
                // "4.00".
                if (_versao == "4.00") {
                    Utils.insertXmlElement(doc, comb, "descANP", combu.Descricao_ANP);

                    if (combu.Percentual_Petroleo_GLP > 0) {
                        Utils.insertXmlElement(doc, comb, "pGLP", Extensions.dec2str(combu.Percentual_Petroleo_GLP, 2, true));
                    }

                    if (combu.Percentual_GasNatural_GLP > 0) {
                        Utils.insertXmlElement(doc, comb, "pGNn", Extensions.dec2str(combu.Percentual_GasNatural_GLP, 2, true));
                    }

                    if (combu.Percentual_GasNaturalImportado_GLP > 0) {
                        Utils.insertXmlElement(doc, comb, "pGNi", Extensions.dec2str(combu.Percentual_GasNaturalImportado_GLP, 2, true));
                    }

                    // vPart is always written in "4.00", even when the value is zero.
                    Utils.insertXmlElement(doc, comb, "vPart", Extensions.dec2str(combu.ValorPartida, 2, true));
                }

                Utils.insertIfNotEmpty(doc, comb, "CODIF", combu.CODIF);
                // Quantity at ambient temperature appears only when positive.
                if (combu.Qtde_Combustivel_Faturada_Temperatura_Ambiente > 0) {
                    Utils.insertXmlElement(doc, comb, "qTemp", Extensions.dec2str(combu.Qtde_Combustivel_Faturada_Temperatura_Ambiente, 2, true));
                }

                // Uses the UF returned by the policy check rather than the raw model value.
                Utils.insertXmlElement(doc, comb, "UFCons", ufConsumoNormalizada);

                if (combu.CIDE != null) {
                    getCombustivelCIDE(doc, comb, combu.CIDE);
                }

                if (combu.Encerrante != null) {
                    getCombustivelEncerrante(doc, comb, combu.Encerrante);
                }

                if (combu.Percentual_Mistura_BioDiesel > 0) {
                    Utils.insertXmlElement(doc, comb, "pBio", Extensions.dec2str(combu.Percentual_Mistura_BioDiesel, 2, true));
                }

                // The origin group is appended last and only when the policy accepts the importer
                // UF code and origin percentage.
                if (SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565.NFModelo5565CombustivelPolicy.ShouldSerializeOrigComb(
                    combu.Cod_UF_Importador,
                    combu.Percentual_Origem_UF)) {
                    getCombustivelOrigComb(doc, comb, combu.Indicador_Importacao, combu.Cod_UF_Importador, combu.Percentual_Origem_UF);
                }
            }
        }

        /// <summary>
        /// Writes the CIDE group with base, rate and value in that fixed order.
        /// </summary>
        private void getCombustivelCIDE(XmlDocument doc, XmlNode node, CIDE cide) {

            //BC da CIDE
            //Obrigatório
            //8v2 - Informar o Valor da Base de Calculo da CIDE
            XmlElement CIDE = doc.CreateElement("CIDE");
            node.AppendChild(CIDE);

            Utils.insertXmlElement(doc, CIDE, "qBCProd", Extensions.dec2str(cide.Base_CIDE, 2, true));
            Utils.insertXmlElement(doc, CIDE, "vAliqProd", Extensions.dec2str(cide.Aliquota_CIDE, 2, true));
            Utils.insertXmlElement(doc, CIDE, "vCIDE", Extensions.dec2str(cide.Valor_CIDE, 2, true));
        }

        /// <summary>
        /// Writes the meter group: nozzle, optional pump, tank, then start and end readings.
        /// </summary>
        private void getCombustivelEncerrante(XmlDocument doc, XmlNode node, Encerrante encerrante) {
            //nBico	Numeração do Bico utilizado no abastecimento
            //Obrigatório
            //3n – só pode conter números
            XmlElement encerranteEl = doc.CreateElement("encerrante");
            node.AppendChild(encerranteEl);

            Utils.insertXmlElement(doc, encerranteEl, "nBico", encerrante.NumeroBico);

            //nBomba	Numeral sequencial para identificar a bomba ao qual o bico está interligado
            //Opcional
            //3n – só pode conter números
            Utils.insertIfNotEmpty(doc, encerranteEl, "nBomba", encerrante.NumeroBomba);

            //nTanque	Numeral para identificar o tanque ao qual o bico está interligado
            //Obrigatório
            //3n () – só pode conter números
            Utils.insertXmlElement(doc, encerranteEl, "nTanque", encerrante.NumeroTanque);

            //vEncIni	Valor do Encerrante no início do abastecimento
            //Obrigatório
            Utils.insertXmlElement(doc, encerranteEl, "vEncIni", Extensions.dec2str(encerrante.Valor_Inicio_Abastecimento, 2, true));

            //vEncFin	Valor do Encerrante no final do abastecimento
            //Obrigatório
            Utils.insertXmlElement(doc, encerranteEl, "vEncFin", Extensions.dec2str(encerrante.Valor_Final_Abastecimento, 2, true));
        }

        /// <summary>
        /// Writes one origComb entry from the import indicator, origin UF code and origin
        /// percentage.
        /// </summary>
        private void getCombustivelOrigComb(XmlDocument doc, XmlNode node, int indImport, int cUFOrig, decimal pOrig) {
            //Nó:comb Grupo:origComb
            //Nome:Origem do Combustível
            //Descrição:Lista de Origens/UF do Combustível – NT 2014/002

            //cUFOrig	Código da UF de Origem da mistura 
            //Obrigatório
            //2n - [0-9]{2}

            //pOrig	Percentual de Origem
            //Obrigatório
            XmlElement origComb = doc.CreateElement("origComb");
            node.AppendChild(origComb);

            //indImport Origem do Combustível
            //Obrigatório
            //1n - [0-9]
            Utils.insertXmlElement(doc, origComb, "indImport", Extensions.int2str(indImport, 1));
            // The origin UF code is written as two digits, matching the pattern above.
            Utils.insertXmlElement(doc, origComb, "cUFOrig", Extensions.int2str(cUFOrig, 2));
            // The origin percentage keeps four decimal places.
            Utils.insertXmlElement(doc, origComb, "pOrig", Extensions.dec2str(pOrig, 4, true));
        }
        #endregion
    }
}
