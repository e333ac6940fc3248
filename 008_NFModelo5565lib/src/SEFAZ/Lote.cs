/*
 * Builds, signs, schema-validates and sends NF-e batches and related requests to the tax authority
 * web services, then parses the answers back into batch state. A batch collects notes, either
 * added directly or parsed from an existing batch XML. getXmlDoc signs each note once and caches
 * the signed XML by access key in NFe. Enviar sends the batch and hands the answer to
 * ProcessaRecibo, which sets status, receipt number and receipt date; ConsultarLote then queries
 * by receipt, and ProcessaProtocolo attaches protocols and builds distribution documents from the
 * cached signed XML. The certificate must be set before any call that signs or connects, and
 * Versao selects request versions and schemas; the static methods do the same work with their
 * settings passed as arguments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using SyriVia.Services.Logging;
using FileLogWriter = SyriVia.Services.Logging.ResilientFileLogWriter;

namespace NFModelo5565_lib.SEFAZ
{
    /// <summary>
    /// Holds one batch of notes and the state returned by the web service: status, receipt,
    /// environment, error text and the signed XML of each note keyed by access key. The static
    /// members build and send requests on their own, with the certificate and settings passed in.
    /// </summary>
    public class Lote
    {
        /// <summary>
        /// Batch XML given to the XmlDocument constructor. Only that constructor sets it, and
        /// Reenviar sends it back unchanged, so Reenviar only works on a batch rebuilt from XML.
        /// </summary>
        private XmlDocument _document;
        /// <summary>
        /// Assigned from the response cStat by ProcessaProtocolo and ProcessaRecibo, with the
        /// number cast straight to the enum, so the enum values follow the service's numeric status
        /// codes.
        /// </summary>
        public eStatusLote StatusLote;
        private string _versao;
        private string _ufind;

        /// <summary>
        /// Raised by ProcessaRecibo with the parsed send response, and only when that response was
        /// not empty.
        /// </summary>
        public event IntegracaoNfeHandle MsgEnvio;
        /// <summary>
        /// Raised by ProcessaProtocolo and ProcessaProtocolo2 on every call. When the response
        /// string was empty, Document is an empty XmlDocument.
        /// </summary>
        public event IntegracaoNfeHandle MsgRetorno;
        /// <summary>
        /// Raised by VerificarStatus. While a handler is attached, that method returns null and the
        /// document reaches callers only through this event.
        /// </summary>
        public event IntegracaoNfeHandle MsgStatus;

        public string Versao
        {
            get { return _versao; }
            set { _versao = value; }
        }

		/// <summary>
		/// Reads the emitter state of the first note only and ignores the others. An empty batch
		/// yields the literal "SCAN".
		/// </summary>
		public string UF
		{
			get
			{
				if (_notas_fiscais.Count > 0)
					return _notas_fiscais[0].InfoNfe.Emitente.Endereco.Uf;
				else
					return "SCAN";
			}
		}

        /// <summary>
        /// State used by EnviarPedidoEvento and by the destination-query methods to pick the web
        /// service. It is set independently of UF, which comes from the notes.
        /// </summary>
        public string UFind
        {
            get { return _ufind; }
            set { _ufind = value; }
        }

        private eFormaEmissao _emissao = eFormaEmissao.Normal;

        public eFormaEmissao Emissao
        {
            get { return _emissao; }
            set { _emissao = value; }
        }
        /// <summary>
        /// Passed to NFeSerializer when getXmlDoc serializes and signs a note that is not cached
        /// yet.
        /// </summary>
        public bool EnviaRgDestinatario { get; set; }
        private List<NFe> _notas_fiscais = new List<NFe>();

        public List<NFe> Notas_Fiscais
        {
            get { return _notas_fiscais; }
            set { _notas_fiscais = value; }
        }
        /// <summary>
        /// Maps access key to the signed XmlDocument of each note. The XML constructor and
        /// getXmlDoc fill it, and the protocol parsers read it to pair each protocol with the exact
        /// XML that was signed. A key already present is never signed again.
        /// </summary>
        private Hashtable _nfe = new Hashtable();

        public Hashtable NFe
        {
            get { return _nfe; }
            set { _nfe = value; }
        }
        /// <summary>
        /// Maps access key to the document returned by NFeSerializer.GetNFeDistribuicao. Both
        /// protocol parsers add an entry only once per key, so a later response does not replace an
        /// earlier one.
        /// </summary>
        private Hashtable _nfeDistribuicao = new Hashtable();

        public Hashtable NfeDistribuicao
        {
            get { return _nfeDistribuicao; }
            set { _nfeDistribuicao = value; }
        }
        private string _id;

        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }
        private string _numero_recibo;
        private string _motivo_erro;

        public string Numero_Recibo
        {
            get { return _numero_recibo; }
            set { _numero_recibo = value; }
        }

        public string Motivo_Erro
        {
            get { return _motivo_erro; }
            set { _motivo_erro = value; }
        }
        /// <summary>
        /// Keeps the DateTime default, DateTime.MinValue, until ProcessaRecibo reads a receipt
        /// date.
        /// </summary>
        private DateTime _data_recibo = new DateTime();

        public DateTime Data_Recibo
        {
            get { return _data_recibo; }
        }
        /// <summary>
        /// Set from tpAmb by the XML constructor (the last note wins) and by each response parser.
        /// Reenviar uses this value to choose the endpoint.
        /// </summary>
        private eAmbiente _ambiente;

        public eAmbiente Ambiente
        {
            get { return _ambiente; }
        }
        private DateTime _data_criacao_lote = DateTime.Now;

        public DateTime Data_Criacao_Lote
        {
            get { return _data_criacao_lote; }
        }
        /// <summary>
        /// Starts as the construction time. Enviar updates it only after a successful transmission,
        /// and Reenviar updates it when its request starts.
        /// </summary>
        private DateTime _data_ultimo_envio = DateTime.Now;

        public DateTime Data_Ultimo_Envio
        {
            get { return _data_ultimo_envio; }
        }
        private X509Certificate2 _certificate;

        public X509Certificate2 Certificate
        {
            get { return _certificate; }
            set { _certificate = value; }
        }
        private string _cnpj;

        public string Cnpj
        {
            get { return _cnpj; }
            set { _cnpj = value; }
        }
        public Lote()
        {
            // Default version for a new batch. VerificarStatus, EnviarPedidoEvento and
            // InutilizaNumeroNF send "1.07" wherever this value is "1.10".
            _versao = "1.10";
            CertLib cert = new CertLib();
        }

        /// <summary>
        /// Rebuilds a batch from an enviNFe-style document. The idLote text becomes Id and the root
        /// versao attribute becomes Versao; a missing versao attribute throws a
        /// NullReferenceException.
        /// </summary>
        public Lote(XmlDocument doc)
            : this()
        {
            _document = doc;
            this._id = Utils.getElementText(doc, "idLote");
            this._versao = doc.DocumentElement.Attributes.GetNamedItem("versao").InnerText;

            XmlDocument d;
            NFeSerializer s;

            // Each NFe element is copied into its own document so it can be deserialized and
            // cached alone. int.Parse throws when a note lacks a numeric tpAmb, and after the loop
            // _ambiente holds the tpAmb of the last note.
            foreach (XmlNode no in doc.GetElementsByTagName("NFe"))
			{
                d = new XmlDocument();
                d.AppendChild(d.ImportNode(no, true));
                _ambiente = (eAmbiente)int.Parse(d.GetElementsByTagName("tpAmb")[0].InnerText);
                s = new NFeSerializer(d);
                _notas_fiscais.Add(s.NFe);
                // With a duplicate access key, the list still receives both notes but the
                // hashtable keeps the first document.
                if (!_nfe.ContainsKey(s.NFe.InfoNfe.Identificacao.Chave))
                    _nfe.Add(s.NFe.InfoNfe.Identificacao.Chave, d);
            }
        }
        #region Protocolo e Recibo

        /// <summary>
        /// Parses a receipt-query response whose root is retConsReciNFe, or retEnviNFe as a
        /// fallback, with no SOAP envelope around it. The status starts as EmProcessamento, so an
        /// empty response or one without cStat leaves the batch marked as still in processing.
        /// </summary>
        public void ProcessaProtocolo(string retorno, string uf)
        {
            XmlDocument xmlRetorno = new XmlDocument();

            StatusLote = eStatusLote.EmProcessamento;

            if (!String.IsNullOrEmpty(retorno))
			{
                xmlRetorno = new XmlDocument();
                xmlRetorno.LoadXml(retorno);

                XmlNamespaceManager nsm = new XmlNamespaceManager(xmlRetorno.NameTable);
                nsm.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");
                
                // The paths start at the document root, so a SOAP-wrapped answer matches neither
                // and takes the else branch below.
                XmlNode nRetorno = xmlRetorno.SelectSingleNode("/nfe:retConsReciNFe/nfe:cStat",nsm);
                // The tpAmb and xMotivo reads below run before cStat is parsed. A missing or
                // non-numeric tpAmb makes int.Parse throw. The error text has the form " <status
                // name> : <first xMotivo>", using the status as it stands at this point, and it is
                // empty when there is no xMotivo.
                if (nRetorno == null)
                    nRetorno = xmlRetorno.SelectSingleNode("/nfe:retEnviNFe/nfe:cStat", nsm);

                // Codigo de ambiente   
                _ambiente = (eAmbiente)int.Parse(Utils.getElementText(xmlRetorno, "tpAmb"));

                // motivo do erro
                if (StatusLote != eStatusLote.Processado || StatusLote != eStatusLote.LoteRecebido || StatusLote != eStatusLote.ProcessadoComErro)
					_motivo_erro = xmlRetorno.GetElementsByTagName("xMotivo") != null ? xmlRetorno.GetElementsByTagName("xMotivo")[0] != null ? " " + this.StatusLote.ToString() + " : " + xmlRetorno.GetElementsByTagName("xMotivo")[0].InnerText : "" : "";

                if (nRetorno != null)
				{
                    // A non-numeric cStat throws FormatException. A number with no enum member is
                    // still stored as is.
                    StatusLote = (eStatusLote)Int32.Parse(nRetorno.InnerText);
					if (StatusLote == eStatusLote.Processado)
					{
						// Runs only for Processado. Every note gets the whole response through
						// SetProtocolo, and its distribution document is built from the cached
						// signed XML plus its InfProt. A key missing from NFe yields a null
						// nfeAssinada, which is passed on unchanged.
						foreach (NFe nota in this._notas_fiscais)
						{
							nota.InfoNfe.SetProtocolo(xmlRetorno);
							
							var nfeAssinada = (XmlDocument)this.NFe[nota.InfoNfe.Identificacao.Chave];
							if (!this._nfeDistribuicao.Contains(nota.InfoNfe.Identificacao.Chave))
							{
								_nfeDistribuicao.Add(nota.InfoNfe.Identificacao.Chave, NFeSerializer.GetNFeDistribuicao(nfeAssinada, nota.InfoNfe.Protocolo.InfProt));
							}
						}
					}
				}
                else
                {
                    StatusLote = eStatusLote.EmProcessamento;
                }
            }
            
            // Raised whether or not the response was empty; in the empty case the handler receives
            // a blank document.
            if (MsgRetorno != null)
            {
                NFeEventArgs args = new NFeEventArgs();
                args.UF = uf;
                args.Document = xmlRetorno;

                MsgRetorno(this, args);
            }
        }

        /// <summary>
        /// Parses a SOAP 1.2 response from the NFeAutorizacao4 service. StatusLote is set to
        /// Processado here and no branch below assigns it again, so the outcome of the service
        /// shows up only in Motivo_Erro and in the per-note protocols.
        /// </summary>
        public void ProcessaProtocolo2(string retorno, string uf)
        {
            XmlDocument xmlRetorno = new XmlDocument();

            StatusLote = eStatusLote.Processado;

            if (!String.IsNullOrEmpty(retorno))
			{
                xmlRetorno = new XmlDocument();
                xmlRetorno.LoadXml(retorno);

                XmlNamespaceManager nsm = new XmlNamespaceManager(xmlRetorno.NameTable);
                nsm.AddNamespace("soap", "http://www.w3.org/2003/05/soap-envelope");
                nsm.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");
                nsm.AddNamespace("ns", "http://www.portalfiscal.inf.br/nfe/wsdl/NFeAutorizacao4");
                
                // Looks for protNFe under the retEnviNFe that the authorization answer carries
                // inside nfeResultMsg.
                XmlNode nRetorno = xmlRetorno.SelectSingleNode("/soap:Envelope/soap:Body/ns:nfeResultMsg/nfe:retEnviNFe/nfe:protNFe", nsm);
                // When protNFe exists, tpAmb comes from its infProt and throws if absent.
                // Motivo_Erro becomes a leading space plus the first infProt/xMotivo, so xMotivo
                // "abc" gives " abc".
                if (nRetorno != null)
                {
                    // Codigo de ambiente   
                    _ambiente = (eAmbiente)int.Parse(nRetorno.SelectSingleNode("nfe:infProt/nfe:tpAmb", nsm).InnerText);

					// motivo do erro
					if (StatusLote != eStatusLote.Processado || StatusLote != eStatusLote.LoteRecebido || StatusLote != eStatusLote.ProcessadoComErro)
						_motivo_erro = nRetorno.SelectNodes("nfe:infProt/nfe:xMotivo", nsm) != null ? nRetorno.SelectNodes("nfe:infProt/nfe:xMotivo", nsm)[0] != null ? " " + nRetorno.SelectNodes("nfe:infProt/nfe:xMotivo", nsm)[0].InnerText : "" : "";

					// Unlike ProcessaProtocolo, a distribution document is created only for notes
					// whose Protocolo and InfProt were filled by SetProtocolo. A note without a
					// matching protocol stays out of NfeDistribuicao and does not throw.
					foreach (NFe nota in this._notas_fiscais)
					{
						nota.InfoNfe.SetProtocolo(xmlRetorno);
						
						var nfeAssinada = (XmlDocument)this.NFe[nota.InfoNfe.Identificacao.Chave];
						if (nota.InfoNfe.Protocolo != null && nota.InfoNfe.Protocolo.InfProt != null && !this._nfeDistribuicao.Contains(nota.InfoNfe.Identificacao.Chave))
						{
							this._nfeDistribuicao.Add(nota.InfoNfe.Identificacao.Chave, NFeSerializer.GetNFeDistribuicao(nfeAssinada, nota.InfoNfe.Protocolo.InfProt));
						}
					}
				}
                else
                {
                    // Without protNFe, the error text combines the first cStat and first xMotivo
                    // found anywhere in the document: cStat 204 with xMotivo "abc" gives " 204 -
                    // abc". tpAmb is read through Utils.getElementText and must parse as an int.
                    XmlNode nRetorno2 = xmlRetorno.SelectSingleNode("/soap:Envelope/soap:Body/ns:nfeResultMsg/nfe:retConsReciNFe/nfe:cStat", nsm);
                    if (nRetorno2 == null)
                    {
                        nRetorno2 = xmlRetorno.SelectSingleNode("/soap:Envelope/soap:Body/ns:nfeResultMsg/nfe:retEnviNFe/nfe:cStat", nsm);
                    }

                    // Codigo de ambiente   
                    _ambiente = (eAmbiente)int.Parse(Utils.getElementText(xmlRetorno, "tpAmb"));

                    // motivo do erro
                    if (StatusLote != eStatusLote.Processado || StatusLote != eStatusLote.LoteRecebido || StatusLote != eStatusLote.ProcessadoComErro)
                        _motivo_erro = xmlRetorno.GetElementsByTagName("xMotivo") != null ? xmlRetorno.GetElementsByTagName("xMotivo")[0] != null ? " " + xmlRetorno.GetElementsByTagName("cStat")[0].InnerText + " - " + xmlRetorno.GetElementsByTagName("xMotivo")[0].InnerText : "" : "";

                }
            }
            
            // Raised on every call, including an empty response, which leaves the handler with a
            // blank document.
            if (MsgRetorno != null)
            {
                NFeEventArgs args = new NFeEventArgs();
                args.UF = uf;
                args.Document = xmlRetorno;

                MsgRetorno(this, args);
            }
        }

		/// <summary>
		/// Reads the response to a send. A null or empty response changes nothing and raises no
		/// event. Otherwise it sets StatusLote, Numero_Recibo, Data_Recibo, Ambiente and
		/// Motivo_Erro, then raises MsgEnvio. The receipt number it stores is what the instance
		/// ConsultarLote needs later.
		/// </summary>
		public void ProcessaRecibo(string retorno, string uf)
		{
			if (!String.IsNullOrEmpty(retorno))
			{
                XmlDocument xmlRetorno = new XmlDocument();
				xmlRetorno.LoadXml(retorno);

                XmlNamespaceManager nsm = new XmlNamespaceManager(xmlRetorno.NameTable);
                nsm.AddNamespace("soap", "http://www.w3.org/2003/05/soap-envelope");
                nsm.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");
                nsm.AddNamespace("ns", "http://www.portalfiscal.inf.br/nfe/wsdl/NFeAutorizacao4");
                
                // A SOAP answer that carries protNFe is read entirely from that protNFe's infProt.
                XmlNode nRetorno = xmlRetorno.SelectSingleNode("/soap:Envelope/soap:Body/ns:nfeResultMsg/nfe:retEnviNFe/nfe:protNFe", nsm);
                if (nRetorno != null)
                {
                    // Codigo de ambiente
                    _ambiente = (eAmbiente)int.Parse(nRetorno.SelectSingleNode("nfe:infProt/nfe:tpAmb", nsm).InnerText);

                    // status e numero do recibo
                    XmlNodeList nStatus = nRetorno.SelectNodes("nfe:infProt/nfe:cStat", nsm);
					// StatusLote changes only when a cStat exists; otherwise it keeps its previous
					// value.
					if (nStatus != null && nStatus.Count > 0)
						StatusLote = (eStatusLote)Int32.Parse(nStatus[0].InnerText);

					// Numero_Recibo becomes "" when there is no nRec, which makes the instance
					// ConsultarLote skip its query. On the next step, dhRecbto goes through
					// DateTime.Parse, which turns a value with an offset such as -03:00 into local
					// time; the current time is used when dhRecbto is absent.
					_numero_recibo = nRetorno.SelectNodes("nfe:infProt/nfe:nRec", nsm) != null ? nRetorno.SelectNodes("nfe:infProt/nfe:nRec", nsm)[0] != null ? nRetorno.SelectNodes("nfe:infProt/nfe:nRec", nsm)[0].InnerText : "" : "";

					// data do recibo
					_data_recibo = nRetorno.SelectNodes("nfe:infProt/nfe:dhRecbto", nsm) != null ? nRetorno.SelectNodes("nfe:infProt/nfe:dhRecbto", nsm)[0] != null ? DateTime.Parse(nRetorno.SelectNodes("nfe:infProt/nfe:dhRecbto", nsm)[0].InnerText) : DateTime.Now : DateTime.Now;

					// motivo do erro
					if (StatusLote != eStatusLote.Processado || StatusLote != eStatusLote.LoteRecebido || StatusLote != eStatusLote.ProcessadoComErro)
						_motivo_erro = nRetorno.SelectNodes("nfe:infProt/nfe:xMotivo", nsm) != null ? nRetorno.SelectNodes("nfe:infProt/nfe:xMotivo", nsm)[0] != null ? " " + this.StatusLote.ToString() + " : " + nRetorno.SelectNodes("nfe:infProt/nfe:xMotivo", nsm)[0].InnerText : "" : "";
				}
                else
				{
                    // Codigo de ambiente
                    _ambiente = (eAmbiente)int.Parse(xmlRetorno.GetElementsByTagName("tpAmb")[0].InnerText);

                    // status e numero do recibo
                    XmlNodeList nStatus2 = xmlRetorno.GetElementsByTagName("cStat");
                    // Fallback for answers without protNFe: the first cStat, nRec, dhRecbto and
                    // xMotivo anywhere in the document are used. The tpAmb read just above indexes
                    // [0] without a check, so a response with no tpAmb throws
                    // NullReferenceException.
                    if (nStatus2 != null && nStatus2.Count > 0)
                        StatusLote = (eStatusLote)Int32.Parse(nStatus2[0].InnerText);

                    // Same fallbacks as the SOAP branch: an empty receipt number and the current
                    // time when the elements are missing.
                    _numero_recibo = xmlRetorno.GetElementsByTagName("nRec") != null ? xmlRetorno.GetElementsByTagName("nRec")[0] != null ? xmlRetorno.GetElementsByTagName("nRec")[0].InnerText : "" : "";

                    // data do recibo
                    _data_recibo = xmlRetorno.GetElementsByTagName("dhRecbto") != null ? xmlRetorno.GetElementsByTagName("dhRecbto")[0] != null ? DateTime.Parse(xmlRetorno.GetElementsByTagName("dhRecbto")[0].InnerText) : DateTime.Now : DateTime.Now;

                    // motivo do erro
                    if (StatusLote != eStatusLote.Processado || StatusLote != eStatusLote.LoteRecebido || StatusLote != eStatusLote.ProcessadoComErro)
                        _motivo_erro = xmlRetorno.GetElementsByTagName("xMotivo") != null ? xmlRetorno.GetElementsByTagName("xMotivo")[0] != null ? " " + this.StatusLote.ToString() + " : " + xmlRetorno.GetElementsByTagName("xMotivo")[0].InnerText : "" : "";
                }

                // Only reached for a non-empty response, so an empty send response raises no event
                // at all.
                if (MsgEnvio != null)
                {
                    NFeEventArgs args = new NFeEventArgs();
                    args.UF = uf;
                    args.Document = xmlRetorno;

                    MsgEnvio(this, args);
                }
			}
		}

        #endregion

        #region Xml e Assinatura Digital
        /// <summary>
        /// Assembles the enviNFe batch around the signed notes. Id must be set first, since
        /// _id.ToString() throws when it is null.
        /// </summary>
        public XmlDocument getXmlDoc(string uf)
        {
            CertLib cert = new CertLib();
            XmlDocument doc = new XmlDocument();
            XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement ntag = doc.CreateElement("enviNFe");
            XmlElement id = doc.CreateElement("idLote");
            doc.PreserveWhitespace = false;
            doc.AppendChild(decl);
            doc.AppendChild(ntag);
            // The namespace is written as an xmlns attribute on an element created without a
            // namespace. The serialized text declares it, but the in-memory node keeps an empty
            // NamespaceURI until the XML is parsed again.
            ntag.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            ntag.SetAttribute("versao", _versao);
            ntag.AppendChild(id);
            id.InnerText = _id.ToString();

            // indSinc with value "1" is added only for versions 3.10 and 4.00; any other version
            // omits the element.
            if (_versao == "3.10" || _versao == "4.00")
            {
                XmlElement indSinc = doc.CreateElement("indSinc");
                ntag.AppendChild(indSinc);
                indSinc.InnerText = "1";
            }

            NFeSerializer s;
            // A note not yet cached is serialized and signed with the certificate, then cached by
            // access key. A cached note is reused, so repeated calls produce the same signed XML
            // and later protocols pair with that same XML.
            foreach (NFe nota in _notas_fiscais)
                if (!_nfe.ContainsKey(nota.InfoNfe.Identificacao.Chave))
                {
	                s = new NFeSerializer(nota, this._certificate, this.EnviaRgDestinatario, this.Versao);

	                XmlElement nfe = (XmlElement)doc.ImportNode(s.Document.DocumentElement, true);
	                _nfe.Add(nota.InfoNfe.Identificacao.Chave, s.Document);

	                ntag.AppendChild(nfe);
                }
                else
                {
	                var nfeAssinada = (XmlDocument)this._nfe[nota.InfoNfe.Identificacao.Chave];
	                
                    XmlElement nfe = (XmlElement)doc.ImportNode(nfeAssinada.DocumentElement, true);

                    ntag.AppendChild(nfe);
                }

            return doc;
        }
        #endregion

        #region Validação de Schema Enviar Lote

        /// <summary>
        /// Returns "" when the batch is valid or when Versao is not "4.00", in which case nothing
        /// is checked. Otherwise it returns the error messages, one per line, gathered from all
        /// problems rather than only the first one.
        /// </summary>
        public string ValidarEnvioLote(XmlDocument doc, String fileName = "")
        {
            // A null document is reported as a message, not thrown.
            if (doc == null)
                return "XML do lote não foi gerado.";

            if (this._versao != "4.00")
                return string.Empty;

            StringBuilder logErros = new StringBuilder();
            Assembly assembly = Assembly.GetExecutingAssembly();

            // All five schema readers come from embedded resources and are disposed together when
            // validation ends.
            using (XmlReader enviNFe_v400 = CreateSchemaReader(assembly, "enviNFe_v4.00"))
            using (XmlReader leiauteNFe_v400 = CreateSchemaReader(assembly, "leiauteNFe_v4.00"))
            using (XmlReader tiposBasico_v400 = CreateSchemaReader(assembly, "tiposBasico_v4.00"))
            using (XmlReader DFeTiposBasicos_v100 = CreateSchemaReader(assembly, "DFeTiposBasicos_v1.00"))
            using (XmlReader xmldsigCoreSchema = CreateSchemaReader(assembly, "xmldsig-core-schema_v1.01"))
            {
                var settings = new XmlReaderSettings();
                settings.ValidationType = ValidationType.Schema;
                // The basic-type schemas are added before the layout and batch schemas that build
                // on them. The signature schema goes under the xmldsig namespace so that Signature
                // elements are checked too.
                settings.Schemas.Add("http://www.portalfiscal.inf.br/nfe", tiposBasico_v400);
                settings.Schemas.Add("http://www.portalfiscal.inf.br/nfe", DFeTiposBasicos_v100);
                settings.Schemas.Add("http://www.portalfiscal.inf.br/nfe", leiauteNFe_v400);
                settings.Schemas.Add("http://www.w3.org/2000/09/xmldsig#", xmldsigCoreSchema);
                settings.Schemas.Add("http://www.portalfiscal.inf.br/nfe", enviNFe_v400);
                // This handler only collects messages, unlike val_ValidationEventHandler, so
                // reading continues past the first error.
                settings.ValidationEventHandler += new ValidationEventHandler((sender, e) =>
                {
                    logErros.AppendLine(e.Message);
                });

                try
                {
                    // Validates a re-parse of InnerXml, so the xmlns attribute written by
                    // getXmlDoc takes effect. An exception such as malformed XML or a schema that
                    // fails to compile is appended to the same text instead of escaping.
                    using (XmlReader reader = XmlReader.Create(doc.InnerXml.ToStream(), settings))
                    {
                        while (reader.Read())
                        {
                        }
                    }
                }
                catch (Exception e)
                {
                    logErros.AppendLine(e.Message);
                }

                // The log file is written only when a file name was given and errors exist.
                if (!String.IsNullOrEmpty(fileName) && logErros.Length > 0)
                    FileLogWriter.Append(fileName, logErros.ToString());

                return logErros.ToString();
            }
        }

        /// <summary>
        /// Opens an embedded schema by name. "enviNFe_v4.00" maps to resource
        /// "NFModelo5565_lib.SEFAZ.schemas.enviNFe_v4.00.xsd", and a resource that is not embedded
        /// throws with the file name in the message.
        /// </summary>
        private static XmlReader CreateSchemaReader(Assembly assembly, string schemaName)
        {
            var stream = assembly.GetManifestResourceStream($"NFModelo5565_lib.SEFAZ.schemas.{schemaName}.xsd");
            if (stream == null)
                throw new System.Exception($"XSD {schemaName}.xsd não encontrado");
            return XmlReader.Create(stream);
        }
        #endregion

        #region Verificar Status do serviço
        /// <summary>
        /// Builds a consStatServ request, sends it and returns the parsed reply. The reply goes to
        /// MsgStatus instead when a handler is attached.
        /// </summary>
        public async System.Threading.Tasks.Task<XmlDocument> VerificarStatus(eAmbiente tipo, string uf)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement ntag = doc.CreateElement("consStatServ");
            doc.AppendChild(decl);
            doc.AppendChild(ntag);
            ntag.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            
            // Version "1.10" is sent as "1.07" in the versao attribute; every other version goes
            // out unchanged.
            if (_versao == "1.10")
                ntag.SetAttribute("versao", "1.07");
            else
                ntag.SetAttribute("versao", _versao);

            Utils.insertXmlElement(doc, ntag, "tpAmb", ((int)tipo).ToString());
            Utils.insertXmlElement(doc, ntag, "cUF", uf.uf2codIBGE());
            Utils.insertXmlElement(doc, ntag, "xServ", "STATUS");

            // The endpoint is chosen from the environment, Versao, the given state and Emissao.
            ISefazWS client = SefazWs.GetWS(tipo, _versao, uf, _emissao);
            client.Certificate = this._certificate;
            // The header is always built for "1.07", whatever Versao holds.
            String str = await client.StatusServico(Utils.getIntegracaoCabecalho("1.07").InnerXml, doc.InnerXml);

            // With a MsgStatus handler, the parsed reply goes to the event and the method returns
            // null. Without one, the parsed document is returned. An empty reply returns null in
            // both cases.
            if (MsgStatus != null && !String.IsNullOrEmpty(str))
            {
                NFeEventArgs args = new NFeEventArgs();
                args.Document = new XmlDocument();
                args.Document.LoadXml(str);

                MsgStatus(this, args);
            }
            else if (!String.IsNullOrEmpty(str))
            {
                XmlDocument xmlRetorno = new XmlDocument();
                xmlRetorno.LoadXml(str);
                return xmlRetorno;
            }
            return null;
        }
        #endregion

        #region Enviar Nfe
        /// <summary>
        /// Builds and signs the batch, sends it through the transmission policy and passes the
        /// reply to ProcessaRecibo. The optional callbacks are handed to the policy unchanged.
        /// </summary>
        public async System.Threading.Tasks.Task Enviar(eAmbiente tipo,string uf, Action<int, int, Exception> aoAgendarNovaTentativa = null, Action antesDeTransmitir = null)
        {
            ISefazWS web_service = SefazWs.GetWS(tipo, _versao, uf, _emissao);
            web_service.Certificate = this._certificate;
            XmlDocument xml = getXmlDoc(uf);
            // Joins the distinct non-blank access keys in order of first appearance with ordinal
            // comparison: keys A, blank, A, B give "A,B".
            string chavesNfe = string.Join(",",
                _notas_fiscais
                    .Select(nota => nota.InfoNfe.Identificacao.Chave)
                    .Where(chave => !string.IsNullOrWhiteSpace(chave))
                    .Distinct(StringComparer.Ordinal));
            // Pairs the signed batch XML with the keys and the batch Id for the transmission
            // policy.
            var requisicao = new RequisicaoTransmissaoNFe(xml.InnerXml, chavesNfe, Id);

            string ret;
            try
            {
                string cabecalho = Utils.getIntegracaoCabecalho(Versao).InnerXml;
                // The header is built once, outside the lambda, and each call made by the policy
                // sends dados.XmlAssinado with it. aguardar is passed as null.
                ret = await PoliticaTransmissaoNFe.ExecutarAsync(requisicao, dados =>
                {
                    return web_service.RecepcaoLote(cabecalho, dados.XmlAssinado);
                }, aguardar: null, aoAgendarNovaTentativa: aoAgendarNovaTentativa, antesDeTransmitir: antesDeTransmitir);
                // Recorded only after the policy returns a reply.
                _data_ultimo_envio = DateTime.Now;
            }
            catch (Exception ex) when (PoliticaTransmissaoNFe.EhFalhaTransitoria(ex))
            {
                String text = $"Data/Hora: {DateTime.Now:O}\n" +
                              $"Message:\n{ex.Message}\n\n" +
                              $"Source:\n{ex.Source}\n\n" +
                              $"StackTrace:\n{ex.StackTrace}\n\n" +
                              $"InnerException:\n{ex.InnerException}\n\n";
                // A failure that EhFalhaTransitoria accepts is appended with timestamp, message,
                // source, stack trace and inner exception to RetonosErros.txt under
                // Utils.DataPath(), then rethrown.
                FileLogWriter.Append(Path.Combine(Utils.DataPath(), "RetonosErros.txt"), text);
                // A WebException is wrapped as is; any other exception is first put inside a new
                // WebException with the same message. Failures that are not classified as
                // transient propagate unchanged and are not logged.
                throw new IntegrationException(ex as WebException ?? new WebException(ex.Message, ex));
            }

            // Sets status, receipt number, receipt date and error text from the reply and raises
            // MsgEnvio.
            ProcessaRecibo(ret, uf);
        }

        /// <summary>
        /// Sends the stored batch XML again with no re-signing. It uses the environment last read
        /// into Ambiente and needs the batch to have come from the XmlDocument constructor.
        /// </summary>
        public async System.Threading.Tasks.Task Reenviar(string uf)
        {
            // Returns without any change or exception when there is no internet connection.
            if (!Utils.CheckForInternetConnection())
                return;
            ISefazWS web_service = SefazWs.GetWS(_ambiente, _versao, uf, _emissao);
            web_service.Certificate = this._certificate;
            try
            {
                // The header uses the Utils default version. _document is null on a batch built
                // with the parameterless constructor, and reading it throws here.
                Task<String> retAsync = web_service.RecepcaoLote(Utils.getIntegracaoCabecalho().InnerXml, _document.InnerXml);
                // Set once the request has started but before it completes, so it also records
                // attempts that later fail.
                _data_ultimo_envio =  DateTime.Now;
               
               
                String ret = await retAsync;

                ProcessaRecibo(ret, uf);
            }
            catch (WebException ex)
            {
                throw new IntegrationException(ex);
            }
        }


        #endregion

        #region Enviar Consultar Lote
        /// <summary>
        /// Queries the batch by stored receipt number and feeds the reply to ProcessaProtocolo. It
        /// does nothing without a connection or without a receipt.
        /// </summary>
        public async System.Threading.Tasks.Task ConsultarLote(eAmbiente tipo,string uf)
        {
            if (!Utils.CheckForInternetConnection())
                return;

            if (!String.IsNullOrEmpty(this._numero_recibo))
            {
                XmlDocument doc = new XmlDocument();
                XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                XmlElement ntag = doc.CreateElement("consReciNFe");
                doc.AppendChild(decl);
                doc.AppendChild(ntag);
                ntag.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
                ntag.SetAttribute("versao", _versao);
                Utils.insertXmlElement(doc, ntag, "tpAmb", ((int)tipo).ToString());
                Utils.insertXmlElement(doc, ntag, "nRec", _numero_recibo);

                ISefazWS web_service = SefazWs.GetWS(tipo, _versao, uf, _emissao);
                web_service.Certificate = this._certificate;
                // The header uses the Utils default version. ProcessaProtocolo then expects
                // retConsReciNFe or retEnviNFe at the root of the reply.
                String ret =await web_service.RetRecepcao(Utils.getIntegracaoCabecalho().InnerXml, doc.InnerXml);

                ProcessaProtocolo(ret, uf);
            }
		}
		#endregion

		#region Cancelar Nfe Evento
		/// <summary>
		/// Sends an already built event document. The task is returned without awaiting, so service
		/// errors surface only when the caller awaits it.
		/// </summary>
		public System.Threading.Tasks.Task<String> EnviarPedidoEvento(XmlDocument doc, eAmbiente tipo)
		{
            // Maps "1.10" to "1.07" for the header only; the endpoint is still chosen with the
            // unmapped version.
            string versao = _versao == "1.10" ? "1.07" : Versao;
            // UFind, not UF, selects the endpoint, so it must be set before events are sent.
            ISefazWS client = SefazWs.GetWS(tipo, _versao, UFind, _emissao);
            client.Certificate = this._certificate;
            return client.RetRecepcaoEvento(Utils.getIntegracaoCabecalho(versao).InnerXml, doc.InnerXml);
        }

        /// <summary>
        /// Builds a cancellation event for one note, signs infEvento with the batch certificate and
        /// checks it against the cancellation schemas before returning it.
        /// </summary>
        public XmlDocument GetPedidoCancelamentoEvento(eAmbiente tipo, string uf,string cnpj,int serie,int numero,string motivo,string chave_nfe,string protocolo)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = false;
            XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement ntag = doc.CreateElement("envEvento");
            XmlElement id = doc.CreateElement("idLote");
            // The batch id is the local time down to the second as 14 digits, so two requests
            // built in the same second share an idLote.
            id.InnerText = DateTime.Now.ToString("yyyyMMddHHmmss");
            ntag.AppendChild(id);
            XmlAttribute v = doc.CreateAttribute("versao");
            v.InnerText = "1.00";
            ntag.Attributes.Append(v);
            ntag.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            doc.AppendChild(decl);
            doc.AppendChild(ntag);
            getEvento(doc, ntag, tipo, uf, cnpj, motivo, chave_nfe, protocolo);

            AssinaturaDigitalEvento ad = new AssinaturaDigitalEvento();
            // The integer result and the signed document are both checked right after this call.
            int result = ad.Assinar(doc.InnerXml, "infEvento", _certificate, false);
            XmlDocument xmlDocAssinado = ad.XMLDocAssinado;

            // A non-zero code or missing document throws InvalidOperationException with the code
            // and the library's message, or with a fixed text when that message is blank.
            if (result != 0 || xmlDocAssinado == null)
            {
                var motivoAssinatura = string.IsNullOrWhiteSpace(ad.mensagemResultado)
                    ? "Motivo não informado pela biblioteca de assinatura."
                    : ad.mensagemResultado;

                throw new InvalidOperationException(
                    $"Não foi possível assinar o evento de cancelamento da NF-e. Código: {result}. {motivoAssinatura}");
            }

            // Throws on the first schema problem, so an invalid event is never returned.
            validaCancelamentoEvento(xmlDocAssinado);
            return xmlDocAssinado;
        }

        /// <summary>
        /// Fills the evento and infEvento elements of a cancellation request. The returned document
        /// is the same one passed in.
        /// </summary>
        private XmlDocument getEvento(XmlDocument doc, XmlNode node, eAmbiente tipo, string uf, string cnpj, string motivo, string chave_nfe, string protocolo)
        {
            XmlElement eventNode = doc.CreateElement("evento");
            XmlAttribute v = doc.CreateAttribute("versao");
            eventNode.Attributes.Append(v);
            v.InnerText = "1.00";
            eventNode.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            node.AppendChild(eventNode);

            XmlElement infEventNode = doc.CreateElement("infEvento");
            // The Id is "ID", the event type, the access key and the two-digit sequence "01". For
            // a 44-digit key it is 54 characters long.
            infEventNode.SetAttribute("Id", "ID110111" + chave_nfe + "01");
            eventNode.AppendChild(infEventNode);

            Utils.insertXmlElement(doc, infEventNode, "cOrgao", uf.uf2codIBGE());
            Utils.insertXmlElement(doc, infEventNode, "tpAmb", ((int)tipo).ToString());
            // Only '.', '/' and '-' are stripped, so "12.345.678/0001-90" becomes
            // "12345678000190"; any other character stays.
            Utils.insertXmlElement(doc, infEventNode, "CNPJ", cnpj.Replace(".", "").Replace("/", "").Replace("-", ""));
            Utils.insertXmlElement(doc, infEventNode, "chNFe", chave_nfe);
            // Local time with its offset, produced by the zzz specifier, for example "-03:00".
            Utils.insertXmlElement(doc, infEventNode, "dhEvento", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));
            
            // 110110 Carta de Correcao
            // 110111 Cancelamento
            // 110112 Cancelamento por Substituicao
            Utils.insertXmlElement(doc, infEventNode, "tpEvento", "110111");
            // The sequence is fixed at 1, matching the "01" at the end of the Id.
            Utils.insertXmlElement(doc, infEventNode, "nSeqEvento", "1");
            Utils.insertXmlElement(doc, infEventNode, "verEvento", "1.00");
            GetPedidoCancelamentoEventoMotivo(doc, infEventNode, motivo, protocolo);


            return doc;
        }

        /// <summary>
        /// Adds detEvento with the protocol number and the cleaned justification.
        /// </summary>
        private void GetPedidoCancelamentoEventoMotivo(XmlDocument doc, XmlNode node, string motivo, string protocolo)
        {
            XmlElement detEvento = doc.CreateElement("detEvento");
            XmlAttribute v = doc.CreateAttribute("versao");
            v.InnerText = "1.00";
            detEvento.Attributes.Append(v);
            Utils.appendChild(doc, node, detEvento);

            Utils.insertXmlElement(doc, detEvento, "descEvento", "Cancelamento");
            Utils.insertXmlElement(doc, detEvento, "nProt", protocolo);
            // Throws ArgumentException when the cleaned justification is outside 15 to 255
            // characters.
            Utils.insertXmlElement(doc, detEvento, "xJust", PrepararJustificativaCancelamento(motivo));
            node.AppendChild(detEvento);
        }
        #endregion

        #region Inutilizar Nfe
        /// <summary>
        /// Builds, signs, schema-checks, saves to path and sends a request to void a range of note
        /// numbers, and returns the raw service reply.
        /// </summary>
        public async System.Threading.Tasks.Task<string> InutilizaNumeroNF(eAmbiente tipo, string uf, string cnpj, int serie, int numero, int final, string motivo, int modelo, string path)
        {
            // Version "1.10" maps to "1.07" for the versao attribute and the header.
            string versao = (_versao == "1.10") ? "1.07" : Versao;

            StringBuilder InutBuilder = new StringBuilder();
            // Both Id forms put the state code, the CNPJ digits and the literal "55" first. Series
            // 1 becomes "001", and numbers 10 and 20 become "000000010" and "000000020". Outside
            // 1.10 the two-digit current year follows the state code.
            if (Versao == "1.10")
				InutBuilder.AppendFormat("{0}{1}{2}{3:0##}{4:0########}{5:0########}",
					uf.uf2codIBGE(), Utils.limpaNaoNumerico(cnpj), "55", serie, numero, final);
            else
				InutBuilder.AppendFormat("{0}{6:yy}{1}{2}{3:0##}{4:0########}{5:0########}",
					uf.uf2codIBGE(), Utils.limpaNaoNumerico(cnpj), "55", serie, numero, final, DateTime.Today);

            // Prefixes "ID" to the built key.
            InutBuilder.Insert(0, "ID");
           
            XmlDocument doc = new XmlDocument();
            XmlElement ntag = doc.CreateElement("inutNFe");
            XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement infInut = doc.CreateElement("infInut");
            
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
            doc.AppendChild(ntag);
            ntag.AppendChild(infInut);
            ntag.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            ntag.SetAttribute("versao", versao);
            infInut.SetAttribute("Id", InutBuilder.ToString());

            Utils.insertXmlElement(doc, infInut, "tpAmb", ((int)tipo).ToString());
            Utils.insertXmlElement(doc, infInut, "xServ", "INUTILIZAR");
            Utils.insertXmlElement(doc, infInut, "cUF", uf.uf2codIBGE());
            // The year is today's two digits, matching the year placed in the Id outside version
            // 1.10.
            Utils.insertXmlElement(doc, infInut, "ano", DateTime.Today.ToString("yy"));
            Utils.insertXmlElement(doc, infInut, "CNPJ", Utils.limpaNaoNumerico(cnpj));
            // The mod element carries the modelo argument, while the Id keeps "55".
            Utils.insertXmlElement(doc, infInut, "mod", modelo.ToString());
            Utils.insertXmlElement(doc, infInut, "serie", serie.ToString());
            Utils.insertXmlElement(doc, infInut, "nNFIni", numero.ToString());
            Utils.insertXmlElement(doc, infInut, "nNFFin", final.ToString());
            // Cleaned for the schema; this path has no length check.
            Utils.insertXmlElement(doc, infInut, "xJust", PrepararJustificativaInutilizacao(motivo));


            AssinaturaDigital ad = new AssinaturaDigital();
            ad.Assinar(doc.InnerXml, "infInut", _certificate);
            // Throws on the first schema problem, before anything is saved or sent.
            validaInutilizacao(ad.XMLDocAssinado);
            // The name has the form ENVIO_INUT_<first>a<last>_serie<series>.xml, inside path.
            Utils.SaveXmlDocument(ad.XMLDocAssinado, Path.Combine(path, string.Format("ENVIO_INUT_{0}a{1}_serie{2}.xml", numero, final, serie)));

            ISefazWS client = SefazWs.GetWS(tipo, _versao, uf, _emissao);
            client.Certificate = this._certificate;
            // The header uses the mapped version, while the endpoint is chosen with _versao.
            return await client.Inutilizacao(Utils.getIntegracaoCabecalho(versao).InnerXml, ad.XMLDocAssinado.InnerXml);
        }

        /// <summary>
        /// Only cleans the text for the schema and enforces no length, unlike
        /// PrepararJustificativaCancelamento.
        /// </summary>
        private static string PrepararJustificativaInutilizacao(string motivo)
        {
            return SyriVia.Models.Funcoes.StringUtils.ClearNFeSchemaText(motivo);
        }

        #endregion

        #region Enviar Receber Consulta Recibo Static
        /// <summary>
        /// Stateless receipt query with the certificate and settings passed in. It performs no
        /// connectivity check and returns the raw reply without parsing it.
        /// </summary>
        public static async System.Threading.Tasks.Task<String> ConsultarLote(X509Certificate2 certificate, eAmbiente tipo, string uf, string numero_recibo,eFormaEmissao emissao, string versao)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement ntag = doc.CreateElement("consReciNFe");
            doc.AppendChild(decl);
            doc.AppendChild(ntag);
            ntag.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            ntag.SetAttribute("versao", versao);
            Utils.insertXmlElement(doc, ntag, "tpAmb", ((int)tipo).ToString());
            Utils.insertXmlElement(doc, ntag, "nRec",numero_recibo);

            ISefazWS client = SefazWs.GetWS(tipo, versao, uf, emissao);
            client.Certificate = certificate;
            return await client.RetRecepcao(Utils.getIntegracaoCabecalho().InnerXml, doc.InnerXml);
        }
        #endregion       
        
        #region Consultar Nfe
        /// <summary>
        /// Queries one note's situation by access key and returns the raw reply string.
        /// </summary>
        public static async System.Threading.Tasks.Task<String> ConsultarNFe(string chave, eAmbiente tipo, string versao, string uf, X509Certificate2 cert, eFormaEmissao emissao)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement ntag = doc.CreateElement("consSitNFe");
            doc.AppendChild(decl);
            doc.AppendChild(ntag);
            ntag.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            ntag.SetAttribute("versao", versao);
            Utils.insertXmlElement(doc, ntag, "tpAmb", ((int)tipo).ToString());
            Utils.insertXmlElement(doc, ntag, "xServ", "CONSULTAR");
            Utils.insertXmlElement(doc, ntag, "chNFe", chave);

            ISefazWS client = SefazWs.GetWS(tipo, versao, uf, emissao);
            client.Certificate = cert;
            return await client.Consulta(Utils.getIntegracaoCabecalho(versao).InnerXml, doc.InnerXml);
        }
        #endregion
        
        #region Download Nfe
        /// <summary>
        /// Requests the download of one note. The CNPJ is sent exactly as given, with no
        /// punctuation stripped, unlike GetNfeDownloadNF.
        /// </summary>
        public static async System.Threading.Tasks.Task<String> DownloadNFe(string chave,string cnpj, eAmbiente tipo, string versao, string uf, X509Certificate2 cert, eFormaEmissao emissao)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement ntag = doc.CreateElement("downloadNFe");
            doc.AppendChild(decl);
            doc.AppendChild(ntag);
            ntag.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            ntag.SetAttribute("versao", versao);
            Utils.insertXmlElement(doc, ntag, "tpAmb", ((int)tipo).ToString());
            Utils.insertXmlElement(doc, ntag, "xServ", "DOWNLOAD NFE");
            Utils.insertXmlElement(doc, ntag, "CNPJ", cnpj);
            Utils.insertXmlElement(doc, ntag, "chNFe", chave);
            
            ISefazWS client = SefazWs.GetWS(tipo, versao, uf, emissao);
            client.Certificate = cert;
            return await client.NfeDownloadNF(Utils.getIntegracaoCabecalho(versao).InnerXml, doc.InnerXml);
        }
        #endregion

        #region Cancelar Nfe Evento Static
        /// <summary>
        /// Static form of GetPedidoCancelamentoEvento using the certificate argument. It applies
        /// the same signing checks but no schema validation, so callers who need it must call
        /// validaCancelamentoEvento themselves.
        /// </summary>
        public static XmlDocument GetPedidoCancelamentoEventoServico(eAmbiente tipo, string uf, string cnpj, int serie, int numero, string motivo, string chave_nfe, string protocolo, X509Certificate2 cert)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = false;
            XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement ntag = doc.CreateElement("envEvento");
            XmlElement id = doc.CreateElement("idLote");
            id.InnerText = DateTime.Now.ToString("yyyyMMddHHmmss");
            ntag.AppendChild(id);
            XmlAttribute v = doc.CreateAttribute("versao");
            v.InnerText = "1.00";
            ntag.Attributes.Append(v);
            ntag.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            doc.AppendChild(decl);
            doc.AppendChild(ntag);
            getEventoServico(doc, ntag, tipo, uf, cnpj, motivo, chave_nfe, protocolo);

            AssinaturaDigitalEvento ad = new AssinaturaDigitalEvento();
            int result = ad.Assinar(doc.InnerXml, "infEvento", cert, false);
            XmlDocument xmlDocAssinado = ad.XMLDocAssinado;

            if (result != 0 || xmlDocAssinado == null)
            {
                var motivoAssinatura = string.IsNullOrWhiteSpace(ad.mensagemResultado)
                    ? "Motivo não informado pela biblioteca de assinatura."
                    : ad.mensagemResultado;

                throw new InvalidOperationException(
                    $"Não foi possível assinar o evento de cancelamento da NF-e. Código: {result}. {motivoAssinatura}");
            }

            return xmlDocAssinado;
        }

        private static XmlDocument getEventoServico(XmlDocument doc, XmlNode node, eAmbiente tipo, string uf, string cnpj, string motivo, string chave_nfe, string protocolo)
        {
            XmlElement eventNode = doc.CreateElement("evento");
            XmlAttribute v = doc.CreateAttribute("versao");
            eventNode.Attributes.Append(v);
            v.InnerText = "1.00";
            eventNode.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            node.AppendChild(eventNode);

            XmlElement infEventNode = doc.CreateElement("infEvento");
            // Same Id layout as the instance builder: "ID110111", the key, then "01".
            infEventNode.SetAttribute("Id", "ID110111" + chave_nfe + "01");
            eventNode.AppendChild(infEventNode);

            Utils.insertXmlElement(doc, infEventNode, "cOrgao", uf.uf2codIBGE());
            Utils.insertXmlElement(doc, infEventNode, "tpAmb", ((int)tipo).ToString());
            // Strips '.', '/' and '-' from the CNPJ, as the instance builder does.
            Utils.insertXmlElement(doc, infEventNode, "CNPJ", cnpj.Replace(".", "").Replace("/", "").Replace("-", ""));
            Utils.insertXmlElement(doc, infEventNode, "chNFe", chave_nfe);
            Utils.insertXmlElement(doc, infEventNode, "dhEvento", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));
            
            // 110110 Carta de Correcao
            // 110111 Cancelamento
            // 110112 Cancelamento por Substituicao
            Utils.insertXmlElement(doc, infEventNode, "tpEvento", "110111");
            // Fixed at 1, matching the "01" suffix of the Id.
            Utils.insertXmlElement(doc, infEventNode, "nSeqEvento", "1");
            Utils.insertXmlElement(doc, infEventNode, "verEvento", "1.00");

            GetPedidoCancelamentoEventoServicoMotivo(doc, infEventNode, motivo, protocolo);
            return doc;
        }

        /// <summary>
        /// Adds detEvento, applying the 15 to 255 character rule through
        /// PrepararJustificativaCancelamento.
        /// </summary>
        private static void GetPedidoCancelamentoEventoServicoMotivo(XmlDocument doc, XmlNode node, string motivo, string protocolo)
        {
            XmlElement detEvento = doc.CreateElement("detEvento");
            XmlAttribute v = doc.CreateAttribute("versao");
            v.InnerText = "1.00";
            detEvento.Attributes.Append(v);
            Utils.appendChild(doc, node, detEvento);

            Utils.insertXmlElement(doc, detEvento, "descEvento", "Cancelamento");
            Utils.insertXmlElement(doc, detEvento, "nProt", protocolo);
            Utils.insertXmlElement(doc, detEvento, "xJust", PrepararJustificativaCancelamento(motivo));
            node.AppendChild(detEvento);
        }

        /// <summary>
        /// Shared by both cancellation builders. Null becomes "" and then fails the length check.
        /// The length is measured after Extensions.Clear, so 14 cleaned characters throw and 15
        /// pass.
        /// </summary>
        internal static string PrepararJustificativaCancelamento(string motivo)
        {
            string justificativa = Extensions.Clear(motivo ?? string.Empty);
            if (justificativa.Length < 15 || justificativa.Length > 255)
                throw new ArgumentException("O motivo do cancelamento deve possuir entre 15 e 255 caracteres após a limpeza para o schema da NF-e.", nameof(motivo));

            return justificativa;
        }
        #endregion

        #region Enviar Nfe Evento Static
        /// <summary>
        /// The header maps "1.10" to "1.07", while the endpoint is chosen with the version as
        /// given.
        /// </summary>
        public async static System.Threading.Tasks.Task<String> EnviarPedidoCancelamentoServico(XmlDocument doc, eAmbiente tipo,string uf, string versao, X509Certificate2 cert, eFormaEmissao emissao)
        {
            string versaoCabecalho = versao == "1.10" ? "1.07" : versao;
            ISefazWS client = SefazWs.GetWS(tipo, versao, uf, emissao);
            client.Certificate = cert;
            return await client.RetRecepcaoEvento(Utils.getIntegracaoCabecalho(versaoCabecalho).InnerXml, doc.InnerXml);
        }
        #endregion

        #region Consulta Notas Destinadas

        /// <summary>
        /// Builds an unsigned consNFeDest request with version 1.01. indNFe and indEmi are fixed at
        /// "0", and ultNSU is passed through unchanged.
        /// </summary>
        public XmlDocument GetNFeConsultaDest(eAmbiente tipo, string cnpj, string ultNSU)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = false;
            XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);

            XmlElement ntag = doc.CreateElement("consNFeDest");
            XmlAttribute v = doc.CreateAttribute("versao");
            v.InnerText = "1.01";
            ntag.Attributes.Append(v);
            ntag.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            doc.AppendChild(decl);
            doc.AppendChild(ntag);

            Utils.insertXmlElement(doc, ntag, "tpAmb", ((int)tipo).ToString());
            Utils.insertXmlElement(doc, ntag, "xServ", "CONSULTAR NFE DEST");
            Utils.insertXmlElement(doc, ntag, "CNPJ", cnpj.Replace(".", "").Replace("/", "").Replace("-", ""));
            Utils.insertXmlElement(doc, ntag, "indNFe", "0");
            Utils.insertXmlElement(doc, ntag, "indEmi", "0");
            Utils.insertXmlElement(doc, ntag, "ultNSU", ultNSU);
          

            return doc;
        }

        /// <summary>
        /// The endpoint comes from GetWSAN with a fixed "2.00" and "AN" plus UFind and Emissao. The
        /// document is sent with no header.
        /// </summary>
        public async Task<string> EnviarNFeConsultaDest(XmlDocument doc, eAmbiente tipo)
		{
            string versao = _versao == "1.10" ? "1.07" : Versao;
            ISefazWS client = SefazWs.GetWSAN(tipo, "2.00","AN", _emissao, UFind);
            client.Certificate = this._certificate;
            return await client.NfeConsultaDest(doc.InnerXml);
        }


        #endregion

        #region Download Notas Destinadas
        /// <summary>
        /// Builds an unsigned downloadNFe request with version 1.00, stripping '.', '/' and '-'
        /// from the CNPJ.
        /// </summary>
        public XmlDocument GetNfeDownloadNF(eAmbiente tipo, string cnpj, string chNFe)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = false;
            XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);

            XmlElement ntag = doc.CreateElement("downloadNFe");
            XmlAttribute v = doc.CreateAttribute("versao");
            v.InnerText = "1.00";
            ntag.Attributes.Append(v);
            ntag.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            doc.AppendChild(decl);
            doc.AppendChild(ntag);

            Utils.insertXmlElement(doc, ntag, "tpAmb", ((int)tipo).ToString());
            Utils.insertXmlElement(doc, ntag, "xServ", "DOWNLOAD NFE");
            Utils.insertXmlElement(doc, ntag, "CNPJ", cnpj.Replace(".", "").Replace("/", "").Replace("-", ""));
            Utils.insertXmlElement(doc, ntag, "chNFe", chNFe);

            return doc;
        }

        public string ConsultarGetNfeDownloadNF(XmlDocument doc, eAmbiente tipo)
		{
            string versao = _versao == "1.10" ? "1.07" : Versao;
            SefazWs.GetWSAN(tipo, "2.00", "AN", _emissao, UFind).Certificate = this._certificate;
            return string.Empty;
        }
        #endregion

        #region Validação Schemas
        /// <summary>
        /// Validates a signed cancellation event against version-independent schemas. A null
        /// document throws ArgumentNullException, and the first schema problem throws through
        /// val_ValidationEventHandler.
        /// </summary>
        public void validaCancelamentoEvento(XmlDocument doc, string fileName = "")
        {
            if (doc == null)
                throw new ArgumentNullException(nameof(doc), "O documento assinado do evento de cancelamento não pode ser nulo.");

            StringBuilder logErros = new StringBuilder();
            Assembly assembly = Assembly.GetExecutingAssembly();

            string s_leiauteeventoCancelamento = "leiauteEventoCancNFe_v1.00";
            string s_tiposBasico = "tiposBasico_v1.03";
            string s_enviEventoCanc = "envEventoCancNFe_v1.00";
            string s_xmldsigCoreSchema = "xmldsig-core-schema_v1.01";
            // Each schema comes from an embedded resource; a missing one throws with the file name
            // in the message.
            XmlReader schema_leiauteeventoCancelamento = XmlReader.Create(assembly.GetManifestResourceStream("NFModelo5565_lib.SEFAZ.schemas." + s_leiauteeventoCancelamento + ".xsd") ?? throw new System.Exception("XSD " + s_leiauteeventoCancelamento + ".xsd não encontrado"));
            XmlReader schema_tiposBasico = XmlReader.Create(assembly.GetManifestResourceStream("NFModelo5565_lib.SEFAZ.schemas." + s_tiposBasico + ".xsd") ?? throw new System.Exception("XSD " + s_tiposBasico + ".xsd não encontrado"));
            XmlReader schema_enviEventoCanc = XmlReader.Create(assembly.GetManifestResourceStream("NFModelo5565_lib.SEFAZ.schemas." + s_enviEventoCanc + ".xsd") ?? throw new System.Exception("XSD " + s_enviEventoCanc + ".xsd não encontrado"));
            XmlReader schema_xmldsigCoreSchema = XmlReader.Create(assembly.GetManifestResourceStream("NFModelo5565_lib.SEFAZ.schemas." + s_xmldsigCoreSchema + ".xsd") ?? throw new System.Exception("XSD " + s_xmldsigCoreSchema + ".xsd não encontrado"));

            var settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            settings.Schemas.Add("http://www.portalfiscal.inf.br/nfe", schema_tiposBasico);
            settings.Schemas.Add("http://www.portalfiscal.inf.br/nfe", schema_leiauteeventoCancelamento);
            settings.Schemas.Add("http://www.portalfiscal.inf.br/nfe", schema_enviEventoCanc);
            settings.Schemas.Add("http://www.w3.org/2000/09/xmldsig#", schema_xmldsigCoreSchema);
            settings.ValidationEventHandler += new ValidationEventHandler(val_ValidationEventHandler);
            // The first validation event throws inside Read. The catch records the message and
            // rethrows it to the caller.
            using (XmlReader reader = XmlReader.Create(doc.InnerXml.ToStream(), settings))
            {
                try
                {
                    while (reader.Read())
                    {
                    }
                }
                catch (Exception e)
                {
                    logErros.AppendLine(e.Message);
                    throw;
                }

                if (!string.IsNullOrEmpty(fileName) && logErros.Length > 0)
                    FileLogWriter.Append(fileName, logErros.ToString());
            }
        }

        /// <summary>
        /// Validates a void-number request. Versao "4.00" selects the 4.00 schema set, and every
        /// other version, "1.10" included, uses the 3.10 set. Returns "" when valid; the first
        /// problem throws instead.
        /// </summary>
        private string validaInutilizacao(XmlDocument doc, String fileName = "")
        {
            StringBuilder logErros = new StringBuilder();
            XmlReader schema_tiposBasico, schema_leiauteInut, schema_Inut, schema_xmldsigCoreSchema;
			string s_inut = this._versao == "4.00" ? "inutNFe_v4.00" : "inutNFe_v3.10";
			string s_leiauteInut = this._versao == "4.00" ? "leiauteInutNFe_v4.00" : "leiauteInutNFe_v3.10";
			string s_tiposBasico = this._versao == "4.00" ? "tiposBasico_v4.00" : "tiposBasico_v3.10";
			string s_xmldsigCoreSchema = "xmldsig-core-schema_v1.01";
            Assembly assembly = Assembly.GetExecutingAssembly();

            schema_tiposBasico = XmlReader.Create(assembly.GetManifestResourceStream("NFModelo5565_lib.SEFAZ.schemas." + s_tiposBasico + ".xsd") ?? throw new System.Exception("XSD " + s_tiposBasico + ".xsd não encontrado"));
            schema_leiauteInut = XmlReader.Create(assembly.GetManifestResourceStream("NFModelo5565_lib.SEFAZ.schemas." + s_leiauteInut + ".xsd") ?? throw new System.Exception("XSD " + s_leiauteInut + ".xsd não encontrado"));
            schema_Inut = XmlReader.Create(assembly.GetManifestResourceStream("NFModelo5565_lib.SEFAZ.schemas." + s_inut + ".xsd") ?? throw new System.Exception("XSD " + s_inut + ".xsd não encontrado"));
            schema_xmldsigCoreSchema = XmlReader.Create(assembly.GetManifestResourceStream("NFModelo5565_lib.SEFAZ.schemas." + s_xmldsigCoreSchema + ".xsd") ?? throw new System.Exception("XSD " + s_xmldsigCoreSchema + ".xsd não encontrado"));

            var settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            settings.Schemas.Add("http://www.portalfiscal.inf.br/nfe", schema_tiposBasico);
            settings.Schemas.Add("http://www.portalfiscal.inf.br/nfe", schema_leiauteInut);
            settings.Schemas.Add("http://www.portalfiscal.inf.br/nfe", schema_Inut);
            settings.Schemas.Add("http://www.w3.org/2000/09/xmldsig#", schema_xmldsigCoreSchema);
            // Each validation event throws, so reading stops at the first error.
            settings.ValidationEventHandler += new ValidationEventHandler(val_ValidationEventHandler);

            using (XmlReader reader = XmlReader.Create(doc.InnerXml.ToStream(), settings))
            {
                try
                {
                    while (reader.Read())
                    {
                    }
                }
                catch (Exception e)
                {
                    logErros.AppendLine(e.Message);
                    throw;
                }
                if (!string.IsNullOrEmpty(fileName) && logErros.Length > 0)
                    FileLogWriter.Append(fileName, logErros.ToString());
                return logErros.ToString();
            }
        }
        #endregion

        /// <summary>
        /// Turns every validation event it receives into an Exception carrying the message, which
        /// stops the reader at the first problem. The three event and void validators use it;
        /// ValidarEnvioLote collects messages instead.
        /// </summary>
        void val_ValidationEventHandler(object sender, ValidationEventArgs e)
        {
            throw new Exception(e.Message);
        }
		#region Carta de Correcao
		/// <summary>
		/// Builds and signs a correction-letter event with the batch certificate. The signing
		/// result code is not inspected here, and schema checking is the separate
		/// validaCartaCorrecaoEvento call.
		/// </summary>
		public XmlDocument GetPedidoCartaCorrecaoEvento(eAmbiente tipo, string uf, string cnpj, string correcao, string chave_nfe, int sequenciaEvento, string protocolo)
		{
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = false;
            XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement ntag = doc.CreateElement("envEvento");
            XmlElement id = doc.CreateElement("idLote");
            id.InnerText = DateTime.Now.ToString("yyyyMMddHHmmss");
            // idLote is the local time down to the second as 14 digits, as in the cancellation
            // builders.
            ntag.AppendChild(id);
            XmlAttribute v = doc.CreateAttribute("versao");
            v.InnerText = "1.00";
            ntag.Attributes.Append(v);
            ntag.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            doc.AppendChild(decl);
            doc.AppendChild(ntag);
            getEventoCartaCorrecao(doc, ntag, tipo, uf, cnpj, correcao, chave_nfe, sequenciaEvento, protocolo);
            AssinaturaDigitalEvento ad = new AssinaturaDigitalEvento();
            ad.Assinar(doc.InnerXml, "infEvento", _certificate, false);
            return ad.XMLDocAssinado;
        }

        private void getEventoCartaCorrecao(XmlDocument doc, XmlNode node, eAmbiente tipo, string uf, string cnpj, string correcao, string chave_nfe, int sequenciaEvento, string protocolo)
        {
            XmlElement eventNode = doc.CreateElement("evento");
            XmlAttribute v = doc.CreateAttribute("versao");
            eventNode.Attributes.Append(v);
            v.InnerText = "1.00";
            eventNode.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            node.AppendChild(eventNode);

            XmlElement infEventNode = doc.CreateElement("infEvento");
            // The sequence is formatted with "0#", so 1 gives "01" and 12 gives "12", while 100
            // gives three digits and lengthens the Id.
            infEventNode.SetAttribute("Id", "ID110110" + chave_nfe + sequenciaEvento.ToString("0#"));
            eventNode.AppendChild(infEventNode);

            Utils.insertXmlElement(doc, infEventNode, "cOrgao", uf.uf2codIBGE());
            Utils.insertXmlElement(doc, infEventNode, "tpAmb", ((int)tipo).ToString());
            // Strips '.', '/' and '-' from the CNPJ before writing it.
            Utils.insertXmlElement(doc, infEventNode, "CNPJ", cnpj.Replace(".", "").Replace("/", "").Replace("-", ""));
            Utils.insertXmlElement(doc, infEventNode, "chNFe", chave_nfe);
            Utils.insertXmlElement(doc, infEventNode, "dhEvento", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));
            
            // 110110 Carta de Correcao
            // 110111 Cancelamento
            // 110112 Cancelamento por Substituicao
            Utils.insertXmlElement(doc, infEventNode, "tpEvento", "110110");
            // Written without padding, so sequence 1 gives "1" here while the Id ends in "01".
            Utils.insertXmlElement(doc, infEventNode, "nSeqEvento", sequenciaEvento.ToString());
            Utils.insertXmlElement(doc, infEventNode, "verEvento", "1.00");
            getCorrecao(doc, infEventNode, correcao);
            
        }

        /// <summary>
        /// Adds detEvento with the description, the cleaned correction text and a fixed
        /// condition-of-use text.
        /// </summary>
        private void getCorrecao(XmlDocument doc, XmlNode node, string correcao)
        {
            // Written into xCondUso exactly as held here.
            string s_CondUso = "A Carta de Correcao e disciplinada pelo paragrafo 1o-A do art. 7o do Convenio S/N, de 15 de dezembro de 1970 e pode ser utilizada para regularizacao de erro ocorrido na emissao de documento fiscal, desde que o erro nao esteja relacionado com: I - as variaveis que determinam o valor do imposto tais como: base de calculo, aliquota, diferenca de preco, quantidade, valor da operacao ou da prestacao; II - a correcao de dados cadastrais que implique mudanca do remetente ou do destinatario; III - a data de emissao ou de saida.";
            string desc = "Carta de Correcao";

            XmlElement detEvento = doc.CreateElement("detEvento");
            XmlAttribute v = doc.CreateAttribute("versao");
            v.InnerText = "1.00";
            detEvento.Attributes.Append(v);
            Utils.appendChild(doc, node, detEvento);

            Utils.insertXmlElement(doc, detEvento, "descEvento", desc);
            // Cleaned for the schema; no length limit is applied to the correction text.
            Utils.insertXmlElement(doc, detEvento, "xCorrecao", SyriVia.Models.Funcoes.StringUtils.ClearNFeSchemaText(correcao));
            Utils.insertXmlElement(doc, detEvento, "xCondUso", s_CondUso);
            node.AppendChild(detEvento);
        }
        #endregion
        #region valida Carta de Correcao

        /// <summary>
        /// Validates a signed correction-letter event against version-independent schemas. The
        /// first problem throws, and a null document throws NullReferenceException when InnerXml is
        /// read.
        /// </summary>
        public void validaCartaCorrecaoEvento(XmlDocument doc, String fileName = "")
        {
            StringBuilder logErros = new StringBuilder();
            Assembly assembly = Assembly.GetExecutingAssembly();

            XmlReader schema_leiauteCCe, schema_tiposBasico, schema_CCe, schema_xmldsigCoreSchema;
            string s_leiauteCCe = "leiauteCCe_v1.00";
			string s_tiposBasico = "tiposBasico_v1.03";
			string s_CCe = "CCe_v1.00";
			string s_xmldsigCoreSchema = "xmldsig-core-schema_v1.01";
            
            schema_leiauteCCe = XmlReader.Create(assembly.GetManifestResourceStream("NFModelo5565_lib.SEFAZ.schemas." + s_leiauteCCe + ".xsd") ?? throw new System.Exception("XSD " + s_leiauteCCe + ".xsd não encontrado"));
            schema_tiposBasico = XmlReader.Create(assembly.GetManifestResourceStream("NFModelo5565_lib.SEFAZ.schemas." + s_tiposBasico + ".xsd") ?? throw new System.Exception("XSD " + s_tiposBasico + ".xsd não encontrado"));
            schema_CCe = XmlReader.Create(assembly.GetManifestResourceStream("NFModelo5565_lib.SEFAZ.schemas." + s_CCe + ".xsd") ?? throw new System.Exception("XSD " + s_CCe + ".xsd não encontrado"));
            schema_xmldsigCoreSchema = XmlReader.Create(assembly.GetManifestResourceStream("NFModelo5565_lib.SEFAZ.schemas." + s_xmldsigCoreSchema + ".xsd") ?? throw new System.Exception("XSD " + s_xmldsigCoreSchema + ".xsd não encontrado"));

            var settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            settings.Schemas.Add("http://www.portalfiscal.inf.br/nfe", schema_tiposBasico);
            settings.Schemas.Add("http://www.portalfiscal.inf.br/nfe", schema_leiauteCCe);
            settings.Schemas.Add("http://www.portalfiscal.inf.br/nfe", schema_CCe);
            settings.Schemas.Add("http://www.w3.org/2000/09/xmldsig#", schema_xmldsigCoreSchema);
            settings.ValidationEventHandler += new ValidationEventHandler(val_ValidationEventHandler);
            // Each validation event throws through val_ValidationEventHandler. The catch records
            // the message and rethrows it.
            using (XmlReader reader = XmlReader.Create(doc.InnerXml.ToStream(), settings))
            {
                try
                {
                    while (reader.Read())
                    {
                    }
                }
                catch (Exception e)
                {
                    logErros.AppendLine(e.Message);
                    throw;
                }

                if (!string.IsNullOrEmpty(fileName) && logErros.Length > 0)
                    FileLogWriter.Append(fileName, logErros.ToString());
            }
        }
        #endregion
    }
}
