using Concurrency;

namespace FileSystemDataGateway;

/// <summary>Set once when the service starts to shut down.</summary>
public class ApplicationShutdownSignal : IApplicationShutdownSignal
{
    private readonly ThreadSafeFlag _isShuttingDown = new();

    public bool IsShuttingDown => _isShuttingDown.Value;

    /// <summary>
    /// Nothing here clears the flag, so repeated calls leave it set.
    /// </summary>
    public void SignalShutdown() => _isShuttingDown.TrySet();
}
