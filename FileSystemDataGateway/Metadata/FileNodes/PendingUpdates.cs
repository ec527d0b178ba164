/*
 * Holds an ActiveUpdates value and runs the supplied callback from Dispose; a flag makes repeat
 * Dispose calls return early without running it again.
 */
using Concurrency;

namespace FileSystemDataGateway.Metadata.FileNodes;

internal sealed class PendingUpdates : IDisposable
{
    private readonly Action _onDispose;
    private readonly ThreadSafeFlag _isDisposed;

    public PendingUpdates(ActiveUpdates updates, Action onDispose)
    {
        _onDispose = onDispose;
        Updates = updates;
        _isDisposed = new ThreadSafeFlag();
    }

    public ActiveUpdates Updates { get; }

    public void Dispose()
    {
        // Prevent multiple calls to _onDispose.

        if (!_isDisposed.TrySet())
            return;

        // This is reached only when TrySet returns true for this call.
        _onDispose();
    }
}
