namespace FileSystemDataGateway.Metadata.Synchronization;

/// <summary>
/// Observers are registered through IMetadataPolling.RegisterObserver.
/// </summary>
public interface IMetadataPollingObserver
{
    /// <summary>
    ///     Called after a poll tick with the set of asset IDs the poll discovered.
    /// </summary>
    Task NotifyRefreshAsync(HashSet<string> changedAssetIds, CancellationToken token = default);
}
