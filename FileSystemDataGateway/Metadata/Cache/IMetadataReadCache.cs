/*
 * Caches asset metadata: folder children, version stacks, edges found by parent and name, and
 * single assets. Local changes are written in through the UpdateFromLocal, Put and Record methods.
 * Polling, streaming and per-folder refreshes update it from the FrameApi asset model, and
 * registered folder and file observers receive asset IDs.
 */
using System.Diagnostics.CodeAnalysis;
using FrameApi;

namespace FileSystemDataGateway.Metadata.Cache;

public interface IMetadataReadCache
{
    int FolderChildrenCount { get; }
    
    int AssetCount { get; }
    
    int VersionStackCount { get; }
    
    int EdgeCacheCount { get; }
    
    void RegisterFolderObserver(IMetadataReadCacheFolderObserver folderObserver);
    
    void RegisterFileObserver(IMetadataReadCacheFileObserver fileObserver);
    
    void UpdateFromLocal(FrameAsset asset);

    void PutVersionStackFromLocal(IReadOnlyList<FrameAsset> assets);

    void RecordNewDirectory(FrameAsset asset);

    void RecordSoftDeletedAsset(FrameAsset deletedAsset);

    /// <summary>
    ///     Drops an asset from the cache by ID for callers that only have an ID (e.g. streaming
    ///     deletes) and no full <see cref="FrameAsset" /> to pass to
    ///     <see cref="RecordSoftDeletedAsset" />.
    /// </summary>
    void RecordSoftDeletedAssetById(string assetId);

    /// <summary>
    /// Children come back as a list of asset lists, not a flat list.
    /// </summary>
    bool TryGetChildren(
        string parentAssetId,
        [NotNullWhen(true)] out IReadOnlyList<IReadOnlyList<FrameAsset>>? children);

    bool TryGetVersionStack(string assetId, [NotNullWhen(true)] out IReadOnlyList<FrameAsset>? versionStack);

    /// <summary>
    /// An edge lookup is keyed by parent asset ID plus a name and may yield several assets.
    /// </summary>
    bool TryGetEdges(
        string parentAssetId,
        string name,
        [NotNullWhen(true)] out IReadOnlyList<FrameAsset>? edges);

    void ExpireOlderThan(TimeSpan maxAge);

    /// <summary>
    /// Limits, when given, bound the refresh by last-access time and count. The returned set holds
    /// asset IDs.
    /// </summary>
    Task<HashSet<string>> RefreshForPollingAsync((DateTimeOffset LastAccessedAfter, int Count)? limits, CancellationToken token);

    Task RefreshForStreamingAsync(List<string> assetIds, CancellationToken token);

    Task<HashSet<string>> RefreshFolderAsync(string parentAssetId, CancellationToken token);

    void BumpLastModifiedAtFromLocal(string assetId);
    
    void RemoveEdge(string parentAssetId, string assetId);
    
    bool TryGetAsset(string assetId, [NotNullWhen(true)] out FrameAsset? asset);
}

/// <summary>
/// Receives the asset ID of a folder whose cached contents were updated.
/// </summary>
public interface IMetadataReadCacheFolderObserver
{
    void OnFolderContentsUpdated(string assetId);
}

/// <summary>
/// Receives the asset ID of a file whose cached contents were updated.
/// </summary>
public interface IMetadataReadCacheFileObserver
{
    void OnFileContentsUpdated(string assetId);
}
