/*
 * Keeps metadata polling and streaming running by retrying their start on a background runner,
 * with a 3 second default interval. Start only launches the runner; each run starts polling, tells
 * it whether streaming is currently active, then tries to start streaming.
 */
using Concurrency;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace FileSystemDataGateway.Metadata.Synchronization;

public class MetadataSynchronization : IMetadataSynchronization, IDisposable
{
    private readonly IMetadataStreaming _metadataStreaming;
    private readonly IMetadataPolling _metadataPolling;
    private readonly BackgroundTaskRunner _reEnableSynchronizationRunner;

    public bool IsActive => _reEnableSynchronizationRunner.IsRunnerActive;

    public MetadataSynchronization(IMetadataStreaming metadataStreaming, IMetadataPolling metadataPolling, ILogger<MetadataSynchronization> logger, TimeSpan? reenableStreamingInterval = null)
    {
        _metadataStreaming = metadataStreaming;
        _metadataPolling = metadataPolling;
        _reEnableSynchronizationRunner = new BackgroundTaskRunner(
            ReEnableSynchronization,
            reenableStreamingInterval ?? TimeSpan.FromSeconds(3),
            logger);
    }

    public void Dispose()
    {
        _reEnableSynchronizationRunner.Dispose();
    }

    public async Task StopAsync()
    {
        // The runner is stopped and awaited first so that a run in progress cannot start streaming
        // or polling again after they are stopped below.
        await _reEnableSynchronizationRunner.TryStopAndWaitAsync();
        _metadataStreaming.Stop();
        await _metadataPolling.StopAsync();
    }

    public void Start()
    {
        _ = _reEnableSynchronizationRunner.TryStart();
    }

    private async Task ReEnableSynchronization(System.Threading.CancellationToken token)
    {
        _metadataPolling.Start();
        // Read before this run's TryStartAsync, so polling sees the streaming state from before
        // the start attempt.
        _metadataPolling.UpdateStreamingIsActive(_metadataStreaming.IsActive);
        await _metadataStreaming.TryStartAsync(token);
    }
}
