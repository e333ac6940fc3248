using System;
using System.Threading;

namespace SyriVia.Services.Concurrency
{
    /// <summary>
    /// A named semaphore that bounds how many slots are held at once by every worker opening the
    /// same name (across processes where the platform shares named semaphores). Acquire waits
    /// for a slot and gives up when shutdown is requested.
    /// </summary>
    public sealed class FiscalGlobalConcurrencyGate : IDisposable
    {
        private static readonly TimeSpan WaitStep = TimeSpan.FromMilliseconds(250);
        private readonly Semaphore _semaphore;
        private int _disposed;

        public FiscalGlobalConcurrencyGate(string name, int maxCount)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Informe o nome do controle de concorrência.", nameof(name));
            if (maxCount < 1) throw new ArgumentOutOfRangeException(nameof(maxCount));
            Name = name;
            MaxCount = maxCount;
            _semaphore = new Semaphore(maxCount, maxCount, name);
        }

        public string Name { get; }
        public int MaxCount { get; }

        /// <summary>
        /// Blocks until a slot is free and returns it; disposing the slot frees it. Returns null
        /// when shutdownRequested turns true before a slot is obtained.
        /// </summary>
        public IDisposable Acquire(Func<bool> shutdownRequested)
        {
            if (shutdownRequested is null) throw new ArgumentNullException(nameof(shutdownRequested));
            if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(FiscalGlobalConcurrencyGate));
            while (true)
            {
                if (shutdownRequested()) return null;
                if (_semaphore.WaitOne(WaitStep)) return new Slot(_semaphore);
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) _semaphore.Dispose();
        }

        private sealed class Slot : IDisposable
        {
            private Semaphore _semaphore;

            public Slot(Semaphore semaphore)
            {
                _semaphore = semaphore;
            }

            /// <summary>Frees the slot once; further calls do nothing.</summary>
            public void Dispose()
            {
                Interlocked.Exchange(ref _semaphore, null)?.Release();
            }
        }
    }
}
