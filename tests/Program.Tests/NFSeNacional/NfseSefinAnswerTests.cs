/*
 * Feeds NfseResponseParser hand-built SEFIN answers and checks the outcome kind, key, number and
 * message it returns. It then checks whether NfseCorrelation ties an authorized answer back to the
 * DPS that was signed. Each answer is JSON holding an access key and a gzip, Base64 NFS-e whose
 * infNFSe embeds a signed DPS, so correlation can compare that embedded DPS with the one kept on
 * the attempt. The only mismatch used is a DPS signed over a different value.
 */
using System.Net;
using NFModeloServicoNacional_lib;
using Xunit;

namespace Program.Tests.NFSeNacional;

public class NfseSefinAnswerTests
{
    /// <summary>
    /// The default value matches the note's own value, and passing another value yields a DPS with
    /// the same Id but different content.
    /// </summary>
    private static string SignedDps(decimal value = 150m) =>
        new NfseXmlSigner().Sign(new NfseDpsBuilder().Build(NfseTestData.Note(2, value)), "infDPS", NfseTestData.Cert);

    /// <summary>The NFS-e SEFIN returns: infNFSe with its key and number, holding the DPS as sent.</summary>
    private static string Nfse(string key, long number, string signedDps)
    {
        // Drops whatever comes before the DPS element so it can be nested inside infNFSe; if no
        // DPS element is found, IndexOf gives -1 and Substring throws.
        var dps = signedDps.Substring(signedDps.IndexOf("<DPS", StringComparison.Ordinal));
        return $"<NFSe xmlns=\"http://www.sped.fazenda.gov.br/nfse\" versao=\"1.01\"><infNFSe Id=\"NFS{key}\"><nNFSe>{number}</nNFSe>"
            + $"<valores><vLiq>150.00</vLiq></valores>{dps}</infNFSe></NFSe>";
    }

    /// <summary>
    /// The NFS-e XML goes through NfsePayloadCodec, the same codec the parser uses to decode it, so
    /// the test covers a full compress and decode round trip.
    /// </summary>
    private static string Authorized(string key, long number, string signedDps) =>
        "{\"chaveAcesso\":\"" + key + "\",\"nfseXmlGZipB64\":\"" + NfsePayloadCodec.CompressBase64(Nfse(key, number, signedDps)) + "\"}";

    [Fact]
    public void An_authorized_answer_is_parsed_and_correlated_with_the_signed_dps()
    {
        var note = NfseTestData.Note(2);
        var signed = SignedDps();
        // The attempt holds the exact signed XML and the note's DPS id, and these are what
        // correlation compares against.
        var attempt = new NfseAttempt(1, signed, "{}", null, "Criada", null, note.IdDps!);

        // Status 201 Created is read as authorized, just as 200 OK is in the mismatch test.
        var result = NfseResponseParser.Parse(HttpStatusCode.Created, Authorized(note.AuthorizedKey!, 77, signed));

        Assert.Equal(NfseOutcomeKind.Authorized, result.Kind);
        Assert.Equal(note.AuthorizedKey, result.Key);
        Assert.Equal(77, result.Number);
        Assert.True(NfseCorrelation.MatchesAuthorizedDps(note, attempt, result));
    }

    [Fact]
    public void An_authorized_note_of_a_cpf_provider_for_a_cnpj_recipient_is_correlated()
    {
        // The issuer is given an 11-digit document while the recipient keeps its 14-digit one.
        var note = NfseTestData.Note(2, issuer: "12345678909");
        var signed = new NfseXmlSigner().Sign(new NfseDpsBuilder().Build(note), "infDPS", NfseTestData.Cert);
        var attempt = new NfseAttempt(1, signed, "{}", null, "Criada", null, note.IdDps!);

        var result = NfseResponseParser.Parse(HttpStatusCode.Created, Authorized(note.AuthorizedKey!, 77, signed));

        Assert.True(NfseCorrelation.MatchesAuthorizedDps(note, attempt, result));
    }

    [Fact]
    public void An_authorized_note_holding_another_dps_is_not_correlated()
    {
        var note = NfseTestData.Note(2);
        var attempt = new NfseAttempt(1, SignedDps(), "{}", null, "Criada", null, note.IdDps!);

        // The answer carries the note's own key but embeds a DPS signed over 151, so parsing still
        // succeeds and only correlation fails.
        var result = NfseResponseParser.Parse(HttpStatusCode.OK, Authorized(note.AuthorizedKey!, 77, SignedDps(151m)));

        Assert.Equal(NfseOutcomeKind.Authorized, result.Kind);
        Assert.False(NfseCorrelation.MatchesAuthorizedDps(note, attempt, result));
    }

    /// <summary>
    /// Each row pairs a status and body with the expected kind and message. An errors list gives
    /// Rejected, with code and description joined by a dash, even under status 200. Status 404 with
    /// an empty body gives NotFound with a fixed message. Statuses 503 and 429 give Uncertain,
    /// taking a plain body as it is or the mensagem field of a JSON body.
    /// </summary>
    [Theory]
    [InlineData(400, "{\"erros\":[{\"codigo\":\"E0014\",\"descricao\":\"DPS já informada\"}]}", NfseOutcomeKind.Rejected, "E0014 - DPS já informada")]
    [InlineData(200, "{\"erros\":[{\"codigo\":\"E0312\",\"descricao\":\"Código de tributação inválido\"}]}", NfseOutcomeKind.Rejected, "E0312 - Código de tributação inválido")]
    [InlineData(404, "", NfseOutcomeKind.NotFound, "Documento não encontrado.")]
    [InlineData(503, "indisponível", NfseOutcomeKind.Uncertain, "indisponível")]
    [InlineData(429, "{\"mensagem\":\"muitas requisições\"}", NfseOutcomeKind.Uncertain, "muitas requisições")]
    public void Rejections_duplicates_misses_and_failures_are_told_apart(int status, string body, NfseOutcomeKind kind, string message)
    {
        var result = NfseResponseParser.Parse((HttpStatusCode)status, body);

        Assert.Equal(kind, result.Kind);
        Assert.Equal(message, result.Message);
    }
}
