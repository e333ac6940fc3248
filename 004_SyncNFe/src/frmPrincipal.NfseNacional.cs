using System.Security.Cryptography.X509Certificates;
using System.Xml.Schema;
using Emissor.Infrastructure.Services;
using NFModeloServicoNacional_lib;

namespace SyncNFe
{
    // NFS-e Nacional in the emission cycle: each note of the API's NFS-e queues runs through 005's
    // NfseWorkflow, its state kept by the API (NfseEmissorWorkflowStore), signed with the company's
    // certificate and sent to SEFIN Nacional, its files under the data folder's NFSeNacional.
    public partial class frmPrincipal : Form
    {
        /// <summary>The note ids of one NFS-e Nacional queue (Send: api/NFSeNacional/xml; Cancel: .../cancelamento).</summary>
        long[] ConsultarFilaNfseNacional(string key, NfseOperation operacao)
        {
            if (_apiClient is not INfseEmissorWebServiceClient clienteNfse)
            {
                return Array.Empty<long>();
            }

            return clienteNfse.ListNfseAsync(key, operacao).GetAwaiter().GetResult();
        }

        void ProcessarNfseNacional(X509Certificate2 certificado, string key, FilaFiscalDoCiclo fila)
        {
            if (_apiClient is not INfseEmissorWebServiceClient clienteNfse)
            {
                return;
            }

            var pastaNfse = FiscalDataPaths.ModelRoot(Utils.DataPath(), FiscalDataPaths.NfseNacionalDirectoryName);
            foreach (var notaId in fila.NotasNfseNacional)
            {
                ProcessarNotaNfseNacional(clienteNfse, certificado, key, notaId, NfseOperation.Send, pastaNfse, mensagem => setLog(mensagem, false));
            }

            foreach (var notaId in fila.CancelamentosNfseNacional)
            {
                ProcessarNotaNfseNacional(clienteNfse, certificado, key, notaId, NfseOperation.Cancel, pastaNfse, mensagem => setLog(mensagem, false));
            }
        }

        /// <summary>
        /// One note of an NFS-e Nacional queue: claimed at the API (null when another emitter holds
        /// it), then sent or cancelled by the workflow. A DPS or cancel request the schema refuses is
        /// reported to the API as the note's error; any other failure leaves the note to the next
        /// cycle, its claim released.
        /// </summary>
        public static NfseProcessResult ProcessarNotaNfseNacional(INfseEmissorWebServiceClient cliente, X509Certificate2 certificado, string key,
            long notaId, NfseOperation operacao, string pastaNfse, Action<string> log)
        {
            NfseEmissorWorkflowStore store = null;
            try
            {
                var trabalho = cliente.ClaimNfseAsync(new NfseEmissorClaimRequest(key, notaId, operacao), CancellationToken.None).GetAwaiter().GetResult();
                if (trabalho?.Claim is null)
                {
                    log($"NFS-e Nacional NotaFiscalID {notaId}: já em processamento ou fora da fila.");
                    return null;
                }

                store = new NfseEmissorWorkflowStore(cliente, key, trabalho, certificado);
                var workflow = new NfseWorkflow(store, storage: new NfseArtifactStorage(pastaNfse),
                    certificateResolver: _ => certificado, prepareXml: store.PrepareAsync, log: log);
                return (operacao == NfseOperation.Send ? workflow.SendAsync(notaId, "emissor") : workflow.CancelAsync(notaId)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                var mensagem = ex.GetBaseException().Message;
                log($"NFS-e Nacional NotaFiscalID {notaId} ({(operacao == NfseOperation.Send ? "envio" : "cancelamento")}): {mensagem}");
                RegistrarErroTecnicoSeguro("Falha ao processar a NFS-e Nacional.", ex);
                try
                {
                    if (store is not null && ex is XmlSchemaValidationException)
                    {
                        store.FailAsync(notaId, operacao, mensagem, true).GetAwaiter().GetResult();
                    }

                    store?.ReleaseClaimAsync(notaId).GetAwaiter().GetResult();
                }
                catch (Exception falhaApi)
                {
                    log($"NFS-e Nacional NotaFiscalID {notaId}: falha ao informar a API: {falhaApi.GetBaseException().Message}");
                }

                return null;
            }
        }
    }
}
