/*
 * Describes the service in a DPS: where it is provided, its national and municipal tax codes,
 * description and NBS code, foreign-trade fields such as currency, support mechanisms and import
 * and export numbers, and optional nested work, event and complementary-information blocks.
 */
namespace NFModeloServicoNacional_lib.DPS;

[Serializable]
public sealed class Servico : BlocoDps
{
    public string CodigoMunicipioPrestacao { get; set; } = string.Empty;
    public string? CodigoPaisPrestacao { get; set; }
    public string CodigoTributacaoNacional { get; set; } = string.Empty;
    public string? CodigoTributacaoMunicipal { get; set; }
    public string Descricao { get; set; } = string.Empty;
    public string? CodigoNBS { get; set; }
    public string? CodigoInternoContribuinte { get; set; }
    public int? ModoPrestacao { get; set; }
    public int? VinculoPrestacao { get; set; }
    public string? TipoMoeda { get; set; }
    public decimal? ValorServicoMoeda { get; set; }
    public string? MecanismoApoioPrestador { get; set; }
    public string? MecanismoApoioTomador { get; set; }
    public int? MovimentoTemporarioBens { get; set; }
    public string? NumeroDI { get; set; }
    public string? NumeroRE { get; set; }
    public bool? EnviarMDIC { get; set; }
    /// <summary>
    /// Holds foreign-trade data as a single string, next to the typed foreign-trade fields above.
    /// </summary>
    public string? ComercioExteriorXml { get; set; }
    public Obra? Obra { get; set; }
    public AtividadeEvento? AtividadeEvento { get; set; }
    public InformacoesComplementares? InformacoesComplementares { get; set; }
}
