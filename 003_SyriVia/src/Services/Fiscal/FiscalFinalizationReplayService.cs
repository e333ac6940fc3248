/*
 * Defines the exception for fiscal finalization failures and a disposable hook that routes Ctrl+C
 * and process exit to one shutdown callback. The constructor subscribes both handlers, and Dispose
 * removes them.
 */
namespace SyriVia.Services.Fiscal;

public sealed class FalhaFinalizacaoFiscalException : Exception
{
    public FalhaFinalizacaoFiscalException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

public sealed class FiscalProcessSignals : IDisposable
{
    private readonly ConsoleCancelEventHandler _cancel;
    private readonly EventHandler _exit;
    private int _disposed;

    public FiscalProcessSignals(Action requestShutdown)
    {
        ArgumentNullException.ThrowIfNull(requestShutdown);
        _cancel = (_, args) =>
        {
            // Cancelling the event keeps Ctrl+C from ending the process at once, leaving shutdown
            // to the callback.
            args.Cancel = true;
            requestShutdown();
        };
        _exit = (_, _) => requestShutdown();
        Console.CancelKeyPress += _cancel;
        AppDomain.CurrentDomain.ProcessExit += _exit;
    }

    public void Dispose()
    {
        // Exchange lets repeated or concurrent Dispose calls unsubscribe only once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        Console.CancelKeyPress -= _cancel;
        AppDomain.CurrentDomain.ProcessExit -= _exit;
    }
}
