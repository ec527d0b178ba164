/*
 * Runs a periodic background pass that collects the mapped file node ids and manifest paths from a
 * file scan, reads those manifests and every pending operation, and asks the mapping repository to
 * remove the mappings none of them refer to. Start begins the runner, and DisposeAsync stops it
 * and waits before disposing it.
 */
using Concurrency;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.ResumableUploads;

/// <summary>
/// Drops, while the drive is mounted, the asset-id mappings no upload manifest or pending operation refers to any
/// more (the repository keeps young ones for a grace period).
/// </summary>
internal sealed class AssetIdMappingCleaner : IAssetIdMappingCleaner
{
    /// <summary>
    /// Time between cleaning passes.
    /// </summary>
    internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);

    private readonly ResumableUploadFileScanner _scanner;
    private readonly IResumableUploadManifestRepository _manifestRepository;
    private readonly IResumablePendingOpRepository _pendingOpRepository;
    private readonly IAssetIdMappingRepository _assetIdMappingRepository;
    private readonly BackgroundTaskRunner _runner;

    public AssetIdMappingCleaner(
        ResumableUploadFileScanner scanner,
        IResumableUploadManifestRepository manifestRepository,
        IResumablePendingOpRepository pendingOpRepository,
        IAssetIdMappingRepository assetIdMappingRepository,
        ILogger<AssetIdMappingCleaner> logger)
    {
        _scanner = scanner;
        _manifestRepository = manifestRepository;
        _pendingOpRepository = pendingOpRepository;
        _assetIdMappingRepository = assetIdMappingRepository;
        _runner = new BackgroundTaskRunner(CleanAsync, Interval, logger, runImmediately: false);
    }

    public void Start() => _runner.TryStart();

    public async ValueTask DisposeAsync()
    {
        // Waits for a running pass to end before the runner is disposed.
        await _runner.TryStopAndWaitAsync();
        _runner.Dispose();
    }

    private async Task CleanAsync(CancellationToken token)
    {
        var files = _scanner.Scan();
        var manifests = await _manifestRepository.ReadAllAsync(files.ManifestPaths, token);
        var pendingOps = await _pendingOpRepository.FindAllAsync(token);
        // Runs last, after manifests and pending operations are gathered, so that references made
        // during the scan count.
        _assetIdMappingRepository.RemoveUnreferenced(files.MappedFileNodeIds, manifests, pendingOps);
    }
}
