using System.Security.Cryptography.X509Certificates;
using Emissor.Infrastructure.Services;
using NFModeloServicoNacional_lib;

namespace SyncNFe
{
    // NFS-e Nacional in the emission cycle. The queue is read here; running each note through 005's
    // NfseWorkflow over the API's api/NFSeNacional/* routes is issue 11's part: until then the cycle
    // reports what waits in the queue and leaves it there.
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
            if (fila.NotasNfseNacional.Length == 0 && fila.CancelamentosNfseNacional.Length == 0)
            {
                return;
            }

            setLog(
                $"NFS-e Nacional: {fila.NotasNfseNacional.Length} nota(s) e {fila.CancelamentosNfseNacional.Length} cancelamento(s) na fila " +
                "aguardam o processamento da NFS-e Nacional neste Emissor.",
                false);
        }
    }
}
