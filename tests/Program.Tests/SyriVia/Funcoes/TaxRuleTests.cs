using System;
using SyriVia.Classes.Funcoes.NotaFiscal;
using SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565;
using SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62;
using Xunit;

namespace Program.Tests.SyriVia.Funcoes;

/// <summary>The tax rules the NFCom/NF-e inserts and the 007/008 serializers rest on.</summary>
public class TaxRuleTests
{
    [Theory]
    [InlineData(3, 1.005, 0, 0, 3.02)]      // cents rounded half away from zero
    [InlineData(2, 10, 5, 1.5, 16.5)]       // gross - discount + other charges
    [InlineData(1, 10, 15, 0, 0)]           // a discount above the gross gives zero, not a negative
    [InlineData(-2, 10, -5, -1, 0)]         // negative inputs are clamped to zero
    public void NFCom_item_total(decimal qtd, decimal unit, decimal desconto, decimal outras, decimal esperado)
    {
        Assert.Equal(esperado, NFModelo62ItemTotalCalculator.Calculate(qtd, unit, desconto, outras));
    }

    [Theory]
    [InlineData("01", false, true, "01")]
    [InlineData(" 49 ", false, true, "49")]
    [InlineData("", true, true, "07")]      // blank takes the import default only when asked
    [InlineData(null, false, false, "")]
    [InlineData("1", false, false, "1")]    // no padding here
    [InlineData("03", false, false, "03")]  // not an allowed NFCom CST
    public void NFCom_pis_cofins_cst(string? cst, bool padraoImportacao, bool valido, string normalizado)
    {
        Assert.Equal(valido, NFModelo62PisCofinsCst.TryNormalizar(cst, padraoImportacao, out var resultado));
        Assert.Equal(normalizado, resultado);
    }

    [Fact]
    public void NFCom_pis_cofins_cst_from_database_and_import_configuration()
    {
        Assert.True(NFModelo62PisCofinsCst.TryNormalizarCodigoBanco("7", out var banco));
        Assert.Equal("07", banco);
        Assert.False(NFModelo62PisCofinsCst.TryNormalizarCodigoBanco("-1", out _));

        // The configured code replaces the item's own; a blank configured code falls back to 07.
        Assert.True(NFModelo62PisCofinsCst.TryResolverImportacao("01", true, "49", out var configurado));
        Assert.Equal("49", configurado);
        Assert.True(NFModelo62PisCofinsCst.TryResolverImportacao("01", true, " ", out var padrao));
        Assert.Equal("07", padrao);
        Assert.Throws<InvalidOperationException>(() => NFModelo62PisCofinsCst.FormatarCodigoXml(-1));
    }

    [Theory]
    [InlineData("frete")]
    [InlineData("seguro")]
    [InlineData("despesas")]
    public void NFe_ICMS_on_a_charge_given_twice_taxes_each_amount_once(string encargo)
    {
        var icms = new Icms(1, 100) { Tipo_icms = eTipoIcms.INTEGRAL, Aliq_icms_intra = 18 };
        Action<decimal> calc = encargo switch
        {
            "frete" => v => icms.CalcFrete(v, false),
            "seguro" => v => icms.CalcSeguro(v, false),
            _ => v => icms.CalcDespesas(v, false)
        };

        calc(100);
        calc(100);

        // Two charges of 100 at 18: base 200, tax 36 (not 18 + 36 on the running base).
        var (baseIcms, valorIcms) = encargo switch
        {
            "frete" => (icms.Base_icms_frete, icms.Valor_icms_frete),
            "seguro" => (icms.Base_icms_seguro, icms.Valor_icms_seguro),
            _ => (icms.Base_icms_desp, icms.Valor_icms_desp)
        };
        Assert.Equal(200m, baseIcms);
        Assert.Equal(36m, valorIcms);
    }

    [Fact]
    public void NFe_reduced_base_ICMS_adds_the_reduced_freight_to_the_base_as_to_the_tax()
    {
        var icms = new Icms(1, 100) { Tipo_icms = eTipoIcms.REDUCAOBC, Reducao_icms = 20, Aliq_icms_intra = 10 };

        icms.Calc(0, 50, true, false, false, false, false);

        // Price 80 plus freight 40 after the 20% cut: base 120, and 10% of it is the tax 12 (not a base of 130).
        Assert.Equal(120m, icms.Base_icms);
        Assert.Equal(12m, icms.Valor_icms);
    }

    [Theory]
    [InlineData(eTipoIcms.ICMS02)]
    [InlineData(eTipoIcms.ICMS15)]
    [InlineData(eTipoIcms.ICMS53)]
    [InlineData(eTipoIcms.ICMS61)]
    public void NFe_monophase_ICMS_taxes_the_quantity_at_the_ad_rem_rate_whatever_the_price(eTipoIcms tipo)
    {
        var icms = new Icms(100, 5.89m)
        {
            Tipo_icms = tipo, Aliquota_adRem_ICMS = 1.2571m, Aliquota_adRem_ICMS_Reten = 1.2571m, Aliquota_adRem_ICMS_Retido = 1.2571m
        };

        icms.Calc(0, 0, false, false, false, false, false);

        // 100 litres at R$ 1.2571 a litre: taxed quantity 100, tax 125.71 (not 589 litres and 740.43).
        var (quantidade, valor) = tipo == eTipoIcms.ICMS61
            ? (icms.Qtd_Tributada_BC_Mono_Retido, icms.Valor_Tributado_BC_Mono_Retido)
            : (icms.Qtd_Tributada_BC_Mono, icms.Valor_Tributado_BC_Mono);
        Assert.Equal(100m, quantidade);
        Assert.Equal(125.71m, valor);
        if (tipo == eTipoIcms.ICMS15)
        {
            Assert.Equal(100m, icms.Qtd_Tributada_BC_Mono_Reten);
            Assert.Equal(125.71m, icms.Valor_Tributado_BC_Mono_Reten);
        }
    }

    [Theory]
    [InlineData(3, 1, 1, true)]
    [InlineData(4, 2, 2, true)]
    [InlineData(5, 4, 1, true)]   // MEI: CRT 4 on NF-e, 1 on NFCom
    [InlineData(1, 3, 3, false)]
    [InlineData(9, 3, 3, false)]  // invalid codes count as normal regime
    public void Tax_regime_to_crt(int sistema, int crtNFe, int crtNFCom, bool simples)
    {
        Assert.Equal(crtNFe, SistemaTributacaoPolicy.ObterCrtNFe(sistema));
        Assert.Equal(crtNFCom, SistemaTributacaoPolicy.ObterCrtNFCom(sistema));
        Assert.Equal(simples, SistemaTributacaoPolicy.EhSimplesNacional(sistema));
        Assert.Equal(sistema >= 1 && sistema <= 7, SistemaTributacaoPolicy.EhValido(sistema));
    }

    [Theory]
    [InlineData(3, 2026, 12, 31, true)]
    [InlineData(3, 2027, 1, 1, false)]  // the Simples exemption ends with 2026
    [InlineData(1, 2026, 6, 1, false)]  // normal regime always carries IBS/CBS
    public void IBS_CBS_omitted_for_Simples_until_2026(int sistema, int ano, int mes, int dia, bool omite)
    {
        Assert.Equal(omite, IBSCBSRegimePolicy.DeveOmitirIbsCbsPorSistemaTributacao(sistema, new DateTime(ano, mes, dia)));
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(2, true)]
    [InlineData(4, true)]
    [InlineData(3, false)]
    public void IBS_CBS_by_crt(int crt, bool omite)
    {
        Assert.Equal(omite, IBSCBSRegimePolicy.DeveOmitirIbsCbsPorCrt(crt, new DateTime(2026, 3, 1)));
        Assert.False(IBSCBSRegimePolicy.DeveOmitirIbsCbsPorCrt(crt, new DateTime(2027, 3, 1)));
    }

    [Theory]
    [InlineData("12.345.678/0001-95", "12345678000195")]
    [InlineData("12.abc.345/01de-35", "12ABC34501DE35")]   // alphanumeric CNPJ keeps its letters
    public void NFCom_copy_takes_the_issuer_CNPJ_from_the_current_company(string cnpj, string esperado)
    {
        var empresa = new global::SyriVia.Classes.AcessoDados.Cadastros.Empresas
        {
            EmpresaID = 7, CNPJ = cnpj, RazaoSocial = "PROVEDOR LTDA", Logradouro = "RUA A", Numero = "10", Bairro = "CENTRO", UF = "SP",
            CEP = "01001-000", CodigoMunicipio = "3550308", NomeMunicipio = "SAO PAULO", CodigoPais = "1058", NomePais = "BRASIL", SistTributacao = 3
        };

        Assert.Equal(esperado, new EmitenteCopiaNFCom(empresa, 7).CriarParaNota(null, 1).CNPJCPF);
    }
}
