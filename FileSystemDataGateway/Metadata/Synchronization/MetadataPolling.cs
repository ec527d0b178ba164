using System.Collections.Immutable;
using Concurrency;
using FileSystemDataGateway.Metadata.Cache;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Metadata.Synchronization;

/// <summary>
/// The polling half of metadata sync: at each tick it expires old cache entries, refreshes the cached folders
/// (only the recently used ones while streaming pushes changes) and tells the observers which assets changed.
/// </summary>
public sealed class MetadataPolling : IMetadataPolling
{
    private readonly IMetadataReadCache _metadataReadCache;
    private readonly IAssetCacheLifecycleConfig _config;
    private readonly ILogger<MetadataPolling> _logger;
    private readonly BackgroundTaskRunner _runner;
    /// <summary>
    /// UpdateStreamingIsActive writes this and each run reads it, so volatile makes the loop see
    /// the latest value.
    /// </summary>
    private volatile bool _streamingIsActive;
    private ImmutableArray<IMetadataPollingObserver> _observers = [];

    public MetadataPolling(IMetadataReadCache metadataReadCache, IAssetCacheLifecycleConfig config, ILogger<MetadataPolling> logger)
    {
        _metadataReadCache = metadataReadCache;
        _config = config;
        _logger = logger;
        // The wait is part of each run: its length depends on whether streaming is active at that moment.
        _runner = new BackgroundTaskRunner(WaitAndPollAsync, TimeSpan.Zero, logger);
    }

    /// <summary>Starts the loop unless it is already running.</summary>
    public void Start() => _runner.TryStart();

    public Task StopAsync() => _runner.TryStopAndWaitAsync();

    /// <summary>
    /// Observers are added by a lock-free copy-on-write update, so a poll iterating the array never
    /// sees it change mid-loop.
    /// </summary>
    public void RegisterObserver(IMetadataPollingObserver observer) => ImmutableInterlocked.Update(ref _observers, o => o.Add(observer));

    public void UpdateStreamingIsActive(bool isActive) => _streamingIsActive = isActive;

    public void Dispose() => _runner.Dispose();

    private async Task WaitAndPollAsync(CancellationToken token)
    {
        await Task.Delay(_streamingIsActive ? _config.StreamingEnabledRefreshInterval : _config.StreamingDisabledRefreshInterval, token);
        await PollAsync(token);
    }

    private async Task PollAsync(CancellationToken token)
    {
        HashSet<string> changedAssetIds;
        // The flag is read again here, so it can differ from the value that chose the wait length.
        if (_streamingIsActive)
        {
            _metadataReadCache.ExpireOlderThan(_config.StreamingEnabledMaxAge);
            // While streaming, only folders accessed within the cutoff are refreshed, capped at
            // the folder limit. Otherwise null asks for every cached folder.
            changedAssetIds = await _metadataReadCache.RefreshForPollingAsync(
                (_config.StreamingEnabledLastAccessedCutoff, _config.StreamingEnabledPollFolderLimit), token);
        }
        else
        {
            _metadataReadCache.ExpireOlderThan(_config.StreamingDisabledMaxAge);
            changedAssetIds = await _metadataReadCache.RefreshForPollingAsync(null, token);
        }

        foreach (var observer in _observers)
        {
            // A failing observer is logged and skipped so the others still get the changes.
            // Cancellation is not caught and ends the run.
            try
            {
                await observer.NotifyRefreshAsync(changedAssetIds, token);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _logger.LogError(e, "Metadata polling observer {Observer} failed", observer.GetType().Name);
            }
        }
    }
}
