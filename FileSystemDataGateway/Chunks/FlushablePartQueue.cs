/*
 * Runs a handler over enqueued items one at a time, reading from an unbounded channel whose
 * consumer starts in the constructor. The queue closes itself once the most recently enqueued item
 * has been handled. Closing completes the channel and reports through the dispose callback, after
 * which TryEnqueue returns false.
 */
using Concurrency;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace FileSystemDataGateway.Chunks;

public class FlushablePartQueue<TItem> : IDisposable
    where TItem : class
{
    private readonly Action<FlushablePartQueue<TItem>> _onDispose;
    private readonly FlushablePartQueueHandler<TItem> _handler;
    private TItem? _latestEnqueueItem;

    private readonly Channel<TItem> _channel = Channel.CreateUnbounded<TItem>();
    private readonly ThreadSafeFlag _isDisposed = new();

    public FlushablePartQueue(FlushablePartQueueHandler<TItem> handler, ILogger logger, Action<FlushablePartQueue<TItem>> onDispose)
    {
        _handler = handler;
        _onDispose = onDispose;

        _channel.Reader.ConsumeUntilCancelledAsync(HandleItemAsync, CancellationToken.None, logger);
    }

    /// <summary>
    /// This is synchronized with AfterPersist, so recording the latest item cannot interleave with
    /// the check that decides to close the queue.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public bool TryEnqueue(TItem item)
    {
        if (_channel.Writer.TryWrite(item) is false)
        {
            return false;
        }

        _latestEnqueueItem = item;
        return true;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Dispose()
    {
        if (_isDisposed.TrySet() is false)
        {
            return;
        }

        _channel.Writer.TryComplete();
        _onDispose(this);
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    private void AfterPersist(TItem persistedItem)
    {
        // Only handling the latest item closes the queue; if more items were enqueued in the
        // meantime, it stays open.
        if (ReferenceEquals(_latestEnqueueItem, persistedItem))
        {
            _latestEnqueueItem = null;
            Dispose();
        }
    }

    private async Task HandleItemAsync(TItem item)
    {
        try
        {
            // AfterPersist runs in a finally, so a failing handler still lets the queue close.
            await _handler(item);
        }
        finally
        {
            AfterPersist(item);
        }
    }
}
