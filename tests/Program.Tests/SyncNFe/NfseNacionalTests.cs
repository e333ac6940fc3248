using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Emissor.Infrastructure.Services;
using NFModeloServicoNacional_lib;
using NFModeloServicoNacional_lib.SEFIN;
using Sefaz;
using SyncNFe;
using Xunit;

namespace Program.Tests.SyncNFe;

/// <summary>
/// The emitter's NFS-e Nacional job (frmPrincipal.ProcessarNotaNfseNacional, as the cycle runs it for
/// each note of the API's NFS-e queues) against the API stand-in and the SEFIN replacement of
/// stubs/Sefaz, both in-process on free loopback ports (SEFIN through SYNCNFE_SEFIN_URL_BASE), with a
/// throw-away A1 certificate made here with openssl.
/// </summary>
[Collection("EmissorDataPaths")]
public class NfseNacionalTests
{
    /// <summary>
    /// Company 7 is Ana's only company in the API fixture. The Cnpj goes into the certificate's
    /// subject, each Nota and IdDps, and Municipio into Nota and IdDps.
    /// </summary>
    private const int EmpresaID = 7;
    private const string Cnpj = "12345678000195";
    private const string Municipio = "3550308";

    /// <summary>
    /// Lazy in its default thread-safe mode runs the factory once per process, so openssl runs only
    /// for the first test that reads Certificado.Value. The PEM and PFX files are deleted in
    /// finally, and the certificate lives on from the bytes loaded before.
    /// </summary>
    private static readonly Lazy<X509Certificate2> Certificado = new(() =>
    {
        string pasta = Path.Combine(Path.GetTempPath(), "syncnfe-nfse-cert-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        try
        {
            // -nodes leaves the key unencrypted for the next step, and -days 2 keeps the
            // certificate short-lived. The CN holds a name followed by a colon and the same Cnpj
            // the notes use as issuer.
            OpenSsl(pasta, "req -x509 -newkey rsa:2048 -nodes -days 2 -subj \"/CN=EMPRESA TESTE LTDA:" + Cnpj + "\" -keyout chave.pem -out cert.pem");
            // The key and certificate protection and the MAC algorithm are named explicitly, so
            // the PFX format does not depend on the installed openssl's defaults.
            OpenSsl(pasta, "pkcs12 -export -inkey chave.pem -in cert.pem -out cert.pfx -passout pass:teste -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            return new X509Certificate2(File.ReadAllBytes(Path.Combine(pasta, "cert.pfx")), "teste", X509KeyStorageFlags.Exportable);
        }
        finally
        {
            Directory.Delete(pasta, true);
        }
    });

    /// <summary>
    /// Standard error is read to the end before WaitForExit, so a full error pipe cannot stall the
    /// process. A nonzero exit throws with openssl's message, and Lazy caches that exception and
    /// rethrows it on later reads of Certificado.Value.
    /// </summary>
    private static void OpenSsl(string pasta, string argumentos)
    {
        using var processo = Process.Start(new ProcessStartInfo("openssl", argumentos) { WorkingDirectory = pasta, UseShellExecute = false, RedirectStandardError = true })!;
        string erro = processo.StandardError.ReadToEnd();
        processo.WaitForExit();
        if (processo.ExitCode != 0) throw new InvalidOperationException("openssl " + argumentos + ": " + erro);
    }

    /// <summary>The API stand-in, the SEFIN replacement and the emitter's client logged in for company 7.</summary>
    private sealed class Ambiente : IDisposable
    {
        private readonly string _pastaSefin;
        private readonly bool _apagarSefin;

        /// <summary>apagarSefin false leaves SEFIN's record (its data folder) to the next Ambiente.</summary>
        public Ambiente(string pastaSefin, bool apagarSefin = true)
        {
            _pastaSefin = pastaSefin;
            _apagarSefin = apagarSefin;
            Api = new EmissorApiFixture();
            var livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            Sefin = new ServidorSefaz(new Configuracao { Porta = porta, PastaDados = pastaSefin });
            Sefin.Iniciar();
            Environment.SetEnvironmentVariable(SefinUrl.VariavelUrlBase, Sefin.Endereco);
            Cliente = Api.NovoCliente();
            // Blocks on the log-in so the constructor returns with an open session. Ana has one
            // company, so no company choice comes up.
            Cliente.StartEmissorLoginAsync(global::SyncNFe.Utils.Encriptar("ana@exemplo.com.br|ana123")).GetAwaiter().GetResult();
        }

        public EmissorApiFixture Api { get; }
        public ServidorSefaz Sefin { get; }
        public WebServiceNFeClient Cliente { get; }
        /// <summary>
        /// The job writes its lines here through Log.Add. Tests join them into assertion messages
        /// to show what happened on a failure.
        /// </summary>
        public List<string> Log { get; } = new();

        /// <summary>
        /// Queue and received folders sit under the API's data folder as fila/7/&lt;queue&gt; and
        /// recebidos/7/&lt;name&gt;. PastaNfse lies under the emitter's own data path.
        /// </summary>
        public string PastaFila(string fila) => Path.Combine(Api.Servidor.Estado.PastaDados, "fila", EmpresaID.ToString(), fila);
        public string PastaRecebidos(string nome) => Path.Combine(Api.Servidor.Estado.PastaDados, "recebidos", EmpresaID.ToString(), nome);
        public string PastaNfse => Path.Combine(Api.DadosEmissor, "NFSeNacional");
        public string[] LogSefin() => File.Exists(Path.Combine(_pastaSefin, "Sefaz.log")) ? File.ReadAllLines(Path.Combine(_pastaSefin, "Sefaz.log")) : Array.Empty<string>();

        /// <summary>
        /// Files are named &lt;id&gt;.json, and the same name turns up under the queue's
        /// processados folder once the note has been handled.
        /// </summary>
        public void Enfileirar(string fila, long id, string json)
        {
            Directory.CreateDirectory(PastaFila(fila));
            File.WriteAllText(Path.Combine(PastaFila(fila), id + ".json"), json);
        }

        /// <summary>What the cycle does with one NFS-e queue: the ids from the API, each note through the job.</summary>
        public NfseProcessResult[] Processar(NfseOperation operacao)
        {
            // A fresh encrypted key of company id and current time is made for the listing, and
            // another for each note.
            string key = global::SyncNFe.Utils.Encriptar(EmpresaID + "|" + DateTime.Now);
            // Blocks on the listing, so an empty queue gives an empty array. ToArray forces every
            // listed note through the job, in listed order, before returning.
            return Cliente.ListNfseAsync(key, operacao).GetAwaiter().GetResult()
                .Select(id => frmPrincipal.ProcessarNotaNfseNacional(Cliente, Certificado.Value, global::SyncNFe.Utils.Encriptar(EmpresaID + "|" + DateTime.Now),
                    id, operacao, PastaNfse, Log.Add))
                .ToArray();
        }

        public RecebidoApiResumo[] Recebidos(string rota)
            => Api.Servidor.Estado.Recebidos.Where(item => item.Rota == rota).Select(item => new RecebidoApiResumo(item.Corpo)).ToArray();

        /// <summary>
        /// The process-wide SEFIN variable is cleared first, then both servers stop. With
        /// apagarSefin false, SEFIN's folder and record stay for the next Ambiente. An IOException
        /// on delete is ignored.
        /// </summary>
        public void Dispose()
        {
            Environment.SetEnvironmentVariable(SefinUrl.VariavelUrlBase, null);
            Sefin.Dispose();
            Api.Dispose();
            if (_apagarSefin) try { Directory.Delete(_pastaSefin, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Texto gives null for a missing property, but throws if the property is not a JSON string.
    /// </summary>
    private sealed class RecebidoApiResumo
    {
        public RecebidoApiResumo(string corpo) => Corpo = JsonNode.Parse(corpo).AsObject();
        public JsonObject Corpo { get; }
        public string Texto(string nome) => Corpo[nome]?.GetValue<string>();
    }

    /// <summary>A note as the web system's store loads it (005's NfseDocument), for the queue folder.</summary>
    private static string Nota(long id, long? numero = null, string idDps = null) => JsonSerializer.Serialize(new NfseDocument
    {
        Id = id,
        CompanyId = EmpresaID,
        Environment = 2,
        Number = numero,
        IdDps = idDps,
        Series = "1",
        Competence = new DateTime(2025, 3, 1),
        IssuedAt = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.FromHours(-3)),
        IssuingCityCode = Municipio,
        IssuerDocument = Cnpj,
        IssuerDocumentType = "J",
        IssuerMunicipalRegistration = "12345",
        IssuerTaxRegime = "0",
        SimpleNationalOption = 1,
        RecipientDocument = "98765432000110",
        RecipientDocumentType = "J",
        RecipientName = "CLIENTE TESTE LTDA",
        RecipientPostalCode = "01001000",
        RecipientCityCode = Municipio,
        RecipientStreet = "RUA DIREITA",
        RecipientNumber = "10",
        RecipientDistrict = "CENTRO",
        RecipientEmail = "cliente@example.com",
        ServiceCityCode = Municipio,
        NationalTaxCode = "010301",
        NbsCode = "115069000",
        ServiceDescription = "LICENCIAMENTO DE SOFTWARE",
        ServiceValue = 150m,
        IssRetentionType = 1
    });

    /// <summary>
    /// Worked example: IdDps(1) is "DPS" + 3550308 + "2" + 12345678000195 + "00001" +
    /// 000000000000001, 45 characters in all.
    /// </summary>
    private static string IdDps(long numero) => "DPS" + Municipio + "2" + Cnpj + "00001" + numero.ToString("D15");

    /// <summary>
    /// Each test gets its own SEFIN folder. The reconciliation test passes the same one to both of
    /// its Ambientes.
    /// </summary>
    private static string NovaPasta() => Path.Combine(Path.GetTempPath(), "syncnfe-sefin-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void A_queued_note_is_prepared_signed_sent_issued_and_finalized_at_the_API()
    {
        string pastaSefin = NovaPasta();
        using var ambiente = new Ambiente(pastaSefin);
        // Nota(10) has no number or IdDps, so the processed file must show the number the API
        // reserved, IdDps(1).
        ambiente.Enfileirar(EstadoApiFilas.Envio, 10, Nota(10));

        var resultado = Assert.Single(ambiente.Processar(NfseOperation.Send));

        Assert.True(resultado != null && resultado.FiscalSuccess, string.Join(" | ", ambiente.Log));
        Assert.Equal("autorizada", resultado.Status);
        // The API reserved the DPS number (the company's first) and received the NFS-e with its key.
        var nota = JsonNode.Parse(File.ReadAllText(Path.Combine(ambiente.PastaFila(EstadoApiFilas.Envio), "processados", "10.json"))).AsObject();
        Assert.Equal(IdDps(1), nota["IdDps"].GetValue<string>());
        string chave = nota["AuthorizedKey"].GetValue<string>();
        // The issued note's key must have 50 characters, and the issued XML carries it in an Id
        // prefixed with NFS.
        Assert.Equal(50, chave.Length);
        string nfse = File.ReadAllText(Path.Combine(ambiente.PastaRecebidos("autorizados-NFSeNacional"), chave + "-nfse.xml"));
        Assert.Contains("Id=\"NFS" + chave + "\"", nfse);
        Assert.Contains("Id=\"" + IdDps(1) + "\"", nfse);
        // NotaNfse keeps the note's attempts, so Single fails if the job sent it more than once.
        Assert.Equal("Autorizada", ambiente.Api.Servidor.NotaNfse(EmpresaID, 10).Tentativas.Single().Situacao);
        Assert.Single(ambiente.Recebidos("api/NFSeNacional/autorizacao/finalizar"));
        Assert.Contains(ambiente.LogSefin(), linha => linha.Contains("POST /API/SefinNacional/nfse -> 201"));
        // The emitter keeps the signed DPS and the issued NFS-e under its data folder.
        Assert.Single(Directory.GetFiles(Path.Combine(ambiente.PastaNfse, "tentativas", Cnpj, "10"), "envio.xml", SearchOption.AllDirectories));
        Assert.Single(Directory.GetFiles(Path.Combine(ambiente.PastaNfse, "xmls", Cnpj), chave + "-nfse.xml", SearchOption.AllDirectories));
        // A second pass lists nothing, since the queue file has moved to processados.
        Assert.Empty(ambiente.Processar(NfseOperation.Send));
    }

    [Fact]
    public void The_same_DPS_sent_again_is_reconciled_with_the_NFS_e_already_issued_not_issued_twice()
    {
        string pastaSefin = NovaPasta();
        string chave;
        // apagarSefin false keeps SEFIN's folder, with the NFS-e already issued, for the second
        // Ambiente, while the API and emitter folders are new.
        using (var primeira = new Ambiente(pastaSefin, apagarSefin: false))
        {
            primeira.Enfileirar(EstadoApiFilas.Envio, 10, Nota(10, 42, IdDps(42)));
            Assert.True(Assert.Single(primeira.Processar(NfseOperation.Send))?.FiscalSuccess, string.Join(" | ", primeira.Log));
            // The key is taken from the stored file name <key>-nfse.xml, because the first
            // Ambiente's folders are gone after its Dispose.
            chave = Path.GetFileName(Directory.GetFiles(primeira.PastaRecebidos("autorizados-NFSeNacional")).Single()).Replace("-nfse.xml", "");
        }

        // An API that lost the authorization (the note queued again with its reserved number): the
        // same DPS goes to SEFIN again, which answers E0014, and the emitter takes the NFS-e issued before.
        using var segunda = new Ambiente(pastaSefin);
        segunda.Enfileirar(EstadoApiFilas.Envio, 10, Nota(10, 42, IdDps(42)));
        var resultado = Assert.Single(segunda.Processar(NfseOperation.Send));

        Assert.True(resultado != null && resultado.FiscalSuccess, string.Join(" | ", segunda.Log));
        // Sefaz.log covers both Ambientes since the folder is shared. The single 201 is the first
        // run's issue, and the second run got a 400 and then a DPS lookup answering 200.
        Assert.Contains(segunda.LogSefin(), linha => linha.Contains("POST /API/SefinNacional/nfse -> 400"));
        Assert.Contains(segunda.LogSefin(), linha => linha.Contains("GET /API/SefinNacional/dps/" + IdDps(42) + " -> 200"));
        Assert.Single(segunda.LogSefin(), linha => linha.Contains("POST /API/SefinNacional/nfse -> 201"));
        Assert.True(File.Exists(Path.Combine(segunda.PastaRecebidos("autorizados-NFSeNacional"), chave + "-nfse.xml")));
        Assert.Equal(chave, JsonNode.Parse(File.ReadAllText(Path.Combine(segunda.PastaFila(EstadoApiFilas.Envio), "processados", "10.json")))["AuthorizedKey"].GetValue<string>());
    }

    [Fact]
    public void A_cancel_request_ends_in_the_event_SEFIN_registered_reported_to_the_API()
    {
        string pastaSefin = NovaPasta();
        using var ambiente = new Ambiente(pastaSefin);
        ambiente.Enfileirar(EstadoApiFilas.Envio, 10, Nota(10));
        Assert.True(Assert.Single(ambiente.Processar(NfseOperation.Send))?.FiscalSuccess, string.Join(" | ", ambiente.Log));
        // Asked to cancel: the issued note's file (with its key) goes to the cancel queue.
        string emitida = File.ReadAllText(Path.Combine(ambiente.PastaFila(EstadoApiFilas.Envio), "processados", "10.json"));
        string chave = JsonNode.Parse(emitida)["AuthorizedKey"].GetValue<string>();
        // The processed file, carrying its AuthorizedKey, is queued for cancel under the same id
        // 10.
        ambiente.Enfileirar(EstadoApiFilas.Cancelamento, 10, emitida);

        var resultado = Assert.Single(ambiente.Processar(NfseOperation.Cancel));

        Assert.True(resultado != null && resultado.FiscalSuccess, string.Join(" | ", ambiente.Log));
        Assert.Equal("cancelada", resultado.Status);
        Assert.Contains(ambiente.LogSefin(), linha => linha.Contains("POST /API/SefinNacional/nfse/" + chave + "/eventos -> 201"));
        string evento = File.ReadAllText(Path.Combine(ambiente.PastaRecebidos("cancelamentos-NFSeNacional"), chave + "-cancelamento.xml"));
        Assert.Contains("<chNFSe>" + chave + "</chNFSe>", evento);
        Assert.Contains("e101101", evento);
        Assert.Single(ambiente.Recebidos("api/NFSeNacional/cancelamento/finalizar"));
        Assert.True(File.Exists(Path.Combine(ambiente.PastaFila(EstadoApiFilas.Cancelamento), "processados", "10.json")));
        // Once handled, the cancel queue lists nothing.
        Assert.Empty(ambiente.Processar(NfseOperation.Cancel));
    }

    [Fact]
    public void A_DPS_SEFIN_rejects_is_reported_to_the_API_as_the_note_s_error()
    {
        string pastaSefin = NovaPasta();
        using var ambiente = new Ambiente(pastaSefin);
        // The IdDps names another number than the DPS carries: SEFIN refuses it.
        ambiente.Enfileirar(EstadoApiFilas.Envio, 11, Nota(11, 5, IdDps(6)));

        var resultado = Assert.Single(ambiente.Processar(NfseOperation.Send));

        Assert.NotNull(resultado);
        Assert.False(resultado.FiscalSuccess);
        Assert.Equal("rejeitada", resultado.Status);
        Assert.Contains(ambiente.LogSefin(), linha => linha.Contains("POST /API/SefinNacional/nfse -> 400"));
        // The rejection reaches erro-preparacao with SEFIN's code in Message, no finalization is
        // sent, and the note still leaves the queue for processados.
        var erro = Assert.Single(ambiente.Recebidos("api/NFSeNacional/erro-preparacao"));
        Assert.Contains("E9004", erro.Texto("Message"));
        Assert.Equal("Rejected", ambiente.Api.Servidor.NotaNfse(EmpresaID, 11).Tentativas.Single().Situacao);
        Assert.Empty(ambiente.Recebidos("api/NFSeNacional/autorizacao/finalizar"));
        Assert.True(File.Exists(Path.Combine(ambiente.PastaFila(EstadoApiFilas.Envio), "processados", "11.json")));
    }

    private static class EstadoApiFilas
    {
        public const string Envio = global::EmissorApi.EstadoApi.FilaNfseNacional;
        public const string Cancelamento = global::EmissorApi.EstadoApi.FilaCancelamentoNfseNacional;
    }
}
