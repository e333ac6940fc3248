namespace SyncNFe
{
    public partial class frmPrincipal : Form
    {
        /// <summary>
        /// Set false by each worker (emission cycle, clock) when it starts and true when it ends; the
        /// timers start a new worker only while the last one has finished, so both start true.
        /// </summary>
        volatile bool _threadIniciaEmissaoNFeFinalizado = true;
        volatile bool _threadTimerClockFinalizado = true;

        /// <summary>How often the certificate notices (none configured; A1 on the portal) may repeat.</summary>
        static readonly TimeSpan IntervaloAvisoCertificado = TimeSpan.FromHours(1);

        /// <summary>A note sent within this window is not reserved or sent again (15 minutes).</summary>
        static readonly TimeSpan JanelaSeguraReenvio = TimeSpan.FromMinutes(15);
    }
}
