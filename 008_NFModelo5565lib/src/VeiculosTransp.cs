/*
 * Holds the plate, UF and RNTC fields shared by VeiculoTransp and Reboque, neither of which adds
 * members. The fields are protected so subclasses can use them directly, and insertElements writes
 * them as child elements of a given node.
 */
namespace NFModelo5565_lib
{
    [System.SerializableAttribute()]
    public abstract class VeiculosTransp
    {
        protected string _placa;
        protected string _uf;
        protected string _rntc;

        /// <summary>
        /// Placa do veículo
        /// </summary>
        public string Placa
        {
            get { return _placa; }
            set { _placa = value; }
        }

        /// <summary>
        /// UF do veículo
        /// </summary>
        public string UF
        {
            get { return _uf; }
            set { _uf = value; }
        }

        /// <summary>
        /// RNTC do veículo
        /// </summary>
        public string RNTC
        {
            get { return _rntc; }
            set { _rntc = value; }
        }

        /// <summary>
        /// Writes placa, UF and RNTC in that order; each is trimmed and skipped when null or empty.
        /// </summary>
        protected void insertElements(System.Xml.XmlDocument doc, System.Xml.XmlNode node)
        {
            Utils.insertIfNotEmpty(doc, node, "placa", _placa);
            Utils.insertIfNotEmpty(doc, node, "UF", _uf);
            Utils.insertIfNotEmpty(doc, node, "RNTC", _rntc);
        }
    }
}
