namespace Concurrency;

/// <summary>A cancellation source whose Cancel and Dispose may be called any number of times, in any order.</summary>
public sealed class IdempotentCancellationTokenSource : IDisposable
{
    private readonly CancellationTokenSource _inner;
    private int _isDisposed;

    public IdempotentCancellationTokenSource() : this(new CancellationTokenSource())
    {
    }

    public IdempotentCancellationTokenSource(CancellationTokenSource inner)
    {
        _inner = inner;
        // Cached because CancellationTokenSource.Token throws once disposed; this keeps Token
        // readable after Dispose.
        Token = inner.Token;
    }

    public CancellationToken Token { get; }

    public bool IsDisposed => Volatile.Read(ref _isDisposed) == 1;

    public void Cancel()
    {
        if (IsDisposed)
        {
            return;
        }

        try
        {
            _inner.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Disposed by another thread meanwhile.
        }
    }

    public void Dispose()
    {
        // Only the first Dispose reaches the inner source.
        if (Interlocked.Exchange(ref _isDisposed, 1) == 0)
        {
            _inner.Dispose();
        }
    }
}
