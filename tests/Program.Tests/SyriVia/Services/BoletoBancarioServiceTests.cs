/*
 * Runs the Bradesco boleto service end to end on in-memory fixtures. A fixed company, a payer, an
 * account factory and a boleto factory feed PrepararBoleto, RenderHtml, GerarRemessa and
 * LerRetorno. The fixed-width records they produce are sliced by 1-based column ranges. Return
 * files are built the same way: space-filled records with values placed at given columns, joined
 * by CRLF into a stream. The main test carries one boleto through all four steps and matches the
 * parsed settlement back to it; the others pin nosso número handling, its check digit, CNAB 240,
 * refusals and the online-registration negotiation number.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BoletoNetCore;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Services.Boletos;
using SyriVia.Services.TorveDor;
using Xunit;
using BoletoLocal = SyriVia.Classes.AcessoDados.Financeiro.Boletos;
using Utils = global::SyriVia.Utils;

namespace Program.Tests.SyriVia.Services;

/// <summary>
/// The bank-account boleto job (BoletoBancarioService) for a Bradesco account: the boleto prepared and
/// printed, the CNAB remittance written and the bank's return read back into its settlements, with the
/// nosso número, barcode and layout rules they rest on. No SQL Server: the bank is the account's BancoID.
/// </summary>
public class BoletoBancarioServiceTests
{
    /// <summary>
    /// Shared by every test and never modified by them; its name and the account's code are what
    /// the remittance header carries.
    /// </summary>
    private static readonly Empresas Empresa = new Empresas
    {
        RazaoSocial = "EMPRESA TESTE LTDA", CNPJ = "12.345.678/0001-95",
        Logradouro = "Rua Um", Numero = "1", Bairro = "Centro", NomeMunicipio = "Campinas", UF = "SP", CEP = "13010-000"
    };

    /// <summary>
    /// The payer whose CNPJ reappears stripped of punctuation and whose street and number reappear
    /// uppercased in the remittance detail.
    /// </summary>
    private static readonly Pessoas Sacado = new Pessoas
    {
        RazaoSocial = "CLIENTE EXEMPLO SA", CNPJCPF = "98.765.432/0001-10",
        Logradouro = "Av Dois", Numero = "200", Bairro = "Cambui", Municipio = "Campinas", UF = "SP", CEP = "13025-000"
    };

    /// <summary>TipoArquivoFormato 1 is CNAB 400; any other value CNAB 240.</summary>
    private static ContasBancarias Conta(int tipoArquivoFormato = 1, int bancoId = 237) => new ContasBancarias
    {
        BancoID = bancoId, Agencia = "1234-5", Conta = "0012345-6", CarteiraCodigo = "09", Codigo = "4567890",
        TipoArquivoFormato = tipoArquivoFormato
    };

    /// <summary>
    /// Each call gets a new GUID, so the Link assertion must use the same instance. When the nosso
    /// número is empty, the service falls back to BoletoID, as the tests below show. The dates,
    /// amount and percentages are what the remittance assertions expect.
    /// </summary>
    private static BoletoLocal Boleto(string nossoNumero, long boletoId = 4242) => new BoletoLocal
    {
        BoletoID = boletoId, GUID = Guid.NewGuid(), NossoNumero = nossoNumero, NumeroDocumento = "1001",
        DataDocumento = new DateTime(2025, 3, 3), DataVencimento = new DateTime(2025, 3, 10), ValorDocumento = 150.75m,
        PercentualMultaAtraso = 2m, PercentualJurosDiaAtraso = 0.033m
    };

    /// <summary>
    /// Empty entries are dropped, so a trailing line break does not produce an extra record.
    /// </summary>
    private static string[] Linhas(byte[] arquivo) =>
        Encoding.ASCII.GetString(arquivo).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Start and end are 1-based and inclusive, as written in the CNAB layouts: Campo(l, 395, 400)
    /// is Substring(394, 6).
    /// </summary>
    private static string Campo(string linha, int inicio, int fim) => linha.Substring(inicio - 1, fim - inicio + 1);

    /// <summary>
    /// Later values overwrite earlier ones where they overlap. A value running past tamanho makes
    /// CopyTo throw.
    /// </summary>
    private static string Registro(int tamanho, params (int Inicio, string Valor)[] campos)
    {
        var linha = new string(' ', tamanho).ToCharArray();
        foreach (var (inicio, valor) in campos)
            valor.CopyTo(0, linha, inicio - 1, valor.Length);
        return new string(linha);
    }

    /// <summary>
    /// Records are joined without a trailing CRLF, and the stream starts at position 0.
    /// </summary>
    private static MemoryStream Arquivo(params string[] registros) =>
        new MemoryStream(Encoding.ASCII.GetBytes(string.Join("\r\n", registros)));

    [Fact]
    public void Boleto_is_prepared_printed_sent_in_a_remittance_and_settled_from_the_bank_return()
    {
        var servico = new BoletoBancarioService();
        var boleto = Boleto("4242");

        var preparado = servico.PrepararBoleto(Empresa, Sacado, Conta(), boleto);

        Assert.Equal("4242", preparado.NossoNumero);
        Assert.Equal(Utils.pathSistema + "Boleto/" + boleto.GUID, preparado.Link);
        // Index 4 holds the general check digit; it is skipped here and compared with the
        // digitable line instead.
        var codigo = preparado.Barcode;
        Assert.Equal(44, codigo.Length);
        Assert.Equal("2379", codigo.Substring(0, 4));
        // 10/03/2025 is 16 days into the due-date factor's second cycle, which restarts at 1000 on 22/02/2025.
        Assert.Equal("1016" + "0000015075", codigo.Substring(5, 14));
        // Free field: agency, two-digit wallet, nosso número padded to 11 digits, and the account
        // digits before its dash.
        Assert.Equal("1234" + "09" + "00000004242" + "0012345" + "0", codigo.Substring(19));
        // Validar returns the line it accepted, or null; that line's index 32 must carry the
        // barcode's check digit.
        var linha = TorveDorLinhaDigitavel.Validar(preparado.LinhaDigitavel);
        Assert.NotNull(linha);
        Assert.Equal(codigo[4], linha![32]);
        // Changing the single digit at index 12 must make validation fail.
        Assert.Null(TorveDorLinhaDigitavel.Validar(linha.Substring(0, 12) + (linha[12] == '9' ? '0' : '9') + linha.Substring(13)));

        var html = servico.RenderHtml(Empresa, Sacado, Conta(), boleto);

        Assert.Contains(preparado.LinhaDigitavel, html);
        // Printed form is wallet/11-digit number-check digit.
        Assert.Contains("09/00000004242-3", html);
        Assert.Contains("<title>SyncNF-e - Impress&#227;o de Boleto</title>", html);
        Assert.Contains("<div class=\"syncnfe-boleto-page\">", html);
        Assert.Contains("<div class=\"syncnfe-boleto-header\"><img src=\"" + Utils.GetPublicSiteUrl("assets/images/logo/logo-2.webp"), html);
        // Captures the attributes of the img inside the EcdBar cell, so the checks below apply
        // only to the barcode image.
        var barra = Regex.Match(html, @"<td[^>]*class=""EcdBar""[^>]*>\s*<img(?<attrs>[^>]*)>");
        Assert.Contains("data-syncnfe-barcode=\"true\"", barra.Groups["attrs"].Value);
        Assert.DoesNotContain(" width=", barra.Groups["attrs"].Value);

        // Sequence 7 reappears in the header as MX0000007.
        var remessa = servico.GerarRemessa(Empresa, Conta(), new[] { new BoletoRemittanceEntry { Sacado = Sacado, Boleto = boleto } }, 7);

        Assert.Equal(TipoArquivo.CNAB400, remessa.TipoArquivo);
        Assert.Equal(1, remessa.QuantidadeBoletos);
        Assert.Equal(150.75m, remessa.ValorTotal);
        var registros = Linhas(remessa.Content);
        // Header, one detail, trailer.
        Assert.Equal(3, registros.Length);
        Assert.All(registros, l => Assert.Equal(400, l.Length));
        var header = registros[0];
        Assert.Equal("01REMESSA01COBRANCA       ", Campo(header, 1, 26));
        // Company code 4567890 left-padded with zeros to 20 characters.
        Assert.Equal("00000000000004567890", Campo(header, 27, 46));
        Assert.Equal("EMPRESA TESTE LTDA", Campo(header, 47, 76).Trim());
        Assert.Equal("237BRADESCO       ", Campo(header, 77, 94));
        Assert.Equal("MX0000007", Campo(header, 109, 117));
        // Columns 395-400 number the records 1, 2, 3 in file order.
        Assert.Equal("000001", Campo(header, 395, 400));
        var detalhe = registros[1];
        Assert.Equal("1", Campo(detalhe, 1, 1));
        // Zero, wallet 009, agency 01234, the account digits before the dash, then its check digit
        // 6.
        Assert.Equal("0" + "009" + "01234" + "0012345" + "6", Campo(detalhe, 21, 37));
        Assert.Equal("1001", Campo(detalhe, 38, 62).Trim());
        Assert.Equal("20200", Campo(detalhe, 66, 70));             // fine flag and 2.00 %
        // The 11-digit number followed by its check digit 3.
        Assert.Equal("000000042423", Campo(detalhe, 71, 82));
        Assert.Equal("01", Campo(detalhe, 109, 110));
        // Due date as ddMMyy.
        Assert.Equal("100325", Campo(detalhe, 121, 126));
        // 150.75 written as 15075 cents in 13 digits.
        Assert.Equal("0000000015075", Campo(detalhe, 127, 139));
        // Ends with the document date 03/03/2025 as ddMMyy.
        Assert.Equal("01N030325", Campo(detalhe, 148, 156));
        // 150.75 × 0.033 / 100 = 0.0497475, which rounds to 0.05 and is written as 5 cents.
        Assert.Equal("0000000000005", Campo(detalhe, 161, 173));   // 0.033 % of 150.75 a day, rounded
        // A type code followed by the payer's CNPJ digits.
        Assert.Equal("0298765432000110", Campo(detalhe, 219, 234));
        Assert.Equal("CLIENTE EXEMPLO SA", Campo(detalhe, 235, 274).Trim());
        Assert.Equal("AV DOIS, 200", Campo(detalhe, 275, 314).Trim());
        // CEP without its dash.
        Assert.Equal("13025000", Campo(detalhe, 327, 334));
        Assert.Equal("000002", Campo(detalhe, 395, 400));
        Assert.Equal("9", Campo(registros[2], 1, 1));
        Assert.Equal("000003", Campo(registros[2], 395, 400));

        // Header: generation date 110325 at column 95 and sequence 00042 at column 109. Detail:
        // wallet, number with digit, movement 06 on 110325, due 100325, value 15075, paid 15180,
        // credit 120325.
        var retorno = servico.LerRetorno(Conta(), Arquivo(
            Registro(400, (1, "02RETORNO01COBRANCA"), (77, "237BRADESCO"), (95, "110325"), (109, "00042"), (395, "000001")),
            Registro(400, (1, "1"), (22, "009"), (71, "000000042423"), (109, "06110325"), (117, "1001"), (147, "100325"),
                (153, "0000000015075"), (254, "0000000015180"), (296, "120325"), (319, "0000000000"), (395, "000002")),
            Registro(400, (1, "9"), (395, "000003"))));

        Assert.Equal(new DateTime(2025, 3, 11), retorno.DataGeracao);
        Assert.Equal(42, retorno.NumeroSequencial);
        Assert.Equal(TipoArquivo.CNAB400, retorno.TipoArquivo);
        var liquidacao = Assert.Single(retorno.Items);
        // Rebuilt from wallet 009, the 11-digit number and its check digit.
        Assert.Equal("09/00000004242-3", liquidacao.NossoNumero);
        Assert.Equal("00000004242", liquidacao.NossoNumeroBase);
        Assert.Equal("3", liquidacao.NossoNumeroDigito);
        Assert.Equal("1001", liquidacao.NumeroDocumento);
        Assert.Equal("06", liquidacao.CodigoMovimentoRetorno);
        Assert.Equal("Liquidação normal", liquidacao.DescricaoMovimentoRetorno);
        Assert.Equal(150.75m, liquidacao.ValorTitulo);
        // 15180 cents from column 254.
        Assert.Equal(151.80m, liquidacao.ValorPago);
        Assert.Equal(new DateTime(2025, 3, 10), liquidacao.DataVencimento);
        Assert.Equal(new DateTime(2025, 3, 12), liquidacao.DataCredito);
        Assert.Empty(liquidacao.MotivosOcorrencia);
        // The matcher compares against the stored number, so the prepared one is copied back
        // before matching.
        boleto.NossoNumero = preparado.NossoNumero;
        var baixa = BradescoReturnBoletoMatcher.Match(liquidacao, new[] { boleto });
        Assert.Equal(BradescoReturnBoletoMatchStatus.Matched, baixa.Status);
        // The match returns the candidate instance itself.
        Assert.Same(boleto, baixa.Boleto);
    }

    [Fact]
    public void Boleto_read_back_without_a_nosso_numero_gives_back_the_number_its_barcode_carries()
    {
        // The DAO reads a NULL nosso número as "".
        var preparado = new BoletoBancarioService().PrepararBoleto(Empresa, Sacado, Conta(), Boleto(""));

        // Barcode indices 25-35 hold the 11-digit nosso número, here taken from BoletoID 4242.
        Assert.Equal("00000004242", preparado.Barcode.Substring(25, 11));
        Assert.Equal("4242", preparado.NossoNumero);
    }

    /// <summary>
    /// Stored values with a check digit, and optionally a wallet prefix, reduce to the bare number.
    /// </summary>
    [Theory]
    [InlineData("000000042423")]       // number and check digit
    [InlineData("009000000042423")]    // wallet, number and check digit
    public void Stored_nosso_numero_with_its_check_digit_is_the_bank_number_without_it(string armazenado)
    {
        var preparado = new BoletoBancarioService().PrepararBoleto(Empresa, Sacado, Conta(), Boleto(armazenado));

        Assert.Equal("00000004242", preparado.Barcode.Substring(25, 11));
        Assert.Equal("4242", preparado.NossoNumero);
    }

    [Theory]
    [InlineData(4242, "3")]   // remainder 8: 11 - 8
    [InlineData(4244, "P")]   // remainder 1
    [InlineData(4249, "0")]   // remainder 0
    public void Remittance_carries_the_nosso_numero_check_digit_modulo_11_base_7_over_wallet_and_number(long boletoId, string digito)
    {
        // With an empty nosso número, boletoId becomes the number.
        var remessa = new BoletoBancarioService().GerarRemessa(Empresa, Conta(),
            new[] { new BoletoRemittanceEntry { Sacado = Sacado, Boleto = Boleto("", boletoId) } }, 1);

        // For 4242, wallet and number 0900000004242 are weighted 2 to 7 from the right: 2·2 + 4·3
        // + 2·4 + 4·5 + 9·7 = 107. The remainder 8 gives digit 11 − 8 = 3.
        Assert.Equal(boletoId.ToString().PadLeft(11, '0') + digito, Campo(Linhas(remessa.Content)[1], 71, 82));
    }

    [Fact]
    public void Account_of_another_file_format_writes_and_reads_CNAB_240()
    {
        var servico = new BoletoBancarioService();

        // Any format other than 1 selects CNAB 240.
        var remessa = servico.GerarRemessa(Empresa, Conta(tipoArquivoFormato: 0),
            new[] { new BoletoRemittanceEntry { Sacado = Sacado, Boleto = Boleto("4242") } }, 7);

        Assert.Equal(TipoArquivo.CNAB240, remessa.TipoArquivo);
        var linhas = Linhas(remessa.Content);
        // File header, batch header, segments P, Q and R, batch trailer, file trailer.
        Assert.Equal(7, linhas.Length);
        Assert.All(linhas, l => Assert.Equal(240, l.Length));
        // Bank 237, batch 0000, record type 0.
        Assert.Equal("23700000", Campo(linhas[0], 1, 8));
        Assert.Equal("1", Campo(linhas[0], 143, 143));
        // File sequence 7 padded to six digits, followed by 084.
        Assert.Equal("000007084", Campo(linhas[0], 158, 166));
        // Batch 0001, record type 1, operation R.
        Assert.Equal("23700011R01", Campo(linhas[1], 1, 11));
        Assert.Equal(new[] { "P", "Q", "R" }, new[] { Campo(linhas[2], 14, 14), Campo(linhas[3], 14, 14), Campo(linhas[4], 14, 14) });
        // Wallet 009, five zeros, the 11-digit number and check digit 3.
        Assert.Equal("009" + "00000" + "00000004242" + "3", Campo(linhas[2], 38, 57));
        // Due date as ddMMyyyy, then 15075 cents in 15 digits.
        Assert.Equal("10032025" + "000000000015075", Campo(linhas[2], 78, 100));
        Assert.Equal("2098765432000110", Campo(linhas[3], 18, 33));
        Assert.Equal("2", Campo(linhas[4], 66, 66));
        // Code 2, then a fine date one day after the due date, and 2.00 % written as 200.
        Assert.Equal("11032025" + "000000000000200", Campo(linhas[4], 67, 89));
        Assert.Equal("5", Campo(linhas[5], 8, 8));
        // Five records in the batch, one title, total 15075 cents.
        Assert.Equal("000005" + "000001" + "00000000000015075", Campo(linhas[5], 18, 46));
        Assert.Equal("23799999", Campo(linhas[6], 1, 8));
        // One batch and seven records in the file.
        Assert.Equal("000001000007", Campo(linhas[6], 18, 29));

        // Segment T carries the number, document, due date and value, with reason 03 at column
        // 214. Segment U carries the paid value and, from column 138, two dates, the second being
        // the credit date.
        var retorno = servico.LerRetorno(Conta(tipoArquivoFormato: 0), Arquivo(
            Registro(240, (1, "23700000"), (143, "211032025"), (158, "000015")),
            Registro(240, (1, "23700011T")),
            Registro(240, (1, "23700013"), (9, "00001T 06"), (38, "009" + "00000" + "00000004242" + "3"), (59, "1001"), (74, "10032025000000000015075"), (214, "03")),
            Registro(240, (1, "23700013"), (9, "00002U 06"), (78, "000000000015180"), (138, "1103202512032025")),
            Registro(240, (1, "23799999"))));

        // Header column 143 holds 2, then the date 11032025 and sequence 000015.
        Assert.Equal(new DateTime(2025, 3, 11), retorno.DataGeracao);
        Assert.Equal(15, retorno.NumeroSequencial);
        var item = Assert.Single(retorno.Items);
        Assert.Equal("00000004242", item.NossoNumeroBase);
        Assert.Equal("3", item.NossoNumeroDigito);
        Assert.Equal("06", item.CodigoMovimentoRetorno);
        Assert.Equal(150.75m, item.ValorTitulo);
        Assert.Equal(151.80m, item.ValorPago);
        Assert.Equal(new DateTime(2025, 3, 12), item.DataCredito);
        Assert.Equal(new[] { "03" }, item.MotivosOcorrencia);
    }

    [Fact]
    public void Boleto_remittance_or_return_the_bank_cannot_take_is_refused()
    {
        var servico = new BoletoBancarioService();

        // Thirteen digits do not fit the 11-digit nosso número.
        Assert.Throws<InvalidOperationException>(() => servico.PrepararBoleto(Empresa, Sacado, Conta(), Boleto("1234567890123")));
        // Bank 341 has no implementation here.
        Assert.Throws<NotSupportedException>(() => servico.PrepararBoleto(Empresa, Sacado, Conta(bancoId: 341), Boleto("4242")));
        // An entry without a boleto is rejected.
        Assert.Throws<InvalidOperationException>(() => servico.GerarRemessa(Empresa, Conta(), new[] { new BoletoRemittanceEntry { Sacado = Sacado } }, 1));
        // The header names bank 341 while the account is 237.
        Assert.Throws<InvalidOperationException>(() => servico.LerRetorno(Conta(), Arquivo(
            Registro(400, (1, "02RETORNO01COBRANCA"), (77, "341ITAU"), (395, "000001")),
            Registro(400, (1, "9"), (395, "000002")))));
    }

    [Theory]
    [InlineData("1234-5", "0012345-6", "123400000000012345")]
    [InlineData("512-3", "12345-6", "051200000000012345")]     // a three-digit agency is padded, not cut at its dash
    [InlineData("1234-5", "00012345-6", "123400000000012345")] // an account with an extra leading zero keeps seven digits
    public void Online_registration_negotiation_number_is_agency_and_account_without_their_check_digits(string agencia, string conta, string esperado)
    {
        // Only the agency and account strings change; the rest comes from Conta().
        var contaBancaria = Conta();
        contaBancaria.Agencia = agencia;
        contaBancaria.Conta = conta;
        var request = new global::SyriVia.Services.RegistrosOnlineBancarios.RegistrarBoletoBancoRequest
        {
            CodigoBanco = "237", Empresa = Empresa, Sacado = Sacado, ContaBancaria = contaBancaria, Boleto = Boleto("4242")
        };
        // BuildPayload is private static and reached by reflection. Renaming it or changing its
        // signature fails this test at run time, not at compile time.
        var buildPayload = typeof(global::SyriVia.Services.RegistrosOnlineBancarios.Bradesco.BradescoRegistroOnlineProvider)
            .GetMethod("BuildPayload", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;

        var payload = (global::SyriVia.Services.RegistrosOnlineBancarios.Bradesco.BradescoTituloRegistroRequest)buildPayload.Invoke(null, new object[] { request })!;

        // Four agency digits, then the account digits zero-padded to 14. For example, 512-3 and
        // 12345-6 give 0512 + 00000000012345.
        Assert.Equal(esperado, payload.nuNegociacao);
    }
}
