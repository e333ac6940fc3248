/*
 * Table-driven checks of small static helpers: phone validation and formatting, classification of
 * certificate error messages by a leading code or a structured code, expiry warnings keyed to day
 * counts, the resolution of a configured certificate path under a root, and CNPJ normalization.
 * Each row and fact stands alone, with no shared state.
 */
using System;
using SyriVia.Classes.Funcoes.Cadastros.Pessoas;
using SyriVia.Classes.Funcoes.Certificados;
using Xunit;

namespace Program.Tests.SyriVia.Funcoes;

public class WhatsappContatoTests
{
    [Theory]
    [InlineData("(11) 91234-5678", true)]
    [InlineData("1132345678", true)]        // landline: 8 digits starting 2-9
    [InlineData("", true)]                  // blank is allowed (optional field)
    [InlineData("01912345678", false)]      // area code cannot start with 0
    [InlineData("11812345678", false)]      // 9 digits must start with 9
    [InlineData("1112345678", false)]       // 8 digits cannot start with 1
    [InlineData("+55 11 91234-5678", false)] // only digits, parentheses, spaces and hyphens
    public void Valid_numbers(string numero, bool valido)
    {
        // Mask characters are set aside and the digits counted: 11 for a mobile number (area code
        // plus nine) and 10 for a landline.
        Assert.Equal(valido, WhatsappContato.Valido(numero));
    }

    [Fact]
    public void Format_and_refusal()
    {
        // Eleven digits format as area code, five and four; ten as area code, four and four.
        // Whitespace-only input gives an empty string, and too few digits throw instead.
        Assert.Equal("(11) 91234-5678", WhatsappContato.Formatar("11912345678"));
        Assert.Equal("(11) 3234-5678", WhatsappContato.Formatar("11 3234-5678"));
        Assert.Equal(string.Empty, WhatsappContato.Formatar(" "));
        Assert.Throws<ArgumentException>(() => WhatsappContato.Formatar("123"));
    }
}

public class CertificateErrorClassifierTests
{
    [Theory]
    [InlineData("285: Certificado transmissor inválido", null, CertificateErrorKind.Transmitter, "285")]
    [InlineData("  293 - Assinatura inválida", null, CertificateErrorKind.Signing, "293")]
    [InlineData("s002 - Certificado sem chave", null, CertificateErrorKind.Local, "S002")]
    [InlineData("S004: não localizado", 280, CertificateErrorKind.Transmitter, "280")] // the structured code wins
    [InlineData("539: Duplicidade", null, CertificateErrorKind.None, "")]
    [InlineData("Erro 285 no meio do texto", null, CertificateErrorKind.None, "")]
    [InlineData(null, 296, CertificateErrorKind.Signing, "296")]
    public void Classifies_by_prefix_or_code(string? mensagem, int? codigo, CertificateErrorKind kind, string code)
    {
        // A code counts only at the start of the message, after leading spaces, and an s prefix is
        // upper-cased; an unlisted leading number such as 539, or a listed one mid-text, gives
        // None with an empty code.
        var result = CertificateErrorClassifier.Classify(mensagem, codigo);
        Assert.Equal(kind, result.Kind);
        Assert.Equal(code, result.Code);
        // IsCertificateError is true exactly when Kind is not None.
        Assert.Equal(kind != CertificateErrorKind.None, result.IsCertificateError);
    }
}

public class CertificateExpiryWarningTests
{
    [Theory]
    [InlineData(60, true, "warning", "Vence em 60 dias")]
    [InlineData(20, false, "", "")]          // only the listed day counts warn
    [InlineData(1, true, "warning", "Vence em 1 dia")]
    [InlineData(0, true, "warning", "Vence hoje")]
    [InlineData(-3, true, "danger", "Expirado há 3 dias")]
    [InlineData(-6, false, "", "")]
    public void Warns_on_fixed_days(int dias, bool avisa, string severidade, string mensagem)
    {
        // A fixed now at 08:00 keeps the day arithmetic independent of the real clock.
        var hoje = new DateTime(2025, 3, 10, 8, 0, 0);
        // Expiry falls at 23:00 of the target day while now is 08:00, so the count is by calendar
        // day: with dias 0 the certificate is 15 hours away and still reads as today.
        var aviso = CertificadoValidadeAvisoHelper.Criar(hoje.Date.AddDays(dias).AddHours(23), hoje);
        Assert.Equal(dias, aviso.DiasParaVencimento);
        Assert.Equal(avisa, aviso.DeveAvisar);
        Assert.Equal(severidade, aviso.Severidade);
        // One gives the singular dia and 60 the plural; past dates switch the severity to danger.
        Assert.Equal(mensagem, aviso.MensagemCurta);
    }

    [Fact]
    public void Certificate_path_stays_inside_the_content_root()
    {
        string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "conteudo");
        Assert.Equal(System.IO.Path.Combine(root, "Certificados", "a.pfx"),
            CertificateSafety.ResolveConfiguredPath(System.IO.Path.Combine("Certificados", "a.pfx"), root));
        Assert.Throws<InvalidOperationException>(() =>
            CertificateSafety.ResolveConfiguredPath(System.IO.Path.Combine("..", "fora.pfx"), root));
        // The punctuation goes and the letters are upper-cased, while digits and letters are kept
        // in place.
        Assert.Equal("12ABC345000135", CertificadoA1Installer.NormalizeCnpjAlfanumerico("12.abc.345/0001-35"));
    }
}
