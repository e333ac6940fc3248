namespace NFModelo5565_lib
{
    /// <summary>
    /// A note as the web system hands it over for sending, cancelling, correcting or voiding, with
    /// its latest send attempt.
    /// </summary>
    [Serializable]
    public class NFeCache
    {
        public long NotaFiscalID;
        public int EmpresaID;
        public int TipoAmbiente;
        public string EmitenteCNPJ;
        public string EmitenteUF;
        public int EmitenteCodMunicipio;
        public int Serie;
        public int Numero;
        /// <summary>Last number of a voided range; Numero is the first.</summary>
        public int NumeroFinal;
        public int Modelo;
        public string Chave;
        public string Motivo;
        public string NumeroProtocolo;
        /// <summary>IDInutilizacao and IDCartaCorrecao are 0 when there is no such record.</summary>
        public long IDInutilizacao;
        public long IDCartaCorrecao;
        public int SequenciaEvento;
        /// <summary>
        /// The TentativaEnvio fields describe the last transmission attempt (key, digest, stored
        /// XML and status).
        /// </summary>
        public long TentativaEnvioID;
        public string TentativaEnvioChave;
        public string TentativaEnvioDigestValue;
        public string TentativaEnvioArquivoXml;
        public string TentativaEnvioCaminhoXmlRelativo;
        public DateTime TentativaEnvioDataCriacao;
        public string TentativaEnvioStatus;
    }
}
