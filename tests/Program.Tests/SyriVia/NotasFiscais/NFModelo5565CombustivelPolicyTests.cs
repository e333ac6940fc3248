/*
 * Checks the fuel group rules of NFModelo5565CombustivelPolicy. One overload normalises a data
 * row's UFConsumo in place, and another returns the normalised state and an error text through out
 * parameters. ShouldSerializeOrigComb decides whether the origin group is written.
 */
using Xunit;
using CombustivelDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel;
using Policy = SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565.NFModelo5565CombustivelPolicy;

namespace Program.Tests.SyriVia.NotasFiscais;

/// <summary>
/// The fuel group rules the fuel DAO checks before each insert/update and 008's serializer before
/// writing comb/origComb.
/// </summary>
public class NFModelo5565CombustivelPolicyTests
{
    [Fact]
    public void Fuel_row_gets_its_consumption_state_normalised_back()
    {
        var row = new CombustivelDados { UFConsumo = " sp ", Indicador_Importacao = 1, Cod_UF_Importador = 35, Percentual_Origem_UF = 100m };

        Assert.True(Policy.TryNormalizeAndValidate(row, out var erro), erro);
        Assert.Equal("SP", row.UFConsumo);
    }

    /// <summary>
    /// Each case breaks one rule, and only a fragment of the message is checked. The cases are a
    /// blank or unknown state, an import flag other than 0 or 1, an invalid origin state code,
    /// import without an origin state, an origin state with zero percentage, and a percentage over
    /// 100.
    /// </summary>
    [Theory]
    [InlineData("", 0, 0, 0, "obrigatória")]
    [InlineData("XX", 0, 0, 0, "inválida")]
    [InlineData("SP", 2, 0, 0, "0 ou 1")]
    [InlineData("SP", 0, 99, 10, "UF de origem")]
    [InlineData("SP", 1, 0, 0, "UF de origem")]
    [InlineData("SP", 0, 35, 0, "percentual")]
    [InlineData("SP", 0, 35, 100.5, "percentual")]
    public void Invalid_fuel_data_is_refused_with_its_reason(string uf, int indImport, int cUFOrig, double pOrig, string reason)
    {
        // Percentages arrive as double because attribute arguments cannot be decimal, hence the
        // cast.
        Assert.False(Policy.TryNormalizeAndValidate(uf, indImport, cUFOrig, (decimal)pOrig, out _, out var erro));
        Assert.Contains(reason, erro);
    }

    [Theory]
    [InlineData("ex", 0, 0, 0, "EX")]
    [InlineData("rj", 0, 33, 12.5, "RJ")]
    public void Valid_fuel_data_passes_with_the_state_in_upper_case(string uf, int indImport, int cUFOrig, double pOrig, string normalised)
    {
        Assert.True(Policy.TryNormalizeAndValidate(uf, indImport, cUFOrig, (decimal)pOrig, out var ufCons, out var erro), erro);
        Assert.Equal(normalised, ufCons);
    }

    [Theory]
    [InlineData(35, 100, true)]
    [InlineData(0, 100, false)]
    [InlineData(35, 0, false)]
    public void Origin_group_is_written_only_with_state_and_percentage(int cUFOrig, double pOrig, bool expected)
    {
        Assert.Equal(expected, Policy.ShouldSerializeOrigComb(cUFOrig, (decimal)pOrig));
    }
}
