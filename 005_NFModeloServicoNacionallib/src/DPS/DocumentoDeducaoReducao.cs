/*
 * Describes one document behind a deduction or reduction: its position, references to other notes
 * by key or by municipal number and code, the document's type, number and dates, the supplier's
 * identity, and the document's total beside the amount deducted.
 */
namespace NFModeloServicoNacional_lib.DPS;

[Serializable]
public sealed class DocumentoDeducaoReducao : BlocoDps
{
    public int Ordem { get; set; }
    public string? ChaveNFSe { get; set; }
    public string? ChaveNFe { get; set; }
    public string? CodigoMunicipioNFSe { get; set; }
    public long? NumeroNFSeMunicipal { get; set; }
    public string? CodigoVerificacaoNFSe { get; set; }
    public long? NumeroNFS { get; set; }
    public string? ModeloNFS { get; set; }
    public string? SerieNFS { get; set; }
    /// <summary>
    /// Defaults to an empty string, unlike the nullable optional fields around it.
    /// </summary>
    public string TipoDocumento { get; set; } = string.Empty;
    public string? NumeroDocumento { get; set; }
    public int TipoDeducaoReducao { get; set; }
    public string? DescricaoOutraDeducao { get; set; }
    public DateTime DataEmissao { get; set; }
    public DateTime? DataCompetencia { get; set; }
    public string? TipoDocumentoFornecedor { get; set; }
    public string? DocumentoFornecedor { get; set; }
    public string? RazaoSocialFornecedor { get; set; }
    public decimal ValorDocumento { get; set; }
    public decimal ValorDeducao { get; set; }
}
