/*
 * Turns file reads into background chunk prefetches. RecordFileReadAsync queues each read into an
 * unbounded channel, and a loop started by the constructor drains it. That loop updates the
 * per-file marker through IPreFetchMarkers. When the marker is in successive mode, the loop starts
 * a read-ahead loop for that file, replacing any loop for another file. The read-ahead loop takes
 * a regulator slot per chunk, asks the marker for the next chunk and fires PrefetchChunkAsync. The
 * slot is released when that prefetch finishes. _inFlightPrefetches stops two prefetches of the
 * same chunk from running at once.
 */
using ConfigurationSupport;
using Concurrency;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Metadata;
using FileSystemSupport;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Threading.Channels;


namespace FileSystemDataGateway.Chunks.PreFetcher;



public class ChunksPreFetcher : IDisposable, IChunksPreFetcher {
    public ChunksPreFetcher(AppConfig appConfig, ChunkConfig chunkConfig, IChunkReaderRepository chunkReaderRepository,
            ILoggerFactory loggerFactory, IPreFetchMarkers preFetchMarkers, 
            ITimedRequestRegulator? chunksPreFetchRegulator = null, ValueTask? readEventsLoopWaitTask = null) {
        _chunkConfig = chunkConfig;
        _chunkReaderRepository = chunkReaderRepository;
        _preFetchMarkers = preFetchMarkers;
        _logger = loggerFactory.CreateLogger<ChunksPreFetcher>();

        PrefetchToDiskMax = appConfig.ChunkPrefetchToDiskCount;
        PrefetchToMemoryMax = appConfig.ChunkPrefetchToMemoryCount;

        // For testing:
        _readEventsLoopWaitTaskForTest = readEventsLoopWaitTask ?? ValueTask.CompletedTask;
        _chunksPreFetchRegulator = chunksPreFetchRegulator ?? 
            TimedRequestRegulator.ForChunks("prefetch", loggerFactory.CreateLogger<TimedRequestRegulator>());

        _ = StartReadEventsLoopAsync(_readEvents.Reader, _readEventsLoopCancellationTokenSource.Token);
    }

    public long PendingReadCount => _pendingReadCount.Get();

    /// <summary>
    /// Pending reads, a running read-ahead loop and regulator slots still in use all count, so this
    /// stays true until issued prefetches finish.
    /// </summary>
    public bool HasPendingPreFetches => PendingReadCount > 0 || _currentReadAheadLoopFileIdentity != null
        || _chunksPreFetchRegulator.SlotsInUse > 0;

    public static ulong ChunkCount(ChunkConfig chunkConfig, FileNode fileNode) {
        ulong maxChunkByteSize = (ulong) chunkConfig.MaxByteSize;
        // Ceiling division: with MaxByteSize 4 and FileSize 10, (10 + 3) / 4 gives 3 chunks; a
        // zero-size file gives 0.
        return (fileNode.FileSize + maxChunkByteSize - 1) / maxChunkByteSize;
    }

    public void Dispose() {
        // TrySet succeeds only once, so repeated Dispose calls skip the cancel and dispose steps.
        if (!_isDisposed.TrySet())
            return;

        _readEvents.Writer.TryComplete();
        _readEventsLoopCancellationTokenSource.Cancel();
        _readEventsLoopCancellationTokenSource.Dispose();

        _readAheadLoopCancellationTokenSource.Cancel();
        _readAheadLoopCancellationTokenSource.Dispose();
    }

    public async Task RecordFileReadAsync(FileNode source, WritableChunkManifest? manifest, ulong offset, ulong length) {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);

        ulong sourceChunkCount = ChunkCount(_chunkConfig, source);
        if (manifest != null)
            sourceChunkCount = (ulong) manifest.ChunkKeys.Count;

        var readEvent = new ReadEvent {
            Timestamp = DateTimeOffset.Now,
            Source = source,
            Manifest = manifest,
            SourceChunkCount = sourceChunkCount,
            Offset = offset,
            Length = length
        };

        // The count rises before the write and falls in the loop's finally, so
        // HasPendingPreFetches covers queued events too.
        _pendingReadCount.Increment();
        await _readEvents.Writer.WriteAsync(readEvent);
    }

    private Task StartReadEventsLoopAsync(ChannelReader<ReadEvent> reader, CancellationToken token) {
        return Task.Run(() => reader.ConsumeUntilCancelledAsync(async readEvent => {
            // The same test-only task is awaited before every event; outside tests it is already
            // completed.
            await _readEventsLoopWaitTaskForTest;

            try {
                PrefetchMarker marker = _preFetchMarkers.RecordRead(readEvent);

                // IsSuccessive is a marker-scoped signal (not a per-event snapshot): we extend the read-ahead pipeline whenever
                // the current marker is in successive mode, regardless of whether this specific event was successive.
                if (marker.IsSuccessive) 
                    UpdateReadAheadLoop(readEvent);
            }
            catch (Exception e) {
                _logger.LogError(e, "Error prefetching chunks after read to file identity {}", readEvent.FileIdentity);
            }
            finally {
                _pendingReadCount.Decrement();
            }
        }, token, _logger));
    }

    // READ-AHEAD LOOP:
    // While this is only executed when the marker asks for it,
    // this read-ahead loop is intended to always be the last prefetch in a set.
    // This design ensures once the loop is enabled, it will maintain a steady flow of chunk reads for that identity.
    // This will be continued until cancellation or until there is no further chunk to prefetch.

    private IFileNodeIdentity? _currentReadAheadLoopFileIdentity;
    private readonly ConcurrentDictionary<ChunkKey, bool> _inFlightPrefetches = new();
    private readonly ITimedRequestRegulator _chunksPreFetchRegulator;
    private readonly IChunkReaderRepository _chunkReaderRepository;
    private readonly ILogger<ChunksPreFetcher> _logger;
    private readonly IPreFetchMarkers _preFetchMarkers;
    /// <summary>
    /// Only one read-ahead loop runs at a time. A new successive event for the same file keeps the
    /// running loop, while a different file cancels it and starts a new one.
    /// </summary>
    private void UpdateReadAheadLoop(ReadEvent readEvent) {
        if (_currentReadAheadLoopFileIdentity == readEvent.FileIdentity)
            return;

        _currentReadAheadLoopFileIdentity = readEvent.FileIdentity;
        _readAheadLoopCancellationTokenSource.Cancel();
        _readAheadLoopCancellationTokenSource.Dispose();

        _readAheadLoopCancellationTokenSource = new CancellationTokenSource();
        // The clearing continuation uses the new loop's token. If this loop is later replaced and
        // cancelled, the continuation does not run and cannot null out the newer file identity.
        _ = Task.Run(() => ReadAheadAsync(readEvent, _readAheadLoopCancellationTokenSource.Token)
            .ContinueWith(_ => _currentReadAheadLoopFileIdentity = null, _readAheadLoopCancellationTokenSource.Token),
            _readAheadLoopCancellationTokenSource.Token);
    }

    private async Task ReadAheadAsync(ReadEvent readEvent, CancellationToken cancellationToken) {
        while (!cancellationToken.IsCancellationRequested) {
            // Each pass waits for a regulator slot first, so the number of regulator slots paces
            // how many prefetches this loop has outstanding.
            IDisposable slot = await _chunksPreFetchRegulator.AcquireSlotAsync(cancellationToken);

            // The loop ends when the marker has been cleaned up, has left successive mode, or has
            // no chunk left in either window. The slot just taken is released before returning.
            if (!_preFetchMarkers.TryGetMarker(readEvent.FileIdentity, out PrefetchMarker? marker) || !marker.IsSuccessive
                || !marker.TryGetNextPrefetchChunk(PrefetchToMemoryMax, PrefetchToDiskMax, out PrefetchChunk? prefetchChunk)) {

                slot.Dispose();
                return;
            }

            // The prefetch runs detached with no cancellation, so cancelling the loop does not
            // abort issued prefetches, and the slot is released whether the prefetch succeeds or
            // fails.
            _ = Task.Run(() => PrefetchChunkAsync(prefetchChunk.Chunk, prefetchChunk.ToMemory),
                    CancellationToken.None)
                .ContinueWith(_ => slot.Dispose(), CancellationToken.None);
        }
    }

    private readonly Channel<ReadEvent> _readEvents = Channel.CreateUnbounded<ReadEvent>();
    private readonly ThreadSafeCounter _pendingReadCount = new(0);
    private readonly CancellationTokenSource _readEventsLoopCancellationTokenSource = new();
    private readonly ChunkConfig _chunkConfig;

    public readonly ulong PrefetchToDiskMax;
    public readonly ulong PrefetchToMemoryMax;

    /// <summary>
    /// Should only be used for testing purposes
    /// </summary> 
    private readonly ValueTask _readEventsLoopWaitTaskForTest;
    /// <summary>
    /// Replaced, not reset, by UpdateReadAheadLoop, so ReadAheadLoopCancellationToken returns
    /// whichever loop is current at the time of the call.
    /// </summary>
    private CancellationTokenSource _readAheadLoopCancellationTokenSource = new();
    private readonly ThreadSafeFlag _isDisposed = new();

    /// <summary>
    /// Cancellation token of the current read-ahead loop.
    /// </summary>
    public CancellationToken ReadAheadLoopCancellationToken => _readAheadLoopCancellationTokenSource.Token;


    public async Task PrefetchChunkAsync(ChunkKey chunkKey, bool toMemory) {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);

        // A key already in flight is skipped rather than awaited, so this call can return before
        // that chunk is loaded.
        if (!_inFlightPrefetches.TryAdd(chunkKey, true))
            return;

        try {
            if (toMemory) {
                // Memory prefetch goes through the normal ReadAsync path with zero source length
                // and a pointer from CancellablePointer.None, passing the prefetch regulator.
                using var destinationPointer = CancellablePointer.None();
                var request = new ChunkReadRequest {
                    Key = chunkKey,
                    SourceOffset = 0,
                    SourceLength = 0,
                    DestinationPointer = destinationPointer,
                    DestinationOffset = 0
                };
                await _chunkReaderRepository.ReadAsync(request, _chunksPreFetchRegulator);
            }
            else {
                // Disk prefetch uses the L1 disk cache read instead, with the same regulator.
                await _chunkReaderRepository.TryReadChunkToL1DiskCacheAsync(chunkKey, _chunksPreFetchRegulator);
            }
        }
        finally {
            // Removing in finally lets a later prefetch of the same key run again, even after a
            // failure.
            _inFlightPrefetches.TryRemove(chunkKey, out _);
        }
    }
}
