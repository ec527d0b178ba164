/*
 * Declares an async lookup that returns a canonical name and asset address, using a
 * caller-supplied callback that yields version-stack assets.
 */
using FrameApi.ExecuteHandler;

namespace FrameApi.Client;

public interface IHeadVersionResolver
{
    Task<(string CanonicalName, AssetAddress CanonicalAssetAddress)> GetLatestAssetVersionsAsync(IExecuteContext context, string accountId, string projectId, string? originalAssetParentId, string? originalAssetId, AssetAddress assetAddress, Func<string, string, string, Task<List<FrameAsset>>> getVersionStackAsync);
}
