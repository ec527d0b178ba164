using FrameApi.ExecuteHandler;
using Microsoft.Extensions.Logging;

namespace FrameApi.Client;

/// <summary>
/// Resolves the address of the latest version of a Frame.io asset given an ID.
/// </summary>
internal class HeadVersionResolver : IHeadVersionResolver
{
    private ILogger<HeadVersionResolver> logger;

    public HeadVersionResolver(ILogger<HeadVersionResolver> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// The API provides the versions for an asset in order from newest to
    /// oldest (max length 10). By getting the version for the original asset
    /// ID, we can determine if a new version has been added, and the ID of that
    /// version.
    /// </summary>
    public async Task<(string, AssetAddress)> GetLatestAssetVersionsAsync(
        IExecuteContext context,
        string accountId,
        string projectId,
        string originalAssetParentId,
        string originalAssetId,
        AssetAddress assetAddress,
        Func<string, string, string, Task<List<FrameAsset>>> getVersionStackAsync
    )
    {
        logger.LogDebug(
            "Attempting to retrieve the head asset for account ID {accountId}, original asset {assetId}",
            accountId,
            originalAssetId
        );

        // The version stack is looked up by assetAddress, not by originalAssetId. Its first entry
        // is taken as the newest version (HEAD).
        var newerVersion = await GetLatestAssetVersion(assetAddress, getVersionStackAsync);

        var assetData = newerVersion.ToAssetJson();
        // With ExecuteContext, a second value stored under the same key replaces the first one.
        context.AddValue("AssetData", assetData);

        // Only a null originalAssetParentId falls back to HEAD's own folder. The asset ID is
        // always HEAD's.
        var address = new AssetAddress(
            accountId,
            projectId,
            originalAssetParentId ?? newerVersion.ParentFolderId,
            newerVersion.Id
        );

        // The original ID is passed back unchanged next to the HEAD address.
        return (originalAssetId, address);
    }

    private async Task<FrameAsset> GetLatestAssetVersion(
        AssetAddress address,
        Func<string, string, string, Task<List<FrameAsset>>> getVersionStackAsync
    )
    {
        // An empty stack throws instead of yielding null, so callers never get a missing HEAD.
        return (await getVersionStackAsync(address.AccountId, address.ProjectId, address.AssetId))
            .FirstOrDefault()
            ?? throw new BadResponseException("No versions returned");
    }
}
