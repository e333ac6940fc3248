/*
 * Aggregates one invoice: identification, parties, pickup and delivery places, items, totals,
 * transport, billing, payments, additional info, technical contact, ISSQN and the protocol.
 * Produtos alone starts as an empty list; the other lists and objects start null. SetProtocolo
 * fills Protocolo from a response document and needs Identificacao set first, because it reads
 * Identificacao.Chave.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace NFModelo5565_lib.NF
{
    [System.Serializable()]
    public class InfoNFe
    {
        /// <summary>
        /// This property is excluded from Newtonsoft.Json, System.Text.Json and XmlSerializer
        /// output, so it survives only in memory and is lost on any of those round trips.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        [XmlIgnore]
        public bool PreservarTotalNFImportacao { get; set; }

        #region Campos Privates

        NFModelo5565_lib.SEFAZ.Protocolo _protocolo;
        NFModelo5565_lib.ItemNF.Impostos.ISSQN _issqn;
        Identificacao _identificacao;
        Emitente _emitente;
        Exportacao _exportacao;
        Destinatario _destinatario;
        List<AutXML> _autXML;
        Local _retirada;
        Local _entrega;
        Total _totais;
        Transporte _transporte;
        Cobranca _cobranca;
        private List<Pagamentos> _pagamentos;
        Compra _compra;
        InformacoesAdicionais _info;
        /// <summary>
        /// The list is initialized so items can be added right away. Assigning null through
        /// Produtos removes that guarantee.
        /// </summary>
        List<ItemNFe> _produtos = new List<ItemNFe>();
        ResponsavelTecnico responsavelTecnico;
        #endregion Campos Privates

        #region Properties
        public NFModelo5565_lib.SEFAZ.Protocolo Protocolo
        {
            get { return _protocolo; }
            set { _protocolo = value; }
        }
        public NFModelo5565_lib.ItemNF.Impostos.ISSQN ISSQN
        {
            get { return _issqn; }
            set { _issqn = value; }
        }
        public Identificacao Identificacao
        {
            get { return _identificacao; }
            set { _identificacao = value; }
        }
        public Emitente Emitente
        {
            get { return _emitente; }
            set { _emitente = value; }
        }
        public Exportacao Exportacao
        {
            get { return _exportacao; }
            set { _exportacao = value; }
        }
        public Destinatario Destinatario
        {
            get { return _destinatario; }
            set { _destinatario = value; }
        }
        public List<AutXML> AutXML
        {
            get { return _autXML; }
            set { _autXML = value; }
        }
        public Local Retirada
        {
            get { return _retirada; }
            set { _retirada = value; }
        }
        public Local Entrega
        {
            get { return _entrega; }
            set { _entrega = value; }
        }
        public List<ItemNFe> Produtos
        {
            get {   return _produtos;        }
            set {  _produtos = value;  }
        }
        public Total Totais
        {
            get { return _totais; }
            set { _totais = value; }
        }
        public Transporte Transporte
        {
            get { return _transporte; }
            set { _transporte = value; }
        }
        public Cobranca Cobranca
        {
            get { return _cobranca; }
            set { _cobranca = value; }
        }

        public List<Pagamentos> Pagamentos
        {
            get { return _pagamentos; }
            set { _pagamentos = value; }
        }
        public Compra Compra
        {
            get { return _compra; }
            set { _compra = value; }
        }
        public InformacoesAdicionais Informacoes_Adicionais
        {
            get { return _info; }
            set { _info = value; }
        }
        public ResponsavelTecnico ResponsavelTecnico
        {
            get
            {
                return responsavelTecnico;
            }

            set
            {
                responsavelTecnico = value;
            }
        }

        #endregion Properties
        /// <summary>
        /// Picks the infProt whose chNFe equals Identificacao.Chave inside a retConsReciNFe
        /// response. If none matches, it uses the only infProt element when the document has
        /// exactly one; with zero or several, the node stays null. That node, null or not, goes to
        /// the Protocolo constructor and replaces any earlier protocol.
        /// </summary>
        public void SetProtocolo(XmlDocument doc)
        {

            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            // The prefix exists only for XPath; the document's elements must really be in this
            // namespace for the primary lookup to match.
            ns.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");
            string xpathseltor = string.Format("/nfe:retConsReciNFe/nfe:protNFe/nfe:infProt[nfe:chNFe='{0}']", _identificacao.Chave);
            if (xpathseltor == "")
                xpathseltor = string.Format("/nfe:retEnviNFe/nfe:protNFe/nfe:infProt[nfe:chNFe='{0}']", _identificacao.Chave);

            var node = doc.SelectSingleNode(xpathseltor, ns);
            if(node == null)
            {
                // GetElementsByTagName matches the qualified name, so an element written with a
                // prefix is not found under the bare name.
                var xnodeList = doc.GetElementsByTagName("infProt");
                // For example, a reply with two infProt elements and no key match gives a count of
                // 2, so the node stays null instead of taking either element.
                if (xnodeList.Count == 1)
                    node = xnodeList[0];                
            }
            _protocolo = new SEFAZ.Protocolo(node, ns);
        }
    }
}
