/*
 * Describes one document behind a reimbursement, pass-through or refund in the IBS/CBS block: its
 * position, an optional document key with its type, municipal code, document type and number,
 * dates, the supplier's identity, and amounts.
 */
namespace NFModeloServicoNacional_lib.DPS.IBSCBS;

[Serializable]
public sealed class DocumentoReembolso : BlocoDps
{
    public int Ordem { get; set; }
    public int? TipoChaveDFe { get; set; }
    public string? DescricaoTipoChaveDFe { get; set; }
    public string? ChaveDocumento { get; set; }
    public string? CodigoMunicipioDocumento { get; set; }
    public string TipoDocumento { get; set; } = string.Empty;
    public string? NumeroDocumento { get; set; }
    public string? DescricaoDocumento { get; set; }
    public DateTime DataEmissao { get; set; }
    public DateTime DataCompetencia { get; set; }
    public int TipoReembolsoRepasseRessarcimento { get; set; }
    public string? DescricaoTipoReembolso { get; set; }
    public string? TipoDocumentoFornecedor { get; set; }
    public string? DocumentoFornecedor { get; set; }
    public string? RazaoSocialFornecedor { get; set; }
    /// <summary>
    /// The document's own total may be null, while the reimbursed amount below is non-nullable and
    /// so starts at zero.
    /// </summary>
    public decimal? ValorDocumento { get; set; }
    public decimal ValorReembolso { get; set; }
}
