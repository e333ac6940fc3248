/*
 * Holds one NFCom being processed: a numeric NotaFiscalID, the NF.InfoNFCom content, an
 * X509Certificate2 and a StringBuilder that collects error text. Two instances are equal when
 * their Identificacao Numero and Serie match. The hash comes from the same pair, so equal
 * instances land in the same hash bucket of a dictionary or set.
 */
using NFModelo62_lib.NF;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace NFModelo62_lib
{
    public class NFCom
    {
        private long _notaFiscalID;
        private NF.InfoNFCom _infoNfcom;
        private X509Certificate2 _certificate;
        private StringBuilder logErros = new StringBuilder();

        public long NotaFiscalID
        {
            get { return _notaFiscalID; }
            set { _notaFiscalID = value; }
        }


        /// <summary>
        /// There is no setter, so callers append to this same StringBuilder instance instead of
        /// replacing it.
        /// </summary>
        public StringBuilder LogErros
        {
            get { return logErros; }
        }


        public NF.InfoNFCom InfoNfcom
        {
            get { return _infoNfcom; }
            set { _infoNfcom = value; }
        }

        public X509Certificate2 Certificate
        {
            get { return _certificate; }
            set { _certificate = value; }
        }

        public override bool Equals(object obj)
        {
            return obj is NFCom && InfoNfcom.Identificacao.Numero == (obj as NFCom).InfoNfcom.Identificacao.Numero
                && InfoNfcom.Identificacao.Serie == (obj as NFCom).InfoNfcom.Identificacao.Serie;

        }

        public override int GetHashCode()
        {
            // The hash is built from number and series, matching Equals.
            object numero = InfoNfcom.Identificacao.Numero;
            object serie = InfoNfcom.Identificacao.Serie;
            unchecked
            {
                // With hashes 5 and 1 the result is 5*31+1 = 156; unchecked keeps large products
                // wrapping instead of throwing.
                return (numero == null ? 0 : numero.GetHashCode()) * 31 + (serie == null ? 0 : serie.GetHashCode());
            }
        }
    }



}
