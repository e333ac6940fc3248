using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace NFModelo5565_lib
{
    /// <summary>
    /// An NF-e or NFC-e to be sent: its data, the note's id in the web system, the signing
    /// certificate and the validation errors gathered on the way.
    /// </summary>
    public class NFe
    {
        private long _notaFiscalID;
        private NF.InfoNFe _infoNfe;
        private X509Certificate2 _certificate;
        private StringBuilder logErros = new StringBuilder();

        public long NotaFiscalID
        {
            get { return _notaFiscalID; }
            set { _notaFiscalID = value; }
        }

        public StringBuilder LogErros
        {
            get { return logErros; }
        }

        public NF.InfoNFe InfoNfe
        {
            get { return _infoNfe; }
            set { _infoNfe = value; }
        }

        public X509Certificate2 Certificate
        {
            get { return _certificate; }
            set { _certificate = value; }
        }
    }
}
