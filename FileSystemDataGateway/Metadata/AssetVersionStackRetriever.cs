/*
 * Fetches folder children, single assets and version stacks for the configured account and project
 * through IFrameApiClient, and turns them into lists of assets. Single-asset, children and
 * version-stack calls go through KeyedInFlight maps keyed by id. GetChildrenAsync drops children
 * whose names fail the read-safety check, orders the rest newest first and expands each child into
 * a list. TryGetVersionStackAsync and BatchGetAssetsAsync turn API failures into null or
 * placeholder results instead of exceptions.
 */
using Concurrency;
using Microsoft.Extensions.Logging;
using FrameApi;
using FileSystemDataGateway.Drives;

namespace FileSystemDataGateway.Metadata;

public class AssetVersionStackRetriever : IAssetVersionStackRetriever
{
    private readonly IFrameApiClient _frameApiClient;
    private readonly DriveConfig _driveConfig;
    private readonly IPlatformFileSafety _platformFileSafety;
    private readonly ILogger<AssetVersionStackRetriever> _logger;

    /// <summary>
    /// There is one map per API call kind. _getVersionStackInFlight is shared by GetChildrenAsync
    /// and TryGetVersionStackAsync, both keyed by the stack's asset id.
    /// </summary>
    private readonly KeyedInFlight<string, List<FrameAsset>> _getChildrenInFlight = new();
    private readonly KeyedInFlight<string, List<FrameAsset>> _getVersionStackInFlight = new();
    private readonly KeyedInFlight<string, FrameAsset> _getAssetByIdInFlight = new();

    public AssetVersionStackRetriever(
        IFrameApiClient frameApiClient, 
        DriveConfig driveConfig,
        IPlatformFileSafety platformFileSafety,
        ILogger<AssetVersionStackRetriever> logger)
    {
        _frameApiClient = frameApiClient;
        _driveConfig = driveConfig;
        _platformFileSafety = platformFileSafety;
        _logger = logger;
    }

    public async Task<IReadOnlyList<IReadOnlyList<FrameAsset>>> GetChildrenAsync(string parentAssetId, CancellationToken token)
    {
        // Task.WhenAll keeps input order, so the outer list stays sorted by UpdatedAt descending.
        // Each inner list holds one child, or the members of an uploading version stack. A stack
        // whose fetch throws or comes back empty yields an empty list, which the final Where
        // removes.
        return (await Task.WhenAll(
                (await _getChildrenInFlight.GetOrAddAsync(parentAssetId, async () => await _frameApiClient.GetFolderChildrenAsync(_driveConfig.AccountId, _driveConfig.ProjectId, parentAssetId, token)))
                .Where(child => _platformFileSafety.IsPathSafeForReads(child.Name))
                .OrderByDescending(asset => asset.UpdatedAt)
                .Select(async asset =>
                {
                    if (asset.Type != FrameAssetTypes.VersionStack)
                        return [asset];
                    
                    // The with expression builds a new record, so the asset returned by the API
                    // keeps its VersionStack type. Only stacks still uploading go on to the member
                    // fetch below.
                    if (asset.Type == FrameAssetTypes.VersionStack && !asset.IsUploading())
                        return [asset with { Type = FrameAssetTypes.File }]; // Version stacks that are not uploading are presented as single files
                    
                    try
                    {
                        return await _getVersionStackInFlight.GetOrAddAsync(asset.Id, () => 
                            _frameApiClient.GetVersionStackAsync(_driveConfig.AccountId, _driveConfig.ProjectId, asset.Id, token));
                    }
                    catch { return []; }
                })))
            .Where(it => it.Count > 0).ToList();
    }

    public async Task<IReadOnlyList<FrameAsset>?> TryGetVersionStackAsync(string assetId, CancellationToken token)
    {
        try
        {
            var asset = await _getAssetByIdInFlight.GetOrAddAsync(assetId, () =>
                _frameApiClient.GetAssetByIdAsync(_driveConfig.AccountId, _driveConfig.ProjectId, assetId, token));
            // A non-stack asset comes back as a one-element list. Any exception from either call
            // is caught and turned into null.
            if (asset.Type != FrameAssetTypes.VersionStack)
                return [asset];
            return await _getVersionStackInFlight.GetOrAddAsync(asset.Id, () => 
                _frameApiClient.GetVersionStackAsync(_driveConfig.AccountId, _driveConfig.ProjectId, assetId, token));
        }
        catch { return null; }
    }
    
    public async Task<IReadOnlyList<FrameAssetWithId>> BatchGetAssetsAsync(List<string> assetIds, CancellationToken token)
    {
        try
        {
            return await _frameApiClient.BatchGetAssetByIdsAsync(_driveConfig.AccountId, _driveConfig.ProjectId, assetIds, token);
        }
        catch (Exception e)
        {
            _logger.LogError(e,
                "Failed BatchGetAssets for assetIds: {}",
                string.Join(", ", assetIds));
            // The fallback keeps one entry per requested id, in input order, each with a null
            // FrameAsset.
            return assetIds.Select(it => new FrameAssetWithId { Id = it, FrameAsset = null }).ToList();
        }   
    }
}
