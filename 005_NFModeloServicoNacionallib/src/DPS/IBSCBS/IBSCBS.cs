/*
 * Collects the IBS and CBS data of a DPS: the note's purpose and operation indicators, an optional
 * recipient and property, tax situation and classification codes with their regular-taxation
 * counterparts, deferral percentages, one shared calculation base with a rate and value each for
 * state IBS, municipal IBS and CBS, and lists of referenced notes and reimbursement documents.
 */
namespace NFModeloServicoNacional_lib.DPS.IBSCBS;

[Serializable]
public sealed class IBSCBS : BlocoDps
{
    public int FinalidadeNFSe { get; set; }
    public string CodigoIndicadorOperacao { get; set; } = string.Empty;
    public int? IndicadorFinal { get; set; }
    public int? TipoOperacao { get; set; }
    public int? TipoEnteGovernamental { get; set; }
    public int IndicadorDestinatario { get; set; }
    public Destinatario? Destinatario { get; set; }
    public Imovel? Imovel { get; set; }
    public string? CST { get; set; }
    public string? CodigoClassificacaoTributaria { get; set; }
    public string? CodigoCreditoPresumido { get; set; }
    public string? CSTTributacaoRegular { get; set; }
    public string? CodigoClassificacaoTributariaRegular { get; set; }
    public decimal? PercentualDiferimentoIBSUF { get; set; }
    public decimal? PercentualDiferimentoIBSMunicipio { get; set; }
    public decimal? PercentualDiferimentoCBS { get; set; }
    public decimal? BaseCalculo { get; set; }
    public decimal? AliquotaIBSUF { get; set; }
    public decimal? ValorIBSUF { get; set; }
    public decimal? AliquotaIBSMunicipio { get; set; }
    public decimal? ValorIBSMunicipio { get; set; }
    public decimal? AliquotaCBS { get; set; }
    public decimal? ValorCBS { get; set; }
    /// <summary>
    /// Both lists start empty, so callers can add or iterate without null checks.
    /// </summary>
    public List<ReferenciaNFSe> ReferenciasNFSe { get; set; } = [];
    public List<DocumentoReembolso> DocumentosReembolso { get; set; } = [];
}
