/*
 * Renders invoice prints and fiscal-file detail sheets into PDF bytes from rows built in memory.
 * It then reads the result back: PrintPDF.GetPageCount gives the page count and PdfTexto.Texto the
 * extracted text, which is checked by substring or regex. PdfTexto.Preparar runs once in the
 * static constructor before any test reads a PDF. The issuing company always comes from
 * RegisterPrintTests.Empresa(). NotaModelo21 supplies a shared model 21 header, and
 * FolhasCanceladas feeds one theory with a PDF-producing delegate per kind of cancelled record.
 */
using System.Collections.Generic;
using SyncNFe_PDF;
using Xunit;
using Configuracoes = SyriVia.Classes.AcessoDados.Configuracoes;
using Invoices = SyriVia.Classes.Funcoes.Prints.Invoices;
using NF2122 = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using NF62 = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using NFServico = SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;
using NotaFaturaDados = SyriVia.Classes.AcessoDados.NotasFiscais.NotaFatura;

namespace Program.Tests.SyriVia.Prints;

/// <summary>
/// Invoice and fiscal-report prints from rows made by the caller (no SQL): the model 21/22 invoice, the
/// Nota Fatura and the detail sheets of the fiscal files and invoices; the PDF's text is read back.
/// </summary>
public class InvoiceReportPrintTests
{
    /// <summary>
    /// The static constructor runs before the class is first used, so the extractor is prepared
    /// before any test body calls PdfTexto.Texto.
    /// </summary>
    static InvoiceReportPrintTests() => PdfTexto.Preparar();

    [Fact]
    public void Model_21_invoice_in_print_model_2_prints_twenty_items_a_page_with_its_totals()
    {
        var nota = new NF2122.NFModelo2122_Importada
        {
            NumeroNF = 321, Serie = "U", Modelo = "21", CFOP = "5.307", RazaoSocial = "CLIENTE DA NOTA LTDA",
            CNPJCPF = "11.222.333/0001-81", IERG = "ISENTO", Endereco = "Rua B", Numero = "5", Complemento = "", Bairro = "Vila Nova",
            Cidade = "Campinas", Estado = "SP", CEP = "13000-001", Cancelado = false, Observacao = "Pagamento em boleto",
            DataEmissao = new System.DateTime(2025, 3, 5), DataPrestacao = new System.DateTime(2025, 3, 1)
        };
        var itens = new List<NF2122.NFModelo2122_Importada_Itens>();
        // There are 21 items at 10 each: the total is 210,00 and the ICMS is 21 × 2.5 = 52,50. At
        // twenty items a page, the 21st item goes alone onto a second page.
        for (var i = 1; i <= 21; i++)
            itens.Add(new NF2122.NFModelo2122_Importada_Itens { Descricao = "Plano Internet " + i, QtdeFornecida = 1, ValorUnit = 10m, BaseCalculo = 10m, AliquotaICMS = 25m, ICMS = 2.5m });
        var config = new Configuracoes.ConfiguracoesNF2122 { ModeloImpressao = 2 };

        // The totals are formatted in the thread's culture, pt-BR in the web system.
        var cultura = System.Threading.Thread.CurrentThread.CurrentCulture;
        // pt-BR gives the comma decimal separator expected in "R$ 210,00". The finally block
        // restores the original culture even if the constructor throws, so later tests on this
        // thread are unaffected.
        System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("pt-BR");
        Invoices.Modelo2122.Modelos.NotaFiscal print;
        // The culture is set only around construction, yet the formatted totals are checked
        // afterwards, so formatting is expected to happen when the print is built.
        try { print = new Invoices.Modelo2122.Modelos.NotaFiscal(config, nota, itens, RegisterPrintTests.Empresa(), false, ""); }
        finally { System.Threading.Thread.CurrentThread.CurrentCulture = cultura; }

        Assert.Equal(2, PrintPDF.GetPageCount(print.PDF));
        var text = PdfTexto.Texto(print.PDF);
        // This layout labels pages as "Paginas n / total". The other sheets below use "Página n de
        // total".
        foreach (var valor in new[] { "EMPRESA TESTE LTDA", "CLIENTE DA NOTA LTDA", "MODELO 21", "321", "5.307", "Plano Internet 21",
                                      "R$ 210,00", "R$ 52,50", "Pagamento em boleto", "Paginas 1 / 2", "Paginas 2 / 2" })
            Assert.Contains(valor, text);
    }

    /// <summary>
    /// Builds the same model 21 header as the first test, with only the observation varying.
    /// Passing null gives a note without an observation.
    /// </summary>
    private static NF2122.NFModelo2122_Importada NotaModelo21(string observacao) => new NF2122.NFModelo2122_Importada
    {
        NumeroNF = 321, Serie = "U", Modelo = "21", CFOP = "5.307", RazaoSocial = "CLIENTE DA NOTA LTDA",
        CNPJCPF = "11.222.333/0001-81", IERG = "ISENTO", Endereco = "Rua B", Numero = "5", Complemento = "", Bairro = "Vila Nova",
        Cidade = "Campinas", Estado = "SP", CEP = "13000-001", Cancelado = false, Observacao = observacao,
        DataEmissao = new System.DateTime(2025, 3, 5), DataPrestacao = new System.DateTime(2025, 3, 1)
    };

    [Fact]
    public void Model_21_invoice_without_a_note_prints_a_discounted_item_once_with_its_discount_row()
    {
        // One item with a discount of 10, so the print should add a discount row naming the item.
        var itens = new List<NF2122.NFModelo2122_Importada_Itens>
        {
            new() { Descricao = "Plano Fibra", QtdeFornecida = 1, ValorUnit = 90m, Desconto = 10m, BaseCalculo = 90m, AliquotaICMS = 25m, ICMS = 22.5m }
        };

        var print = new Invoices.Modelo2122.Modelos.NotaFiscal(new Configuracoes.ConfiguracoesNF2122 { ModeloImpressao = 2 },
            NotaModelo21(null), itens, RegisterPrintTests.Empresa(), false, "");

        var text = PdfTexto.Texto(print.PDF);
        Assert.Contains("Desconto Condicional: (Plano Fibra)", text);
        // Exactly two matches: one in the item row and one inside the discount row. A duplicated
        // item row would give three.
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(text, "Plano Fibra").Count);
    }

    [Fact]
    public void Model_21_invoice_in_print_model_4_prints_an_item_with_no_supplied_quantity()
    {
        // "Plano Reserva" has no supplied quantity and no tax fields, yet it must still be
        // printed.
        var itens = new List<NF2122.NFModelo2122_Importada_Itens>
        {
            new() { Descricao = "Plano Reserva", QtdeFornecida = 0, QtdeContratada = 1, ValorUnit = 10m },
            new() { Descricao = "Plano Internet", QtdeFornecida = 1, QtdeContratada = 1, ValorUnit = 10m, BaseCalculo = 10m, AliquotaICMS = 25m, ICMS = 2.5m }
        };

        var print = new Invoices.Modelo2122.Modelos.NotaFiscal(new Configuracoes.ConfiguracoesNF2122 { ModeloImpressao = 4 },
            NotaModelo21("Pagamento em boleto"), itens, RegisterPrintTests.Empresa(), false, "");

        var text = PdfTexto.Texto(print.PDF);
        Assert.Contains("Plano Reserva", text);
        Assert.Contains("Plano Internet", text);
    }

    [Fact]
    public void Model_21_invoice_in_print_model_3_prints_items_with_braces_or_no_supplied_quantity_and_no_note()
    {
        // The description contains literal braces, which must appear on the print unchanged.
        var itens = new List<NF2122.NFModelo2122_Importada_Itens>
        {
            new() { Descricao = "Plano {Fibra} 300M", QtdeFornecida = 1, QtdeContratada = 1, ValorUnit = 10m, BaseCalculo = 10m, AliquotaICMS = 25m, ICMS = 2.5m },
            new() { Descricao = "Plano Reserva", QtdeFornecida = 0, QtdeContratada = 1, ValorUnit = 10m }
        };

        // This is a different NotaFiscal type from the one under Modelos, and its second argument
        // is null here.
        var print = new Invoices.Modelo2122.NotaFiscal(new Configuracoes.ConfiguracoesNF2122 { ModeloImpressao = 3 }, null,
            NotaModelo21(null), itens, RegisterPrintTests.Empresa(), false, "");

        var text = PdfTexto.Texto(print.PDF);
        Assert.Contains("Plano {Fibra} 300M", text);
        Assert.Contains("Plano Reserva", text);
    }

    [Fact]
    public void Model_21_invoice_sheet_with_five_items_prints_its_data_once_on_one_page_with_the_total()
    {
        var itens = new List<NF2122.NFModelo2122_Importada_Itens>();
        for (var i = 1; i <= 5; i++)
            itens.Add(new NF2122.NFModelo2122_Importada_Itens { Descricao = "Plano Internet " + i, QtdeFornecida = 1, QtdeContratada = 1, ValorUnit = 10m, ValorTotal = 10m });

        // This overload takes no configuration and prints the detail sheet of the invoice, not the
        // invoice layout.
        var print = new Invoices.Modelo2122.NotaFiscal(NotaModelo21("Pagamento em boleto"), itens, RegisterPrintTests.Empresa(), false, "");

        Assert.Equal(1, PrintPDF.GetPageCount(print.PDF));
        var text = PdfTexto.Texto(print.PDF);
        // Assert.Single requires the client's name to appear once, so the header data is not
        // repeated. The total R$ 50,00 is 5 × 10.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(text, "CLIENTE DA NOTA LTDA"));
        Assert.Contains("Plano Internet 5", text);
        Assert.Contains("R$ 50,00", text);
        Assert.Contains("Página 1 de 1", text);
    }

    [Fact]
    public void Nota_Fatura_sheet_with_five_items_prints_its_data_once_on_one_page_with_the_total()
    {
        var nota = new NotaFaturaDados.NotaFatura { NumeroNF = 78, RazaoSocial = "CLIENTE FATURA ME", Observacao = "Servico de valor adicionado" };
        var itens = new List<NotaFaturaDados.NotaFatura_Itens>();
        for (var i = 1; i <= 5; i++) itens.Add(new NotaFaturaDados.NotaFatura_Itens { Descricao = "Suporte Mensal " + i, Quantidade = 1, ValorUnit = 10m, ValorTotal = 10m });

        // Same check for the Nota Fatura sheet. Its total is matched without the currency symbol.
        var print = new Invoices.NotaFatura.NotaFatura(nota, itens, RegisterPrintTests.Empresa(), false, "");

        Assert.Equal(1, PrintPDF.GetPageCount(print.PDF));
        var text = PdfTexto.Texto(print.PDF);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(text, "CLIENTE FATURA ME"));
        Assert.Contains("Suporte Mensal 5", text);
        Assert.Contains("50,00", text);
        Assert.Contains("Página 1 de 1", text);
    }

    [Fact]
    public void Nota_Fatura_prints_its_items_and_the_total_on_the_last_page()
    {
        var nota = new NotaFaturaDados.NotaFatura
        {
            NumeroNF = 77, RazaoSocial = "CLIENTE FATURA ME", CNPJCPF = "11.222.333/0001-81", Endereco = "Rua C", Numero = "9",
            Bairro = "Centro", Municipio = "Campinas", UF = "SP", CEP = "13000-002", Observacao = "Servico de valor adicionado"
        };
        var itens = new List<NotaFaturaDados.NotaFatura_Itens>();
        for (var i = 1; i <= 21; i++) itens.Add(new NotaFaturaDados.NotaFatura_Itens { Descricao = "Suporte Mensal " + i, Quantidade = 1, ValorUnit = 10m, ValorTotal = 10m });

        // The NovaImpressao version takes no boolean argument. Its 21 items run onto a second
        // page, which must carry VALOR TOTAL 210,00.
        var print = new Invoices.NotaFatura.NovaImpressao.NotaFatura(nota, itens, RegisterPrintTests.Empresa(), "");

        Assert.Equal(2, PrintPDF.GetPageCount(print.PDF));
        var text = PdfTexto.Texto(print.PDF);
        foreach (var valor in new[] { "Nota Fatura", "EMPRESA TESTE LTDA", "CLIENTE FATURA ME", "77", "Suporte Mensal 21",
                                      "VALOR TOTAL", "210,00", "Servico de valor adicionado", "Página 2 de 2" })
            Assert.Contains(valor, text);
    }

    [Fact]
    public void SPED_sheet_of_a_cancelled_file_prints_its_fields_and_the_cancellation_rows()
    {
        // Three values are shown translated: Status "Substituto" as "Substituição", month 3 of
        // 2025 as "Março/2025", and the cancellation time as "02/04/2025 09:30:00". No Cancelador
        // is set here, and the test only checks that "ana" appears somewhere in the text.
        var sped = new NF2122.NFModelo2122_SPED
        {
            Descricao = "SPED Fiscal Marco", Ano = 2025, Mes = 3, Status = "Substituto", Perfil = "A", Cadastro = "ana",
            Cancelado = true, DataCancelado = new System.DateTime(2025, 4, 2, 9, 30, 0)
        };

        var print = new Invoices.Modelo2122.SPED(sped, RegisterPrintTests.Empresa(), false, "");

        var text = PdfTexto.Texto(print.PDF);
        foreach (var valor in new[] { "Dados do SPED", "SPED Fiscal Marco", "Março/2025", "Substituição", "Cancelado", "Cancelado Em:", "02/04/2025 09:30:00", "Cancelado Por:", "ana" })
            Assert.Contains(valor, text);
    }

    /// <summary>
    /// One fixed timestamp used as the cancellation date in every sheet below, and as the approval
    /// date in the last test.
    /// </summary>
    private static readonly System.DateTime Cancelamento = new System.DateTime(2025, 4, 2, 9, 30, 0);

    /// <summary>Detail sheets of cancelled records made by "ana" and cancelled by "bruno".</summary>
    public static IEnumerable<object[]> FolhasCanceladas() => new[]
    {
        new object[] { "Sintegra 62", (System.Func<byte[]>)(() => new Invoices.NFModelo62.Sintegra(new NF62.NFModelo62_Sintegra
            { Descricao = "Sintegra Marco", Ano = 2025, Mes = 3, Status = "Normal", Cadastro = "ana", Cancelado = true, DataCancelado = Cancelamento, Cancelador = "bruno" },
            RegisterPrintTests.Empresa(), false, "").PDF) },
        new object[] { "Nota Fatura", (System.Func<byte[]>)(() => new Invoices.NotaFatura.NotaFatura(new NotaFaturaDados.NotaFatura
            { NumeroNF = 79, RazaoSocial = "CLIENTE FATURA ME", Cadastro = "ana", Cancelado = true, DataCancelado = Cancelamento, Cancelador = "bruno" },
            new List<NotaFaturaDados.NotaFatura_Itens>(), RegisterPrintTests.Empresa(), false, "").PDF) },
        new object[] { "Remessa 21/22", (System.Func<byte[]>)(() => new Invoices.Modelo2122.Remessa(new NF2122.NFModelo2122_Remessa
            { Descricao = "Remessa Marco", Ano = 2025, Mes = 3, Status = "Normal", Cadastro = "ana", Cancelado = true, DataCancelado = Cancelamento, Cancelador = "bruno" },
            RegisterPrintTests.Empresa(), false, "").PDF) },
        new object[] { "Sintegra 21/22", (System.Func<byte[]>)(() => new Invoices.Modelo2122.Sintegra(new NF2122.NFModelo2122_Sintegra
            { Descricao = "Sintegra Marco", Ano = 2025, Mes = 3, Status = "Normal", Cadastro = "ana", Cancelado = true, DataCancelado = Cancelamento, Cancelador = "bruno" },
            RegisterPrintTests.Empresa(), false, "").PDF) },
        new object[] { "SICI 21/22", (System.Func<byte[]>)(() => new Invoices.Modelo2122.SICI(new NF2122.NFModelo2122_SICI
            { Descricao = "SICI Marco", Ano = 2025, Mes = 3, Cadastro = "ana", Cancelado = true, DataCancelado = Cancelamento, Cancelador = "bruno" },
            RegisterPrintTests.Empresa(), false, "").PDF) },
        new object[] { "DICI 21/22", (System.Func<byte[]>)(() => new Invoices.Modelo2122.DICI(new NF2122.NFModelo2122_DICI
            { Descricao = "DICI Marco", Ano = 2025, Mes = 3, Cadastro = "ana", Cancelado = true, DataCancelado = Cancelamento, Cancelador = "bruno" },
            RegisterPrintTests.Empresa(), false, "").PDF) },
        new object[] { "SPED 21/22", (System.Func<byte[]>)(() => new Invoices.Modelo2122.SPED(new NF2122.NFModelo2122_SPED
            { Descricao = "SPED Fiscal Marco", Ano = 2025, Mes = 3, Status = "Normal", Perfil = "A", Cadastro = "ana", Cancelado = true, DataCancelado = Cancelamento, Cancelador = "bruno" },
            RegisterPrintTests.Empresa(), false, "").PDF) },
        new object[] { "Nota Fiscal 21/22", (System.Func<byte[]>)(() =>
        {
            // The shared helper sets no audit fields, so this case fills in the creator, the
            // cancellation and the canceller itself.
            var nota = NotaModelo21(null);
            nota.Cadastro = "ana"; nota.Cancelado = true; nota.DataCancelado = Cancelamento; nota.Cancelador = "bruno";
            return new Invoices.Modelo2122.NotaFiscal(nota, new List<NF2122.NFModelo2122_Importada_Itens> { new() { Descricao = "Plano Internet", QtdeFornecida = 1, QtdeContratada = 1, ValorUnit = 10m, ValorTotal = 10m } },
                RegisterPrintTests.Empresa(), false, "").PDF;
        }) },
        new object[] { "SPED 62", (System.Func<byte[]>)(() => new Invoices.Modelo62.SPED(new NF62.NFModelo62_SPED
            { Descricao = "SPED Fiscal Marco", Ano = 2025, Mes = 3, Status = "Normal", Perfil = "A", Cadastro = "ana", Cancelado = true, DataCancelado = Cancelamento, Cancelador = "bruno" },
            RegisterPrintTests.Empresa(), false, "").PDF) },
        new object[] { "NFS-e municipal", (System.Func<byte[]>)(() => new Invoices.NFSeMunicipios.NotaFiscalService(new NFServico.NFSeCampinas_RPSRemessa
            { NumeroRPS = 321, RazaoSocialTomador = "TOMADOR EXEMPLO", Enviada = true, Cadastro = "ana", Cancelada = true, CanceladaData = Cancelamento, Cancelador = "bruno" },
            RegisterPrintTests.Empresa(), false, "").PDF) },
    };

    /// <summary>
    /// Each row pairs a label with a delegate, so every PDF is built inside its own test case. The
    /// label and the extracted text form the failure message.
    /// </summary>
    [Theory]
    [MemberData(nameof(FolhasCanceladas))]
    public void Detail_sheet_of_a_cancelled_record_names_who_cancelled_it(string folha, System.Func<byte[]> pdf)
    {
        var text = PdfTexto.Texto(pdf());
        // \s+ accepts spaces or line breaks between the label and the name, whichever the
        // extractor produces.
        Assert.True(System.Text.RegularExpressions.Regex.IsMatch(text, @"Cancelado Por:\s+bruno"), folha + ":\n" + text);
    }

    [Fact]
    public void Model_62_SPED_sheet_of_an_approved_file_names_who_approved_it()
    {
        // The record is approved rather than cancelled, and the shared timestamp is reused as its
        // approval date.
        var sped = new NF62.NFModelo62_SPED
        {
            Descricao = "SPED Fiscal Marco", Ano = 2025, Mes = 3, Status = "Normal", Perfil = "A", Cadastro = "ana",
            Aprovada = true, DataAprovada = Cancelamento, Aprovador = "carla"
        };

        var text = PdfTexto.Texto(new Invoices.Modelo62.SPED(sped, RegisterPrintTests.Empresa(), false, "").PDF);

        // As with the cancelled sheets, any whitespace between the label and the approver's name
        // is accepted.
        Assert.Matches(@"Aprovado Por:\s+carla", text);
    }
}
