/*
 * Caches child asset IDs per parent asset ID, with a last-access time per parent that callers can
 * bump. Children can be removed one at a time, by parent, or by insertion time before a request.
 * The whole cache expires against an oldest-allowed time.
 */
using System.Diagnostics.CodeAnalysis;

namespace FileSystemDataGateway.Metadata.Cache;

public interface IFolderChildrenCache
{
    int Count { get; }
    
    void InitializeChildren(string parentId);

    void Put(string parentId, string childAssetId);

    bool TryGetChildren(
        string parentId,
        [NotNullWhen(true)] out IReadOnlySet<string>? childrenHeadAssetIds);

    IReadOnlyList<string> GetRecentlyAccessedParentAssetIds((DateTimeOffset LastAccessedAfter, int Count)? limits);

    /// <summary>
    /// Returns the set of child asset IDs removed.
    /// </summary>
    IReadOnlySet<string> DeleteChildrenInsertedBeforeRequest(
        string parentAssetId,
        DateTimeOffset requestTime);

    void RemoveParent(string parentAssetId);

    void RemoveChild(string parentAssetId, string assetId);

    void Expire(DateTimeOffset oldestAllowed);
    
    void BumpLastAccessedAt(string parentFolderId);
}
