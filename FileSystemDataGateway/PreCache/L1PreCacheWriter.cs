/*
 * Pre-caches files into the L1 disk cache by walking stored pre-cache paths down to their files
 * and downloading each file's chunks. The constructor starts two background loops. The first reads
 * root items, walks symlinks and directory trees under metadata-regulator slots, reserves each
 * file's chunk keys against the root path, and writes the keys to the chunk channel. The second
 * reads chunk keys and downloads each one under a chunk-regulator slot, unless it is already
 * cached, the pre-cache is full, or its reservation is gone. SynchronizeEntriesAsync re-queues
 * every stored path with one shared found-key set, waits for each walk, then releases reserved
 * keys no walk found again.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;
using Concurrency;
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Metadata.FileNodes;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.PreCache;

public class L1PreCacheWriter : IL1PreCacheWriter, IDisposable
{
    private readonly InFlight _inFlightSynchronization = new();
    private readonly IFileMetadata _fileMetadata;
    private readonly IL1Cache _diskCache;
    private readonly IChunkReaderRepository _chunkReaderRepository;
    /// <summary>
    /// Bounds concurrent chunk downloads; its SlotsInUse also counts toward
    /// OutstandingChunkKeyCount, and it is handed to the chunk reader.
    /// </summary>
    private readonly ITimedRequestRegulator _chunksRequestRegulator;
    /// <summary>
    /// Bounds the concurrent metadata lookups that walks make.
    /// </summary>
    private readonly ITimedRequestRegulator _metadataRequestRegulator;
    private readonly ILogger<L1PreCacheWriter> _logger;

    /// <summary>
    /// One path to visit in a walk, with its edge, the set that collects chunk keys found under it,
    /// and a completion task that callers can await.
    /// </summary>
    private record FileNodeResolveItem
    {
        /// <summary>
        /// Record copy constructor used by `with`; it copies the completion source, so a copy and
        /// its original complete the same task.
        /// </summary>
        [SetsRequiredMembers]
        protected FileNodeResolveItem(FileNodeResolveItem original)
        {
            FilePath = original.FilePath;
            EdgeDestination = original.EdgeDestination;
            FoundChunkKeys = original.FoundChunkKeys;
            _completionSource = original._completionSource;
        }
        public required string FilePath { get; init; }
        public required IEdgeDestination EdgeDestination { get; init; }
        /// <summary>
        /// Gets a fresh set unless one is supplied; Link passes the same instance on, so every item
        /// linked from a root adds to one set.
        /// </summary>
        public ConcurrentDictionary<ChunkKey, bool> FoundChunkKeys { get; init; } = new();

        /// <summary>
        /// Continuations run asynchronously, so awaiters resume on other threads instead of inside
        /// the walk's finally block that calls Complete.
        /// </summary>
        private readonly TaskCompletionSource _completionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task WaitForCompletionAsync => _completionSource.Task;

        /// <summary>
        /// TrySetResult makes a second call a no-op instead of throwing.
        /// </summary>
        public void Complete() => _completionSource.TrySetResult();
        
        /// <summary>
        /// Builds a new item with its own completion source but the shared found-key set: keys
        /// found anywhere below land in the root's set, while completing a linked item never
        /// completes the root.
        /// </summary>
        public FileNodeResolveItem Link(string filePath, IEdgeDestination edgeDestination)
            => new()
            {
                FilePath = filePath, 
                EdgeDestination = edgeDestination,
                FoundChunkKeys = FoundChunkKeys,
            };
    }
    
    public bool SynchronizationEnabled => _synchronizationEnabled.Value;
    public long PreCacheScansInProgress => _preCacheScansInProgress.Get();
    /// <summary>
    /// Incremented for the whole of each ResolveFileNodeAsync call through CountWhileHeld.
    /// </summary>
    private readonly ThreadSafeCounter _preCacheScansInProgress = new(0);
    private readonly IdempotentCancellationTokenSource _cancellationTokenSource = new();
    private readonly ThreadSafeFlag _synchronizationEnabled = new();
    private readonly Channel<FileNodeResolveItem> _preCacheEntriesFileNodeIdsChannel = Channel.CreateUnbounded<FileNodeResolveItem>();
    private readonly Channel<ChunkKey> _chunkKeysToPreCache = new UniqueChannel<ChunkKey>();
    /// <summary>
    /// Counts only root items still queued, not walks already running.
    /// </summary>
    public int OutstandingFileNodeIdCount => _preCacheEntriesFileNodeIdsChannel.Reader.Count;
    /// <summary>
    /// Adds chunk downloads that currently hold a regulator slot to the keys still queued.
    /// </summary>
    public int OutstandingChunkKeyCount => _chunkKeysToPreCache.Reader.Count + _chunksRequestRegulator.SlotsInUse;
    
    private readonly IPreCacheEntryRepository _preCacheEntryRepository;
    private readonly IL1PreCacheChunkReservations _chunkReservations;
    private readonly IFileNodeChangeQueueRepository _changeQueueRepository;
    private readonly ChunkConfig _chunkConfig;
    private readonly IL1CacheUtilization _diskCacheUtilization;
    private readonly EdgePathResolver _edgePathResolver;

    public L1PreCacheWriter(
        IFileMetadata fileMetadata,
        IL1Cache diskCache,
        IL1CacheUtilization diskCacheUtilization,
        IChunkReaderRepository chunkReaderRepository,
        ILoggerFactory loggerFactory,
        IPreCacheEntryRepository preCacheEntryRepository,
        IL1PreCacheChunkReservations chunkReservations,
        IFileNodeChangeQueueRepository changeQueueRepository,
        ChunkConfig chunkConfig,
        EdgePathResolver edgePathResolver,
        L1PreCacheRegulators preCacheRegulators
    )
    {
        _diskCacheUtilization = diskCacheUtilization;
        _fileMetadata = fileMetadata;
        _diskCache = diskCache;
        _chunkReaderRepository = chunkReaderRepository;
        _preCacheEntryRepository = preCacheEntryRepository;
        _chunkReservations = chunkReservations;
        _changeQueueRepository = changeQueueRepository;
        _chunkConfig = chunkConfig;
        _edgePathResolver = edgePathResolver;
        _chunksRequestRegulator = preCacheRegulators.ChunksRequestRegulator;
        _metadataRequestRegulator = preCacheRegulators.MetadataRequestRegulator;
        _logger = loggerFactory.CreateLogger<L1PreCacheWriter>();
        // Both loops observe the token that Dispose cancels.
        StartResolveFileNodesLoop(_preCacheEntriesFileNodeIdsChannel, _chunkKeysToPreCache, _cancellationTokenSource.Token);
        StartDownloadChunksLoop(_chunkKeysToPreCache, _cancellationTokenSource.Token);   
    }

    public void Dispose()
    {
        // Writers are completed before cancelling, and TryComplete keeps a second Dispose from
        // throwing.
        _chunkKeysToPreCache.Writer.TryComplete();
        _preCacheEntriesFileNodeIdsChannel.Writer.TryComplete();
        _cancellationTokenSource.Cancel();
        _cancellationTokenSource.Dispose();
    }
    
    public bool EnableSynchronization() => _synchronizationEnabled.TrySet();

    public bool DisableSynchronization() => _synchronizationEnabled.TryUnset();

    /// <summary>
    /// Queues one path for a walk and returns before the walk runs. A path with no file node is
    /// marked resolved at once, so its reservation is not left pending. The result is the TryWrite
    /// result, which for this unbounded channel is false only after the writer has been completed.
    /// </summary>
    public async Task<bool> TryPopulateEntryAsync(string preCachePath)
    {
        var maybeFileNode = await _fileMetadata.TryGetFileNodeByPathAsync(preCachePath);
        if (maybeFileNode == null)
        {
            _chunkReservations.TryMarkChunkResolutionComplete(preCachePath);
            return false;
        }
        
        return _preCacheEntriesFileNodeIdsChannel.Writer.TryWrite(new FileNodeResolveItem
        {
            FilePath = preCachePath, 
            EdgeDestination = maybeFileNode.EdgeDestination
        });
    }

    /// <summary>
    /// A null result from the entry repository skips the synchronization entirely.
    /// </summary>
    public Task SynchronizeEntriesAsync() => _inFlightSynchronization.GetOrStartAsync(async () =>
    {
        var allPreCachePaths = await _preCacheEntryRepository.TryGetAllAsync();
        if (allPreCachePaths == null) return;
        await DoSynchronizeEntriesAsync(allPreCachePaths);
    });
    
    private async Task DoSynchronizeEntriesAsync(IEnumerable<string> allPreCachePaths)
    {
        try
        {
            // Enablement gates only synchronization; TryPopulateEntryAsync queues walks
            // regardless.
            if (_cancellationTokenSource.IsDisposed || !SynchronizationEnabled) return;

            // Snapshot taken before the walks, so keys reserved by other walks during this run are
            // never candidates for release.
            var reservedChunkKeys = _chunkReservations.GetAllReservedChunkKeys();

            // One set shared by every item in this run, so a key counts as found if any stored
            // path still reaches it.
            var foundChunkKeys = new ConcurrentDictionary<ChunkKey, bool>();
            
            var allPreCacheRequests = new List<FileNodeResolveItem>();

            foreach (var preCachePath in allPreCachePaths)
            {
                var maybeFileNode = await _fileMetadata.TryGetFileNodeByPathAsync(preCachePath);
                if (maybeFileNode == null)
                {
                    _chunkReservations.TryMarkChunkResolutionComplete(preCachePath);
                    continue;
                }
                
                var item = new FileNodeResolveItem { FilePath = preCachePath, EdgeDestination = maybeFileNode.EdgeDestination, FoundChunkKeys = foundChunkKeys };

                _preCacheEntriesFileNodeIdsChannel.Writer.TryWrite(item);
                
                allPreCacheRequests.Add(item);
            }

            // A root item is completed only at the end of its ResolveFileNodeAsync call, so this
            // waits for every walk.
            await Task.WhenAll(allPreCacheRequests.Select(r => r.WaitForCompletionAsync).ToList());

            // Releases reservations no path reached. Example: reserved {A0, A1, B0}, walks found
            // {A0, A1}, so only B0 is released.
            foreach (var chunkKey in reservedChunkKeys.Where(chunkKey => !foundChunkKeys.ContainsKey(chunkKey)).ToList())
            {
                _chunkReservations.ReleaseChunkReservation(chunkKey);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while synchronizing entries for pre cache");
        }
    }

    private void StartResolveFileNodesLoop(
        Channel<FileNodeResolveItem> fileNodeChannel,
        Channel<ChunkKey> chunkChannel,
        CancellationToken token
    )
    {
        Task.Run(() =>
        {
            return fileNodeChannel.Reader.ConsumeUntilCancelledAsync(fileNodeIdAndFilePath =>
            {
                return ResolveFileNodeAsync(fileNodeIdAndFilePath, chunkChannel.Writer, token);
            }, token, _logger);
        });
    }

    /// <summary>
    /// Walks one root path. Items to visit go onto a local unbounded channel; outstandingCount
    /// tracks items visited but not finished, and when it reaches zero the channel is completed,
    /// which ends the consume loop below. visitedPaths stops any path from being processed twice,
    /// including through symlink cycles.
    /// </summary>
    private async Task ResolveFileNodeAsync(
        FileNodeResolveItem fileNodeResolveItem,
        ChannelWriter<ChunkKey> chunkChannel,
        CancellationToken cancellationToken
    )
    {
        using var scanInProgress = _preCacheScansInProgress.CountWhileHeld();
        var entryChildFileNodesChannel = Channel.CreateUnbounded<FileNodeResolveItem>();
        var outstandingCount = new ThreadSafeCounter(0);
        var visitedPaths = new ConcurrentDictionary<string, bool>();
        var preCachePath = fileNodeResolveItem.FilePath;

        // Returns as soon as a slot is acquired, so the consumer blocks only on the regulator
        // while fetches run concurrently on background tasks.
        async Task FetchFileNodeAsyncAndQueueRelatedChunksAsync(FileNodeResolveItem queueItem)
        {
            var slot = await _metadataRequestRegulator.AcquireSlotAsync(cancellationToken);
            _ = Task.Run(async () =>
            {
                // The slot is released when the lookup ends, whatever the outcome.
                using var heldSlot = slot;
                await _metadataRequestRegulator.MonitorRequestAsync(() => inner(), 1);
            }, cancellationToken);
            
            return;
            
            async Task inner()
            {
                try
                {
                    // Check if the preCachePath is still in the reservations
                    if (!_chunkReservations.Contains(preCachePath))
                    {
                        // Returning here still runs the finally block, so the outstanding count
                        // stays balanced.
                        return;
                    }

                    if (queueItem.EdgeDestination is SymLinkEdgeDestination symLink)
                    {
                        // The symlink's source path is made absolute relative to the item's own
                        // path; an unresolvable link is skipped.
                        var absolutePath = EdgePathResolver.TryGetAbsoluteSourcePath(symLink.SourcePath, queueItem.FilePath);
                        if (absolutePath == null) return;
                    
                        var symlinkResult = await _edgePathResolver.ResolvePathFollowingSymlinksAsync(absolutePath, cancellationToken);
                        if (symlinkResult == null) return;
                        // The resolved target is visited under its resolved path and keeps the
                        // root's found-key set.
                        var (resolvedDestination, resolvedPath) = symlinkResult.Value;
                        // Add the resolved path to be processed
                        VisitPath(queueItem.Link(resolvedPath, resolvedDestination));
                    }
                
                    // Check if the queueItem contains a HardLink, which will allow it to get the fileNode
                    if (queueItem.EdgeDestination is not HardEdgeDestination hardLink) return;

                    // Get the fileNode
                    var maybeFileNode = await _fileMetadata.TryGetFileNodeByIdentityAsync(hardLink.FileNodeIdentity);
                    // A missing node ends this branch without reserving anything.
                    if (maybeFileNode == null) return;
                    
                    // Skip file nodes with content updates
                    if (_changeQueueRepository.TryGetAssetContentUpdates(maybeFileNode.FileNodeIdentity, out _)) return;
                    
                    // Recursively queue the directory children
                    if (maybeFileNode.IsDirectory)
                    {
                        // Each child becomes its own item, so a directory only fans out work; it
                        // never reserves chunks itself.
                        var children = await _fileMetadata.ListDirectoryChildrenAsync(hardLink.FileNodeIdentity);
                        foreach (var child in children)
                        {
                            // Children are named under the path the walk reached, e.g. "/a" plus
                            // "b.txt" gives "/a/b.txt".
                            var newPath = Path.Join(queueItem.FilePath, child.FileName);
                            VisitPath(queueItem.Link(newPath, child.EdgeDestination));
                        }
                        return;
                    }

                    // When hit the bottom of the recursion, queue the chunks needed for the found files
                    var chunksNeeded = ChunkMath.ChunksNeededToStore(_chunkConfig, maybeFileNode.FileSize);
                    // Chunk indexes run from 0 to chunksNeeded - 1 under the file node's identity,
                    // e.g. 3 chunks give indexes 0, 1 and 2.
                    var chunkKeys = 
                        Enumerable.Range(0, chunksNeeded)
                            .Select(it => new ChunkKey(maybeFileNode.FileNodeIdentity, (ulong)it))
                            .ToList();
                    
                    foreach (var chunkKey in chunkKeys)
                    {
                        // Reserved against the root path. The key goes into the found set even
                        // when TryReserve returns false, so synchronization will not release it.
                        _chunkReservations.TryReserve(preCachePath, chunkKey);
                        queueItem.FoundChunkKeys.TryAdd(chunkKey, true);
                        // Downloads can begin before the walk finishes.
                        chunkChannel.TryWrite(chunkKey);
                    }
                } finally
                {
                    // Runs on every exit, including early returns and exceptions.
                    queueItem.Complete();
                    
                    // If there are no more FileNodeIds remaining to start fetching, finish the channel
                    var remainingItemsCount = outstandingCount.Subtract(1);
                    if (remainingItemsCount == 0)
                    {
                        entryChildFileNodesChannel.Writer.TryComplete();
                    }
                }
            }
        }
        
        // The first visit to a path wins; the count goes up before the write, so the consumer
        // never sees an uncounted item.
        void VisitPath(FileNodeResolveItem item)
        {
            if (!visitedPaths.TryAdd(item.FilePath, true))
            {
                return;
            }
            outstandingCount.Add(1);
            entryChildFileNodesChannel.Writer.TryWrite(item);
        }

        
        // While doing the processing, fileNodes may be work found (new scan dirs or chunks to download) which will
        // get queued up onto the entryChildFileNodesChannel inside FetchFileNodeAsyncAndQueueRelatedChunksAsync 
        // Because entryChildFileNodesChannel is an unbounded Channel<>, the ConsumeUntilCancelledAsync will wait for
        // new work to come in until the processingChannel is finished by the outstandingCount going to 0.
        // This process will read from entryChildFileNodesChannel, calling FetchFileNodeAsyncAndQueueRelatedChunksAsync

        // Queue up
        VisitPath(fileNodeResolveItem.Link(preCachePath, fileNodeResolveItem.EdgeDestination));
        
        try
        {

            // Returns once the local channel is completed by the count reaching zero.
            await entryChildFileNodesChannel.Reader.ConsumeUntilCancelledAsync(
                FetchFileNodeAsyncAndQueueRelatedChunksAsync, 
                cancellationToken, 
                _logger
            );
        }
        catch (OperationCanceledException e)
        {
            // Cancellation from this writer's own token is swallowed; any other cancellation is
            // logged and rethrown, which skips the completion steps below.
            if (!cancellationToken.IsCancellationRequested || cancellationToken != e.CancellationToken)
            {
                _logger.LogError(e, "L1PreCacheWriter operation cancelled externally for {path}.", preCachePath);
                throw;
            }
        }
        catch (Exception e)
        {
            // Other failures are logged, and the path is still marked resolved and its item
            // completed.
            _logger.LogError(e, "Failed to resolve chunk keys");
        }

        // Logs only when the reservation store reports this call as the one that marked the path
        // complete.
        if (_chunkReservations.TryMarkChunkResolutionComplete(preCachePath))
        {
            _logger.LogInformation("Resolution complete for {}", preCachePath);
        }
        // Unblocks a synchronization run waiting on this root item.
        fileNodeResolveItem.Complete();
    }

    private void StartDownloadChunksLoop(
        Channel<ChunkKey> chunkChannel,
        CancellationToken token
    ) =>
        Task.Run(() =>
        {
            return chunkChannel.Reader.ConsumeUntilCancelledAsync(chunk =>
            {
                return DownloadChunkKeysAsync(chunk, token);
            }, token, _logger);
        }, token);


    /// <summary>
    /// Waits for a chunk slot and then returns, leaving the download on a background task so
    /// downloads run concurrently up to the regulator's slots.
    /// </summary>
    private async Task DownloadChunkKeysAsync(
        ChunkKey chunkKey,
        CancellationToken token
    )
    {
        var slot = await _chunksRequestRegulator.AcquireSlotAsync(token);
        _ = Task.Run(async () =>
        {
            try
            {
                if (token.IsCancellationRequested) return;
                // Chunks already in the memoized set or the disk cache are not fetched again.
                if (_diskCacheUtilization.ContainsMemoizedChunkKey(chunkKey) || _diskCache.ContainsChunkKey(chunkKey)) return;
                if (_diskCacheUtilization.IsPreCacheFull()) return;

                // Check that the chunk is still in the reservations before we try to download it
                if (!_chunkReservations.Contains(chunkKey)) return;

                await _chunkReaderRepository.TryReadChunkToL1DiskCacheAsync(chunkKey, _chunksRequestRegulator);
            } catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to download chunk {}", chunkKey);
            } finally
            {
                // Released on every path, so a skipped or failed download never keeps its slot.
                slot.Dispose();
            }
        });
    }
}
