/*
 * Holds the chunks of one file part awaiting upload, together with a one-shot upload outcome that
 * callers can await.
 */
using FileSystemDataGateway.FileHandles;
using FileSystemDataGateway.Memory;

namespace FileSystemDataGateway.Chunks;

public sealed class FlushablePart : IDisposable
{
    /// <summary>
    /// Continuations run asynchronously, so awaiting code does not execute inline on the thread
    /// that records the outcome.
    /// </summary>
    private readonly TaskCompletionSource<bool> _uploadTcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public FlushablePart(
        IHardFileHandle fileHandle,
        PartKey partKey,
        string partId,
        IChunk[] contents,
        int contentLength,
        bool[] isComplete)
    {
        FileHandle = fileHandle;
        PartKey = partKey;
        PartId = partId;
        Contents = contents;
        ContentLength = contentLength;
        IsComplete = isComplete;
    }

    public IHardFileHandle FileHandle { get; }

    public PartKey PartKey { get; }

    public string PartId { get; }

    public IChunk[] Contents { get; }

    public int ContentLength { get; }

    public bool[] IsComplete { get; }

    public string FileNodeId => PartKey.FileNodeIdentity.FileNodeId;

    /// <summary>
    /// This is true only once the upload has been recorded as completed; a failed or pending upload
    /// reads false.
    /// </summary>
    public bool HasOffloaded => _uploadTcs.Task.IsCompletedSuccessfully && _uploadTcs.Task.Result;

    public Task<bool> WaitForUploadAsync(CancellationToken token = default)
        => _uploadTcs.Task.WaitAsync(token);

    /// <summary>
    /// Only the first recorded outcome takes effect; TrySetResult ignores later calls.
    /// </summary>
    public void RecordUploadCompleted() => _uploadTcs.TrySetResult(true);

    public void RecordUploadFailed() => _uploadTcs.TrySetResult(false);

    /// <summary>
    /// Disposes every content chunk and leaves the upload outcome as it is.
    /// </summary>
    public void Dispose()
    {
        foreach (var content in Contents)
        {
            content.Dispose();
        }
    }
}
