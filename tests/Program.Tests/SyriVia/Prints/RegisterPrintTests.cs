/*
 * Prints register listings and detail sheets through the print classes, then checks each PDF's
 * page count and the text read back by PdfTexto. Each test builds its own company and rows, passes
 * them with false and an empty string, and reads the PDF property. The static constructor calls
 * PdfTexto.Preparar once, before any test of the class reads text out of a PDF.
 */
using System.Collections.Generic;
using SyncNFe_PDF;
using Xunit;
using Cadastros = SyriVia.Classes.AcessoDados.Cadastros;
using Registers = SyriVia.Classes.Funcoes.Prints.Registers;

namespace Program.Tests.SyriVia.Prints;

/// <summary>
/// Register prints as the web system calls them: rows made by the caller, filled into the embedded
/// templates and the shared print frame, turned into a PDF through 002; the PDF's text is read back.
/// </summary>
public class RegisterPrintTests
{
    /// <summary>
    /// A static constructor runs once, before the class is first used, so the preparation is done
    /// before every test's text reading.
    /// </summary>
    static RegisterPrintTests() => PdfTexto.Preparar();

    /// <summary>
    /// This is the company every print here receives, and its name is what the list test finds in
    /// the header; it is internal so other test classes can reuse it.
    /// </summary>
    internal static Cadastros.Empresas Empresa() => new Cadastros.Empresas
    {
        RazaoSocial = "EMPRESA TESTE LTDA", CNPJ = "12.345.678/0001-95", IE = "123456789", Logradouro = "Rua das Flores",
        Numero = "10", Complemento = "", Bairro = "Centro", NomeMunicipio = "Campinas", UF = "SP", CEP = "13010-000",
        Telefone = "(19) 3333-0000", Celular = "", Sac = "0800 000 0000", Site = "www.empresateste.com.br",
        EmailContato = "contato@empresateste.com.br"
    };

    [Fact]
    public void Bank_list_prints_fifteen_rows_a_page_with_the_company_and_page_numbers()
    {
        var bancos = new List<Cadastros.Bancos>();
        // Sixteen banks is one more than fifteen rows a page, so the list must spill onto a second
        // page; codes run from 101 to 116.
        for (var i = 1; i <= 16; i++) bancos.Add(new Cadastros.Bancos { Codigo = (100 + i).ToString(), Nome = "Banco Numero " + i, Cadastro = "ana" });

        var pdf = new Registers.Bancos(bancos, Empresa(), false, "").PDF;

        // At fifteen rows a page, 16 rows need 2 pages.
        Assert.Equal(2, PrintPDF.GetPageCount(pdf));
        var text = PdfTexto.Texto(pdf);
        Assert.Contains("EMPRESA TESTE LTDA", text);
        Assert.Contains("Listagem dos Bancos", text);
        // The pattern needs whitespace after the "1", so "Banco Numero 10" through "16" cannot
        // satisfy it in place of the first bank.
        Assert.Matches(@"Banco Numero 1\s", text);
        Assert.Contains("Banco Numero 16", text);
        // The footer counts pages over the whole document and counts rows over the whole list, not
        // just the last page.
        Assert.Contains("Página 2 de 2", text);
        Assert.Contains("Registros: 16", text);
    }

    [Fact]
    public void Bank_account_detail_prints_its_fields()
    {
        var conta = new Cadastros.ContasBancarias
        {
            Codigo = "CB-7", BancoCarteira = "Banco Alfa / Carteira 09", NomeAgencia = "Agencia Centro", Agencia = "0421",
            Conta = "98765-4", Ativo = true, Cadastro = "ana", DataCadastro = new System.DateTime(2025, 3, 5, 14, 7, 9)
        };

        var print = new Registers.ContasBancarias(conta, Empresa(), false, "");

        var text = PdfTexto.Texto(print.PDF);
        // DataCadastro must appear as dd/MM/yyyy HH:mm:ss, and Ativo = true as the word "Ativo".
        foreach (var valor in new[] { "CB-7", "Banco Alfa / Carteira 09", "Agencia Centro", "0421", "98765-4", "05/03/2025 14:07:09", "ana", "Ativo" })
            Assert.Contains(valor, text);
        // The text must hold no "[" at all, so a bracketed template field left unreplaced would
        // fail here.
        Assert.DoesNotContain("[", text);
    }

    [Fact]
    public void Service_detail_and_list_of_model_62_services_print_the_fields_both_models_share()
    {
        var servico = new Cadastros.ServicosModelo62
        {
            Codigo = "SRV-62", Descricao = "Internet Fibra 300M", ValorSugerido = 99.9m,
            Ativo = true, Cadastro = "bruno", DataCadastro = new System.DateTime(2025, 3, 5, 14, 7, 9)
        };

        var print = new Registers.Servico212262(servico, Empresa(), false, "");

        var text = PdfTexto.Texto(print.PDF);
        // 99.9m has to print in Brazilian currency form, "R$ 99,90", with a comma and two
        // decimals.
        foreach (var valor in new[] { "SRV-62", "Internet Fibra 300M", "R$ 99,90", "05/03/2025 14:07:09", "bruno", "Ativo" })
            Assert.Contains(valor, text);

        // The same print class also takes a list, and then prints a listing with the record count.
        var lista = new Registers.Servico212262(new List<Cadastros.ServicosModelo62> { servico }, Empresa(), false, "");

        text = PdfTexto.Texto(lista.PDF);
        Assert.Contains("Internet Fibra 300M", text);
        Assert.Contains("Registros: 1", text);
    }
}
