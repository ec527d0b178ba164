using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using DateTimeSupport;
using Prelude;

namespace FileSystemDataGateway.Metadata.Cache;

/// <summary>
/// Maps a parent folder id to the head asset ids of its children, each with the time it was
/// inserted. After Put a child id is listed under at most one parent. Public members lock on the
/// instance.
/// </summary>
public class FolderChildrenCache(ITimeSource timeSource) : IFolderChildrenCache
{
    private readonly Dictionary<string, FolderChildrenCacheEntry>
        _childrenByParentAssetId = []; // map from asset_id to a list of all known children heads

	public int Count => _childrenByParentAssetId.Count;

	private FolderChildrenCacheEntry NewCacheEntry(HashSet<string> value)
    {
        var now = timeSource.UtcNow();
        return new FolderChildrenCacheEntry
        {
            LastAccessedAt = now,
            AssetIdCacheInsertionTimes = value.ToDictionary(id => id, _ => now),
        };
    }
    
	[MethodImpl(MethodImplOptions.Synchronized)]
	public void InitializeChildren(string parentId)
    {
        // TryAdd leaves an existing entry and its children untouched; this only makes the folder
        // known.
        _childrenByParentAssetId.TryAdd(key: parentId, NewCacheEntry([]));
    }

	[MethodImpl(MethodImplOptions.Synchronized)]
	public void Put(string parentId, string childAssetId)
    {
        // remove childAssetId from wherever we know it in the cache
        foreach (var pair in _childrenByParentAssetId)
        {
            // Detaching the child from every parent first means a moved child leaves its old
            // folder.
            pair.Value.AssetIdCacheInsertionTimes.Remove(childAssetId);
        }

        // Only folders already known, e.g. via InitializeChildren, collect children, so the TryAdd
        // below never adds; for an unknown parent Put only detaches the child.
        if (!_childrenByParentAssetId.Keys.Contains(parentId))
        {
            // if we don't know the parentFolderId, can't update set
            return;
        }

        var now = timeSource.UtcNow();
        _childrenByParentAssetId.TryAdd(key: parentId, NewCacheEntry(new HashSet<string>()));
        // Re-putting a child refreshes its insertion time, which
        // DeleteChildrenInsertedBeforeRequest compares against.
        _childrenByParentAssetId[parentId].AssetIdCacheInsertionTimes[childAssetId] = now;
    }

	[MethodImpl(MethodImplOptions.Synchronized)]
	public bool TryGetChildren(string parentId, [NotNullWhen(true)] out IReadOnlySet<string>? childrenHeadAssetIds)
    {
        if (!_childrenByParentAssetId.TryGetValue(parentId, out var cacheEntry))
        {
            childrenHeadAssetIds = null;
            return false;
        }

        cacheEntry.LastAccessedAt = timeSource.UtcNow();
        childrenHeadAssetIds = cacheEntry.AssetIdCacheInsertionTimes.Keys.ToHashSet();
        return true;
    }

	[MethodImpl(MethodImplOptions.Synchronized)]
	public IReadOnlyList<string> GetRecentlyAccessedParentAssetIds((DateTimeOffset LastAccessedAfter, int Count)?
		limits)
    {
		// With limits: parents accessed at or after LastAccessedAfter, most recent first, at most
		// Count of them. Without limits: every cached parent.
		if (limits != null)
        {
			return _childrenByParentAssetId
        .Where(pair => limits.Value.LastAccessedAfter <= pair.Value.LastAccessedAt)
        .OrderByDescending(pair => pair.Value.LastAccessedAt)
        .Take(limits.Value.Count)
				.Select(pair => pair.Key)
        .ToList();
        }
        else
        {
            return _childrenByParentAssetId
                .Select(pair => pair.Key)
                .ToList();
        }
    }

	[MethodImpl(MethodImplOptions.Synchronized)]

    /// <summary>
    /// After a full fetch, we can be sure all entries that were in the cache before the start of the request are out-of-date,
    /// and we can clear them all
    /// </summary>
    public IReadOnlySet<string> DeleteChildrenInsertedBeforeRequest(string parentAssetId, DateTimeOffset requestTime)
    {
        // get all the children that were present in the cache before this request
        var childrenToDelete = new HashSet<string>();
        // The comparison is strict, so a child put at or after requestTime survives. Example:
        // request at 10:00, children inserted at 09:59 and 10:01; only the first is removed and
        // returned. An unknown parent gives an empty set.
        if (_childrenByParentAssetId.TryGetValue(parentAssetId, out var cacheEntry))
        {
            foreach (var (assetId, insertionTime) in cacheEntry.AssetIdCacheInsertionTimes)
            {
                // if we inserted them before the start of the folder fetch, delete them before inserting anything
                if (insertionTime < requestTime)
                {
                    childrenToDelete.Add(assetId);
                }
            }

            childrenToDelete.ForEach(assetId => cacheEntry.AssetIdCacheInsertionTimes.Remove(assetId));
        }

        return childrenToDelete;
    }

	[MethodImpl(MethodImplOptions.Synchronized)]

    public void RemoveParent(string parentAssetId)
    {
        _childrenByParentAssetId.Remove(parentAssetId);
    }


	[MethodImpl(MethodImplOptions.Synchronized)]

    public void RemoveChild(string parentAssetId, string assetId)
    {
        if (!_childrenByParentAssetId.TryGetValue(parentAssetId, out var cacheEntry))
        {
            return;
        }

        cacheEntry.AssetIdCacheInsertionTimes.Remove(assetId);
    }

    private record FolderChildrenCacheEntry
    {
        public required DateTimeOffset LastAccessedAt { get; set; }

        public required Dictionary<string, DateTimeOffset> AssetIdCacheInsertionTimes;
    }


    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Expire(DateTimeOffset oldestAllowed)
    {
        var toRemove = new List<string>();
        // A folder is kept while it, or any folder cached beneath it, was accessed at or after
        // oldestAllowed, so a busy subfolder keeps its ancestors' listings.
        foreach (var (key, cacheEntry) in _childrenByParentAssetId)
        {
            // if the entry has expired and all its cached descendants have expired too, delete it
            if (cacheEntry.LastAccessedAt < oldestAllowed && AllDescendantsExpired(cacheEntry.AssetIdCacheInsertionTimes.Keys, oldestAllowed))
            {
                toRemove.Add(key);
            }
        }

        foreach (var key in toRemove)
        {
            _childrenByParentAssetId.Remove(key);
        }
    }

    /// <summary>
    /// Only children that are themselves cached parents are followed; other ids count as expired.
    /// </summary>
    bool AllDescendantsExpired(
        Dictionary<string, DateTimeOffset>.KeyCollection
            childrenIds, // assuming that the children's values here are parent folders
        DateTimeOffset oldestAllowed)
    {
        foreach (var childId in childrenIds)
        {
            // if any cached descendant has not expired, this node is not expired, return false
            if (_childrenByParentAssetId.TryGetValue(childId, out var cacheEntry))
            {
                if (!(cacheEntry.LastAccessedAt < oldestAllowed)) return false;
                var descendantChildIds = cacheEntry.AssetIdCacheInsertionTimes.Keys;
                if (!AllDescendantsExpired(descendantChildIds, oldestAllowed))
                {
                    return false;
                }
            }
        }

        return true;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void BumpLastAccessedAt(string? parentFolderId)
    {
        if (parentFolderId == null || !_childrenByParentAssetId.TryGetValue(parentFolderId, out var cachedChildren))
        {
            return;
        }

        cachedChildren.LastAccessedAt = timeSource.Now();
    }
}
