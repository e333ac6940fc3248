/*
 * Lets import code send diagnostic events to a recorder kept per async flow. Begin swaps in a
 * recorder and returns a scope whose disposal restores the previous one, so nested scopes unwind
 * in order.
 */
namespace SyriVia.Services.Invoices;

public static class NFComImportDiagnosticContext
{
    private static readonly AsyncLocal<Action<string, object?>?> CurrentRecorder = new();

    public static IDisposable Begin(Action<string, object?> recorder)
    {
        var previous = CurrentRecorder.Value;
        CurrentRecorder.Value = recorder;

        return new Scope(previous);
    }

    public static void Record(string eventName, object? data = null)
    {
        try
        {
            CurrentRecorder.Value?.Invoke(eventName, data);
        }
        catch
        {
            // Diagnostics must never change the import result.
        }
    }

    private sealed class Scope : IDisposable
    {
        private readonly Action<string, object?>? _previous;
        private bool _disposed;

        public Scope(Action<string, object?>? previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            // A repeated Dispose returns early, so it cannot overwrite a recorder installed after
            // this scope ended.
            if (_disposed)
            {
                return;
            }

            CurrentRecorder.Value = _previous;
            _disposed = true;
        }
    }
}
