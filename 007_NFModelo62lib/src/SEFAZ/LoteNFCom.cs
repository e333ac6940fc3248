/*
 * Holds one NFCom with its certificate, sends it to the SEFAZ web service and reads back the
 * response. Enviar picks a service client by environment, layout version and UF, then serializes
 * the document through getXmlDoc. It passes the request through PoliticaTransmissaoNFCom to
 * RecepcaoLote and hands the response text to ProcessaRetorno. ProcessaRetorno records the
 * environment, status and receipt time, stores either the error reason or each NFCom's protocol,
 * and raises MsgRetorno. Cancellation is a separate flow: GetPedidoCancelamentoEvento builds and
 * signs an eventoNFCom, validaCancelamentoEvento checks it against the schemas, and
 * EnviarPedidoEvento posts it. Certificate must be set first, because the serializer, the signer
 * and the web service clients all receive it.
 */
using NFModelo62_lib;
using NFModelo62_lib.SEFAZ;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace NFModelo62_lib.SEFAZ
{
    /// <summary>
    /// Class que representa lote de NFCom
    /// </summary>
    public class LoteNFCom
    {
        private string _numero_recibo;
        /// <summary>
        /// Número de recibo do lote de envio de NFCom
        /// </summary>
        public string Numero_Recibo
        {
            get { return _numero_recibo; }
            set { _numero_recibo = value; }
        }

        /// <summary>
        /// Written only by ProcessaRetorno and only for a non-authorized status, as a leading
        /// space, the status name, " : " and the xMotivo text.
        /// </summary>
        private string _motivo_erro;

        /// <summary>
        /// Retorna descrição do erro
        /// </summary>
        public string Motivo_Erro
        {
            get { return _motivo_erro; }
            set { _motivo_erro = value; }
        }

        /// <summary>
        /// Filled from dhRecbto in ProcessaRetorno, or with the current time when the response has
        /// no such tag.
        /// </summary>
        private DateTime _data_recibo;

        /// <summary>
        /// Data da respota da SEFAZ
        /// </summary>
        public DateTime Data_Recibo
        {
            get { return _data_recibo; }
        }

        /// <summary>
        /// Starts at construction time and is refreshed in Enviar only after RecepcaoLote has
        /// returned.
        /// </summary>
        private DateTime _data_ultimo_envio = DateTime.Now;
        /// <summary>
        /// Data do último envio para efetuar a consulta de protocolo
        /// </summary>
        public DateTime Data_Ultimo_Envio
        {
            get { return _data_ultimo_envio; }
        }

        //RETORNO DE STATUS DO LOTE
        public eStatusLoteNFCom StatusLoteNFCom;

        private string _versao;

        /// <summary>
        /// Versão do layoult da NFCom
        /// </summary>
        public string Versao
        {
            get { return _versao; }
            set { _versao = value; }
        }
        /// <summary>
        /// Enviar accepts at most one entry, and getXmlDoc serializes the documents in this list.
        /// </summary>
        private List<NFCom> _nfcom;
        public List<NFCom> lNFCom
        {
            get { return _nfcom; }
            set { _nfcom = value; }
        }

        /// <summary>
        /// Reads and writes the _nfcomXml table declared further down.
        /// </summary>
        public Hashtable NFcom
        {
            get { return _nfcomXml; }
            set { _nfcomXml = value; }
        }

        /// <summary>
        /// Passed to the serializer in getXmlDoc, to each service client and to the event signer.
        /// </summary>
        private X509Certificate2 _certificate;
        public X509Certificate2 Certificate
        {
            get { return _certificate; }
            set { _certificate = value; }
        }

        // Id da tag raiz a ser assinada
        private string _id;
        /// <summary>
        /// Identificador da tag raiz a ser assinada
        /// </summary>
        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Set only from the tpAmb of a processed response, so it holds the enum default until
        /// ProcessaRetorno has run.
        /// </summary>
        private eAmbienteNFCom _ambiente;

        /// <summary>
        /// Evento disparado com o retorno da SEFAZ
        /// </summary>
        public event IntegracaoNFComHandle MsgRetorno;

        private Hashtable _nfcomXml = new Hashtable();

        /// <summary>
        /// The default layout version drives the choice of service client, the header and the
        /// serializer.
        /// </summary>
        public LoteNFCom()
        {
            //VERSÃO PADRÃO
            this._versao = "1.00";
        }

        public eAmbienteNFCom Ambiente
        {
            get { return this._ambiente; }

        }


        /// <summary>
        /// Taken from the emitter address of the first NFCom, and an empty string when the list is
        /// null or empty.
        /// </summary>
        public string UF
        {
            get
            {
                if (this._nfcom != null && this._nfcom.Count > 0)
                {
                    return this._nfcom[0].InfoNfcom.Emitente.Endereco.Uf;
                }
                return "";
            }
        }

        /// <summary>
        /// ENVIA NFCOM PARA O SERVIDOR DE DESTINO
        /// </summary>
        /// <param name="tipo">TIPO DE AMBIENTE DE DESTINO DA NFCOM (PRODUÇÃO OU HOMOLOGAÇÃO)</param>
        /// <param name="uf">UF DE DESTINO DA NFCOM</param>

        public async System.Threading.Tasks.Task Enviar(eAmbienteNFCom tipo, string uf)
        {
            string _cabecalho;
            // The client depends on environment, Versao and UF, so Versao must be final before
            // this call.
            ISefazWS WS = SefazWs.GetWS(tipo, this._versao, uf);
            WS.Certificate = this._certificate;
            // Only one document is sent per request, so a list holding more than one NFCom throws
            // before any call is made.
            if (_nfcom != null && _nfcom.Count > 1)
                throw new InvalidOperationException("O lote deve conter apenas uma NFCom por envio.");
            // Runs outside the try, so serialization errors are neither written to
            // RetornosErros.txt nor wrapped in IntegrationException.
            string _xmlDoc = getXmlDoc();
            // An empty list makes getXmlDoc return "", and then this lookup throws because there
            // is no first document to supply a key.
            string _nfcomCanonica = _nfcom?.FirstOrDefault()?.InfoNfcom?.Identificacao?.Chave
                ?? throw new InvalidOperationException("Chave canonica da NFCom nao informada.");
            RequisicaoTransmissaoNFCom dados = new RequisicaoTransmissaoNFCom(_xmlDoc, _nfcomCanonica, this.Id);

            try
            {
                // The header is built from the current Versao, the same version that chose the
                // client.
                _cabecalho = Utils.getIntegracaoCabecalho(this.Versao).InnerXml;
                // The policy receives the request object and calls the delegate with it; the
                // delegate sends the signed XML and the header to RecepcaoLote.
                string retorno = await PoliticaTransmissaoNFCom.ExecutarAsync(
                        dados,
                        requisicao => WS.RecepcaoLote(_cabecalho, requisicao.XmlAssinado))
                    .ConfigureAwait(false);

                this._data_ultimo_envio = DateTime.Now;
                // Errors from parsing the response fall into the catch below too, so they are also
                // logged and wrapped.
                this.ProcessaRetorno(retorno, uf);
            }
            catch (Exception ex)
            {
                // Logging happens before wrapping, so the file keeps the original exception type
                // and stack trace.
                RegistrarErroEnvio(ex);
                throw new IntegrationException(ex);
            }
        }

        private static void RegistrarErroEnvio(Exception e)
        {
            // Each failure is appended to this file in the library data folder, with a round-trip
            // ("O") timestamp, type, message, source, stack trace, inner exception and full text.
            var caminho = Path.Combine(Utils.DataPath(), "RetornosErros.txt");

            SyriVia.Services.Logging.ResilientFileLogWriter.Append(caminho,
                "Data/Hora: " + DateTime.Now.ToString("O")
                + "\nType:\n" + e.GetType().FullName
                + "\n\nMessage:\n" + e.Message
                + "\n\nSource:\n" + e.Source
                + "\n\nStackTrace:\n" + e.StackTrace
                + "\n\nInnerException:\n" + e.InnerException?.ToString()
                + "\n\nFullException:\n" + e.ToString()
                + "\n\n");
        }
        /// <summary>
        /// PROCESSA RETORNO WEB SERVICE DA SEFAZ
        /// </summary>
        /// <param name="retorno"></param>
        public void ProcessaRetorno(string retorno, string uf)
        {
            // A null or empty response changes nothing and raises no event.
            if (!string.IsNullOrEmpty(retorno))
            {
                XmlDocument xmlretorno = new XmlDocument();
                xmlretorno.LoadXml(retorno);

                // The integer text of the first tpAmb is cast straight to the enum, so a
                // non-numeric value throws FormatException.
                _ambiente = (eAmbienteNFCom)int.Parse(xmlretorno.GetElementsByTagName("tpAmb")[0].InnerText);
                // Only the first cStat is used, and when none exists StatusLoteNFCom keeps its
                // earlier value.
                var listStatus = xmlretorno.GetElementsByTagName("cStat");
                if (listStatus != null && listStatus.Count > 0)
                {
                    StatusLoteNFCom = (eStatusLoteNFCom)int.Parse(listStatus[0].InnerText);
                }

                // Parses the first dhRecbto, and falls back to DateTime.Now when no such element
                // exists.
                _data_recibo = xmlretorno.GetElementsByTagName("dhRecbto") != null ? xmlretorno.GetElementsByTagName("dhRecbto")[0] != null ? DateTime.Parse(xmlretorno.GetElementsByTagName("dhRecbto")[0].InnerText) : DateTime.Now : DateTime.Now;
                // Any status other than Autorizado is treated as a failure and only fills the
                // error text.
                if (StatusLoteNFCom != eStatusLoteNFCom.Autorizado)
                {
                    _motivo_erro = xmlretorno.GetElementsByTagName("xMotivo") != null ? xmlretorno.GetElementsByTagName("xMotivo")[0] != null ? " " + StatusLoteNFCom.ToString() + " : " + xmlretorno.GetElementsByTagName("xMotivo")[0].InnerText : "" : "";
                }
                else
                {
                    // On authorization each NFCom receives the whole response document and takes
                    // its own protocol from it.
                    foreach (NFCom nfcom in this.lNFCom)
                    {
                        nfcom.InfoNfcom.SetProtocolo(xmlretorno);
                    }
                }

                // Disparar o evento para alerta para o ERP's
                if (this.MsgRetorno != null)
                {
                    // Raised for every non-empty response, whether authorized or not, carrying the
                    // UF argument and the parsed document.
                    NFComEventArgs _args = new NFComEventArgs();
                    _args.UF = uf;
                    _args.Document = xmlretorno;
                    this.MsgRetorno(this, _args);
                }
            }
        }

        /// <summary>
        /// CONSULTA LOTE DE NFCOM JÁ ENVIADO PARA A SEFAZ
        /// </summary>
        /// <param name="ambiente"></param>
        /// <param name="uf"></param>

        public void ConsultarLote(eAmbienteNFCom ambiente, string uf)
        {

        }

        /// <summary>
        /// PEGA O XML QUE SERÁ ENVIADO PARA O SEFAZ
        /// </summary>
        /// <returns></returns>
        public string getXmlDoc()
        {
            // Each pass overwrites the result, so only the last document's XML is returned, and an
            // empty list returns "".
            string xml_doc = "";

            foreach (NFCom nfcom in this.lNFCom)
            {
                // The serializer receives the certificate and the layout version of this lot.
                NFComSerializer nfcomSerializer = new NFComSerializer(nfcom, this._certificate, this.Versao);

                xml_doc = nfcomSerializer.Document.OuterXml.ToString();
            }

            return xml_doc;
        }

        /// <summary>
        /// ENVIA UM PEDIDO DE CANCELAMENTO DE NFCOM PARA O SEFAZ
        /// </summary>
        /// <param name="tipo"></param>
        /// <param name="uf"></param>
        /// <param name="cnpj"></param>
        /// <param name="serie"></param>
        /// <param name="numero"></param>
        /// <param name="motivo"></param>
        /// <param name="chave_nfe"></param>
        /// <param name="protocolo"></param>
        public System.Xml.XmlDocument GetPedidoCancelamentoEvento(eAmbienteNFCom tipo, string uf, string cnpj, int serie, int numero, string motivo, string chave_nfe, string protocolo)
        {
            // Builds the root eventoNFCom with versao 1.00 and the NFCom namespace, adds infEvento
            // through getEvento, then signs infEvento.
            System.Xml.XmlDocument document = new System.Xml.XmlDocument();
            document.PreserveWhitespace = false;
            var decl = document.CreateXmlDeclaration("1.0", "utf-8", null);
            var node = document.CreateElement("eventoNFCom");
            var _versaoAttr = (XmlAttribute)document.CreateAttribute("versao");
            _versaoAttr.InnerText = "1.00";
            node.Attributes.Append(_versaoAttr);
            node.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfcom"); //xmlns
            document.AppendChild(decl);
            document.AppendChild(node);
            getEvento(document, node, tipo, uf, cnpj, motivo, chave_nfe, protocolo);

            XmlDocument return_xmlDocument;
            string return_msg;
            // Signing works on the serialized InnerXml text, and only the document output is
            // returned to the caller.
            new SyriVia.Classes.Funcoes.CertLib.AssinaturaDigitalEvento().AssinarNovo(document.InnerXml, "infEvento", this._certificate, out return_xmlDocument, out return_msg);

            return return_xmlDocument;
        }

        private System.Xml.XmlDocument getEvento(System.Xml.XmlDocument doc, XmlNode node, eAmbienteNFCom tipo, string uf, string cnpj, string motivo, string chave_nfe, string protocolo)
        {
            XmlElement root = doc.CreateElement("infEvento");
            var _idAttr = (XmlAttribute)doc.CreateAttribute("Id");
            // The Id joins "ID", event type 110111, the key and sequence "001", so key K gives
            // "ID110111K001".
            _idAttr.InnerText = "ID110111" + chave_nfe + "001";
            root.Attributes.Append(_idAttr);
            node.AppendChild(root);

            // The UF abbreviation is converted to its IBGE code by the uf2codIBGE extension.
            Utils.insertXmlElement(doc, root, "cOrgao", uf.uf2codIBGE());
            Utils.insertXmlElement(doc, root, "tpAmb", ((int)tipo).ToString());
            // Punctuation is stripped, so "12.345.678/0001-90" becomes "12345678000190".
            Utils.insertXmlElement(doc, root, "CNPJ", cnpj.Replace(".", "").Replace("/", "").Replace("-", ""));
            Utils.insertXmlElement(doc, root, "chNFCom", chave_nfe);
            // Local time with the UTC offset written as +hh:mm or -hh:mm.
            Utils.insertXmlElement(doc, root, "dhEvento", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));
            // These values match the Id prefix and suffix above; sequence is always 1, so the same
            // key always yields the same Id.
            Utils.insertXmlElement(doc, root, "tpEvento", "110111");
            Utils.insertXmlElement(doc, root, "nSeqEvento", "1");

            // Detalhe do evento
            GetPedidoCancelamentoEventoMotivo(doc, root, motivo, protocolo, chave_nfe);
            return doc;
        }

        private void GetPedidoCancelamentoEventoMotivo(System.Xml.XmlDocument doc, XmlElement node, string motivo, string protocolo, string chave_nfe)
        {
            // detEvento carries versaoEvento 1.00 and wraps evCancNFCom with the description,
            // protocol number and justification.
            XmlElement detalhe_evento = doc.CreateElement("detEvento");

            var _versaoEventoAttr = (XmlAttribute)doc.CreateAttribute("versaoEvento");
            _versaoEventoAttr.InnerText = "1.00";
            detalhe_evento.Attributes.Append(_versaoEventoAttr);
            Utils.appendChild(doc, node, detalhe_evento);

            XmlElement evCancNFCom = doc.CreateElement("evCancNFCom");
            Utils.appendChild(doc, detalhe_evento, evCancNFCom);

            Utils.insertXmlElement(doc, evCancNFCom, "descEvento", "Cancelamento");
            Utils.insertXmlElement(doc, evCancNFCom, "nProt", protocolo);
            Utils.insertXmlElement(doc, evCancNFCom, "xJust", motivo);
            node.AppendChild(detalhe_evento);
        }

        public void validaCancelamentoEvento(System.Xml.XmlDocument doc)
        {
            // The event schema is added only when its reader is non-null, after the general types
            // and xmldsig schemas.
            XmlReader rd = NFComSerializer.CreateSchemaReader("eventoNFCom_v1.00.xsd");
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            settings.Schemas.Add("http://www.portalfiscal.inf.br/nfcom", NFComSerializer.CreateSchemaReader("tiposGeralNFCom_v1.00.xsd"));
            settings.Schemas.Add("http://www.w3.org/2000/09/xmldsig#", NFComSerializer.CreateSchemaReader("xmldsig-core-schema_v1.01.xsd"));
            if (rd != null)
                settings.Schemas.Add("http://www.portalfiscal.inf.br/nfcom", rd);

            // The handler throws on the first schema error or warning, which stops the read loop
            // below.
            settings.ValidationEventHandler += this.val_ValidationEventHandler;
            // Validates the serialized InnerXml by reading the stream to its end.
            XmlReader read = XmlReader.Create(doc.InnerXml.ToStream(), settings);
            while (read.Read()) { };

        }

        private void val_ValidationEventHandler(object sender, System.Xml.Schema.ValidationEventArgs e)
        {
            // The thrown exception carries only the schema message, with no position.
            throw new Exception(e.Message);
        }

        /// <summary>
        /// ENVIA PEDIDO DE CANCELAMENTO DE NFCOM AO SEFAZ
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="tipo_ambiente"></param>
        /// <param name="uf"></param>
        /// <returns></returns>
        public async System.Threading.Tasks.Task<string> EnviarPedidoEvento(System.Xml.XmlDocument doc, eAmbienteNFCom tipo_ambiente, string uf)
        {
            // The header and client both follow this lot's version, and the call returns the raw
            // response text.
            ISefazWS ws = SefazWs.GetWS(tipo_ambiente, _versao, uf);

            ws.Certificate = this._certificate;
            return await ws.Cancelamento(Utils.getIntegracaoCabecalho(_versao).InnerXml, doc.InnerXml);
        }

        /// <summary>
        /// Version, UF and certificate come from the arguments, and the _versao parameter hides the
        /// field of the same name.
        /// </summary>
        public async System.Threading.Tasks.Task<string> ConsultarNFCom(System.Xml.XmlDocument doc, eAmbienteNFCom tipo_ambiente, string _versao, string UF, X509Certificate2 Certificate)
        {
            ISefazWS ws = SefazWs.GetWS(tipo_ambiente, _versao, UF);
            ws.Certificate = Certificate;
            return await ws.Consulta(Utils.getIntegracaoCabecalho(_versao).InnerXml, doc.InnerXml);
        }
    }
}
