using DateTimeSupport;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Metadata.Cache;
using FileSystemSupport;
using FrameApi;

namespace FileSystemDataGateway;

/// <summary>
/// Reads metadata through the drive's cache: a miss refreshes the folder (or fetches the version stack) from Frame
/// and answers from the cache again. The root folder is known from the drive's config.
/// </summary>
public class AssetFetcher(
    IMetadataReadCache metadataReadCache,
    IAssetVersionStackRetriever versionStackRetriever,
    DriveConfig driveConfig,
    ITimeSource timeSource) : IAssetFetcher
{
    /// <summary>
    /// Fixed at construction so every GetRootAsset call reports the same timestamps.
    /// </summary>
    private readonly DateTimeOffset _rootCreatedAt = timeSource.UtcNow();

    public async Task<IReadOnlyList<IReadOnlyList<FrameAsset>>> ListDirectoryChildrenAsync(string parentAssetId,
        CancellationToken token)
    {
        if (metadataReadCache.TryGetChildren(parentAssetId, out var children))
        {
            return children;
        }

        // A miss refreshes the folder once and asks the cache again. If the entry is still
        // missing, the result is an empty list rather than an error.
        await metadataReadCache.RefreshFolderAsync(parentAssetId, token);
        return metadataReadCache.TryGetChildren(parentAssetId, out children) ? children : [];
    }

    public async Task<IReadOnlyList<FrameAsset>> TryGetAssetsByNameAsync(string parentAssetId, string filename,
        CancellationToken token)
    {
        if (metadataReadCache.TryGetEdges(parentAssetId, filename, out var edges))
        {
            return edges;
        }

        await metadataReadCache.RefreshFolderAsync(parentAssetId, token);
        return metadataReadCache.TryGetEdges(parentAssetId, filename, out edges) ? edges : [];
    }

    public async Task<VersionStackResult> TryGetVersionStackAsync(string assetId, CancellationToken token)
    {
        // The root is built from the drive config and is never fetched or cached.
        if (assetId == driveConfig.RootAssetId)
        {
            return new VersionStackResult.Found([GetRootAsset()]);
        }

        if (!metadataReadCache.TryGetVersionStack(assetId, out var versionStack))
        {
            var fetched = await versionStackRetriever.TryGetVersionStackAsync(assetId, token);
            // Null and empty both mean not found, so an empty stack is never cached.
            if (fetched is null || fetched.Count == 0)
            {
                return new VersionStackResult.NotFound();
            }

            metadataReadCache.PutVersionStackFromLocal(fetched);
            versionStack = fetched;
        }

        // Only the first entry's IsDeleted decides whether the whole stack counts as deleted.
        return versionStack[0].IsDeleted
            ? new VersionStackResult.Deleted()
            : new VersionStackResult.Found(versionStack);
    }

    /// <summary>
    /// ParentFolderId is null because the root has no parent folder.
    /// </summary>
    public FrameAsset GetRootAsset() => new()
    {
        Id = driveConfig.RootAssetId,
        ParentFolderId = null!,
        Name = PathHelper.RootDirectoryName,
        Type = FrameAssetTypes.Folder,
        Size = 0,
        CreatedAt = _rootCreatedAt,
        UpdatedAt = _rootCreatedAt,
        LastModifiedAt = null,
        DeletedAt = null,
        Status = string.Empty,
    };
}
