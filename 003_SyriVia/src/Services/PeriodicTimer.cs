/*
 * Delays each WaitForNextTickAsync until a stored next-tick time, then schedules the following
 * tick one period after the moment it returns; Dispose cancels a pending wait and makes every
 * later call return false.
 */
using System.Threading;

namespace SyriVia.Services
{
    /// <summary>
    /// System.Threading.PeriodicTimer (.NET 6): WaitForNextTickAsync completes once per period, false after Dispose.
    /// </summary>
    internal sealed class PeriodicTimer : IDisposable
    {
        private readonly TimeSpan _period;
        private readonly CancellationTokenSource _disposed = new CancellationTokenSource();
        private DateTime _nextTickUtc;

        public PeriodicTimer(TimeSpan period)
        {
            if (period <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(period));
            _period = period;
            _nextTickUtc = DateTime.UtcNow + period;
        }

        public async Task<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed.IsCancellationRequested)
                return false;

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposed.Token);
            // When the caller arrives after the tick time, wait is zero or negative and the call
            // returns true at once.
            var wait = _nextTickUtc - DateTime.UtcNow;
            // Only cancellation caused by Dispose becomes false; if the caller's own token was
            // cancelled, the OperationCanceledException reaches the caller.
            try
            {
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_disposed.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            _nextTickUtc = DateTime.UtcNow + _period;
            return true;
        }

        public void Dispose() => _disposed.Cancel();
    }
}
