/*
 * Renders the invoice prints from rows built in the test and reads the PDF text back to check what
 * each page shows. The static constructor prepares PdfTexto once, before the first test runs, and
 * Empresa is one issuer shared by every test. Nota and ItensNota build a model 55 invoice with its
 * items, and Palavras makes long numbered text whose surviving words show where a print cut it.
 * The tests cover DANFE fitting of the additional data, DANFE-COM paging and totals, braces in an
 * item description, and a municipal NFSe in the layout before ABRASF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyncNFe_PDF;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Configuracoes;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;
using Xunit;
using Danfe = SyriVia.Classes.Funcoes.Prints.Invoices.Modelo5565.NotaFiscal;
using DanfeCom = SyriVia.Classes.Funcoes.Prints.Invoices.NFModelo62.NFCom;
using NFSeMunicipal = SyriVia.Classes.Funcoes.Prints.Invoices.NFSeMunicipios.NotaFiscalService;
using NotaFiscal55 = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565;
using NotaFiscal62 = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62;

namespace Program.Tests.SyriVia.Prints;

/// <summary>
/// The invoice prints as the web system calls them, with rows made here: each print class fills its
/// embedded templates and renders the PDF through 002; the PDF's text is read back with pdftotext.
/// </summary>
public class InvoicePrintTests
{
    static InvoicePrintTests() => PdfTexto.Preparar();

    private static readonly Empresas Empresa = new()
    {
        RazaoSocial = "EMPRESA EMITENTE LTDA", CNPJ = "11222333000181", IE = "123456789", Logradouro = "Rua das Flores",
        Numero = "10", Bairro = "Centro", NomeMunicipio = "Campinas", UF = "SP", CEP = "13010000", Telefone = "1933334444"
    };

    /// <summary>
    /// Palavras(3, "Obs") gives "Obs1 Obs2 Obs3". Each word is unique, so the last one found in the
    /// PDF marks where the text was cut.
    /// </summary>
    private static string Palavras(int quantidade, string prefixo) =>
        string.Join(" ", Enumerable.Range(1, quantidade).Select(i => prefixo + i));

    private static NotaFiscal55 Nota(string observacao) => new()
    {
        Modelo = 55, Serie = 1, Numero = 4321, TipoAmbiente = 1, Tipo = 1, Enviada = true,
        Chave = "35240111222333000181550010000043211000043210", NumeroProtocolo = "135240000012345",
        NaturezaOperacao = "VENDA DE MERCADORIA", DataEmissao = new DateTime(2024, 1, 15),
        DestinatarioRazao = "CLIENTE DESTINO SA", DestinatarioCNPJ = "99888777000166",
        Info_ContribuINTe = observacao, Info_Fisco = "Informação ao fisco XYZ"
    };

    /// <summary>
    /// Every item is 2 × 10.50 = 21 and counts toward the invoice total. The suffix lets a test
    /// make one description long enough to fill a page.
    /// </summary>
    private static List<NFModelo5565_Itens> ItensNota(int quantidade, string descricao = "") =>
        Enumerable.Range(1, quantidade).Select(i => new NFModelo5565_Itens
        {
            Codigo = "PROD" + i, Descricao = "Produto número " + i + descricao, NCM = "84713012", CFOP = "5102",
            Unidade = "UN", Quantidade = 2, ValorUnit = 10.5m, ValorTotal = 21m, CompoeTotalNF = true
        }).ToList();

    [Fact]
    public void Danfe_whose_additional_data_runs_past_its_box_prints_one_page_with_the_notes_cut_to_fit()
    {
        // Notes far longer than the additional-data box of a page: the box takes its taller height
        // and the notes are cut where the measured text block reaches it.
        var danfe = new Danfe(new ConfiguracoesNF55(), Nota(Palavras(1500, "Obs")), ItensNota(3), Empresa, false, "", "", "",
            new List<NFModelo5565_Cobranca>());

        // The print's own page count and the pages in the PDF agree here, unlike the continuation
        // case below.
        Assert.Equal(1, danfe.PageCount);
        Assert.Equal(1, PrintPDF.GetPageCount(danfe.PDF));
        var texto = PdfTexto.Texto(danfe.PDF);
        Assert.Contains("Folha 1/1", texto);
        Assert.Contains("EMPRESA EMITENTE LTDA", texto);
        Assert.Contains("CLIENTE DESTINO SA", texto);
        Assert.Contains("VENDA DE MERCADORIA", texto);
        // The 44-digit access key is printed in eleven groups of four.
        Assert.Contains("3524 0111 2223 3300 0181 5500 1000 0043 2110 0004 3210", texto);
        Assert.Contains("135240000012345", texto);
        Assert.Contains("PROD3", texto);
        Assert.Contains("Produto número 3", texto);
        Assert.Contains("Informação ao fisco XYZ", texto);
        // The notes start whole and end cut, short of their last word.
        Assert.Contains("Obs1 Obs2 Obs3", texto);
        // The trailing space shows Obs300 was followed by more words, so at least 300 survived.
        // The "..." marks the cut, and the final word is gone.
        Assert.Contains("Obs300 ", texto);
        Assert.Contains("...", texto);
        Assert.DoesNotContain("Obs1500", texto);
    }

    [Fact]
    public void Danfe_page_whose_only_item_leaves_no_room_prints_the_whole_additional_data_on_the_next_sheet()
    {
        // One item whose description fills most of the page: the page is printed as a continuation,
        // with the additional-data box growing past the sheet instead of cutting the notes.
        var danfe = new Danfe(new ConfiguracoesNF55(), Nota(Palavras(600, "Obs")),
            ItensNota(1, string.Concat(Enumerable.Repeat(" descrição longa", 500))), Empresa, false, "", "", "",
            new List<NFModelo5565_Cobranca>());

        // PageCount stays at one while the PDF holds two sheets, because the extra sheet carries
        // the additional data that the only page had no room for.
        Assert.Equal(1, danfe.PageCount);
        Assert.Equal(2, PrintPDF.GetPageCount(danfe.PDF));
        var texto = PdfTexto.Texto(danfe.PDF);
        // pdftotext separates pages with a form feed, so the split yields one text per sheet. The
        // item is on the first sheet and the last note word on the second, showing the notes were
        // not cut.
        Assert.Contains("PROD1", texto.Split('\f')[0]);
        Assert.Contains("Obs1 Obs2 Obs3", texto);
        Assert.Contains("Obs600", texto.Split('\f')[1]);
    }

    [Fact]
    public void DanfeCom_from_the_callers_rows_prints_the_note_its_items_and_totals_with_long_notes_cut_to_each_page()
    {
        var nota = new NotaFiscal62
        {
            Modelo = 62, Serie = 1, NumeroNF = 777, TipoAmbiente = 1, DataEmissao = new DateTime(2024, 2, 10), Enviada = true,
            Emitente = new NFModelo62_Emitente { Razao = "PROVEDOR INTERNET LTDA", CNPJCPF = "11222333000181", IE = "123456789", Municipio = "Campinas", UF = "SP" },
            Destinatario = new NFModelo62_Destinatario { Razao = "ASSINANTE EXEMPLO", CNPJCPF = "12345678909" },
            Envio = new NFModelo62_Envio { Chave = "35240211222333000181620010000007771000007770", NumeroProtocolo = "335240000000777" },
            Observacao = Palavras(1500, "Obs")
        };
        // Eight items take two pages of six.
        var itens = Enumerable.Range(1, 8).Select(i => new NFModelo62_Itens
        {
            Descricao = "Plano internet " + i, CFOP = 5307, QuantidadeFat = 1, ValorUnit = 99.9m, ValorTotal = 99.9m
        }).ToList();

        // The print works from the note and items passed in, with fiscal details not loaded.
        var danfeCom = new DanfeCom(null, nota, itens, Empresa, null, false, "", "", loadFiscalDetails: false);

        // Eight items at six a page give two pages, with item 6 closing the first and item 8 on
        // the second.
        Assert.Equal(2, danfeCom.PageCount);
        Assert.Equal(2, PrintPDF.GetPageCount(danfeCom.PDF));
        var paginas = PdfTexto.Texto(danfeCom.PDF).Split('\f');
        Assert.Contains("Página 1/2", paginas[0]);
        Assert.Contains("Plano internet 6", paginas[0]);
        Assert.Contains("Página 2/2", paginas[1]);
        Assert.Contains("Plano internet 8", paginas[1]);
        // Header, key, protocol, total and notes repeat on every page. 8 × 99.90 = 799.20 prints
        // as R$ 799,20, and the 1500-word notes are cut on each page rather than continued.
        foreach (var pagina in paginas.Take(2))
        {
            Assert.Contains("PROVEDOR INTERNET LTDA", pagina);
            Assert.Contains("ASSINANTE EXEMPLO", pagina);
            // The number 777 is printed padded to nine digits.
            Assert.Contains("000000777", pagina);
            Assert.Contains("3524 0211 2223 3300 0181 6200 1000 0007 7710 0000 7770", pagina);
            Assert.Contains("335240000000777", pagina);
            Assert.Contains("R$ 799,20", pagina);
            Assert.Contains("Obs1 Obs2 Obs3", pagina);
            Assert.DoesNotContain("Obs1500", pagina);
        }
    }

    [Fact]
    public void DanfeCom_prints_an_item_whose_description_has_braces()
    {
        var nota = new NotaFiscal62
        {
            Modelo = 62, Serie = 1, NumeroNF = 778, TipoAmbiente = 1, DataEmissao = new DateTime(2024, 2, 10), Enviada = true,
            Emitente = new NFModelo62_Emitente { Razao = "PROVEDOR INTERNET LTDA", CNPJCPF = "11222333000181", IE = "123456789", Municipio = "Campinas", UF = "SP" },
            Destinatario = new NFModelo62_Destinatario { Razao = "ASSINANTE EXEMPLO", CNPJCPF = "12345678909" },
            Envio = new NFModelo62_Envio { Chave = "35240211222333000181620010000007781000007780", NumeroProtocolo = "335240000000778" }
        };
        var itens = new List<NFModelo62_Itens>
        {
            new() { Descricao = "Plano {Fibra} 300M", CFOP = 5307, QuantidadeFat = 1, ValorUnit = 99.9m, ValorTotal = 99.9m }
        };

        var danfeCom = new DanfeCom(null, nota, itens, Empresa, null, false, "", "", loadFiscalDetails: false);

        var texto = PdfTexto.Texto(danfeCom.PDF);
        // The braces must come out as written, next to the item's value of R$ 99,90.
        Assert.Contains("Plano {Fibra} 300M", texto);
        Assert.Contains("R$ 99,90", texto);
    }

    [Fact]
    public void Municipal_NFSe_in_the_layout_before_ABRASF_prints_provider_taker_items_and_values_twenty_items_a_page()
    {
        var rps = new NFSeCampinas_RPSRemessa
        {
            EmpresaID = 1, TipoAmbiente = 1, Enviada = true, SeriePrestacao = 1, SerieRPS = "A1", NumeroRPS = 321,
            DataEmissaoRPS = new DateTime(2024, 5, 2), CPFCNPJPrestador = "11222333000181",
            RazaoSocialPrestador = "PRESTADORA DE SERVIÇOS LTDA", InscricaoMunicipalPrestador = "1234567",
            CPFCNPJTomador = "12345678909", RazaoSocialTomador = "TOMADOR EXEMPLO", LogradouroTomador = "Av. Brasil",
            NumeroEnderecoTomador = "500", BairroTomador = "Jardim", CidadeTomadorDescricao = "Campinas", UF = "SP",
            EmailTomador = "tomador@exemplo.com.br", DDDTomador = "19", TelefoneTomador = "999990000",
            AliquotaAtividade = 2m, TipoRecolhimento = 'A', DescricaoRPS = "Hospedagem de sistemas - maio de 2024"
        };
        // Twenty-one items take two pages of twenty.
        var itens = Enumerable.Range(1, 21).Select(i => new NFSeCampinas_RPSRemessa_Itens
        {
            DiscriminacaoServico = "Hospedagem item " + i, Quantidade = 1, ValorUnitario = 150m, ValorTotal = 150m, Tributavel = 'S'
        }).ToList();
        var retorno = new NFSeCampinas_RPSRetorno
        {
            NFSeCampinas_RPSRemessaID = 1, NumeroNFe = 88, CodigoVerificacao = "ABCD1234XYZ", SerieRPS = "A1", NumeroRPS = 321,
            DataEmissaoRPS = new DateTime(2024, 5, 2, 10, 30, 0)
        };

        // With usarLayoutAbrasf off, the older layout is drawn, and 21 items at twenty a page give
        // two pages.
        var nfse = new NFSeMunicipal(rps, itens, retorno, Empresa, null, false, "", "", usarLayoutAbrasf: false);

        Assert.Equal(2, nfse.PageCount);
        Assert.Equal(2, PrintPDF.GetPageCount(nfse.PDF));
        // Item 20 is the last on the first page, and item 21 stands alone on the second.
        var paginas = PdfTexto.Texto(nfse.PDF).Split('\f');
        Assert.Contains("Hospedagem item 20", paginas[0]);
        Assert.Contains("Página 1/2", paginas[0]);
        Assert.Contains("Hospedagem item 21", paginas[1]);
        Assert.Contains("Página 2/2", paginas[1]);
        foreach (var pagina in paginas.Take(2))
        {
            // The NFSe number comes from the return, padded to eight digits. The printed issue
            // time also comes from the return, since only the return's date carries a time.
            Assert.Contains("00000088", pagina);
            Assert.Contains("02/05/2024 10:30:00", pagina);
            // Only the first eight characters of the verification code are asserted.
            Assert.Contains("ABCD1234", pagina);
            Assert.Contains("PRESTADORA DE SERVIÇOS LTDA", pagina);
            // The provider's CNPJ and the taker's CPF come out with their punctuation masks.
            Assert.Contains("11.222.333/0001-81", pagina);
            Assert.Contains("TOMADOR EXEMPLO", pagina);
            Assert.Contains("123.456.789-09", pagina);
            Assert.Contains("Hospedagem de sistemas - maio de 2024", pagina);
            // 21 items × 150 = 3,150, printed with Brazilian separators as R$ 3.150,00. The city
            // prints in upper case with its state after a hyphen.
            Assert.Contains("R$ 3.150,00", pagina);
            Assert.Contains("CAMPINAS-SP", pagina);
        }
    }
}
