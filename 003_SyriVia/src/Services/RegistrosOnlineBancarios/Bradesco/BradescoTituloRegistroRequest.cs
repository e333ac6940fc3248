namespace SyriVia.Services.RegistrosOnlineBancarios.Bradesco
{
    /// <summary>
    /// The slip registration payload of Bradesco's online registration, serialized as JSON with these
    /// names. Every field is text as the bank takes it: digits padded by the provider, dates dd.MM.yyyy,
    /// amounts in cents. The optional discount, fine and interest fields stay null when not used.
    /// </summary>
    public sealed class BradescoTituloRegistroRequest
    {
        public string nuCPFCNPJ { get; set; }
        public string filialCPFCNPJ { get; set; }
        public string ctrlCPFCNPJ { get; set; }
        public string cdTipoAcesso { get; set; }
        public string idProduto { get; set; }
        public string nuNegociacao { get; set; }
        public string cdBanco { get; set; }
        public string tpRegistro { get; set; }
        public string nuTitulo { get; set; }
        public string nuCliente { get; set; }
        public string dtEmissaoTitulo { get; set; }
        public string dtVencimentoTitulo { get; set; }
        public string tpVencimento { get; set; }
        public string vlNominalTitulo { get; set; }
        public string cdEspecieTitulo { get; set; }
        public string nomePagador { get; set; }
        public string logradouroPagador { get; set; }
        public string nuLogradouroPagador { get; set; }
        public string cepPagador { get; set; }
        public string complementoCepPagador { get; set; }
        public string bairroPagador { get; set; }
        public string municipioPagador { get; set; }
        public string ufPagador { get; set; }
        public string cdIndCpfcnpjPagador { get; set; }
        public string nuCpfcnpjPagador { get; set; }
        public string vlDesconto1 { get; set; }
        public string dataLimiteDesconto1 { get; set; }
        public string qtdeDiasMulta { get; set; }
        public string percentualMulta { get; set; }
        public string vlMulta { get; set; }
        public string qtdeDiasJuros { get; set; }
        public string percentualJuros { get; set; }
        public string vlJuros { get; set; }
    }
}
