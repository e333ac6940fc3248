/*
 * Pins the exact output of static SyriVia.Utils helpers on fixed inputs. Covered: document and
 * phone normalising and masking, CNPJ check digits with letters, fixed-width fields for fiscal
 * files, MD5 hex, word wrapping, an identity-reseed SQL wrapper and URL joining. Each Theory row
 * pairs one input with its expected string.
 */
using SyriVia;
using Xunit;

namespace Program.Tests.SyriVia.Core;

using Utils = global::SyriVia.Utils;

/// <summary>The normalisers, masks and fixed-width fields that the DAOs, fiscal files and prints rest on.</summary>
public class UtilsTests
{
    [Theory]
    [InlineData("12.abc.345/01de-35", "12ABC34501DE35")]
    [InlineData(" 123.456.789-09 ", "12345678909")]
    [InlineData(null, "")]
    public void NormalizarDocumentoAlfanumerico_keeps_letters_and_digits_upper_case(string documento, string esperado)
    {
        // Dots, slashes, dashes and spaces go, letters are upper-cased, and null gives an empty
        // string instead of throwing.
        Assert.Equal(esperado, Utils.NormalizarDocumentoAlfanumerico(documento));
    }

    [Theory]
    [InlineData("12.345-6", "123456")]
    [InlineData("ISENTO", "")]
    [InlineData(null, "")]
    public void FiltraNumeros_keeps_only_digits(string texto, string esperado)
    {
        // Letters are dropped, so "ISENTO" yields an empty string, and null is treated the same.
        Assert.Equal(esperado, Utils.FiltraNumeros(texto));
    }

    [Theory]
    [InlineData("ISENTO", 0L)]
    [InlineData("000.000", 0L)]
    [InlineData("123.456.789", 123456789L)]
    public void FiltraNumeros_numeric_form_gives_zero_when_no_digit_counts(string ie, long esperado)
    {
        // With the second argument the result is a number: "ISENTO" has no digits and "000.000"
        // only zeros, so both give 0.
        Assert.Equal(esperado, Utils.FiltraNumeros(ie, 1));
    }

    [Theory]
    [InlineData("12345678909", "123.456.789-09")]
    [InlineData("11222333000181", "11.222.333/0001-81")]
    [InlineData("12abc34501de35", "12.ABC.345/01DE-35")]
    [InlineData("123", "123")]
    public void MascaraDocumento_masks_cpf_and_cnpj_by_length(string documento, string esperado)
    {
        // Eleven digits take the CPF mask and fourteen characters the CNPJ mask, with letters
        // upper-cased. The three-character input is returned unchanged.
        Assert.Equal(esperado, Utils.MascaraDocumento(documento));
    }

    [Theory]
    [InlineData("1933334444", "(19) 3333-4444")]
    [InlineData("19999998888", "(19) 99999-8888")]
    [InlineData("33334444", "3333-4444")]
    [InlineData("123", "123")]
    public void MascaraTelefone_masks_by_number_of_digits(string telefone, string esperado)
    {
        // Ten digits give an area code and 4-4 digits, eleven give an area code and 5-4, eight
        // give 4-4 with no area code, and three come back unchanged.
        Assert.Equal(esperado, Utils.MascaraTelefone(telefone));
    }

    [Theory]
    [InlineData("11.222.333/0001-81", true)]
    [InlineData("12.ABC.345/01DE-35", true)]
    [InlineData("11.222.333/0001-82", false)]
    [InlineData("00.000.000/0000-00", false)]
    [InlineData("1122233300018", false)]
    public void IsCnpjAlfanumericoValido_checks_both_digits(string cnpj, bool valido)
    {
        // The third row changes only the last check digit, so it must fail. The all-zero number is
        // refused, and 13 digits are one short of a CNPJ.
        Assert.Equal(valido, Utils.IsCnpjAlfanumericoValido(cnpj));
    }

    [Fact]
    public void Fixed_width_fields_pad_and_cut_to_their_width()
    {
        // GetNumeros keeps the digits and left-pads with zeros (12.3 gives 00123), or keeps the
        // leftmost digits when too long (123456 gives 123). GetNumerosRight pads with spaces on
        // the right.
        Assert.Equal("00123", Utils.GetNumeros("12.3", 5));
        Assert.Equal("123", Utils.GetNumeros(123456, 3));
        Assert.Equal("1933334444  ", Utils.GetNumerosRight("19 3333-4444", 12));
        Assert.Equal("AB  ", Utils.GetString("AB", 4));
        Assert.Equal("ABC", Utils.GetString("ABCDE", 3));
        // GetDecimal scales by 10^2 and left-pads with zeros: 12.34 becomes 1234, then 00000001234
        // at width 11.
        Assert.Equal("00000001234", Utils.GetDecimal(12.34m, 2, 11));
        // 18 scaled by 10^2 is 1800, wider than 2 places, and the chain keeps the leading 18.
        Assert.Equal("18", Utils.GetNumeros(Utils.GetDecimal(18m, 2, 2), 2));
        Assert.Equal("20240305", Utils.GetData(new System.DateTime(2024, 3, 5)));
        // Dates come out as yyyyMMdd, and null gives eight zeros rather than throwing.
        Assert.Equal("00000000", Utils.GetData(null));
    }

    [Fact]
    public void GetMD5_is_upper_case_hex_of_the_encoded_text()
    {
        // The first value is the standard MD5 of "abc" in upper-case hex. The second assert shows
        // that the chosen encoding changes the hash of accented text, so the default encoding
        // differs from ISO-8859-1 for this input.
        Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Utils.GetMD5("abc"));
        Assert.NotEqual(Utils.GetMD5("ação"), Utils.GetMD5("ação", System.Text.Encoding.GetEncoding("iso-8859-1")));
    }

    [Fact]
    public void WordWrap_breaks_lines_at_spaces_within_the_width()
    {
        // Breaks at the last space that fits in 7 columns, keeps existing CRLF breaks, and cuts a
        // word longer than the width hard at 4.
        Assert.Equal("aaa bbb\r\nccc", Utils.WordWrap("aaa bbb ccc", 7));
        Assert.Equal("ab\r\ncd", Utils.WordWrap("ab\r\ncd", 7));
        Assert.Equal("abcd\r\nef", Utils.WordWrap("abcdef", 4));
    }

    [Fact]
    public void Insert_wrapper_realigns_the_identity_before_the_insert()
    {
        // The INSERT follows a check that reseeds the identity when MAX of the key column is above
        // IDENT_CURRENT, so the next identity value is not one that existing rows already use.
        string sql = Utils.Get_InsertSQL_DBCCCHECKIDENT("Boletos", "BoletoID", "INSERT INTO Boletos (X) VALUES (@X)");

        Assert.StartsWith("IF (SELECT MAX([BoletoID]) FROM [Boletos]) > ISNULL(IDENT_CURRENT('[Boletos]'), 0)", sql);
        Assert.Contains("DBCC CHECKIDENT ('[Boletos]', RESEED) WITH NO_INFOMSGS;", sql);
        Assert.EndsWith("INSERT INTO Boletos (X) VALUES (@X)", sql);
    }

    [Theory]
    [InlineData("http://127.0.0.1:5000/", "/Boleto/abc", "http://127.0.0.1:5000/Boleto/abc")]
    [InlineData("http://127.0.0.1:5000", "Boleto/abc", "http://127.0.0.1:5000/Boleto/abc")]
    [InlineData("", "/x", "x")]
    public void CombineUrl_joins_with_one_slash(string baseUrl, string caminho, string esperado)
    {
        // Joins with exactly one slash whichever side has it. An empty base leaves the path with
        // its leading slash removed.
        Assert.Equal(esperado, Utils.CombineUrl(baseUrl, caminho));
    }
}
