namespace Concurrency;

/// <summary>
/// An async auto-reset signal. A release that finds no waiter is kept (at most one), so the next wait returns at once.
/// Dispose lets every pending wait finish.
/// </summary>
public sealed class ConcurrentWaiter : IDisposable
{
    private readonly object _lock = new();
    private readonly Queue<TaskCompletionSource> _waiters = new();
    private bool _isSignalled;
    private bool _isDisposed;

    public Task ReleaseAsync()
    {
        lock (_lock)
        {
            // Skips waiters whose token already cancelled them, so the release goes to the next
            // live waiter.
            while (_waiters.TryDequeue(out var waiter))
            {
                if (waiter.TrySetResult())
                {
                    return Task.CompletedTask;
                }
            }

            // Repeated releases with no waiter collapse into one kept signal.
            _isSignalled = true;
        }

        return Task.CompletedTask;
    }

    public Task WaitAsync(CancellationToken token)
    {
        TaskCompletionSource waiter;
        lock (_lock)
        {
            // After dispose every wait returns at once.
            if (_isSignalled || _isDisposed)
            {
                _isSignalled = false;
                return Task.CompletedTask;
            }

            // Checked after the kept signal, so a pending signal is consumed even with a cancelled
            // token.
            if (token.IsCancellationRequested)
            {
                return Task.FromCanceled(token);
            }

            waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiters.Enqueue(waiter);
        }

        if (token.CanBeCanceled)
        {
            // A cancelled waiter stays queued; ReleaseAsync later skips it. The registration is
            // disposed once the task completes.
            var registration = token.Register(() => waiter.TrySetCanceled(token));
            waiter.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        }

        return waiter.Task;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _isDisposed = true;
            while (_waiters.TryDequeue(out var waiter))
            {
                waiter.TrySetResult();
            }
        }
    }
}
