/*
 * Runs a callback only on the first Dispose. The lock lets a single caller, even across threads,
 * see _isDisposed as false, and the callback then runs outside the lock.
 */
namespace Prelude;

public sealed class DisposeNotifier : IDisposable
{
    private Action OnDispose { get; set; }
    private bool _isDisposed;

    public DisposeNotifier(Action onDispose)
    {
        OnDispose = onDispose;
        _isDisposedLock = new object();
    }

    private readonly object _isDisposedLock;

    public void Dispose()
    {
        lock (_isDisposedLock)
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
        }

        OnDispose();
    }
}
