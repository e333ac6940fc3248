using System.Text.Json;
using System.Text.Json.Nodes;
using Emissor.Core.Models;
using NFModeloServicoNacional_lib.SEFIN;
using Xunit;

namespace Program.Tests.SyncNFe;

/// <summary>
/// The example inputs shipped with the API stand-in (stubs/EmissorApi/exemplos, laid out as its
/// queues), queued as a user queues them, through the emitter's cycles against both stand-ins.
/// </summary>
[Collection("EmissorDataPaths")]
public class ExemplosFilaTests
{
    private readonly Xunit.Abstractions.ITestOutputHelper _saida;

    public ExemplosFilaTests(Xunit.Abstractions.ITestOutputHelper saida) => _saida = saida;

    [Fact]
    public async Task The_shipped_examples_end_authorized_voided_corrected_and_cancelled()
    {
        using var emissor = new EmissorEmExecucao(_saida);
        // Set before Abrir so the first cycle already sees it. It is cleared in finally because
        // the variable belongs to the whole process.
        Environment.SetEnvironmentVariable(SefinUrl.VariavelUrlBase, emissor.Sefaz.Servidor.Endereco);
        try
        {
            // Each subfolder of exemplos is named after the queue whose files it holds.
            string exemplos = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exemplos");
            void Enfileirar(string fila)
            {
                foreach (var arquivo in Directory.GetFiles(Path.Combine(exemplos, fila)))
                    emissor.PorNaFila(fila, Path.GetFileName(arquivo), File.ReadAllText(arquivo));
            }

            foreach (var fila in new[] { "NFe", "NFCom", "NFe-inutilizacao", "NFSeNacional" }) Enfileirar(fila);
            await emissor.Abrir();

            // Only finalizations with StatusProtocolo 100 count, and the ids are sorted so
            // processing order does not matter. For example, NFe notes 102 and 101 both authorized
            // give {101, 102}.
            long[] Autorizadas(string tipo) => emissor.Recebidos($"api/{tipo}/autorizacao/finalizar")
                .Select(recebido => JsonSerializer.Deserialize<AutorizacaoFinalizarRequest>(recebido.Corpo))
                .Where(finalizacao => finalizacao.StatusProtocolo == 100).Select(finalizacao => finalizacao.NotaFiscalID).OrderBy(id => id).ToArray();
            Assert.Equal(new long[] { 101, 102 }, Autorizadas("NFe"));
            Assert.Equal(new long[] { 201 }, Autorizadas("NFCom"));
            Assert.Single(emissor.Recebidos("api/NFSeNacional/autorizacao/finalizar"));
            // Assert.Single also requires that exactly one inutilization reached the API. Its
            // first three key fields are compared as the example defines them.
            Assert.Equal(new[] { "7", "41", "True" }, Assert.Single(emissor.Recebidos("api/NFe/inutilizar")).CamposChave.Take(3));

            // The correction letter as shipped; the cancel with the protocol of the note it names,
            // read from the authorized XML the API kept; the issued NFS-e's file to its cancel queue.
            Enfileirar("NFe-carta-correcao");
            // The example is edited as a JsonObject. Its Chave names the authorized file kept
            // under recebidos/7/autorizados-NFe.
            var cancelamento = JsonNode.Parse(File.ReadAllText(Path.Combine(exemplos, "NFe-cancelamento", "102.json")))!.AsObject();
            string recebidos = Path.Combine(emissor.Api.Servidor.Estado.PastaDados, "recebidos", "7");
            string proc = File.ReadAllText(Path.Combine(recebidos, "autorizados-NFe", cancelamento["Chave"]!.GetValue<string>() + "-procNFe.xml"));
            // The protocol number exists only after authorization, so it is read from the first
            // nProt element of the stored procNFe. With no match, Groups[1].Value is an empty
            // string.
            cancelamento["NumeroProtocolo"] = System.Text.RegularExpressions.Regex.Match(proc, "<nProt>([0-9]+)</nProt>").Groups[1].Value;
            emissor.PorNaFila("NFe-cancelamento", "102.json", cancelamento.ToJsonString());
            // The NFS-e file queued for cancel is the processed file as the first cycle left it in
            // the NFS-e queue's processados folder, not the shipped example.
            emissor.PorNaFila("NFSeNacional-cancelamento", "10.json", File.ReadAllText(Path.Combine(emissor.Fila("NFSeNacional"), "processados", "10.json")));
            emissor.Ciclo();

            // Each route must have been called exactly once in the second cycle. For the cancel,
            // the third key field is skipped and the fourth is checked on its own.
            Assert.Equal(new[] { "7", "31", "True" }, Assert.Single(emissor.Recebidos("api/NFe/carta-correcao")).CamposChave.Take(3));
            var cancelada = Assert.Single(emissor.Recebidos("api/NFe/cancelar"));
            Assert.Equal(new[] { "7", "102" }, cancelada.CamposChave.Take(2));
            Assert.Equal("135", cancelada.CamposChave[3]);
            Assert.Single(emissor.Recebidos("api/NFSeNacional/cancelamento/finalizar"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(SefinUrl.VariavelUrlBase, null);
        }
    }
}
