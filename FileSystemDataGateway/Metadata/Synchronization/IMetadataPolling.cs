namespace FileSystemDataGateway.Metadata.Synchronization;

public interface IMetadataPolling : IDisposable
{
    /// <summary>
    /// Start returns nothing to await, while stopping is asynchronous.
    /// </summary>
    void Start();

    Task StopAsync();

    void RegisterObserver(IMetadataPollingObserver observer);

    /// <summary>
    ///     Sets the streaming-active flag held by the polling loop; the loop's cache-eviction
    ///     cadence and recency window are selected from this flag at tick time.
    /// </summary>
    void UpdateStreamingIsActive(bool isActive);
}
