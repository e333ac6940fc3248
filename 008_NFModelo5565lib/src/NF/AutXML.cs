/*
 * Pairs a document string with a type string. Both start null and are stored without any check
 * between them.
 */
namespace NFModelo5565_lib.NF
{
    [System.Serializable()]
    public class AutXML
    {
        string _documento;
        string _tipo;

        public string Documento
        {
            get { return _documento; }
            set { _documento = value; }
        }
        public string Tipo
        {
            get { return _tipo; }
            set { _tipo = value; }
        }
    }
}
