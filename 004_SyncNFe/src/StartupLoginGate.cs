using Emissor.Core.Interfaces;

namespace SyncNFe;

/// <summary>
/// The start's gate to the log-in: the emitter always reaches its main window through the log-in
/// form (every exit clears the stored session). When an update restarts the program, the gate
/// clears any session still stored for this API, so the restarted program goes through the log-in
/// too, and hands on the start's own arguments.
/// </summary>
internal sealed class StartupLoginGate
{
    private readonly IEmissorSessionStore _sessionStore;
    private readonly Uri _apiBaseAddress;

    public StartupLoginGate(IEmissorSessionStore sessionStore, Uri apiBaseAddress)
    {
        _sessionStore = sessionStore ?? throw new ArgumentNullException(nameof(sessionStore));
        _apiBaseAddress = apiBaseAddress ?? throw new ArgumentNullException(nameof(apiBaseAddress));
    }

    public string[] PrepareRestartArguments(string[] restartArgs)
    {
        _sessionStore.Clear(_apiBaseAddress);
        return (restartArgs ?? Array.Empty<string>()).ToArray();
    }
}
