/*
 * Throttles a recurring notice so it shows at most once per interval. DeveExibir records the time
 * whenever it returns true, and Limpar forgets that time so the next call shows the notice.
 */
namespace SyncNFe
{
    internal sealed class AvisoHorario
    {
        private readonly TimeSpan _intervalo;
        private DateTime? _ultimaExibicaoUtc;

        public AvisoHorario(TimeSpan intervalo)
        {
            if (intervalo <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(intervalo));
            }

            _intervalo = intervalo;
        }

        public bool DeveExibir(DateTime agoraUtc)
        {
            // With a one-hour interval and a last display at 10:00, a call at 10:30 returns false
            // and a call at 11:00 returns true.
            if (_ultimaExibicaoUtc.HasValue && agoraUtc - _ultimaExibicaoUtc.Value < _intervalo)
            {
                return false;
            }

            _ultimaExibicaoUtc = agoraUtc;
            return true;
        }

        public void Limpar()
        {
            _ultimaExibicaoUtc = null;
        }
    }
}
