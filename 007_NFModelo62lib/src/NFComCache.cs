/*
 * Carries a flat snapshot of one NFCom as public fields: identifiers, issuer data, certificate
 * selection, key, reason and protocol values, and the fields prefixed TentativaEnvio. It has no
 * behavior, and the Serializable attribute lets serializers that honor that marker write it.
 */
using SyriVia.Classes.Funcoes.Certificados;
namespace NFModelo62_lib
{
    [Serializable]
    public class NFComCache
    {
        public long NotaFiscalID;
        public int EmpresaID;
        public int TipoAmbiente;
        public string Emitente;
        public string EmitenteCNPJ;
        public string EmitenteUF;
        public int EmitenteCodMunicipio;
        public int Serie;
        public int NumeroNF;

        /// <summary>
        /// Kept alongside the plain Certificado string; no code here links the two fields.
        /// </summary>
        public CertificateSelectionContext CertificateSelection;

        public string Certificado;

        public string CertificadoVencimento;
        public string Chave;
        public string Motivo;
        public string NumeroProtocolo;
        public int NumeroFinal;
        public int Modelo;
        public int CadastroID;
        public long TentativaEnvioID;
        public string TentativaEnvioChave;
        public string TentativaEnvioDigestValue;
        public string TentativaEnvioArquivoXml;
        public string TentativaEnvioCaminhoXmlRelativo;
        public DateTime TentativaEnvioDataCriacao;
        public string TentativaEnvioStatus;

    }
}
