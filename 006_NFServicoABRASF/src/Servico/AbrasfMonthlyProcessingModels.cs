using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using static SyriVia.Utils;
using NFServicoABRASF.Servico;

namespace NFServicoABRASF.Servico
{
    public interface IAbrasfTransport
    {
        /// <summary>
        /// Returns the raw response body; callers parse it themselves.
        /// </summary>
        Task<string> PostAsync(eAmbiente environment, string xml, CancellationToken cancellationToken = default);
    }
}

namespace NFServicoABRASF
{
    public enum AbrasfOperation
    {
        /// <summary>
        /// Values are explicit, so keep them stable if they are stored or compared as numbers.
        /// </summary>
        Send = 0,
        Cancel = 1
    }

    // AbrasfComparisonResult is built from AbrasfNfseComparer.cs, the values its comparer
    // returns; this copy stays here, out of the build.
#if ABRASF_COMPARISON_COPY
    public enum AbrasfComparisonResult
    {
        NotFound = 0,
        Same = 1,
        Different = 2
    }
#endif

    internal enum AbrasfMonthlyPipelineStage
    {
        /// <summary>
        /// Stages follow numeric order: invoice, then billet, then e-mail.
        /// </summary>
        Invoice = 0,
        Billet = 1,
        Email = 2
    }

    internal enum AbrasfMonthlyStageOutcome
    {
        /// <summary>
        /// Continue moves on to the next stage; Completed and Failed both end the run.
        /// </summary>
        Continue = 0,
        Completed = 1,
        Failed = 2
    }
}
