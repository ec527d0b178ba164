/*
 * Fetches folder children as grouped asset lists, one asset's version stack, or a batch of assets
 * by ID.
 */
using FrameApi;

namespace FileSystemDataGateway.Metadata;


public interface IAssetVersionStackRetriever
{
    Task<IReadOnlyList<IReadOnlyList<FrameAsset>>> GetChildrenAsync(string parentAssetId, CancellationToken token);

    Task<IReadOnlyList<FrameAsset>> TryGetVersionStackAsync(string assetId, CancellationToken token);

    Task<IReadOnlyList<FrameAssetWithId>> BatchGetAssetsAsync(List<string> assetIds, CancellationToken token);
}
