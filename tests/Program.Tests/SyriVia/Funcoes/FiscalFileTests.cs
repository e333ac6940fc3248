/*
 * Checks the exact text layout of generated fiscal files: the semicolon-separated DICI file built
 * from DICI rows, the fixed-width Convênio 115 remittance master record and Sintegra record 11,
 * and the D730 groups of the model 62 SPED file. Some of these types and members are not public,
 * so the tests reach them through reflection. They look up a type by name in the assembly that
 * holds SyriVia.Utils, create it with a non-public constructor, or invoke a NonPublic instance
 * method. Each test builds its own inputs, and no state is shared between tests.
 */
using System;
using System.Collections.Generic;
using SyriVia.Classes.Funcoes.NotaFiscal.DICI_NFModelo62;
using Xunit;

namespace Program.Tests.SyriVia.Funcoes;

public class DiciFileTests
{
    [Fact]
    public void DICI_NFCom_record_layout()
    {
        // The first row has every field filled. The second has a null CNPJ and a technology value
        // outside the enum, so it exercises blank fields and the unknown-technology case.
        var linhas = new List<DICI>
        {
            new DICI
            {
                // The accesses are rounded half to even: 2.5 becomes 2 here, and 3.5 in the second
                // row becomes 4. The speed 12.50 is written as 12.5.
                CNPJ = "12.345.678/0001-90", CodIBGE = "3550308", TipoEmpresa = "PJ", TipoAtendimento = "URBANO",
                MeioAcesso = "fibra", TipoProduto = "INTERNET", QtdeBanda = 12.50m, QtdeAcessos = 2.5m,
                TipoTecnologia = DICI.eTipoTecnologia.FTTH
            },
            new DICI { CNPJ = null, TipoTecnologia = (DICI.eTipoTecnologia)999, QtdeBanda = 100m, QtdeAcessos = 3.5m }
        };

        // The period 3/2025 given to the constructor fills the ANO and MES columns of every row.
        // Splitting on both CRLF and LF with RemoveEmptyEntries makes the count independent of the
        // line ending, and a trailing newline does not add an empty entry.
        string[] arquivo = new RegistroArquivo(3, 2025, linhas).GerarArquivo().Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.RemoveEmptyEntries);

        // One header line, then one line per DICI row.
        Assert.Equal(3, arquivo.Length);
        Assert.Equal("CNPJ;ANO;MES;COD_IBGE;TIPO_CLIENTE;TIPO_ATENDIMENTO;TIPO_MEIO;TIPO_PRODUTO;TIPO_TECNOLOGIA;VELOCIDADE;ACESSOS", arquivo[0]);
        // CNPJ without punctuation, period from the file, product in lower case, the technology's
        // description, speed with '.' and no trailing zeros, accesses rounded half to even.
        Assert.Equal("12345678000190;2025;3;3550308;PJ;URBANO;fibra;internet;FTTH;12.5;2", arquivo[1]);
        // An unknown technology is written as 0.
        Assert.Equal(";2025;3;;;;;;0;100;4", arquivo[2]);
    }
}

/// <summary>Fixed-width records of the model 21/22 Convênio 115 remittance and Sintegra files.</summary>
public class Modelo2122RecordTests
{
    [Fact]
    public void Remessa_master_record_keeps_the_leading_zeros_of_the_IE()
    {
        // Passing true for throwOnError makes a missing or renamed type fail with an exception
        // instead of returning null and failing later.
        Type tipo = typeof(global::SyriVia.Utils).Assembly.GetType("SyriVia.Classes.Funcoes.NotaFiscal.NFModelo2122.Remessa.RegistroMestre", true)!;
        // The true argument lets Activator use a non-public parameterless constructor.
        object mestre = Activator.CreateInstance(tipo, true)!;
        tipo.GetProperty("Cnpj_Cpf")!.SetValue(mestre, "12.345.678/0001-95");
        // The IE keeps only its 13 digits, leading zeros included, and is padded on the right with
        // one space to fill its 14 positions: "0012345670089 ".
        tipo.GetProperty("IE")!.SetValue(mestre, "001.234.567.0089");
        tipo.GetProperty("RazaoSocial")!.SetValue(mestre, "CLIENTE LTDA");
        tipo.GetProperty("UF")!.SetValue(mestre, "MG");

        // CNPJ in 14 positions, then the IE in 14, left-aligned.
        Assert.Equal("0012345670089 ", mestre.ToString()!.Substring(14, 14));
    }

    [Theory]
    [InlineData("100", "00100")]
    [InlineData("2050", "02050")]
    [InlineData("S/N", "00001")]   // no number is written as 01
    public void Sintegra_record_11_writes_the_street_number_as_given(string numero, string esperado)
    {
        // Only Numero varies between cases. The other address fields are fixed so that the
        // number's position stays at the same offset.
        var empresa = new global::SyriVia.Classes.AcessoDados.Cadastros.Empresas
        {
            Logradouro = "RUA DAS FLORES", Numero = numero, Complemento = "", Bairro = "CENTRO", CEP = "01001-000", Telefone = "(11) 3333-4444"
        };
        // An empty invoice list is enough, because record 11 is read from the company data alone.
        var arquivo = new global::SyriVia.Classes.Funcoes.NotaFiscal.Sintegra_NFModelo2122.RegistroArquivo(
            new List<global::SyriVia.Classes.Funcoes.NotaFiscal.Sintegra_NFModelo2122.RegistroNF>(), empresa, "Normal") { NomeResponsavel = "FULANO" };

        // "11", street in 34 positions, then the number in 5.
        Assert.Equal(esperado, arquivo.BLOCO11().Substring(36, 5));
    }
}

/// <summary>The NFCom (model 62) SPED file's D730 groups, built from an invoice's items and ICMS rows.</summary>
public class SpedModelo62RecordTests
{
    [Theory]
    [InlineData("A", 18, 18)]
    [InlineData("A1", 0, 0)]   // A1 declares no rate and no ICMS for an exempt CST
    public void D730_group_of_an_exempt_CST_by_profile(string perfil, decimal aliquota, decimal valorIcms)
    {
        // The profile is the only argument the theory varies. The company needs only an EmpresaID
        // for this call.
        var arquivo = new global::SyriVia.Classes.Funcoes.NotaFiscal.SPED_NFModelo62.RegistroArquivo(
            null, null, new global::SyriVia.Classes.AcessoDados.Cadastros.Empresas { EmpresaID = 1 }, null, "Normal", perfil, "0", "", "");
        var itens = new List<global::SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens>
        {
            new() { NFItenID = 1, CFOP = 5307, ValorTotal = 100m }
        };
        var icms = new List<global::SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS>
        {
            new() { NFItenID = 1, CST = global::SyriVia.Enuns.eTributacaoICMS.ISENTA, Aliquota = 18m, BaseCalculo = 100m, Valor = 18m }
        };

        // The one item and the one ICMS row share NFItenID 1, so exactly one group is expected.
        // The result is read through IList and its first element is taken.
        object grupo = ((System.Collections.IList)arquivo.GetType()
            .GetMethod("BuildD730Groups", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(arquivo, new object[] { itens, icms })!)[0]!;
        // Reads a decimal property of the group by name, since the group's type is not referenced
        // directly.
        decimal Campo(string nome) => (decimal)grupo.GetType().GetProperty(nome)!.GetValue(grupo)!;

        // The operation value is the item's ValorTotal under both profiles. Only the rate and the
        // ICMS depend on the profile.
        Assert.Equal(100m, Campo("ValorOperacao"));
        Assert.Equal(aliquota, Campo("Aliquota"));
        Assert.Equal(valorIcms, Campo("ValorICMS"));
    }
}
