/*
 * Reads a SOAP 1.2 response from the NF-e number-voiding (inutilização) service into read-only
 * properties. The constructor always reads the status code and the reason text. Only when the
 * status is 102 does it mark the result as successful and fill in the number range, series,
 * receipt time, CNPJ and protocol number. For any other status those fields keep their defaults:
 * 0, null, false or DateTime.MinValue. The constructor does not set Protocolo.
 */
using System;
using System.Xml;

namespace NFModelo5565_lib.SEFAZ
{
    public class Inutilizacao
    {
        public int Numero_Inicial { get { return _numero_inicial; } }
        public int Numero_Final { get { return _numero_final; } }
        public int Serie { get { return _serie; } }
        public int Status { get { return _status; } }
        public bool Sucesso { get { return _sucesso; } }
        public string CNPJ { get { return _cnpj; } }
        public string Motivo { get { return _motivo; } }
        public DateTime Data { get { return _data; } }
        public string Numero_Protocolo { get { return _numero_protocolo; } }
        public XmlDocument Protocolo { get; set; }

        private int _numero_inicial;
        private int _numero_final;
        private int _serie;
        private int _status;
        private bool _sucesso;
        private string _cnpj;
        private string _motivo;
        private DateTime _data;
        private string _numero_protocolo;

        /// <summary>
        /// Any XPath that finds no node makes SelectSingleNode return null, so the following
        /// InnerText access throws NullReferenceException. Int32.Parse throws FormatException when
        /// the text is not numeric. A response shaped differently from these paths therefore fails
        /// in the constructor instead of producing a partially filled object.
        /// </summary>
        public Inutilizacao(string protocolo)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(protocolo);
            // The prefixes soap, nfe and ns are bound here because the response elements are
            // namespace-qualified. Without these bindings the XPath queries below would not match
            // them.
            XmlNamespaceManager nsManager = new XmlNamespaceManager(xml.NameTable);
            nsManager.AddNamespace("soap", "http://www.w3.org/2003/05/soap-envelope");
            nsManager.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");
            nsManager.AddNamespace("ns", "http://www.portalfiscal.inf.br/nfe/wsdl/NFeInutilizacao4");
            
            _motivo = xml.SelectSingleNode("/soap:Envelope/soap:Body/ns:nfeResultMsg/nfe:retInutNFe/nfe:infInut/nfe:xMotivo", nsManager).InnerText;
            _status = Int32.Parse(xml.SelectSingleNode("/soap:Envelope/soap:Body/ns:nfeResultMsg/nfe:retInutNFe/nfe:infInut/nfe:cStat", nsManager).InnerText);
            
            // For example, a cStat of 102 fills every field. Any other value, such as 241, leaves
            // only Status and Motivo set and Sucesso false.
            if (_status == 102)
            {
                _sucesso = true;
                _numero_inicial = Int32.Parse(xml.SelectSingleNode("/soap:Envelope/soap:Body/ns:nfeResultMsg/nfe:retInutNFe/nfe:infInut/nfe:nNFIni", nsManager).InnerText);
                _numero_final = Int32.Parse(xml.SelectSingleNode("/soap:Envelope/soap:Body/ns:nfeResultMsg/nfe:retInutNFe/nfe:infInut/nfe:nNFFin", nsManager).InnerText);
                _serie = Int32.Parse(xml.SelectSingleNode("/soap:Envelope/soap:Body/ns:nfeResultMsg/nfe:retInutNFe/nfe:infInut/nfe:serie", nsManager).InnerText);
                // DateTime.Parse uses the current culture. If the text carries a UTC offset, the
                // value is converted to local time.
                _data = DateTime.Parse(xml.SelectSingleNode("/soap:Envelope/soap:Body/ns:nfeResultMsg/nfe:retInutNFe/nfe:infInut/nfe:dhRecbto", nsManager).InnerText);
                _cnpj = xml.SelectSingleNode("/soap:Envelope/soap:Body/ns:nfeResultMsg/nfe:retInutNFe/nfe:infInut/nfe:CNPJ", nsManager).InnerText;
                _numero_protocolo = xml.SelectSingleNode("/soap:Envelope/soap:Body/ns:nfeResultMsg/nfe:retInutNFe/nfe:infInut/nfe:nProt", nsManager).InnerText;
            }
        }
    }
}
