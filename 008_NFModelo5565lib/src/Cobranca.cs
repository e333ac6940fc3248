/*
 * Holds billing data: an invoice number, gross, discount and net amounts, and a list of Duplicata.
 * insertXmlElements writes that data into an XmlDocument as a "cobr" element wrapping a "fat"
 * element. Amounts are formatted with dec2str and each value goes through Utils.insertIfNotEmpty,
 * in the order nFat, vOrig, vDesc, vLiq. The finished "cobr" element is then handed to
 * Utils.appendChild together with the target node, which may be null.
 */
using SyriVia;
using System;
using System.Collections.Generic;
using System.Xml;

namespace NFModelo5565_lib
{
    /// <summary>
    /// Cobrança
    /// </summary>
    [Serializable()]

    public class Cobranca
    {
        #region "Propriedades"
        private String _numero;
        private decimal _valor_bruto;
        private decimal _desconto;
        private decimal _valor_liquido;
        /// <summary>
        /// May stay null. insertXmlElements checks for null and for an empty list before touching
        /// it.
        /// </summary>
        private List<Duplicata> _duplicatas;

        public String Numero
        {
            get
            {
                return _numero;
            }
            set
            {
                _numero = value;
            }
        }

        public Decimal Valor_Bruto
        {
            get
            {
                return _valor_bruto;
            }
            set
            {
                _valor_bruto = value;
            }
        }

        public decimal Desconto
        {
            get
            {
                return _desconto;
            }
            set
            {
                _desconto = value;
            }
        }

        /// <summary>
        /// Stored independently of Valor_Bruto and Desconto; nothing here derives it, so the caller
        /// must set a consistent net value.
        /// </summary>
        public decimal Valor_Liquido
        {
            get
            {
                return _valor_liquido;
            }
            set
            {
                _valor_liquido = value;
            }
        }

        public List<Duplicata> Duplicatas
        {
            get
            {
                return _duplicatas;
            }
            set
            {
                _duplicatas = value;
            }
        }

        /// <summary>
        /// xml
        /// </summary>
        public void insertXmlElements(XmlDocument doc)
        {
            // Passes a null target node; what Utils.appendChild does with null is decided there.
            insertXmlElements(doc, null);
        }

        /// <summary>
        /// xml
        /// </summary>
        public void insertXmlElements(XmlDocument doc, XmlNode node)
        {
            // "fat" is attached to "cobr" before its children are filled, and "cobr" is handed
            // over only at the end, so the caller's tree receives the element fully built.
            XmlElement nodeCobr = doc.CreateElement("cobr");
            XmlElement nodeFat = doc.CreateElement("fat");
            nodeCobr.AppendChild(nodeFat);
            Utils.insertIfNotEmpty(doc, nodeFat, "nFat", _numero);
            Utils.insertIfNotEmpty(doc, nodeFat, "vOrig", this._valor_bruto.dec2str());
            Utils.insertIfNotEmpty(doc, nodeFat, "vDesc", this._desconto.dec2str());
            Utils.insertIfNotEmpty(doc, nodeFat, "vLiq", this._valor_liquido.dec2str());
            if (_duplicatas != null && _duplicatas.Count > 0)
            {
                foreach (Duplicata duprep in this._duplicatas)
                {
                }
            }
            Utils.appendChild(doc, node, nodeCobr);
        }
        #endregion
    }

}
