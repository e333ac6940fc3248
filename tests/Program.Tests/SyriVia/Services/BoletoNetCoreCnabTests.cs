using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BoletoNetCore;
using SyriVia.Services.TorveDor;
using Xunit;
using BoletosLote = BoletoNetCore.Boletos;

namespace Program.Tests.SyriVia.Services;

/// <summary>
/// The BoletoNetCore replacement the Boletos services call: Bradesco's "nosso número" check digit,
/// barcode and digitable line, the CNAB 400/240 remittance layouts and the return files read back.
/// </summary>
public class BoletoNetCoreCnabTests
{
    private static IBanco Bradesco()
    {
        var banco = Banco.Instancia(237);
        banco.Beneficiario = new Beneficiario
        {
            Nome = "EMPRESA TESTE LTDA",
            CPFCNPJ = "12345678000195",
            Codigo = "4567890",
            ContaBancaria = new ContaBancaria
            {
                Agencia = "1234", DigitoAgencia = "5", Conta = "0012345", DigitoConta = "6",
                CarteiraPadrao = "09", LocalPagamento = "Pagavel em qualquer banco ate o vencimento."
            },
            Endereco = new Endereco { LogradouroEndereco = "Rua Um", LogradouroNumero = "1", Bairro = "Centro", Cidade = "Campinas", UF = "SP", CEP = "13010000" }
        };
        return banco;
    }

    private static Boleto Boleto(IBanco banco, string nossoNumero = "2")
    {
        var boleto = new Boleto(banco)
        {
            Pagador = new Pagador
            {
                Nome = "CLIENTE EXEMPLO SA",
                CPFCNPJ = "98765432000110",
                Endereco = new Endereco { LogradouroEndereco = "Av Dois", LogradouroNumero = "200", Bairro = "Cambui", Cidade = "Campinas", UF = "SP", CEP = "13025000" }
            },
            NumeroDocumento = "1001",
            NossoNumero = nossoNumero,
            Carteira = "09",
            DataEmissao = new DateTime(2025, 3, 3),
            DataProcessamento = new DateTime(2025, 3, 3),
            DataVencimento = new DateTime(2025, 3, 10),
            ValorTitulo = 150.75m,
            PercentualMulta = 2m,
            PercentualJurosDia = 0.033m
        };
        boleto.ValidarDados();
        return boleto;
    }

    private static string F(string linha, int inicio, int fim) => linha.Substring(inicio - 1, fim - inicio + 1);

    [Theory]
    [InlineData("19", "2", "8")]   // remainder 3: 11 - 3
    [InlineData("09", "2", "P")]   // remainder 1
    [InlineData("09", "7", "0")]   // remainder 0
    public void Nosso_numero_check_digit_is_modulo_11_base_7_over_wallet_and_number(string carteira, string numero, string digito)
    {
        Assert.Equal(digito, BancoBradesco.DigitoNossoNumero(carteira, numero.PadLeft(11, '0')));
    }

    [Fact]
    public void Slip_gets_barcode_and_digitable_line_from_the_Bradesco_free_field()
    {
        var boleto = Boleto(Bradesco());

        Assert.Equal("00000000002", boleto.NossoNumero);
        Assert.Equal("09/00000000002-P", boleto.NossoNumeroFormatado);
        var codigo = boleto.CodigoBarra.CodigoDeBarras;
        Assert.Equal(44, codigo.Length);
        Assert.Equal("2379", codigo.Substring(0, 4));
        // 10/03/2025 is 16 days into the due-date factor's second cycle, which restarts at 1000 on 22/02/2025.
        Assert.Equal("1016" + "0000015075", codigo.Substring(5, 14));
        Assert.Equal("1234" + "09" + "00000000002" + "0012345" + "0", codigo.Substring(19));
        var linha = TorveDorLinhaDigitavel.Validar(boleto.CodigoBarra.LinhaDigitavel);
        Assert.NotNull(linha);
        Assert.Equal(codigo[4], linha![32]);
        Assert.Null(TorveDorLinhaDigitavel.Validar(linha.Substring(0, 12) + (linha[12] == '9' ? '0' : '9') + linha.Substring(13)));
    }

    [Fact]
    public void Slip_with_a_number_longer_than_the_bank_allows_is_refused()
    {
        Assert.Throws<InvalidOperationException>(() => Boleto(Bradesco(), "123456789012"));
        Assert.Throws<NotSupportedException>(() => Banco.Instancia(341));
    }

    [Fact]
    public void Cnab400_remittance_follows_the_Bradesco_layout()
    {
        var banco = Bradesco();
        var lote = new BoletosLote { Boleto(banco) };
        using var ms = new MemoryStream();
        new ArquivoRemessa(banco, TipoArquivo.CNAB400, 7).GerarArquivoRemessa(lote, ms, false);
        var linhas = Encoding.ASCII.GetString(ms.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(3, linhas.Length);
        Assert.All(linhas, l => Assert.Equal(400, l.Length));
        var header = linhas[0];
        Assert.Equal("01REMESSA01COBRANCA       ", F(header, 1, 26));
        Assert.Equal("00000000000004567890", F(header, 27, 46));
        Assert.Equal("237BRADESCO       ", F(header, 77, 94));
        Assert.Equal("MX0000007", F(header, 109, 117));
        Assert.Equal("000001", F(header, 395, 400));

        var detalhe = linhas[1];
        Assert.Equal("1", F(detalhe, 1, 1));
        Assert.Equal("0" + "009" + "01234" + "0012345" + "6", F(detalhe, 21, 37));
        Assert.Equal("1001", F(detalhe, 38, 62).Trim());
        Assert.Equal("20200", F(detalhe, 66, 70));             // fine flag and 2.00 %
        Assert.Equal("00000000002P", F(detalhe, 71, 82));
        Assert.Equal("01", F(detalhe, 109, 110));
        Assert.Equal("100325", F(detalhe, 121, 126));
        Assert.Equal("0000000015075", F(detalhe, 127, 139));
        Assert.Equal("01N030325", F(detalhe, 148, 156));
        Assert.Equal("0000000000005", F(detalhe, 161, 173));   // 0.033 % of 150.75 a day, rounded
        Assert.Equal("0298765432000110", F(detalhe, 219, 234));
        Assert.Equal("CLIENTE EXEMPLO SA", F(detalhe, 235, 274).Trim());
        Assert.Equal("AV DOIS, 200", F(detalhe, 275, 314).Trim());
        Assert.Equal("13025000", F(detalhe, 327, 334));
        Assert.Equal("000002", F(detalhe, 395, 400));

        Assert.Equal("9", F(linhas[2], 1, 1));
        Assert.Equal("000003", F(linhas[2], 395, 400));
    }

    [Fact]
    public void Cnab240_remittance_has_file_and_batch_records_around_segments_P_Q_R()
    {
        var banco = Bradesco();
        var lote = new BoletosLote { Boleto(banco) };
        using var ms = new MemoryStream();
        new ArquivoRemessa(banco, TipoArquivo.CNAB240, 7).GerarArquivoRemessa(lote, ms, false);
        var linhas = Encoding.ASCII.GetString(ms.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(7, linhas.Length);
        Assert.All(linhas, l => Assert.Equal(240, l.Length));
        Assert.Equal("23700000", F(linhas[0], 1, 8));
        Assert.Equal("1", F(linhas[0], 143, 143));
        Assert.Equal("000007084", F(linhas[0], 158, 166));
        Assert.Equal("23700011R01", F(linhas[1], 1, 11));
        Assert.Equal(new[] { "P", "Q", "R" }, new[] { F(linhas[2], 14, 14), F(linhas[3], 14, 14), F(linhas[4], 14, 14) });
        Assert.Equal("009" + "00000" + "00000000002" + "P", F(linhas[2], 38, 57));
        Assert.Equal("10032025" + "000000000015075", F(linhas[2], 78, 100));
        Assert.Equal("2098765432000110", F(linhas[3], 18, 33));
        Assert.Equal("2", F(linhas[4], 66, 66));
        Assert.Equal("11032025" + "000000000000200", F(linhas[4], 67, 89));
        Assert.Equal("5", F(linhas[5], 8, 8));
        Assert.Equal("000005" + "000001" + "00000000000015075", F(linhas[5], 18, 46));
        Assert.Equal("23799999", F(linhas[6], 1, 8));
        Assert.Equal("000001000007", F(linhas[6], 18, 29));
    }

    private static string Registro(int tamanho, params (int Inicio, string Valor)[] campos)
    {
        var linha = new string(' ', tamanho).ToCharArray();
        foreach (var (inicio, valor) in campos)
            valor.CopyTo(0, linha, inicio - 1, valor.Length);
        return new string(linha);
    }

    [Fact]
    public void Cnab400_return_gives_each_slip_with_movement_amount_paid_and_credit_date()
    {
        var arquivo = string.Join("\r\n",
            Registro(400, (1, "02RETORNO01COBRANCA"), (77, "237BRADESCO"), (95, "110325"), (109, "00042"), (395, "000001")),
            Registro(400, (1, "1"), (22, "009"), (71, "00000000002P"), (109, "06110325"), (117, "1001"), (147, "100325"),
                (153, "0000000015075"), (254, "0000000015180"), (296, "120325"), (319, "0000000000"), (395, "000002")),
            Registro(400, (1, "9"), (395, "000003")));
        var retorno = new ArquivoRetorno(Bradesco(), TipoArquivo.CNAB400, false);

        var boletos = retorno.LerArquivoRetorno(new MemoryStream(Encoding.ASCII.GetBytes(arquivo)));

        Assert.Equal(new DateTime(2025, 3, 11), retorno.DataGeracao);
        Assert.Equal(42, retorno.NumeroSequencial);
        var item = Assert.Single(boletos);
        Assert.Equal("00000000002", item.NossoNumero);
        Assert.Equal("09/00000000002-P", item.NossoNumeroFormatado);
        Assert.Equal("1001", item.NumeroDocumento);
        Assert.Equal("06", item.CodigoMovimentoRetorno);
        Assert.Equal("Liquidação normal", item.DescricaoMovimentoRetorno);
        Assert.Equal(150.75m, item.ValorTitulo);
        Assert.Equal(151.80m, item.ValorPago);
        Assert.Equal(new DateTime(2025, 3, 10), item.DataVencimento);
        Assert.Equal(new DateTime(2025, 3, 12), item.DataCredito);
        Assert.Empty(item.ListMotivosOcorrencia);

        var deOutroBanco = arquivo.Substring(0, 76) + "341" + arquivo.Substring(79);
        Assert.Throws<InvalidOperationException>(() =>
            new ArquivoRetorno(Bradesco(), TipoArquivo.CNAB400, false).LerArquivoRetorno(new MemoryStream(Encoding.ASCII.GetBytes(deOutroBanco))));
    }

    [Fact]
    public void Cnab240_return_joins_segments_T_and_U_of_each_slip()
    {
        var arquivo = string.Join("\r\n",
            Registro(240, (1, "23700000"), (143, "211032025"), (158, "000015")),
            Registro(240, (1, "23700011T")),
            Registro(240, (1, "23700013"), (9, "00001T 06"), (38, "009" + "00000" + "00000000002" + "P"), (59, "1001"), (74, "10032025000000000015075"), (214, "03")),
            Registro(240, (1, "23700013"), (9, "00002U 06"), (78, "000000000015180"), (138, "1103202512032025")),
            Registro(240, (1, "23799999")));
        var retorno = new ArquivoRetorno(Bradesco(), TipoArquivo.CNAB240, false);

        var item = Assert.Single(retorno.LerArquivoRetorno(new MemoryStream(Encoding.ASCII.GetBytes(arquivo))));

        Assert.Equal(new DateTime(2025, 3, 11), retorno.DataGeracao);
        Assert.Equal(15, retorno.NumeroSequencial);
        Assert.Equal("00000000002", item.NossoNumero);
        Assert.Equal("P", item.NossoNumeroDV);
        Assert.Equal("06", item.CodigoMovimentoRetorno);
        Assert.Equal(150.75m, item.ValorTitulo);
        Assert.Equal(151.80m, item.ValorPago);
        Assert.Equal(new DateTime(2025, 3, 12), item.DataCredito);
        Assert.Equal(new[] { "03" }, item.ListMotivosOcorrencia);
    }

    [Fact]
    public void Html_page_carries_the_line_and_the_embedded_barcode_the_print_customizer_targets()
    {
        var banco = Bradesco();
        var boleto = Boleto(banco);
        var html = new BoletoBancario { Boleto = boleto, Banco = banco, MostrarCodigoCarteira = true, ExibirDemonstrativo = true }
            .MontaHtmlEmbedded(false, false, null, null, 200);

        Assert.Contains(boleto.CodigoBarra.LinhaDigitavel, html);
        Assert.Contains("09/00000000002-P", html);
        Assert.Contains("</head>", html);
        var barcode = Regex.Match(html, @"<td[^>]*class=""[^""]*\bEcdBar\b[^""]*""[^>]*>\s*<img\b[^>]*src=""data:image/svg\+xml;base64,(?<svg>[^""]+)""[^>]*width=""(?<w>\d+)""");
        Assert.True(barcode.Success);
        // Interleaved 2 of 5 of 44 digits: 4 + 22 x 18 + 5 = 405 modules, drawn at 200 %.
        Assert.Equal("810", barcode.Groups["w"].Value);
        Assert.Contains("<rect", Encoding.UTF8.GetString(Convert.FromBase64String(barcode.Groups["svg"].Value)));
    }
}
