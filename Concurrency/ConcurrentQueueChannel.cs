using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Concurrency;

/// <summary>
/// A queue with a single background worker that hands each item, in order, to <c>consumer</c>.
/// <see cref="Count"/> counts the queued items plus the one in progress.
/// </summary>
public sealed class ConcurrentQueueChannel<T> : IDisposable
{
    /// <summary>
    /// SingleReader is set because ConsumeAsync is the only reader.
    /// </summary>
    private readonly Channel<T> _channel = Channel.CreateUnbounded<T>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Func<T, CancellationToken, Task> _consumer;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _disposeSource = new();
    private readonly object _lock = new();
    /// <summary>
    /// Complete while the count is 0. It is replaced when the count goes from 0 to 1, so a waiter
    /// taken earlier sees "empty" and one taken later waits for the drain.
    /// </summary>
    private TaskCompletionSource _empty = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _count;

    public ConcurrentQueueChannel(Func<T, CancellationToken, Task> consumer, ILogger logger)
    {
        _consumer = consumer;
        _logger = logger;
        _empty.SetResult();
        // The worker starts at construction; its task completes only after Dispose.
        DisposalCompleteAsync = Task.Run(ConsumeAsync);
    }

    public int Count
    {
        get { lock (_lock) return _count; }
    }

    public bool IsDisposed { get; private set; }

    /// <summary>Completes once the worker has stopped after <see cref="Dispose"/>.</summary>
    public Task DisposalCompleteAsync { get; }

    public void Enqueue(T item)
    {
        lock (_lock)
        {
            if (IsDisposed)
            {
                return;
            }

            // Post-increment: a new wait task is made only when the queue was empty.
            if (_count++ == 0)
            {
                _empty = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            _channel.Writer.TryWrite(item);
        }
    }

    public Task WaitUntilEmptyAsync()
    {
        lock (_lock)
        {
            return _empty.Task;
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (IsDisposed)
            {
                return;
            }

            IsDisposed = true;
            // Dispose releases waiters at once, even though queued items are then never consumed.
            _count = 0;
            _empty.TrySetResult();
            _channel.Writer.TryComplete();
        }

        // Cancel runs registered callbacks inline, so it is called outside the lock.
        _disposeSource.Cancel();
    }

    private async Task ConsumeAsync()
    {
        var token = _disposeSource.Token;
        try
        {
            await _channel.Reader.ConsumeUntilCancelledAsync(async item =>
            {
                try
                {
                    await _consumer(item, token);
                }
                finally
                {
                    // Counts down even when the consumer throws, so WaitUntilEmptyAsync still
                    // completes.
                    CountDown();
                }
            }, token, _logger);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    private void CountDown()
    {
        lock (_lock)
        {
            // The > 0 check keeps an item finishing after Dispose reset the count from taking it
            // below 0.
            if (_count > 0 && --_count == 0)
            {
                _empty.TrySetResult();
            }
        }
    }
}
