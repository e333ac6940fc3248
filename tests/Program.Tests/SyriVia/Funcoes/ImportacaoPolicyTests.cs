/*
 * Exercises the import rules as pure static calls: document classification and validation,
 * per-document addition rules, item values and totals, header checks that report the first
 * failure, and the homologation IBS/CBS calculation. The Item helper supplies every number the tax
 * asserts are traced from: a value of 1000 with ICMS 18%, IPI 5%, PIS 1.65%, COFINS 7.6% and II
 * 10%.
 */
using System;
using System.Collections.Generic;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565;
using Xunit;

namespace Program.Tests.SyriVia.Funcoes;

/// <summary>The NF-e import rules the insert and 008's serializer rest on.</summary>
public class ImportacaoPolicyTests
{
    [Theory]
    [InlineData("26BR0000000000-1", true, "")]
    [InlineData("26br 0000.000.000/1", true, "")]     // the mask and case do not matter
    [InlineData("1234567890", false, "")]              // a DI passes on length alone
    [InlineData("26BR123", false, "DUImp inválida")]   // a BR document must be a whole DUImp
    [InlineData("1234567890123456", false, "até 15 caracteres")]
    [InlineData("", false, "até 15 caracteres")]
    public void Import_document(string documento, bool duimp, string erro)
    {
        // ValidarDocumento returns an empty string on success and a message otherwise, so both
        // outcomes are checked on the same input.
        Assert.Equal(duimp, NFModelo5565ImportacaoPolicy.EhDuimp(documento));
        var mensagem = NFModelo5565ImportacaoPolicy.ValidarDocumento(documento);
        if (erro.Length == 0) Assert.Equal(string.Empty, mensagem);
        else Assert.Contains(erro, mensagem);
    }

    [Theory]
    [InlineData("1234567890", "1", true)]
    [InlineData("1234567890", "999", true)]
    [InlineData("1234567890", "010", false)]
    [InlineData("1234567890", "", false)]
    [InlineData("26BR00000000001", "", true)]    // in a DUImp the addition stays blank
    [InlineData("26BR00000000001", "1", false)]
    public void Addition_per_document(string documento, string adicao, bool valida)
    {
        // The rule flips with the document kind: a non-DUImp document needs a filled addition, and
        // a DUImp needs it blank.
        Assert.Equal(valida, NFModelo5565ImportacaoPolicy.AdicaoValida(documento, adicao));
    }

    private static NFModelo5565_Itens Item() => new NFModelo5565_Itens
    {
        Quantidade = 1, ValorUnit = 1000m, BaseIcms = 1000m, AliqIcms = 18m, BaseIPI = 1000m, AliqIpi = 5m,
        BaseCalculoPis = 1000m, AliquotaPis = 1.65m, BaseCalculoCofins = 1000m, AliquotaCofins = 7.6m,
        BaseCalculoII = 1000m, AliquotaII = 10m,
        Itens_ICMS = new NFModelo5565_Itens_ICMS(), Itens_IPI = new NFModelo5565_itens_IPI()
    };

    [Fact]
    public void Item_values_and_totals()
    {
        // A null sits between two items, and the totals equal twice one item, so null entries are
        // skipped.
        var itens = new List<NFModelo5565_Itens> { Item(), null!, Item() };
        var totais = NFModelo5565ImportacaoPolicy.CalcularTotais(itens, ipiSujeito: false, finalidade: 1);
        Assert.Equal(2000m, totais.TotalProdutos);
        // Worked: ICMS 18% of 1000 is 180 each, 360 for two; IPI 5% is 50 each, 100; PIS 1.65% is
        // 16.50 each, 33; COFINS 7.6% is 76 each, 152; II 10% is 100 each, 200.
        Assert.Equal(360m, totais.ValorIcms);
        Assert.Equal(100m, totais.IPI);          // the IPI total counts even when not subject
        Assert.Equal(33m, totais.PIS);
        Assert.Equal(152m, totais.COFINS);
        Assert.Equal(200m, totais.II);
        Assert.Equal(2000m, totais.TotalNF);     // the summed ICMS base

        var item = Item();
        // Unlike CalcularTotais, this changes the item: the ICMS value is written to the item and
        // to its ICMS group, while with ipiSujeito false the IPI value is zeroed and the group
        // removed.
        NFModelo5565ImportacaoPolicy.AplicarValoresCalculados(item, ipiSujeito: false);
        Assert.Equal(180m, item.ValorIcms);
        Assert.Equal(180m, item.Itens_ICMS.Valor);
        Assert.Equal(0m, item.ValorIpi);
        Assert.Null(item.Itens_IPI);             // the IPI group goes when not subject
        Assert.False(item.IpiLiberado);
    }

    [Fact]
    public void Import_header_checks_stop_at_the_first_failing_rule()
    {
        var nota = new global::SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565
        {
            NumeroDI = "26BR00000000001", DataDI = new DateTime(2026, 3, 1), DataDesembaraco = new DateTime(2026, 3, 2),
            LocalDesembaraco = "Santos", UFDesembaraco = "SP", ViaTransporte = "1", TipoIntermedio = "2",
            CNPJ = "12.345.678/0001-95", UFTerceiro = "SP", Exportador = "EXP1",
            NotaFiscalItem = new List<NFModelo5565_Itens> { new NFModelo5565_Itens { Adicao = "" } }
        };
        // The message is the assert's failure text, so a failing run shows which rule broke.
        Assert.True(NFModelo5565ImportacaoPolicy.TryValidate(nota, true, out var mensagem), mensagem);

        nota.UFTerceiro = "XX";   // an intermediated import needs the third party's UF
        // With TipoIntermedio 2, an invalid third-party UF fails the header check.
        Assert.False(NFModelo5565ImportacaoPolicy.TryValidate(nota, true, out mensagem));
        Assert.Contains("adquirente ou encomendante", mensagem);

        nota.TipoIntermedio = "1";  // a direct import does not
        nota.NotaFiscalItem[0].Adicao = "1";
        // Now the item rule is what fails, reported with a 1-based item number.
        Assert.False(NFModelo5565ImportacaoPolicy.TryValidate(nota, true, out mensagem));
        Assert.Equal("Item 1: na DUImp, a adição deve ficar em branco.", mensagem);
        // With the boolean argument false, the same note passes, so these rules apply only when it
        // is true.
        Assert.True(NFModelo5565ImportacaoPolicy.TryValidate(nota, false, out _));
    }

    [Fact]
    public void Homologation_IBS_CBS_of_an_import()
    {
        // Each following call changes one argument from this passing case: the date a day earlier,
        // the second number 1, or the third number 1 each turns it off.
        Assert.True(NFModelo55ImportacaoHomologacaoIbsCbsPolicy.Aplicavel(true, 2, 3, new DateTime(2026, 7, 1), 1));
        Assert.False(NFModelo55ImportacaoHomologacaoIbsCbsPolicy.Aplicavel(true, 2, 3, new DateTime(2026, 6, 30), 1));
        Assert.False(NFModelo55ImportacaoHomologacaoIbsCbsPolicy.Aplicavel(true, 1, 3, new DateTime(2026, 8, 1), 1));
        Assert.False(NFModelo55ImportacaoHomologacaoIbsCbsPolicy.Aplicavel(true, 2, 1, new DateTime(2026, 8, 1), 1));

        var natop = new NATOP { IBSCBS_CST = "000", IBSCBS_ClassTrib = "000001", ICMS_CST = "00", PIS_CST = "01", COFINS_CST = "01", IPI_Sujeito = false };
        var categoria = new CategoriaCBSIBSModelo55 { Ativo = true, AliquotaCBS = 0.9m };
        var uf = new CategoriaCBSIBSModelo55_UFs { AliquotaIBSUF = 0.1m };
        var municipio = new CategoriaCBSIBSModelo55_Municipios();

        // 1000 product + 100 II - 16.50 PIS - 76 COFINS - 180 ICMS
        var ibs = NFModelo55ImportacaoHomologacaoIbsCbsPolicy.Calcular(Item(), natop, categoria, uf, municipio);
        // Base: 1000 + 100 − 16.50 − 76 − 180 = 827.50. CBS at 0.9% is 7.4475, shown as 7.45; IBS
        // UF at 0.1% is 0.8275, shown as 0.83, and with the municipal object at its defaults the
        // IBS total equals the UF part.
        Assert.Equal(827.50m, ibs.BaseCalculo);
        Assert.Equal(7.45m, ibs.ValorCBS);
        Assert.Equal(0.83m, ibs.ValorIBSUF);
        Assert.Equal(0.83m, ibs.ValorIBS);

        natop.PIS_CST = "50";
        // PIS CST 50 makes Calcular throw instead of returning a base.
        Assert.Throws<InvalidOperationException>(() => NFModelo55ImportacaoHomologacaoIbsCbsPolicy.Calcular(Item(), natop, categoria, uf, municipio));
    }
}
