/*
 * Keeps one self-closing flush queue per key. A queue is created on demand and dropped from the
 * map when it disposes itself.
 */
using Concurrency;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace FileSystemDataGateway.Chunks;

public class FlushablePartQueueRepository<TKey, TItem> : IDisposable
    where TItem : class
{
    private readonly FlushablePartQueueHandler<TItem> _handler;
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<TKey, FlushablePartQueue<TItem>> _flushQueues;
    private ThreadSafeFlag _isDisposed;

    public FlushablePartQueueRepository(
        FlushablePartQueueHandler<TItem> handler,
        ILogger logger)
    {
        _handler = handler;
        _logger = logger;
        _flushQueues = new();
        _isDisposed = new();
    }

    public int QueueCount => _flushQueues.Count;

    public void Enqueue(TKey key, TItem item)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);

        const int maxAttempts = 1_000;
        // A queue found in the map may have just closed, which makes TryEnqueue fail. The loop
        // then retries so that a fresh queue is created, up to 1,000 times before throwing.
        for (int i = 0; i < maxAttempts; i++)
        {
            var flushQueue = _flushQueues.GetOrAdd(key, _ => CreateQueue(key));
            var wasEnqueued = flushQueue.TryEnqueue(item);
            if (wasEnqueued)
            {
                return;
            }
        }

        throw new InvalidOperationException(
            $"Failed to enqueue item {key} after {maxAttempts} attempts");
    }

    private FlushablePartQueue<TItem> CreateQueue(TKey key)
    {
        return new(_handler, _logger, queue =>
        {
            OnPersistQueueDisposed(key, queue);
        });
    }

    private void OnPersistQueueDisposed(TKey key, FlushablePartQueue<TItem> queue)
    {
        // Removal matches both the key and the queue, so a newer queue already stored under the
        // same key is not removed.
        _flushQueues.TryRemove(KeyValuePair.Create(key, queue));
    }

    public void Dispose()
    {
        if (_isDisposed.TrySet() is false)
        {
            return;
        }

        // Each queue's dispose callback removes it from the dictionary while the dictionary is
        // being enumerated, which ConcurrentDictionary permits.
        foreach (var queue in _flushQueues.Values)
        {
            queue.Dispose();
        }
    }
}
