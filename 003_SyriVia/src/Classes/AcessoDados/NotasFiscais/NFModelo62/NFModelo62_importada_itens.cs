
/*
 * Holds one imported Modelo 62 invoice line with its tax breakdown: ICMS, PIS/PASEP, COFINS, FCP,
 * interstate ICMS sharing, FUST/FUNTTEL and the IBS/CBS group. It links to its header through
 * NotaFiscalID or the string IDVSCOMSyncNFe62, and to a stored item through NFItenID. The class
 * only carries values; no amount is derived from a rate and a base here.
 */
namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    #region importada_itens

    public class NFModelo62_Importada_Itens
    {
        #region atributos
        public long? NFItenID { get; set; } //ID do item da NF
        public Guid GUID { get; set; }
        public long? NotaFiscalID { get; set; }
        public long? ID { get; set; }
        public string? IDIntegracaoNota { get; set; }
        public string? IDIntegracaoItem { get; set; }
        /// <summary>
        /// Stored as text although the header's ID is a long?, so matching an item to its header
        /// needs a conversion.
        /// </summary>
        public string? IDVSCOMSyncNFe62 { get; set; }	//ID da tabela NFModelo62_Importada
        public string? Descricao { get; set; }
        /// <summary>
        /// Plain decimals default to 0, so for these fields an absent value cannot be told apart
        /// from a real zero.
        /// </summary>
        public decimal ValorUnit { get; set; }
        public decimal BaseCalculo { get; set; }
        public decimal ICMS { get; set; }
        public decimal ReducaoBC { get; set; }
        public string? Unidade { get; set; }
        public decimal QtdeContratada { get; set; }
        public decimal QtdeFornecida { get; set; }
        public decimal AliquotaICMS { get; set; }
        public string? CodigoClassificacao62 { get; set; }
        public decimal ServIsento { get; set; }
        public decimal OutrosValores { get; set; }
        public decimal Desconto { get; set; }
        public decimal DescontoIncondicional { get; set; }
        public decimal ValorAproxTribFederais { get; set; }
        public decimal ValorAproxTribEstaduais { get; set; }
        public decimal ValorAproxTribMunicipais { get; set; }
        public decimal AliqValorAproxTribFederais { get; set; }
        public decimal AliqValorAproxTribEstaduais { get; set; }
        public decimal AliqValorAproxTribMunicipais { get; set; }
        public int CadastroID { get; set; }
        public string? NumeroContrato { get; set; }
        public decimal QuantidadeFaturada { get; set; }
        public decimal TarifaAplicada { get; set; }
        public decimal AliquotaPISPASEP { get; set; }
        public decimal PISPASEP { get; set; }
        public decimal BaseCalculoPISPASEP { get; set; }
        public decimal AliquotaCOFINS { get; set; }
        public decimal COFINS { get; set; }
        public decimal BaseCalculoCOFINS { get; set; }
        public string IndicadorDescontoJudicial { get; set; }
        public string? TipoIsencao { get; set; }
        public string? CST { get; set; }
        public string? CSTPISPASEP { get; set; }
        public string? CSTCOFINS { get; set; }
        //Novos Campos
        public decimal BaseCalculoFCP { get; set; }
        public decimal AliquotaFCP { get; set; }
        public decimal FCP { get; set; }
        public decimal AliquotaICMSDestino { get; set; }
        public decimal AliquotaFCPDestino { get; set; }
        /// <summary>
        /// TemPartilhaICMS sits with the destination rates and bases below. The destination ICMS,
        /// emitter ICMS and destination FCP values are nullable, so they can stay unset.
        /// </summary>
        public bool TemPartilhaICMS { get; set; }
        public decimal BaseCalculoDestino { get; set; }
        public decimal? ValorICMSDestino { get; set; }
        public decimal? ValorICMSEmitente { get; set; }
        public decimal? ValorFCPDestino { get; set; }

        /// <summary>
        /// PossuiFUSTFUNTTEL is stored separately from the six FUST and FUNTTEL amounts. Nothing
        /// here ties them together, so the amounts default to 0 whatever the flag says.
        /// </summary>
        public bool PossuiFUSTFUNTTEL { get; set; }
        public decimal BaseCalculoFUST { get; set; }
        public decimal AliquotaFUST { get; set; }
        public decimal FUST { get; set; }
        public decimal BaseCalculoFUNTTEL { get; set; }
        public decimal AliquotaFUNTTEL { get; set; }
        public decimal FUNTTEL { get; set; }
        public bool ServicoComICMS { get; set; }

        //Novos Campos para Reforma Tributaria
        public string? CSTIBSCBS { get; set; }
        public string? ClassTribIBSCBS { get; set; }
        /// <summary>
        /// The CBS and IBS rates and the split IBS values are nullable. The IBS/CBS base and the
        /// total ValorIBS are plain decimals that read 0 when unset.
        /// </summary>
        public decimal? AliqCBS { get; set; }
        public decimal? AliqIBSUF { get; set; }
        public decimal? AliqIBSMun { get; set; }
        public decimal BaseCalculoIBSCBS { get; set; }
        public decimal ValorIBS { get; set; }
        public decimal? ValorIBSUF { get; set; }
        public decimal? ValorIBSMun { get; set; }
        public decimal? ValorCBS { get; set; }

        #endregion
    }

    #endregion
}
