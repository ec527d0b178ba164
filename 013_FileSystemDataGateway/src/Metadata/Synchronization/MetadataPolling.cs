using FileSystemDataGateway.Metadata.Cache;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Metadata.Synchronization;

/// <summary>
/// The polling half of metadata sync: at each tick it expires old cache entries, refreshes the cached folders
/// (only the recently used ones while streaming pushes changes) and tells the observers which assets changed.
/// </summary>
public sealed class MetadataPolling(
    IMetadataReadCache metadataReadCache,
    IAssetCacheLifecycleConfig config,
    ILogger<MetadataPolling> logger) : IMetadataPolling
{
    private readonly object _lock = new();
    private CancellationTokenSource? _stopSource;
    private Task _loopTask = Task.CompletedTask;
    private volatile bool _streamingIsActive;
    private volatile IMetadataPollingObserver[] _observers = [];

    /// <summary>Starts the loop unless it is already running.</summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_stopSource is not null)
            {
                return;
            }

            var stopSource = new CancellationTokenSource();
            _stopSource = stopSource;
            _loopTask = Task.Run(() => RunLoopAsync(stopSource.Token));
        }
    }

    public async Task StopAsync()
    {
        Task loopTask;
        CancellationTokenSource? stopSource;
        lock (_lock)
        {
            stopSource = _stopSource;
            _stopSource = null;
            stopSource?.Cancel();
            loopTask = _loopTask;
        }

        await loopTask;
        stopSource?.Dispose();
    }

    public void RegisterObserver(IMetadataPollingObserver observer)
    {
        lock (_lock)
        {
            _observers = [.. _observers, observer];
        }
    }

    public void UpdateStreamingIsActive(bool isActive) => _streamingIsActive = isActive;

    public void Dispose()
    {
        lock (_lock)
        {
            _stopSource?.Cancel();
            _stopSource = null;
        }
    }

    private async Task RunLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var interval = _streamingIsActive
                    ? config.StreamingEnabledRefreshInterval
                    : config.StreamingDisabledRefreshInterval;
                await Task.Delay(interval, token);
                await PollAsync(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Metadata polling failed");
            }
        }
    }

    private async Task PollAsync(CancellationToken token)
    {
        HashSet<string> changedAssetIds;
        if (_streamingIsActive)
        {
            metadataReadCache.ExpireOlderThan(config.StreamingEnabledMaxAge);
            changedAssetIds = await metadataReadCache.RefreshForPollingAsync(
                (config.StreamingEnabledLastAccessedCutoff, config.StreamingEnabledPollFolderLimit), token);
        }
        else
        {
            metadataReadCache.ExpireOlderThan(config.StreamingDisabledMaxAge);
            changedAssetIds = await metadataReadCache.RefreshForPollingAsync(null, token);
        }

        foreach (var observer in _observers)
        {
            try
            {
                await observer.NotifyRefreshAsync(changedAssetIds, token);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                logger.LogError(e, "Metadata polling observer {Observer} failed", observer.GetType().Name);
            }
        }
    }
}
