/*
 * Generates model 21/22 SPED files from invoices held in memory and checks the lines and counts
 * they produce. Nota, Mestre and Item assemble the invoice rows. Gerar passes them to
 * RegistroArquivo with a fixed company and period and splits the text into lines, and AssertCounts
 * checks each closing count against the lines present. Selected lines are checked for profiles C1,
 * A1 and B, and one test checks the balance arithmetic of E110Vals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Configuracoes;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using SyriVia.Classes.Funcoes.NotaFiscal.SPED_NFModelo2122;
using Xunit;

namespace Program.Tests.SyriVia.Funcoes;

/// <summary>
/// The model 21/22 SPED file: its D records per profile and the record counts of 0990/D990/E990,
/// 9900 and 9999, which must match the lines written. Invoices are given as RegistroNF built
/// without the database (its constructor reads the items).
/// </summary>
public class SpedModelo2122FileTests
{
    private static RegistroNF Nota(NFModelo2122_Importada mestre, params NFModelo2122_Importada_Itens[] itens)
    {
        // GetUninitializedObject runs no constructor, so RegistroNF reads nothing from the
        // database. The private fields are then set by name, so a renamed field makes GetField
        // return null and the call throw.
        var nf = (RegistroNF)FormatterServices.GetUninitializedObject(typeof(RegistroNF));
        typeof(RegistroNF).GetField("_mestre", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(nf, mestre);
        typeof(RegistroNF).GetField("_itens", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(nf, itens.ToList());
        return nf;
    }

    /// <summary>
    /// numero sets the ID, the customer name, the last CPF digit and the issue day (10 + numero),
    /// so it must keep that day valid or DateTime throws. The pipe in Observacao comes out as
    /// spaces in 0450.
    /// </summary>
    private static NFModelo2122_Importada Mestre(int numero, bool cancelado = false) => new NFModelo2122_Importada
    {
        NotaFiscalID = numero, RazaoSocial = "CLIENTE " + numero, CNPJCPF = "123.456.789-0" + numero, Modelo = "21", Serie = "1",
        NumeroNF = numero, CFOP = "5307", DataEmissao = new DateTime(2025, 2, 10 + numero), Cancelado = cancelado,
        MunicipioCodIBGE = "3550308", TipoAssinante = 3, Observacao = "Obs | da nota"
    };

    /// <summary>
    /// Base is quantity × price only when the rate is above zero, and ICMS is rounded to cents:
    /// Item("040", 2, 10m, 0m) has value 20, base 0 and ICMS 0.
    /// </summary>
    private static NFModelo2122_Importada_Itens Item(string cst, decimal qtd, decimal unit, decimal aliq, int classificacao = 104) => new NFModelo2122_Importada_Itens
    {
        Descricao = "INTERNET", Unidade = "UN", CST = cst, QtdeFornecida = qtd, ValorUnit = unit, AliquotaICMS = aliq,
        BaseCalculo = aliq > 0 ? qtd * unit : 0, ICMS = Math.Round(qtd * unit * aliq / 100, 2), CodigoClassificacao = classificacao, ID = 7
    };

    private static string[] Gerar(string perfil, List<RegistroNF> notas)
    {
        var empresa = new Empresas { RazaoSocial = "PROVEDOR LTDA", CNPJ = "12.345.678/0001-95", UF = "SP", IE = "ISENTO", Ibge = "3550308", SistTributacao = 1 };
        var arquivo = new RegistroArquivo(notas, empresa, null, "Normal", perfil, "0", "SP12345678000195NF21U  2502N01M.001", "0123456789ABCDEF0123456789ABCDEF", new ConfiguracoesNF2122())
        {
            Mes = 2,
            Ano = 2025
        };
        // Dropping empty entries keeps a trailing newline from leaving an empty last line, which
        // AssertCounts could not split.
        return arquivo.GerarArquivo().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
    }

    private static void AssertCounts(string[] linhas)
    {
        string Reg(string l) => l.Split('|')[1];
        foreach (var fecho in linhas.Where(l => Reg(l).EndsWith("990") && Reg(l) != "9990"))
        {
            // The block is the first character of the closing record, and its count includes the
            // block's own opening and closing lines.
            string bloco = Reg(fecho).Substring(0, 1);
            Assert.Equal(linhas.Count(l => Reg(l).StartsWith(bloco)), int.Parse(fecho.Split('|')[2]));
        }
        foreach (var l in linhas.Where(l => Reg(l) == "9900"))
            Assert.Equal(linhas.Count(x => Reg(x) == l.Split('|')[2]), int.Parse(l.Split('|')[3]));
        // There is one 9900 line per distinct record type, so 9900 must also list itself, 9990 and
        // 9999.
        Assert.Equal(linhas.Select(Reg).Distinct().Count(), linhas.Count(l => Reg(l) == "9900"));
        Assert.Equal(linhas.Count(l => Reg(l).StartsWith("9")), int.Parse(linhas.Single(l => Reg(l) == "9990").Split('|')[2]));
        // The last line, 9999, holds the total number of lines.
        Assert.Equal(linhas.Length, int.Parse(linhas.Last().Split('|')[2]));
    }

    [Fact]
    public void Profile_C1_writes_each_invoice_with_items_and_analytic_lines()
    {
        // Invoice 1 totals 100 + 20 + 50 = 170. The 150 at 25% is the base and gives 37.50 of
        // ICMS, while the 20 under CST 040 adds value but no base.
        var linhas = Gerar("C1", new List<RegistroNF>
        {
            Nota(Mestre(1), Item("000", 1, 100m, 25m), Item("040", 2, 10m, 0m), Item("000", 1, 50m, 25m)),
            Nota(Mestre(2, cancelado: true), Item("000", 1, 999m, 25m))
        });

        Assert.StartsWith("|0000|019|0|01022025|28022025|PROVEDOR LTDA|12345678000195||SP||3550308||", linhas[0]);
        Assert.EndsWith("|C|0|", linhas[0]);
        // The cancelled invoice is left out; the customer's CPF is its participant code.
        Assert.Equal("|D500|1|0|12345678901|21|00|1||000000001|11022025|11022025|170,00|0,00|170,00|0,00|0,00|0,00|150,00|37,50|1|0,00|0,00||3|",
            linhas.Single(l => l.StartsWith("|D500|")));
        Assert.Equal("|0150|12345678901|CLIENTE 1|01058||12345678901||3550308||||||", linhas.Single(l => l.StartsWith("|0150|")));
        Assert.Equal("|0450|1|Obs   da nota|", linhas.Single(l => l.StartsWith("|0450|")));
        Assert.Equal(3, linhas.Count(l => l.StartsWith("|D510|")));
        Assert.Equal(new[]
        {
            "|D590|000|5307|25,00|150,00|150,00|37,50|0,00|0,00|0,00||",
            "|D590|040|5307|0,00|20,00|0,00|0,00|0,00|0,00|0,00||"
        }, linhas.Where(l => l.StartsWith("|D590|")));
        // February carries the zero inventory of December 31.
        Assert.Contains("|H005|31122024|0,00|01|", linhas);
        Assert.Contains("|E110|37,50|0,00|0,00|0,00|0,00|0,00|0,00|0,00|0,00|37,50|0,00|37,50|0,00|0,00|", linhas);
        Assert.Contains("|E116|000|37,50|01032025|112-0|||||022025|", linhas);
        AssertCounts(linhas);
    }

    [Fact]
    public void Profile_A1_consolidates_on_the_master_file_and_an_empty_month_still_adds_up()
    {
        // Invoices 1 and 3 share one D695 spanning numbers 1 to 3, with the master file name cut
        // to 33 characters. D696 sums a base of 100 + 20 = 120 and ICMS of 25 + 5 = 30.
        var linhas = Gerar("A1", new List<RegistroNF> { Nota(Mestre(1), Item("000", 1, 100m, 25m)), Nota(Mestre(3), Item("000", 1, 20m, 25m)) });

        Assert.Equal("|D695|21|1|000000001|000000003|11022025|13022025|SP12345678000195NF21U  2502N01M.0|0123456789ABCDEF0123456789ABCDEF|",
            linhas.Single(l => l.StartsWith("|D695|")));
        Assert.Equal("|D696|000|5307|25,00|120,00|120,00|30,00|0,00|0,00|0,00||", linhas.Single(l => l.StartsWith("|D696|")));
        Assert.DoesNotContain(linhas, l => l.StartsWith("|D500|") || l.StartsWith("|0150|"));
        AssertCounts(linhas);

        // With no invoices, D001 carries 1 and no E116 is written, and the counts must still
        // close.
        var vazio = Gerar("B", new List<RegistroNF>());
        Assert.Contains("|D001|1|", vazio);
        Assert.DoesNotContain(vazio, l => l.StartsWith("|E116|"));
        AssertCounts(vazio);
    }

    [Fact]
    public void E110_counts_a_credit_reversal_as_debit_and_a_debit_reversal_as_credit()
    {
        // (1000 debits + 50 credit reversal) - (300 credits + 20 debit reversal) - 100 prior credit = 630
        var e110 = E110Vals.FromLinha("|E110|1000,00|0,00|0,00|50,00|300,00|0,00|0,00|20,00|100,00|0,00|0,00|0,00|0,00|0,00|");

        // A positive balance is all to be paid, so no credit carries forward.
        Assert.Equal(630m, e110.VlSldApurado);
        Assert.Equal(630m, e110.VlIcmsRecolher);
        Assert.Equal(0m, e110.VlSldCredorTransp);
    }
}
