/*
 * Holds the protocol of one NFCom authorization, built from an infProt response node. The node
 * constructor reads each child through getText, which gives "" for a missing element, so absent
 * tags map to defaults instead of throwing. Its XPaths use the nfcom prefix, so the namespace
 * manager must map that prefix. Without a node, every field keeps its default and Ambiente stays
 * Homologacao.
 */
using System;
using System.Xml;
using NFModelo62_lib.SEFAZ;

namespace NFModelo62_lib.SEFAZ
{
    [Serializable()]
    public class NFComProtocolo
    {
        /// <summary>
        /// Homologacao is kept when no node is given.
        /// </summary>
        private eAmbienteNFCom _ambiente = eAmbienteNFCom.Homologacao;

        private string _chave;
        /// <summary>
        /// Identificador da URI (Uniform Resource Identifier) do item da NFCom ao qual o protocolo
        /// se refere.Utilizar padrão:"NFCom" + "Chave de Acesso da NFCom"
        /// </summary>
        public string Chave
        {
            get { return _chave; }
            set { _chave = value; }
        }
        
        private string _versaoAplic;

        public string VersaoAplic
        {
            get { return _versaoAplic; }
            set { _versaoAplic = value; }
        }


        private string _numero_protocolo;

        public string Numero_Protocolo
        {
            get { return _numero_protocolo; }
            set { _numero_protocolo = value; }
        }

        private string _digValue;
        public string DigValue
        {
            get { return _digValue; }
            set { _digValue = value; }
        }

        /// <summary>
        /// Zero when the response has no cStat.
        /// </summary>
        private int _status_protocolo;
        /// <summary>
        /// Código do status do retorno da NF autorizada
        /// </summary>
        public int Status_Protocolo
        {
            get { return _status_protocolo; }
            set { this._status_protocolo = value; }
        }

        private string _motivo_protocolo;
        /// <summary>
        /// Motivo do código da NFCom autorizada
        /// </summary>
        public string Motivo_Protocolo
        {
            get { return this._motivo_protocolo; }
            set { this._motivo_protocolo = value; }
        }

        private DateTime _data_autorizada;
        /// <summary>
        /// Data da dh recebimento na sefaz
        /// </summary>
        public DateTime Data_Autorizada
        {
            get { return this._data_autorizada; }
            set { this._data_autorizada = value; }
        }

        private bool _autorizada;
        /// <summary>
        /// INF da NFCOM ENVIADA AUTORIZADOO
        /// </summary>
        public bool Autorizada
        {
            get { return _autorizada; }
            set { _autorizada = value; }
        }

        private XmlNode _infProt;
        public XmlNode InfProt
        {
            get { return _infProt; }
            set { _infProt = value; }
        }

        public NFComProtocolo()
        { }

        public NFComProtocolo(XmlNode infProt, XmlNamespaceManager nsmgr)
        {
            // The raw node is kept even when it is null.
            _infProt = infProt;
            if (infProt != null)
            {
                // A missing tpAmb gives 2 cast to the enum; otherwise its integer text is parsed,
                // and non-numeric text throws FormatException.
                this._ambiente = (eAmbienteNFCom)(getText("./nfcom:tpAmb", infProt, nsmgr) == "" ? 2 : int.Parse(infProt.SelectSingleNode("./nfcom:tpAmb", nsmgr).InnerText));

                this.Status_Protocolo = getText("./nfcom:cStat", infProt, nsmgr) == "" ? 0 : int.Parse(infProt.SelectSingleNode("./nfcom:cStat", nsmgr).InnerText);
                this.Motivo_Protocolo = getText("./nfcom:xMotivo", infProt, nsmgr);
                // Only cStat 100 counts as authorized, so 0 for a missing status or any other code
                // gives false.
                this._autorizada = (this.Status_Protocolo == 100);
                this.VersaoAplic = getText("./nfcom:verAplic", infProt, nsmgr);
                this.DigValue = getText("./nfcom:digVal", infProt, nsmgr);
                // Uses DateTime.MinValue when cStat is absent; otherwise parses the dhRecbto text.
                this.Data_Autorizada = getText("./nfcom:cStat", infProt, nsmgr) == "" ? DateTime.MinValue : DateTime.Parse(infProt.SelectSingleNode("./nfcom:dhRecbto", nsmgr).InnerText);
                this.Numero_Protocolo = getText("./nfcom:nProt", infProt, nsmgr);
                this.Chave = getText("./nfcom:chNFCom", infProt, nsmgr);
            }
        }

        public eAmbienteNFCom Ambiente
        {
            get { return this._ambiente; }
            set { this._ambiente = value; }
        }


        /// <summary>
        /// The XPath runs twice, once to test for the node and once to read its InnerText.
        /// </summary>
        private string getText(string xPath, XmlNode infProt, XmlNamespaceManager nsmgr) => (infProt.SelectSingleNode(xPath, nsmgr) == null ? "" : infProt.SelectSingleNode(xPath, nsmgr).InnerText);
    }
}
