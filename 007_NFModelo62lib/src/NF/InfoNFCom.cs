/*
 * Aggregates a whole NFCom: identification, issuer, recipient, subscriber, line items, totals,
 * billing, substitution, responsible technician, additional information, a partilha flag and the
 * protocol. Produtos starts as an empty list, and every other part starts null. SetProtocolo is
 * the one behaviour: it takes an XML document, looks for the protocol element and replaces
 * NFComProtocolo with one built from whatever it found.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using NFModelo62_lib.SEFAZ;
using NFModelo62_lib.ItemNF;
using NFModelo62_lib.TotalNF;

namespace NFModelo62_lib.NF
{
    [Serializable]
    public class InfoNFCom
    {
        private Identificacao _identificacao;
        private Emitente _emitente;
        private Destinatario _destinatario;
        /// <summary>
        /// Initialised to an empty list so items can be added at once, though the setter accepts
        /// any list, null included, in its place.
        /// </summary>
        private List<ItemNFCom> _produtos = new List<ItemNFCom>();
        private Totais _totais;
        /// <summary>
        /// Separate from Destinatario.Assinante; nothing here keeps the two in sync.
        /// </summary>
        private Assinante _assinante;
        private Faturamento _faturamento;
        private Substituicao _substituicao;
        private NFComProtocolo _nfcom_protocolo;
        private ResponsavelTec _nfcom_responsaveltec;
        private InformacoesAdicionais _infoAdicionais;
        private bool _temPartilhaICMS;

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

        public Destinatario Destinatario
        {
            get { return _destinatario; }
            set { _destinatario = value; }
        }

        public Assinante Assinante
        {
            get { return _assinante; }
            set { _assinante = value; }
        }

        public List<ItemNFCom> Produtos
        {
            get { return _produtos; }
            set { _produtos = value; }
        }

        public Totais Totais
        {
            get { return _totais; }
            set { _totais = value; }
        }

        public Faturamento Faturamento
        {
            get { return _faturamento; }
            set { _faturamento = value; }
        }

        public Substituicao Substituicao
        {
            get { return _substituicao; }
            set { _substituicao = value; }
        }

        public NFComProtocolo NFComProtocolo
        {
            get { return _nfcom_protocolo; }
            set { _nfcom_protocolo = value; }
        }

        public ResponsavelTec ResponsavelTec
        {
            get { return _nfcom_responsaveltec; }
            set { _nfcom_responsaveltec = value; }
        }

        public InformacoesAdicionais InformacoesAdicionais
        {
            get { return _infoAdicionais; }
            set { _infoAdicionais = value; }
        }

        public bool TemPartilhaICMS
        {
            get { return _temPartilhaICMS; }
            set { _temPartilhaICMS = value; }
        }

        public void SetProtocolo(XmlDocument doc)
        {
            // Binds the nfcom prefix to the NFCom namespace so the XPath can match qualified
            // elements; the same manager is handed to NFComProtocolo.
            var xmlns = new XmlNamespaceManager(doc.NameTable);
            xmlns.AddNamespace("nfcom", "http://www.portalfiscal.inf.br/nfcom");

            // The path is relative to the document node, so it matches only when protNFCom is the
            // root element.
            var node = doc.SelectSingleNode("./nfcom:protNFCom", xmlns);

            if (node == null)
            {
                // Fallback searches the whole tree for elements named infProt and takes one only
                // when exactly one exists; zero or several leave node null.
                XmlNodeList nodes = doc.GetElementsByTagName("infProt");

                if (nodes.Count == 1)
                {
                    node = nodes[0];
                }
            }

            // The node may still be null here, and the previous protocol is replaced in either
            // case.
            _nfcom_protocolo = new NFComProtocolo(node, xmlns);
        }
    }
}
