/*
 * Caches which asset ids sit under each (parent id, child name) pair, so a name lookup under a
 * folder can be answered without a fetch. Put and Remove first strip the asset id from every pair
 * and drop pairs left empty, so each id is listed under at most one pair. TryGet refreshes the
 * entry's access time but TryPeek does not, and Expire evicts entries whose access time is older
 * than the cutoff. Each public method is synchronized on the instance, so callers share one lock.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using DateTimeSupport;

namespace FileSystemDataGateway.Metadata.Cache;

public class EdgeCache(ITimeSource timeSource)
{
    // map from the parent asset's id and the child's name to the ids of the cached assets with that name
    private readonly Dictionary<(string parentAssetId, string name), CacheEntry<List<string>>> _childIdsByParentIdAndName = new();

    public int Count => _childIdsByParentIdAndName.Count;

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Put(string parentFolderId, string assetName, string assetId)
    {
        // Moving asset "a" from (p,"x") holding ["a"] to (q,"y") empties (p,"x"), which is dropped
        // before "a" is added under (q,"y").
        CleanupChild(assetId);

        var key = (parentFolderId, assetName);

        if (_childIdsByParentIdAndName.TryGetValue(key, out var childEntry))
        {
            // Appending to an existing pair leaves its access time unchanged.
            childEntry.Value.Add(assetId);
        }
        else
        {
            // edge unknown to the cache, create a new edge and put the version into it
            _childIdsByParentIdAndName.Add(key, new CacheEntry<List<string>>(timeSource.Now(), [assetId]));
        }
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public bool TryGet(string parentAssetId, string childName, [NotNullWhen(true)] out IList<string>? childIds)
    {
        var key = (parentAssetId, childName);
        if (!_childIdsByParentIdAndName.TryGetValue(key, out var cacheEntry))
        {
            childIds = null;
            return false;
        }

        cacheEntry.LastAccessedAt = timeSource.Now();
        // Hands back a copy, so callers cannot change the cached list.
        childIds = new List<string>(cacheEntry.Value);
        return true;
    }
    
    [MethodImpl(MethodImplOptions.Synchronized)]
    public bool TryPeek(string parentAssetId, string childName, [NotNullWhen(true)] out IList<string>? childIds)
    {
        var key = (parentAssetId, childName);
        if (!_childIdsByParentIdAndName.TryGetValue(key, out var cacheEntry))
        {
            childIds = null;
            return false;
        }

        // Unlike TryGet, leaves the access time alone, so peeking does not keep an entry alive for
        // Expire.
        childIds = new List<string>(cacheEntry.Value);
        return true;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Remove(string assetId)
    {
        CleanupChild(assetId);
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Expire(DateTimeOffset oldestAllowed, IReadOnlySet<string> retainedParentIds)
    {
        var toRemove = new List<(string parentAssetId, string name)>();
        foreach (var (key, cacheEntry) in _childIdsByParentIdAndName)
        {
            // An entry survives if it was accessed at or after the cutoff, or if its parent id is
            // in the retained set.
            if (cacheEntry.LastAccessedAt < oldestAllowed && !retainedParentIds.Contains(key.Item1))
            {
                // Keys are gathered first and removed after the scan, so the dictionary is not
                // changed while it is enumerated.
                toRemove.Add(key);
            }
        }

        foreach (var key in toRemove)
        {
            _childIdsByParentIdAndName.Remove(key);
        }
    }
    
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveParent(string parentAssetId)
    {
        var toRemove = new List<(string parentAssetId, string name)>();
        foreach (var key in _childIdsByParentIdAndName.Keys)
        {
            if (key.Item1 == parentAssetId)
            {
                toRemove.Add(key);
            }
        }

        foreach (var key in toRemove)
        {
            _childIdsByParentIdAndName.Remove(key);
        }
    }

    /// <summary>
    /// Scans every pair, costing time linear in the number of cached pairs.
    /// </summary>
    private void CleanupChild(string assetId)
    {
        // find out if we already know about this version, in which case we need to remove all traces of it
        var toRemove = new List<(string parentAssetId, string name)>();
        foreach (var (key, cacheEntry) in _childIdsByParentIdAndName)
        {
            cacheEntry.Value.Remove(assetId);
            if (cacheEntry.Value.Count == 0)
            {
                toRemove.Add(key);
            }
        }

        foreach (var key in toRemove)
        {
            _childIdsByParentIdAndName.Remove(key);
        }
    }
}
