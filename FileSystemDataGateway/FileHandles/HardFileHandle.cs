/*
 * Represents an open handle on a file node whose state lives in a change queue. The node identity,
 * the failed flag and the version status are read from the queue on each access rather than
 * cached. Content and timestamp updates pass through EnsureWritable and are then forwarded to the
 * queue with the handle's ID and opening path. CloseAsync marks the handle closed, runs the
 * removal callback, then waits for the queue to record the close.
 */
using FileSystemDataGateway.Errors;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.FileNodes;

namespace FileSystemDataGateway.FileHandles;

public record HardFileHandleDestination(IFileNodeIdentity FileNodeIdentity) : IFileHandleDestination;

public interface IHardFileHandle : IFileHandle
{
    IFileNodeIdentity FileNodeIdentity { get; }
    string FileNodeId => FileNodeIdentity.FileNodeId;
    new HardFileHandleDestination Destination { get; }
    bool IsFailed { get; }
    Task UpdateLastModifiedAtAsync(DateTimeOffset updatedAt);

    Task<(AssetContentUpdates AssetContentUpdates, DateTimeOffset LastModifiedAt)> UpdateFileNodeAsync(IFileNodeIdentity parentFileNodeIdentity, string fileName, FileNodeUpdatesRequest updates);
    
    Task SetFailedAsync(FileSystemErrorType errorType);

    bool IsFileNodeVersionActive();
}

public class HardFileHandle : IHardFileHandle
{
    IFileNodeChangeQueue _changeQueue;
    public IFileNodeIdentity FileNodeIdentity => _changeQueue.LatestFileNodeIdentity;
    /// <summary>
    /// Builds a new record from the current identity on each read; records compare by value.
    /// </summary>
    public HardFileHandleDestination Destination => new(FileNodeIdentity);
    public bool IsFailed => _changeQueue.IsFailed;
    IFileHandleDestination IFileHandle.Destination => Destination;
    public string FileHandleId { get; }
    public string PathWhenOpened { get; set; }
    /// <summary>
    /// Starts open. Only CloseAsync changes it, and nothing reopens the handle.
    /// </summary>
    public bool IsOpen { get; private set; } = true;
    public bool IsReadOnly { get; }
    private Action _onClose;

    public FileHandleAttributeData? AttributeData { get; init; }
    
    public HardFileHandle(string fileHandleId, string pathWhenOpened, bool isReadOnly, IFileNodeChangeQueue changeQueue, Action onClose)
    {
        FileHandleId = fileHandleId;
        PathWhenOpened = pathWhenOpened;
        IsReadOnly = isReadOnly;
        _changeQueue = changeQueue;
        _onClose = onClose;
    }

    public Task<(AssetContentUpdates AssetContentUpdates, DateTimeOffset LastModifiedAt)> UpdateFileNodeAsync(IFileNodeIdentity parentFileNodeIdentity, string fileName, FileNodeUpdatesRequest updates)
    {
        return EnsureWritable().UpdateAssetContentsAsync(FileHandleId, parentFileNodeIdentity, fileName, updates, PathWhenOpened);
    }

    public Task UpdateLastModifiedAtAsync(DateTimeOffset updatedAt)
    {
        return EnsureWritable().UpdateLastModifiedAtAsync(FileHandleId, updatedAt, PathWhenOpened);
    }

    public bool IsFileNodeVersionActive()
    {
        return _changeQueue.HasFileHandleWrittenToActiveVersion(FileHandleId);
    }

    /// <summary>
    /// The checks run in the order failed, closed, read-only, so a failed handle reports failure
    /// even after it is closed. The read-only case throws a plain Exception.
    /// </summary>
    IFileNodeChangeQueue EnsureWritable()
    {
        if (IsFailed)
        {
            throw new FileHandleFailedException($"{FileHandleId} is failed");
        }
        if (!IsOpen)
        {
            throw new FileHandleClosedException($"{FileHandleId} is closed");
        }
        if (IsReadOnly)
        {
            throw new Exception($"{FileHandleId} is read only");
        }
        return _changeQueue;
    }

    public async Task SetFailedAsync(FileSystemErrorType fileSystemErrorType)
    {
        // The failure is recorded on the queue rather than in this handle; IsFailed reports the
        // queue's flag.
        await _changeQueue.SetFailedAsync(fileSystemErrorType, PathWhenOpened);
    }

    public async Task CloseAsync()
    {
        // Cleared before the callback and the await, so writes started during the close already
        // fail the open check.
        IsOpen = false;
        _onClose();

        // Should also wait until the change queue record the update
        await _changeQueue.RecordFileHandleClosedAsync(FileHandleId);
    }
}

public class FileHandleClosedException(string? message = null) : Exception(message);
public class FileHandleFailedException(string? message = null) : Exception(message);
