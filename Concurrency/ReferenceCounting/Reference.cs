/*
 * Handle to a shared value: Value throws once the handle is disposed, and Interlocked.Exchange
 * makes onDispose run at most once, even when Dispose is called repeatedly or concurrently.
 */
using System.Threading;

namespace Concurrency.ReferenceCounting;

public sealed class Reference<T> : IDisposable
{
    private readonly T _value;
    private readonly Action _onDispose;
    private long _isDisposed;
    public bool IsDisposed => Interlocked.Read(ref _isDisposed) != 0;

    public T Value
    {
        get
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            return _value;
        }
    }

    public Reference(T value, Action onDispose)
    {
        _value = value;
        _onDispose = onDispose;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0) return;
        _onDispose();
    }
}
