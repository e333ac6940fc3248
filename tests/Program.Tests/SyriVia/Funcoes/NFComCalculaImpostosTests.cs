/*
 * Exercises CalculaImpostos through two constructors. One takes unit price, quantity, discount,
 * rates and CST codes positionally. The other takes ICMS category rows per UF, a NATOP code and
 * named options. All results are read from properties after construction, so the constructor does
 * the whole calculation. It also validates its input: CST 51 with a blank benefit code throws
 * ArgumentException.
 */
using System;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62;
using Xunit;

namespace Program.Tests.SyriVia.Funcoes;

/// <summary>The NFCom item tax calculation Inserir_NFModelo62 runs for every service line.</summary>
public class NFComCalculaImpostosTests
{
    /// <summary>
    /// Under CST 20 the 20% reduction applies: the base is 90 × 0.8 = 72, the ICMS is 72 × 18% =
    /// 12.96, and the reduction is 90 − 72 = 18.
    /// </summary>
    [Theory]
    // qtd 2 x 50 - 10 discount = 90; the category's 20% reduction is dropped under CST 00
    [InlineData("00", 90, 16.20, 0)]
    [InlineData("20", 72, 12.96, 18)]
    [InlineData("40", 0, 0, null)] // exempt: no ICMS
    public void ICMS_by_CST(string cst, decimal baseEsperada, decimal icmsEsperado, int? reducaoEsperada)
    {
        // The PIS of 1.485 is 90 × 1.65%, so PIS is taken on the same net total of 90.
        var calc = new CalculaImpostos(50m, 2m, 10m, 0m, 18m, 0m, 1.65m, 7.6m, 20m, 0m, 0m, 0m, 0m, cst, "01", "07");
        Assert.Equal(90m, calc.ValorTotal);
        Assert.Equal(baseEsperada, Math.Round(calc.BaseCalculoICMS, 2));
        Assert.Equal(icmsEsperado, Math.Round(calc.ValorICMS, 2));
        if (reducaoEsperada.HasValue) Assert.Equal(reducaoEsperada.Value, Math.Round(calc.ReducaoBaseCalculo, 2));   // the amount left out of the base
        Assert.Equal(1.485m, calc.ValorPIS);                 // CST 01 keeps the rate
        Assert.Equal(0m, calc.ValorCOFINS);                  // CST 07 (exempt) zeroes it
    }

    [Fact]
    public void PIS_COFINS_base_without_ICMS_when_configured()
    {
        var categoria = new CategoriaICMSModelo62_UFs { UF = "SP", Aliquota = 18m };
        // Here ICMS comes from the category's 18% rate: 100 × 18% = 18. With
        // emitirBasePISCOFINSSemICMS the PIS/COFINS base becomes 100 − 18 = 82, and COFINS is 82 ×
        // 7.6% = 6.232.
        var calc = new CalculaImpostos(100m, 1m, 0m, 0m, 1.65m, 7.6m, 0m, 0m, 0m, "00", "01", "01", "", 0m,
            categoria, categoria, "0100101", emitirBasePISCOFINSSemICMS: true);
        Assert.Equal(18m, calc.ValorICMS);
        Assert.Equal(82m, calc.BaseCalculoPIS);
        Assert.Equal(6.232m, calc.ValorCOFINS);
        Assert.Null(calc.IBSCBS);   // no service/NATOP: no IBS/CBS group
    }

    [Fact]
    public void Deferral_CST_51_grosses_up_the_base_and_defers_the_share()
    {
        // BasePorDentro grosses the base up by the rate: 100 / (1 − 0.18) = 121.95. The operation
        // ICMS is 121.95 × 18% = 21.95. Half of it, 10.975, is deferred as 10.98, leaving 21.95 −
        // 10.98 = 10.97 due.
        var categoria = new CategoriaICMSModelo62_UFs
        {
            UF = "PR", Aliquota = 18m, DefinirDiferimento = true, PercentualDiferimento = 50m,
            FormacaoBaseDiferimento = NFModelo62DiferimentoPolicy.BasePorDentro
        };
        // "PR830001" is the benefit code the deferral case requires. The failing construction
        // below differs only by passing a blank code.
        var calc = new CalculaImpostos(100m, 1m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, "51", "01", "01", "PR830001", 0m,
            categoria, null, "0100101");

        Assert.True(calc.EhDiferimento);
        Assert.Equal(121.95m, calc.BaseCalculoICMS);   // 100 / 0.82
        Assert.Equal(21.95m, calc.ValorICMSOperacao);
        Assert.Equal(10.98m, calc.ValorICMSDiferido);
        Assert.Equal(10.97m, calc.ValorICMS);
        Assert.Equal(0m, calc.ValorICMSDestacado);

        // CST 51 needs the benefit code on the NATOP.
        Assert.Throws<ArgumentException>(() => new CalculaImpostos(100m, 1m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, "51", "01", "01", "", 0m,
            categoria, null, "0100101"));
    }
}
