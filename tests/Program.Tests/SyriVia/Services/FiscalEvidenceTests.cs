/*
 * Builds a temporary folder tree for each test instance, writes authorization returns and signed
 * NF-e XML into it, and asks FiscalProtocolEvidenceLocator which signed documents match the
 * request. The request carries the company, model, environment, series, number, protocol and known
 * lots. xUnit makes a new instance for each test and calls Dispose afterwards, which deletes the
 * tree. Two further tests check the history text from FiscalDuplicateRecoveryHistoryFormatter and
 * the guard FiscalSendState.EnsureCanSend.
 */
using System;
using System.IO;
using System.Linq;
using SyriVia.Services.Fiscal;
using SyriVia.Services.Invoices;
using Xunit;

namespace Program.Tests.SyriVia.Services;

/// <summary>
/// What the emitter's duplicate recovery rests on: the signed XML found on disk for an authorization
/// protocol, the history note written for it, and the send-state guard.
/// </summary>
public class FiscalEvidenceTests : IDisposable
{
    private const string Cnpj = "12345678000195";
    private const string Protocolo = "135250000012345";
    /// <summary>
    /// A new GUID per instance gives each test its own folder, so no test sees another test's
    /// files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "syrivia-evidence-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    // cUF 35, AAMM 2503, CNPJ, model 55, series 1, number 1234, tpEmis 1, cNF, check digit.
    private static string Chave(int numero = 1234) => "35" + "2503" + Cnpj + "55" + "001" + numero.ToString("000000000") + "1" + "12345678" + "9";

    /// <summary>
    /// A minimal NF-e whose Id is "NFe" plus the key; the DigestValue in its signature is what
    /// tells two signings of one key apart.
    /// </summary>
    private static string NFe(string chave, string digest, int numero = 1234) =>
        "<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infNFe Id=\"NFe" + chave + "\" versao=\"4.00\">" +
        "<ide><mod>55</mod><serie>1</serie><nNF>" + numero + "</nNF><tpAmb>2</tpAmb></ide><emit><CNPJ>" + Cnpj + "</CNPJ></emit></infNFe>" +
        "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><SignedInfo><Reference><DigestValue>" + digest + "</DigestValue></Reference></SignedInfo></Signature></NFe>";

    /// <summary>
    /// An authorization return with status 100 that links the key to Protocolo.
    /// </summary>
    private static string Protocol(string chave) =>
        "<retConsReciNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><protNFe><infProt><chNFe>" + chave + "</chNFe><nProt>" + Protocolo +
        "</nProt><cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo></infProt></protNFe></retConsReciNFe>";

    private void Write(string relativePath, string content)
    {
        var path = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>
    /// The CNPJ is given formatted while the folders are named by digits only, yet the search still
    /// finds them. Environment 2 matches the tpAmb of the written XML.
    /// </summary>
    private FiscalProtocolEvidenceSearchResult Search(int numero = 1234) => FiscalProtocolEvidenceLocator.Search(new FiscalProtocolEvidenceSearchRequest
    {
        RootPath = _root, Cnpj = "12.345.678/0001-95", NotaFiscalID = 77, Model = 55, Environment = 2, Series = 1, Number = numero,
        ProtocolNumber = Protocolo, KnownLots = new[] { "L100" }
    });

    [Fact]
    public void Signed_xml_beside_the_protocol_of_its_lot_is_the_candidate()
    {
        var chave = Chave();
        // The layout is root/guarda/CNPJ/lot, with the protocol file named after lot L100.
        Write(Path.Combine("guarda", Cnpj, "L100", "Protocolo_L100.xml"), Protocol(chave));
        Write(Path.Combine("guarda", Cnpj, "L100", "NFe_" + chave + ".xml"), NFe(chave, "abc="));
        // Another company's folder is never read.
        Write(Path.Combine("guarda", "99999999000199", "L100", "NFe_" + chave + ".xml"), NFe(chave, "zzz="));

        var result = Search();

        // There is exactly one candidate, because the other company's file with digest zzz= is not
        // counted.
        var candidate = Assert.Single(result.Candidates);
        Assert.Equal(chave, candidate.Key);
        Assert.Equal("abc=", candidate.DigestValue);
        Assert.Equal("L100", candidate.LotNumber);
        Assert.Equal(Path.Combine("guarda", Cnpj, "L100", "NFe_" + chave + ".xml"), candidate.RelativeXmlPath);
        Assert.False(result.HasConflicts);
        // Number 1235 does not match the 1234 inside the key, so nothing is found.
        Assert.Empty(Search(numero: 1235).Candidates);
    }

    [Fact]
    public void Attempt_folder_named_for_the_invoice_is_not_a_lot()
    {
        var chave = Chave();
        // Folder "77" is the request's NotaFiscalID; the file is still found, but with no lot
        // number.
        Write(Path.Combine("tentativas", Cnpj, "77", "retorno.xml"), Protocol(chave));
        Write(Path.Combine("tentativas", Cnpj, "77", "NFe_" + chave + ".xml"), NFe(chave, "abc="));

        var candidate = Assert.Single(Search().Candidates);

        Assert.Equal(chave, candidate.Key);
        Assert.Equal(string.Empty, candidate.LotNumber);
        Assert.Equal(Path.Combine("tentativas", Cnpj, "77", "NFe_" + chave + ".xml"), candidate.RelativeXmlPath);
    }

    [Fact]
    public void Same_key_signed_twice_with_different_digests_is_a_conflict_not_a_candidate()
    {
        var chave = Chave();
        Write(Path.Combine("guarda", Cnpj, "L100", "Protocolo_L100.xml"), Protocol(chave));
        Write(Path.Combine("guarda", Cnpj, "L100", "NFe_" + chave + ".xml"), NFe(chave, "abc="));
        // The same key sits in a temp folder with a different digest.
        Write(Path.Combine("temp", Cnpj, "L100", "NFe_" + chave + ".xml"), NFe(chave, "def="));

        var result = Search();

        // When two files of one key disagree, the key goes to ConflictingKeys and no candidate is
        // offered for it.
        Assert.Empty(result.Candidates);
        Assert.Equal(new[] { chave }, result.ConflictingKeys.ToArray());
    }

    [Fact]
    public void Recovery_history_flattens_the_sefaz_return_and_names_missing_fields()
    {
        var texto = FiscalDuplicateRecoveryHistoryFormatter.CreateFailure(new FiscalDuplicateRecoveryHistoryData
        {
            Documento = "NF-e", Numero = 1234, Serie = 0, RetornoOriginal = "539\r\n\tDuplicidade de NF-e", MotivoValidacao = "Digest diferente"
        });

        // Series 0 is printed as it is, not treated as missing.
        Assert.StartsWith("Duplicidade detectada, mas não autoaceita. Documento: NF-e; Número: 1234; Série: 0; Motivo da validação: Digest diferente;", texto);
        // The CR, LF and tab in the SEFAZ return collapse into single spaces.
        Assert.Contains("Retorno original da SEFAZ: 539 Duplicidade de NF-e;", texto);
        // A missing protocol and a missing authorization time are written as "não informado" and
        // "não informada".
        Assert.Contains("Protocolo: não informado;", texto);
        Assert.EndsWith("dhAut: não informada.", texto);

        // Two 5000-character fields overflow, so the text is cut to exactly MaxHistoryLength and
        // ends in an ellipsis character.
        var longo = FiscalDuplicateRecoveryHistoryFormatter.CreateSuccess(new FiscalDuplicateRecoveryHistoryData { RetornoOriginal = new string('x', 5000), MotivoProtocolo = new string('y', 5000) });
        Assert.Equal(FiscalDuplicateRecoveryHistoryFormatter.MaxHistoryLength, longo.Length);
        Assert.EndsWith("…", longo);
        // The original return on its own is cut to MaxOriginalReturnLength.
        Assert.Equal(FiscalDuplicateRecoveryHistoryFormatter.MaxOriginalReturnLength, FiscalDuplicateRecoveryHistoryFormatter.NormalizeOriginalReturn(new string('x', 5000)).Length);
    }

    [Fact]
    public void Send_state_guard_refuses_an_unknown_model_before_touching_the_database()
    {
        // Model 57 is rejected by argument range alone, so this test needs no database.
        Assert.Throws<ArgumentOutOfRangeException>(() => FiscalSendState.EnsureCanSend(57, 1, 10));
    }
}
