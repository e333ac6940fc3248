/*
 * Holds one NACIONAL NFS-e note as a flat set of properties for the V2 layer;
 * INfseWorkflowStore.LoadAsync returns it, and the store's reserve, attempt and completion methods
 * take it back. Most members are init-only, so they are fixed once an object initializer has run.
 * A smaller group has public setters and can be filled in or changed afterwards: the DPS
 * identifier and number, the foreign recipient address, several ISS and PIS/COFINS values, the tax
 * totals and the nested blocks. Collections start empty and have no setters.
 */
namespace NFModeloServicoNacional_lib;

using NFModeloServicoNacional_lib.DPS;
using NFModeloServicoNacional_lib.DPS.IBSCBS;
using System.Xml.Linq;

/// <summary>
/// Complete NACIONAL NFS-e input model for the V2 processing layer.
/// </summary>
public sealed class NfseDocument
{
    public long Id { get; init; }

    public Guid Guid { get; init; }

    public int CompanyId { get; init; }

    /// <summary>
    /// Defaults to "1.01", the same default that NFSeNacional.Versao carries; an object initializer
    /// can replace it.
    /// </summary>
    public string Version { get; init; } = "1.01";

    public int Environment { get; init; }

    /// <summary>
    /// These two flags are internal with setters, so only code in this assembly can read or change
    /// them, unlike the public init-only members.
    /// </summary>
    internal bool TestCompany { get; set; }

    internal bool OwnInvoiceArtifacts { get; set; }

    /// <summary>
    /// External DPS identifier. The claiming application must reserve this with <see cref="Number"/>.
    /// </summary>
    public string? IdDps { get; set; }

    /// <summary>DPS number. The claiming application must reserve this with <see cref="IdDps"/>.</summary>
    public long? Number { get; set; }

    /// <summary>
    /// Defaults to "1" when the initializer gives no series.
    /// </summary>
    public string Series { get; init; } = "1";

    public DateTime Competence { get; init; }

    public DateTimeOffset IssuedAt { get; init; }

    public int IssuerType { get; init; } = 1;

    /// <summary>
    /// Required text fields default to string.Empty instead of null, so an unset value reads as an
    /// empty string, while the nullable strings stay null when not supplied.
    /// </summary>
    public string IssuingCityCode { get; init; } = string.Empty;

    public string IssuerDocument { get; init; } = string.Empty;

    public string? IssuerDocumentType { get; init; }

    public string IssuerMunicipalRegistration { get; init; } = string.Empty;

    public int? SimpleNationalOption { get; init; }

    public string IssuerTaxRegime { get; init; } = string.Empty;

    public int? SimpleNationalTaxRegime { get; init; }

    public string? RecipientDocument { get; init; }

    public string? RecipientDocumentType { get; init; }

    public string? RecipientName { get; init; }

    public string? RecipientMunicipalRegistration { get; init; }

    public string? RecipientPostalCode { get; init; }

    public string? RecipientCityCode { get; init; }

    public string? RecipientStreet { get; init; }

    public string? RecipientNumber { get; init; }

    public string? RecipientComplement { get; init; }

    public string? RecipientDistrict { get; init; }

    public string? RecipientPhone { get; init; }

    public string? RecipientEmail { get; init; }

    /// <summary>
    /// Unlike the init-only recipient fields above, the foreign address fields have public setters
    /// and may be assigned after the document is built.
    /// </summary>
    public string? RecipientCountryCode { get; set; }

    public string? RecipientForeignPostalCode { get; set; }

    public string? RecipientForeignCity { get; set; }

    public string? RecipientForeignState { get; set; }

    public string ServiceCityCode { get; init; } = string.Empty;

    public string? ServiceCountryCode { get; set; }

    public string? MunicipalTaxCode { get; init; }

    public string NationalTaxCode { get; init; } = string.Empty;

    public string? NbsCode { get; init; }

    public string? ServiceInternalCode { get; set; }

    public string ServiceDescription { get; init; } = string.Empty;

    public int? ServiceMode { get; set; }

    public int? ServiceLink { get; set; }

    /// <summary>
    /// As a non-nullable decimal, ServiceValue reads 0 when not set. The nullable amounts and rates
    /// below stay null instead, which keeps "not given" apart from an explicit zero.
    /// </summary>
    public decimal ServiceValue { get; init; }

    public decimal? ReceivedValue { get; set; }

    public decimal? UnconditionalDiscount { get; set; }

    public decimal? ConditionalDiscount { get; set; }

    /// <summary>
    /// Defaults to the string "1" when the initializer gives no value.
    /// </summary>
    public string IssTaxation { get; init; } = "1";

    public string? IssResultCountry { get; set; }

    public int? IssImmunityType { get; set; }

    public int? IssSuspensionType { get; set; }

    public string? IssProcessNumber { get; set; }

    public string? IssBenefitNumber { get; set; }

    public decimal? IssRate { get; init; }

    public int? IssRetentionType { get; init; }

    public string? PisCofinsCst { get; set; }

    public int? PisCofinsRetentionType { get; set; }

    public decimal? PisCofinsBase { get; set; }

    public decimal? PisRate { get; set; }

    public decimal? CofinsRate { get; set; }

    public decimal? PisValue { get; set; }

    public decimal? CofinsValue { get; set; }

    public decimal? IrRetention { get; set; }

    public decimal? CsllRetention { get; set; }

    public decimal? CpRetention { get; set; }

    public int? TotalTaxesIndicator { get; set; }

    public decimal? FederalTaxesTotal { get; set; }

    public decimal? StateTaxesTotal { get; set; }

    public decimal? MunicipalTaxesTotal { get; set; }

    public decimal? FederalTaxesPercentage { get; set; }

    public decimal? StateTaxesPercentage { get; set; }

    public decimal? MunicipalTaxesPercentage { get; set; }

    public decimal? SimpleNationalTotalTaxPercentage { get; init; }

    public Obra? Work { get; set; }

    public AtividadeEvento? ActivityEvent { get; set; }

    public InformacoesComplementares? ComplementaryInformation { get; set; }

    /// <summary>
    /// Get-only and created empty, so on a new instance this list is not null; callers append
    /// documents instead of assigning a new list, and the same holds for ReimbursementDocuments.
    /// </summary>
    public List<DocumentoDeducaoReducao> DeductionDocuments { get; } = [];

    public DeducaoReducao? DeductionReduction { get; set; }

    public List<DocumentoReembolso> ReimbursementDocuments { get; } = [];

    public IBSCBS? IbsCbs { get; set; }

    /// <summary>
    /// The cancellation reason fields are init-only, so they must be supplied when the document is
    /// built and cannot be changed later.
    /// </summary>
    public string? CancellationReasonCode { get; init; }

    public string? CancellationReason { get; init; }

    /// <summary>Known when recovering or synchronizing an already existing NFS-e.</summary>
    public string? AuthorizedKey { get; init; }

    public long? AuthorizedNumber { get; init; }

    /// <summary>DPS data not covered by the current Note model, preserved at XML root level.</summary>
    public Dictionary<string, XElement> OptionalBlocks { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Repeated optional blocks not covered by the model's fields.</summary>
    public Dictionary<string, IReadOnlyList<XElement>> RepeatedBlocks { get; } =
        new(StringComparer.OrdinalIgnoreCase);
}
