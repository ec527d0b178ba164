using Concurrency;
using DateTimeSupport;
using FileSystemDataGateway.Encryption;
using FileSystemDataGateway.Metadata.Cache;
using FrameApi;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace FileSystemDataGateway.Metadata.FileNodes;

/// <summary>
/// Maps file node identities to change queues. A single queue can sit under several identities,
/// because AssociateFileNodeToChangeQueue adds keys when a queue re-binds, so anything counting or
/// iterating queues has to deduplicate.
/// </summary>
public class FileNodeChangeQueueRepository : IFileNodeChangeQueueRepository, IDisposable
{
    private readonly IFileNodeChangeQueueFactory _changeQueueFactory;
    private readonly IFileNodeIdentityRepository _fileNodeIdentityRepository;
    private readonly IFileNodeIdentityEncryptionKeyRepository _encryptionKeyRepo;
    private readonly IPendingOperations _pendingOperations;
    private readonly ITimeSource _timeSource;
    private readonly ConcurrentDictionary<IFileNodeIdentity, IFileNodeChangeQueue> _changeQueuesByFileNodeId;
    private readonly object _changeQueuesLock;
    private readonly ThreadSafeFlag _isDisposed;

    internal Action<IFileNodeChangeQueue>? OnChangeQueueCreated { get; set; }
    internal Action<IFileNodeChangeQueue>? OnChangeQueueRemoved { get; set; }

    public FileNodeChangeQueueRepository(IFileNodeChangeQueueFactory changeQueueFactory,
        IFileNodeIdentityRepository fileNodeIdentityRepository,
        IFileNodeIdentityEncryptionKeyRepository encryptionKeyRepo,
        IPendingOperations pendingOperations,
        ITimeSource timeSource)
    {
        _changeQueueFactory = changeQueueFactory;
        _fileNodeIdentityRepository = fileNodeIdentityRepository;
        _encryptionKeyRepo = encryptionKeyRepo;
        _pendingOperations = pendingOperations;
        _timeSource = timeSource;
        _changeQueuesByFileNodeId = new ConcurrentDictionary<IFileNodeIdentity, IFileNodeChangeQueue>();
        _changeQueuesLock = new object();
        _isDisposed = new ThreadSafeFlag();
    }

    /// <summary>
    /// Deduplicated because one queue may be stored under several keys. For example, a queue under
    /// its initial and its re-bound identity counts as 1, not 2.
    /// </summary>
    public int ActiveQueueCount => _changeQueuesByFileNodeId.Values.ToHashSet().Count;

    public bool AnyFileNodeHasActiveOrPersistingChanges =>
        _changeQueuesByFileNodeId.Values.Any(queue => queue.HasActiveChange || queue.HasPersistingChange);

    public bool AnyIntentsQueued => _changeQueuesByFileNodeId.Values.Any(queue => queue.HasQueuedUploadIntent);

    /// <summary>
    /// Returns the identity the stored queue was created with, or the argument unchanged when no
    /// queue is stored for it.
    /// </summary>
    public IFileNodeIdentity GetAnchorFileNodeIdentity(IFileNodeIdentity identity)
    {
        var changeQueue = _changeQueuesByFileNodeId.TryGetValue(identity, out var cq) ? cq : null;
        return changeQueue is not null ? changeQueue.InitialFileNodeIdentity : identity;
    }

    public bool Contains(IFileNodeIdentity fileNodeIdentity)
    {
        return _changeQueuesByFileNodeId.ContainsKey(fileNodeIdentity);
    }

    public void Dispose()
    {
        // TrySet lets only the first Dispose call proceed; later calls return at once.
        if (!_isDisposed.TrySet()) return;

        // Uses the same lock as AssociateFileNodeToChangeQueue, so re-binding an identity cannot
        // interleave with disposing and clearing.
        lock (_changeQueuesLock)
        {
            foreach (var changeQueue in _changeQueuesByFileNodeId.Values)
            {
                // Values can list the same queue under several keys, so a queue's Dispose may be
                // called more than once here.
                changeQueue.Dispose();
            }

            _changeQueuesByFileNodeId.Clear();
        }
    }

    internal bool TryGetFileNodeChangeQueue(IFileNodeIdentity fileNodeIdentity, [NotNullWhen(true)] out IFileNodeChangeQueue? changeQueue)
    {
        return _changeQueuesByFileNodeId.TryGetValue(fileNodeIdentity, out changeQueue);
    }

    public async Task<(IFileNodeChangeQueue, AssetContentUpdates, DateTimeOffset)> CreateChangeQueueForNewFileAsync(string pathWhenOpened, string fileHandleId, IFileNodeIdentity parentFolderIdentity, string fileName, TryFetchFileNode tryFetchFileNode)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);

        // Create a new file node identity, but don't add it to our set of cache
        var initialFileNodeIdentity = _fileNodeIdentityRepository.CreateForUploadingFile();

        // The key exists for the new identity before any pending operation that refers to it is
        // enqueued.
        _encryptionKeyRepo.GenerateEncryptionKeyForIdentity(initialFileNodeIdentity);

        var opEntry = _pendingOperations.EnqueueCreateFile(pathWhenOpened,
            initialFileNodeIdentity,
            parentFolderIdentity,
            fileName,
            originalFileNodeIdentity: null,
            originalAssetIdIsZeroBytes: false,
            replayOptions: null);

        // Immediately return the change queue for the newly created file: this creates the change queue in the queue
        // chain cache on the calling thread instead of a new task
        // This change queue is what will process create operations for a file, along with any change operations (file writes) that happen next
        var changeQueue = CreateChangeQueue(initialFileNodeIdentity, tryFetchFileNode);
        // The queue is stored in the map only after this await completes. Until then, Contains and
        // lookups for the new identity return false.
        var (updates, timestamp) = await changeQueue.InitializeForNewFileAsync(fileHandleId,
            initialFileNodeIdentity,
            parentFolderIdentity,
            fileName,
            pathWhenOpened,
            opEntry.Id,
            opEntry.Timestamp);
        _changeQueuesByFileNodeId[initialFileNodeIdentity] = changeQueue;
        return (changeQueue, updates, timestamp);
    }

    public (IFileNodeChangeQueue, FileNode) CreateChangeQueueForNewDirectory(string pathWhenOpened,
        string fileHandleId,
        IFileNodeIdentity parentFolderIdentity,
        string directoryName,
        TryFetchFileNode tryFetchFileNode)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);

        var initialFileNodeIdentity = _fileNodeIdentityRepository.CreateForUploadingDirectory();

        _pendingOperations.EnqueueCreateDirectory(pathWhenOpened,
            initialFileNodeIdentity,
            parentFolderIdentity,
            directoryName,
            replayInfo: null);

        // Immediately return the change queue for the newly created file: this creates the change queue in the queue
        // chain cache on the calling thread instead of a new task
        // This change queue is what will process create operations for a file, along with any change operations (file writes) that happen next
        var changeQueue = CreateChangeQueue(initialFileNodeIdentity, tryFetchFileNode);
        // For directories the handle is recorded and the queue is stored synchronously, with no
        // initialization step to wait for.
        changeQueue.TryRecordFileHandleOpened(fileHandleId);
        _changeQueuesByFileNodeId[initialFileNodeIdentity] = changeQueue;

        // UtcNow is read separately for each timestamp, so the three values can differ slightly.
        var fileNode = new FileNode
        {
            ParentFileNodeIdentity = parentFolderIdentity,
            FileNodeIdentity = initialFileNodeIdentity,
            FileName = directoryName,
            CreatedAt = _timeSource.UtcNow(),
            UpdatedAt = _timeSource.UtcNow(),
            LastModifiedAt = _timeSource.UtcNow(),
            FileSize = 0,
            IsDirectory = true,
        };

        return (changeQueue, fileNode);
    }

    public IFileNodeChangeQueue GetFileNodeChangeQueue(string fileHandleId, IFileNodeIdentity fileNodeIdentity, TryFetchFileNode tryFetchFileNode)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);

        IFileNodeChangeQueue changeQueue;
        // Repeats until the queue in hand is not disposed and has accepted this handle. A disposed
        // queue is removed first, so the next GetOrAdd builds a fresh one.
        do
        {
            // We try to reuse the change queue for other operations on the same node, including other handles on it
            changeQueue = _changeQueuesByFileNodeId.GetOrAdd(fileNodeIdentity,
                _ =>
                {
                    // GetOrAdd can run this factory on several threads for the same key and keep
                    // only one result. OnChangeQueueCreated can therefore fire for a queue that
                    // never gets stored.
                    IFileNodeChangeQueue newCq = CreateChangeQueue(fileNodeIdentity, tryFetchFileNode);
                    OnChangeQueueCreated?.Invoke(newCq);
                    return newCq;
                });
            // Change queues aren't removed by the initial caller: the caller is usually a change operation anyway where
            // the identity has evolved to a new version and the queue won't be cleaned up; we need to check if the
            // queue "is" the same as the existing item in the dictionary, and remove it if so.
            if (changeQueue.IsDisposed)
            {
                // Disposal handler removes from dictionary if identity still matches
                RemoveFileNodeChangeQueue(changeQueue);
            }
        }
        // If we fail to record the file handle opened, we need to replace the queue with a new one: all ops that come
        // through here get the same queue as fileNodeIdentity is still the same. Even if another process comes and
        // disposes the queue because it has "completed" work and waited long enough, we will detect that state and
        // substitute a new queue for every work item as no new file identities will appear.
        while (changeQueue.IsDisposed || !changeQueue.TryRecordFileHandleOpened(fileHandleId));

        // The returned queue was not disposed when checked and has recorded fileHandleId.
        return changeQueue;
    }

    private IFileNodeChangeQueue CreateChangeQueue(IFileNodeIdentity fileNodeIdentity,
        TryFetchFileNode tryFetchFileNode)
    {
        // The factory receives the removal and re-binding callbacks, so the queue itself drives
        // later changes to this map.
        return _changeQueueFactory.Create(fileNodeIdentity,
            tryFetchFileNode,
            RemoveFileNodeChangeQueue,
            AssociateFileNodeToChangeQueue);
    }

    public bool TryGetAssetContentUpdates(IFileNodeIdentity fileNodeIdentity,
        [NotNullWhen(true)] out AssetContentUpdates? updates)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);

        if (!_changeQueuesByFileNodeId.TryGetValue(fileNodeIdentity, out var changeQueue))
        {
            updates = null;
            return false;
        }

        return changeQueue.TryGetAssetContentUpdates(out updates);
    }

    public bool TryGetLastModifiedAt(IFileNodeIdentity fileNodeIdentity,
        [NotNullWhen(true)] out DateTimeOffset? lastModifiedAt)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);

        if (!_changeQueuesByFileNodeId.TryGetValue(fileNodeIdentity, out var changeQueue))
        {
            lastModifiedAt = null;
            return false;
        }

        return changeQueue.TryGetLastModifiedAt(out lastModifiedAt);
    }

    /// <summary>
    /// Deduplicated so each queue's writer is stopped only once, even when it is stored under
    /// several identities.
    /// </summary>
    public Task StopResumeManifestWritersAsync() =>
        Task.WhenAll(_changeQueuesByFileNodeId.Values.ToHashSet().Select(queue => queue.StopResumeManifestWriterAsync()));

    private void AssociateFileNodeToChangeQueue(IFileNodeIdentity fileNodeIdentity, FileNodeChangeQueue changeQueue)
    {
        lock (_changeQueuesLock)
        {
            _changeQueuesByFileNodeId[fileNodeIdentity] = changeQueue;
        }
    }

    private void RemoveFileNodeChangeQueue(IFileNodeChangeQueue queue)
    {
        foreach (var id in queue.AssociatedFileNodeIdentities)
        {
            // This key-and-value TryRemove only removes entries that still map to this queue. A
            // newer queue stored under the same identity is left in place.
            _changeQueuesByFileNodeId.TryRemove(new System.Collections.Generic.KeyValuePair<IFileNodeIdentity, IFileNodeChangeQueue>(id, queue));
        }
        // Fires even when no entry was removed.
        OnChangeQueueRemoved?.Invoke(queue);
    }
}
