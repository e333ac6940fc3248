
/*
 * Mirrors one imported Modelo 62 invoice header as a property bag: customer identification and
 * address, dates, number and series, tax text fields and contract data. It also holds the IDs that
 * link it to a stored invoice and item once they exist. Most members are nullable, so a missing
 * source value stays distinguishable from zero or empty; the non-nullable ones default to 0, false
 * or DateTime.MinValue.
 */
namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    #region importada

    public class NFModelo62_Importada
    {
        #region atributos
        public long? NotaFiscalID { get; set; }
        public long? NFItenID { get; set; } //ID do item da NF
        public Guid? GUID { get; set; }
        /// <summary>
        /// EmpresaID is one of the few non-nullable numbers here, so an import that never sets it
        /// carries 0.
        /// </summary>
        public int EmpresaID { get; set; }
        public long? ID { get; set; }
        public string? IDIntegracao { get; set; }
        public string? IDRequisicao { get; set; }
        public long? IDVSCOMSyncNFe { get; set; }
        public string? RazaoSocial { get; set; }
        public string? Endereco { get; set; }
        public string? Numero { get; set; }
        public string? Complemento { get; set; }
        public string? Bairro { get; set; }
        public string? Cidade { get; set; }
        public string? Estado { get; set; }
        public string? CEP { get; set; }
        public string? CNPJCPF { get; set; }
        public string? IERG { get; set; }
        public string? DiaVencimento { get; set; }
        public string? Modelo { get; set; }
        public string? CFOP { get; set; }
        public string? Telefone { get; set; }
        public string? Email { get; set; }
        public string CodigoConsumidor { get; set; }
        public int? TipoAssinante { get; set; }
        public int? TipoUtilizacao { get; set; }

        public DateTime? DataEmissao { get; set; }
        /// <summary>
        /// Both the typed and the text form of the emission date are kept, and nothing in this
        /// class keeps them in step, so either may be set without the other.
        /// </summary>
        public string? DataEmissaoTexto { get; set; }
        public DateTime? DataPrestacao { get; set; }
        public DateTime? DataPrestacaoFinal { get; set; }
        public DateTime? DataVencimento { get; set; }
        public bool DataPrestacaoInicialFinal { get; set; }
        public int? NumeroNF { get; set; }
        public string Serie { get; set; }
        public string? Observacao { get; set; }
        /// <summary>
        /// This is an int, so a missing municipality code reads as 0 rather than null.
        /// </summary>
        public int CodigoMunicipioFatoGerador { get; set; }
        public string? InfoAdFisco { get; set; }
        public string? InfoAdAnatel { get; set; }
        public string? DiscriminacaoServicosNF21 { get; set; }
        public string Cadastro { get; set; }
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
        //Campos adicionais
        public string MunicipioCodIBGE { get; set; }
        public string TipoCliente { get; set; }
        public string CodOperacao { get; set; }
        public string ContratoNumero { get; set; }
        public DateTime? ContratoDataInicio { get; set; }
        public DateTime? ContratoDataFim { get; set; }
        public string? IEUFDest { get; set; }
        public string? CompetenciaFaturamento { get; set; }
        public string? CodigoBarras { get; set; }
        public int? IndPrePago { get; set; }
        /// <summary>
        /// Sits beside the text DiaVencimento; the two are independent properties.
        /// </summary>
        public DateTime? DataVencimentoCompleta { get; set; }
        public string? TelefoneComercial { get; set; }
        public string? TelefoneCelular { get; set; }

        #endregion
    }
    #endregion
}
