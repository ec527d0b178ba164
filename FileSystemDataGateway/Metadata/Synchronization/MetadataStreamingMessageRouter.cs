/*
 * Coalesces per-asset change notifications and refreshes the metadata read cache for them in
 * delayed, size-capped batches with a limit on concurrency. RouteUpdate writes a timestamped item
 * into _updates. ConsumeUpdates lets only the first pending update per asset through to
 * _queuedUpdates and drops the rest. The periodic ConsumeBatches drains that queue, groups items
 * older than the refresh delay into batches on _updatesToProcess and puts younger ones back, and
 * ProcessBatches refreshes each batch under the semaphore. An asset that received more updates
 * during its refresh is sent back into _updates so it is refreshed once more with newer data.
 */
using Concurrency;
using DateTimeSupport;
using FileSystemDataGateway.Metadata.Cache;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace FileSystemDataGateway.Metadata.Synchronization;

public sealed class MetadataStreamingMessageRouter : IMetadataStreamingMessageRouter, IDisposable
{
    private readonly IMetadataReadCache _metadataReadCache;
    private readonly ILogger<MetadataStreamingMessageRouter> _logger;
    private readonly TimeSpan _refreshDelay;
    /// <summary>
    /// Caps how many batch refreshes run at the same time; ProcessBatches takes a slot before each
    /// refresh, and the slot is disposed when that refresh ends.
    /// </summary>
    private readonly SemaphoreSlim _requestGate;
    private readonly int _maxBatchSize;
    private readonly ITimeSource _timeSource;
    public readonly BackgroundTaskRunner ConsumeBatchesBackgroundRunner;

    private const int DefaultMaxParallelism = 10;
    /// <summary>
    /// Per-asset update counters. An entry is created by the first update for an asset and is
    /// removed only when a finished refresh sees no further updates, so its presence marks the
    /// asset as queued or being refreshed.
    /// </summary>
    private readonly ConcurrentDictionary<string, RefreshState> _inFlight = new();

    private readonly Channel<BatchItem> _updates = Channel.CreateUnbounded<BatchItem>();
    private readonly Channel<BatchItem> _queuedUpdates = Channel.CreateUnbounded<BatchItem>();
    private readonly Channel<List<string>> _updatesToProcess = Channel.CreateUnbounded<List<string>>();
    private readonly CancellationTokenSource _disposeToken = new();
    /// <summary>
    /// Counts routed updates that have not yet been dropped as duplicates in ConsumeUpdates or
    /// taken into a batch by ConsumeBatches; exposed as QueueCount.
    /// </summary>
    private readonly ThreadSafeCounter _activeUpdates = new(0);
    public long QueueCount { get => _activeUpdates.Get(); }
    /// <summary>
    /// Includes items put back by ConsumeBatches because their delay had not yet elapsed.
    /// </summary>
    public long QueuedUpdatesCount { get => _queuedUpdates.Reader.Count; }

    public MetadataStreamingMessageRouter(
        IMetadataReadCache metadataReadCache,
        ITimeSource timeSource,
        ILogger<MetadataStreamingMessageRouter> logger,
        TimeSpan? refreshDelay = null,
        int? maxParallelism = null,
        int? maxBatchSize = null)
    {
        _timeSource = timeSource;
        _metadataReadCache = metadataReadCache;
        _logger = logger;

        // Defaults are a 500 ms refresh delay, 10 parallel refreshes and 1000 assets per batch.
        _refreshDelay = refreshDelay ?? TimeSpan.FromMilliseconds(500);
        _requestGate = new SemaphoreSlim(maxParallelism ?? DefaultMaxParallelism);
        _maxBatchSize = maxBatchSize ?? 1000;

        // Both channel loops run until _disposeToken is cancelled, while ConsumeBatches runs on
        // the background runner built with _refreshDelay and drains only what is queued at each
        // call.
        _ = Task.Run(ConsumeUpdates);
        _ = Task.Run(ProcessBatches);
        ConsumeBatchesBackgroundRunner = new BackgroundTaskRunner(
            ConsumeBatches,
            _refreshDelay,
            logger);
        _ = ConsumeBatchesBackgroundRunner.TryStart();
    }

    public void Dispose()
    {
        // Completing the writers makes later TryWrite calls fail, so updates routed after disposal
        // are no longer accepted.
        _ = _updates.Writer.TryComplete();
        _ = _queuedUpdates.Writer.TryComplete();
        _ = ConsumeBatchesBackgroundRunner.TryStop();
        _disposeToken.Cancel();
        _disposeToken.Dispose();
    }

    // Refreshed if any message is received about an asset.
    public void RouteUpdate(string parentAssetId, string assetId)
    {
        // Counted before the write, so QueueCount already includes the update while it waits in
        // _updates.
        _activeUpdates.Increment();
        _ = _updates.Writer.TryWrite(
            new BatchItem
            {
                AssetId = assetId,
                Timestamp = _timeSource.Now(),
            });
    }

    private Task ConsumeUpdates()
        => _updates.Reader.ConsumeUntilCancelledAsync(
            item =>
            {
                // The count holds how many updates arrived since the asset was last queued; a
                // result of 1 means this update goes on to the queue and keeps its place in
                // QueueCount, while later ones are dropped here.
                var state = _inFlight.GetOrAdd(
                    item.AssetId,
                    _ => new RefreshState());

                // If the asset is already in-flight, the pending refresh
                // will pick up this update when it completes.
                if (Interlocked.Increment(ref state.Count) == 1)
                {
                    _queuedUpdates.Writer.TryWrite(item);
                }
                else
                {
                    _activeUpdates.Decrement();
                }
            },
            _disposeToken.Token,
            _logger);

    private void ConsumeBatches(CancellationToken cancellationToken)
    {
        var batches = new List<List<string>>();
        var expired = new List<string>();
        var unexpired = new List<BatchItem>();

        // Reads only until the queue is momentarily empty; unexpired items are written back after
        // the loop, because writing them back inside it would let TryRead return them again and
        // the loop would never end.
        while (true)
        {
            if (!_queuedUpdates.Reader.TryRead(out var item))
            {
                break;
            }

            // Example: with the 500 ms delay, an item stamped at t = 1000 ms is batched on the
            // first run at t ≥ 1500 ms and put back on any earlier run.
            if (item.Timestamp + _refreshDelay <= _timeSource.Now())
            {
                expired.Add(item.AssetId);
                _activeUpdates.Decrement();
            }
            else
            {
                unexpired.Add(item);
            }

            // Splits batches as it goes: with a limit of 1000, 2500 expired items give batches of
            // 1000 and 1000, and the remaining 500 are added after the loop.
            if (expired.Count == _maxBatchSize)
            {
                batches.Add(expired);
                expired = [];
            }
        }

        if (expired.Count != 0)
        {
            batches.Add(expired);
        }

        // Re-queue assets that were dequeued before their refresh delay
        // elapsed, so they are evaluated again on the next cycle.
        foreach (var item in unexpired)
        {
            _ = _queuedUpdates.Writer.TryWrite(item);
        }

        foreach (var batch in batches)
        {
            _ = _updatesToProcess.Writer.TryWrite(batch);
        }
    }

    private Task ProcessBatches()
        => _updatesToProcess.Reader.ConsumeUntilCancelledAsync(
            async assetIdsBatch =>
            {
                // Waits here, so at most maxParallelism batches refresh at once and further
                // batches stay in the channel until a slot frees.
                var slot = await _requestGate.AcquireSlotAsync(
                _disposeToken.Token);

                // The refresh is started without awaiting so the loop can take the next batch; the
                // slot moves into the task and is disposed there.
                _ = Task.Run(
                    async () =>
                {
                    using var disposeSlot = slot;

                    try
                    {
                        await _metadataReadCache.RefreshForStreamingAsync(
                        assetIdsBatch,
                        _disposeToken.Token);
                    }
                    catch (Exception e)
                    {
                        // A failed refresh is only logged, and the in-flight bookkeeping below
                        // still runs for every asset in the batch.
                        _logger.LogError(e, "Failed to refresh batch of {} assets", assetIdsBatch.Count);
                    }

                    foreach (var key in assetIdsBatch)
                    {
                        if (!_inFlight.TryGetValue(key, out var state))
                        {
                            continue;
                        }

                        // If new updates arrived while we were processing,
                        // re-queue the item so it gets another pass with
                        // fresh data. Otherwise clean up the in-flight entry.
                        if (Interlocked.Exchange(ref state.Count, 0) <= 1)
                        {
                            // A count of 1 means only the update that queued the asset was seen;
                            // the key-value overload removes the entry only if it still maps to
                            // this same state object.
                            _ = _inFlight.TryRemove(
                                new KeyValuePair<string, RefreshState>(key, state));
                        }
                        else
                        {
                            // The count was reset to 0, so in ConsumeUpdates this item raises it
                            // to 1 and the asset is queued again with a new timestamp, waiting out
                            // the refresh delay once more.
                            _ = _updates.Writer.TryWrite(
                                new BatchItem
                                {
                                    AssetId = key,
                                    Timestamp = _timeSource.Now(),
                                });
                        }
                    }
                },
                    _disposeToken.Token);
            },
            _disposeToken.Token,
            _logger);

    /// <summary>
    /// A class with a plain field, so Interlocked can update the count by reference while the
    /// object is shared through _inFlight.
    /// </summary>
    private sealed class RefreshState
    {
        public int Count;
    }

    /// <summary>
    /// Timestamp is when the update was routed or re-sent, and ConsumeBatches compares it against
    /// the refresh delay.
    /// </summary>
    private record BatchItem
    {
        public required DateTimeOffset Timestamp { get; init; }
        public required string AssetId { get; init; }
    }
}
