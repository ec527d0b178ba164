namespace FileSystemDataGateway.Metadata.FileNodes;

/// <summary>
///     Queues upload intents per file node, deletes them once handled, and drains them on shutdown.
/// </summary>
public interface IUploadIntentManager : IDisposable
{
    bool HasQueuedIntent { get; }
    
    void TryEnqueueIntent(string fileNodeId, string pathWhenOpened);

    Task DeleteIntentAsync(string fileNodeId, CancellationToken token);

    /// <summary>
    /// Unlike DeleteIntentAsync, this leaves the intent in place during shutdown so it can be
    /// replayed on the next mount.
    /// </summary>
    Task DeleteIntentUnlessShuttingDownAsync(string fileNodeId, CancellationToken token);
    
    Task DrainAndCloseAllAsync();
}
