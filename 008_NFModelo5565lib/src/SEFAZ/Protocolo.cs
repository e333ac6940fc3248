/*
 * Holds the outcome of an NF-e authorisation protocol read from an infProt XML element:
 * environment, key, protocol number, digest value, status code, reason, receipt time and an
 * Autorizada flag. One constructor reads through namespace-qualified XPath with the caller's
 * XmlNamespaceManager. The two XmlDocument constructors take the first infProt tag anywhere in the
 * document and read its descendants by tag name through getInfProtText. In every constructor
 * Autorizada is true only when cStat is 100 or 150, and the source node is kept in InfProt.
 * Equality compares protocol number, status, receipt time and environment.
 */
using System;
using System.Xml;

namespace NFModelo5565_lib.SEFAZ
{
    [Serializable()]
    public class Protocolo
    {
        /// <summary>
        /// Default environment, kept by the parameterless constructor and whenever no infProt node
        /// is available.
        /// </summary>
        private eAmbiente _ambiente = eAmbiente.Homologacao;
        private string _chave;

        private string _versaoAplic;

        private string _numero_protocolo;

        private string _digValue;

        private int _status_protocolo;

        private string _motivo_protocolo;

        private DateTime _data_autorizada;

        private bool _autorizada;

        private XmlNode _infProt;

        public eAmbiente Ambiente
        {
            get
            {
                return this._ambiente;
            }
            set
            {
                this._ambiente = value;
            }
        }

        public string Chave
        {
            get
            {
                return this._chave;
            }
            set
            {
                this._chave = value;
            }
        }

        public string VersaoAplic
        {
            get
            {
                return this._versaoAplic;
            }
            set
            {
                this._versaoAplic = value;
            }
        }

        public string Numero_Protocolo
        {
            get
            {
                return this._numero_protocolo;
            }
            set
            {
                this._numero_protocolo = value;
            }
        }

        public string DigValue
        {
            get
            {
                return this._digValue;
            }
            set
            {
                this._digValue = value;
            }
        }

        public int Status_Protocolo
        {
            get
            {
                return this._status_protocolo;
            }
            set
            {
                this._status_protocolo = value;
            }
        }

        public string Motivo_Protocolo
        {
            get
            {
                return this._motivo_protocolo;
            }
            set
            {
                this._motivo_protocolo = value;
            }
        }

        public DateTime Data_Autorizada
        {
            get
            {
                return this._data_autorizada;
            }
            set
            {
                this._data_autorizada = value;
            }
        }

        public bool Autorizada
        {
            get
            {
                return this._autorizada;
            }
            set
            {
                this._autorizada = value;
            }
        }

        public XmlNode InfProt
        {
            get
            {
                return this._infProt;
            }
            set
            {
                this._infProt = value;
            }
        }

        /// <summary>
        /// Leaves every field at its default, for callers that fill the properties themselves.
        /// </summary>
        public Protocolo()
        {
        }

        /// <summary>
        /// Cria instancia da classe Protocolo.
        /// </summary>
        /// <param name="infProt">DOM node que reflete o protPLNFe da NF-E no formato XML.</param>
        public Protocolo(XmlNode infProt, XmlNamespaceManager nsmgr)
        {
            this._infProt = infProt;
            // A null node is still stored as InfProt, and all other fields then keep their
            // defaults.
            if (infProt != null)
            {
                // Each numeric value is parsed only when getText finds non-empty text; e.g. a
                // missing tpAmb gives Homologacao and a missing cStat gives 0, while text such as
                // "abc" still makes int.Parse throw FormatException.
                this._ambiente = getText("./nfe:tpAmb", infProt, nsmgr) == "" ? eAmbiente.Homologacao : (eAmbiente)int.Parse(infProt.SelectSingleNode("./nfe:tpAmb", nsmgr).InnerText);
                this._status_protocolo = getText("./nfe:cStat", infProt, nsmgr) == "" ? 0 : int.Parse(infProt.SelectSingleNode("./nfe:cStat", nsmgr).InnerText);
                this._motivo_protocolo = getText("./nfe:xMotivo", infProt, nsmgr);
                // Status 100 or 150 marks the note as authorised; e.g. cStat 110 leaves Autorizada
                // false.
                this._autorizada = (this._status_protocolo == 100 || this._status_protocolo == 150);
                this._versaoAplic = getText("./nfe:verAplic", infProt, nsmgr);
                this._digValue = getText("./nfe:digVal", infProt, nsmgr);
                // DateTime.Parse uses the current culture; an absent or empty dhRecbto gives
                // DateTime.MinValue.
                this._data_autorizada = (getText("./nfe:dhRecbto", infProt, nsmgr) == "" ? DateTime.MinValue : DateTime.Parse(infProt.SelectSingleNode("./nfe:dhRecbto", nsmgr).InnerText));
                // Missing nProt or chNFe end up as "" here, because getText never returns null.
                this._numero_protocolo = getText("./nfe:nProt", infProt, nsmgr);
                this._chave = getText("./nfe:chNFe", infProt, nsmgr);
            }
        }

        /// <summary>
        /// Returns the InnerText of the first node matching xPath under infProt, or "" when none
        /// matches; a matching query is evaluated twice. infProt must not be null.
        /// </summary>
        private string getText(string xPath, XmlNode infProt, XmlNamespaceManager nsmgr)
        {
            if (infProt.SelectSingleNode(xPath, nsmgr) != null)
                return (infProt.SelectSingleNode(xPath, nsmgr).InnerText);
            return "";
        }

        /// <summary>
        /// Cria instancia da classe Protocolo.
        /// </summary>
        /// <param name="doc">XmlDocument para ler os dados</param>
        public Protocolo(XmlDocument doc)
        {
            // The XmlNodeList indexer yields null for an empty list, so a document without infProt
            // leaves every field at its default, including Autorizada false.
            this._infProt = doc.GetElementsByTagName("infProt")[0];
            if (this._infProt != null)
            {
                var infProt = (XmlElement)this._infProt;
                // The fields are taken from the first matching tag inside _infProt. A missing
                // tpAmb or cStat yields "", and int.Parse then throws FormatException.
                this._ambiente = (eAmbiente)int.Parse(getInfProtText(infProt, "tpAmb"));
                this._versaoAplic = getInfProtText(infProt, "verAplic");
                this._digValue = getInfProtText(infProt, "digVal");
                // When dhRecbto is missing, Data_Autorizada stays default(DateTime), which equals
                // DateTime.MinValue, the same result as the XPath constructor.
                if (getInfProtText(infProt, "dhRecbto") != "")
                {
                    this._data_autorizada = DateTime.Parse(getInfProtText(infProt, "dhRecbto"));
                }

                // A missing nProt leaves Numero_Protocolo null, whereas the XPath constructor
                // stores "", so two otherwise equal protocols built by different constructors
                // compare unequal.
                if (getInfProtText(infProt, "nProt") != "")
                {
                    this._numero_protocolo = getInfProtText(infProt, "nProt");
                }

                this._status_protocolo = int.Parse(getInfProtText(infProt, "cStat"));
                this._motivo_protocolo = getInfProtText(infProt, "xMotivo");
                this._chave = getInfProtText(infProt, "chNFe");
                this._autorizada = this._status_protocolo == 100 || this._status_protocolo == 150;
            }
        }

        /// <summary>
        /// Cria instancia da classe Protocolo.
        /// </summary>
        /// <param name="doc">XmlDocument para ler os dados</param>
        public Protocolo(XmlDocument doc, bool portal)
        {
            // Reads the same tags in the same order, with the same parsing and missing-value
            // results, as the single-argument XmlDocument constructor.
            this._infProt = doc.GetElementsByTagName("infProt")[0];
            if (this._infProt != null)
            {
                var infProt = (XmlElement)this._infProt;
                this._ambiente = (eAmbiente)int.Parse(getInfProtText(infProt, "tpAmb"));
                this._versaoAplic = getInfProtText(infProt, "verAplic");
                this._digValue = getInfProtText(infProt, "digVal");
                if (getInfProtText(infProt, "dhRecbto") != "")
                {
                    this._data_autorizada = DateTime.Parse(getInfProtText(infProt, "dhRecbto"));
                }

                if (getInfProtText(infProt, "nProt") != "")
                {
                    this._numero_protocolo = getInfProtText(infProt, "nProt");
                }

                this._status_protocolo = int.Parse(getInfProtText(infProt, "cStat"));
                this._motivo_protocolo = getInfProtText(infProt, "xMotivo");
                this._chave = getInfProtText(infProt, "chNFe");
                this._autorizada = this._status_protocolo == 100 || this._status_protocolo == 150;
            }
        }

        /// <summary>
        /// Sobrecarga para comparar duas instancias da classe Protocolo.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Chave, Motivo_Protocolo, VersaoAplic and DigValue are ignored; e.g. two protocols
            // with nProt "123", cStat 100 and the same receipt time and environment are equal even
            // if their keys differ. Null or any non-Protocolo gives false.
            if (obj is Protocolo)
            {
                Protocolo protocolo = (Protocolo)obj;
                return Numero_Protocolo == protocolo.Numero_Protocolo && Status_Protocolo == protocolo.Status_Protocolo && Data_Autorizada == protocolo.Data_Autorizada && Ambiente == protocolo.Ambiente;
            }
            return false;
        }

        /// <summary>
        /// Retorna o conteúdo de um nó XML.
        /// </summary>
        /// <param name="doc"> XmlDocument </param>
        /// <param name="tagName"> Nome da tag</param>
        public static string getElementText(XmlDocument doc, string tagName)
        {
            // Searches the whole document by tag name and returns the first match's text, or ""
            // when there is none.
            var elementos = doc.GetElementsByTagName(tagName);

            if ((elementos != null) && (elementos.Count > 0))
                return (elementos[0].InnerText);
            return ("");
        }

        /// <summary>
        /// Unlike getElementText, searches only the descendants of infProt, so tags of the same
        /// name elsewhere in the document are not picked up.
        /// </summary>
        private static string getInfProtText(XmlElement infProt, string tagName)
        {
            var elementos = infProt.GetElementsByTagName(tagName);

            if ((elementos != null) && (elementos.Count > 0))
                return (elementos[0].InnerText);
            return ("");
        }
    }
}
