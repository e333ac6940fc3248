/*
 * Holds the amounts and taxes of a DPS: service value, received value and discounts, ISSQN
 * taxation with its immunity, suspension and retention details, PIS/COFINS base, rates and values,
 * federal withholdings, approximate tax totals as values or percentages, and an optional deduction
 * block.
 */
namespace NFModeloServicoNacional_lib.DPS;

[Serializable]
public sealed class Valores : BlocoDps
{
    public decimal? ValorRecebido { get; set; }
    /// <summary>
    /// The only non-nullable amount here; every other decimal in this class may be null.
    /// </summary>
    public decimal ValorServico { get; set; }
    public decimal? DescontoIncondicionado { get; set; }
    public decimal? DescontoCondicionado { get; set; }
    public string? PaisResultado { get; set; }
    public string? MunicipioIncidencia { get; set; }
    /// <summary>
    /// Defaults to 1, so a new Valores carries that ISSQN taxation code unless it is changed.
    /// </summary>
    public int TributacaoISSQN { get; set; } = 1;
    public int? TipoImunidade { get; set; }
    public int? SuspensaoExigibilidade { get; set; }
    public string? NumeroProcesso { get; set; }
    public string? BeneficioMunicipal { get; set; }
    public decimal? AliquotaISSQN { get; set; }
    public int? TipoRetencaoISSQN { get; set; }
    public string? CSTPISCOFINS { get; set; }
    public int? TipoRetencaoPISCOFINS { get; set; }
    public decimal? BasePISCOFINS { get; set; }
    public decimal? AliquotaPIS { get; set; }
    public decimal? AliquotaCOFINS { get; set; }
    public decimal? ValorPIS { get; set; }
    public decimal? ValorCOFINS { get; set; }
    public decimal? RetencaoIR { get; set; }
    public decimal? RetencaoCSLL { get; set; }
    public decimal? RetencaoCP { get; set; }
    public int? IndicadorTotalTributos { get; set; }
    public decimal? TotalTributosFederais { get; set; }
    public decimal? TotalTributosEstaduais { get; set; }
    public decimal? TotalTributosMunicipais { get; set; }
    public decimal? PercentualTotalTributosFederais { get; set; }
    public decimal? PercentualTotalTributosEstaduais { get; set; }
    public decimal? PercentualTotalTributosMunicipais { get; set; }
    public decimal? PercentualTotalTributosSimplesNacional { get; set; }
    public DeducaoReducao? DeducaoReducao { get; set; }
}
