/*
 * Keeps the latest known FrameAsset for each asset id in memory, each wrapped in a CacheEntry that
 * also records when it was last read. Every public member except Count is marked Synchronized, so
 * calls lock on the cache instance and run one at a time. Reads through TryGet refresh the access
 * time that Expire later compares against, while TryPeek leaves it alone.
 */
using DateTimeSupport;
using FrameApi;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace FileSystemDataGateway.Metadata.Cache;

public class AssetCache(ITimeSource timeSource)
{
    private readonly Dictionary<string, CacheEntry<FrameAsset>> _cache = new();

    public int Count => _cache.Count;

    private CacheEntry<FrameAsset> NewCacheEntry(FrameAsset value) => new(timeSource.UtcNow(), value);

    // Returns (oldValue, newValue): oldValue is null when this is a new entry; otherwise
    // newValue is the freshly AddOrUpdated'd cache value and may differ from `asset`
    // when the cached entry was newer.
    [MethodImpl(MethodImplOptions.Synchronized)]
    public (FrameAsset?, FrameAsset) Put(FrameAsset asset)
    {
        if (!_cache.TryGetValue(asset.Id, out var existing))
        {
            _cache[asset.Id] = NewCacheEntry(asset);
            return (null, asset);
        }

        var oldAsset = existing.Value;
        // The incoming asset wins ties: a cached UpdatedAt of 10:00 against an incoming 10:00
        // stores the incoming one, but a cached 10:00 against an incoming 09:59 keeps the cached
        // value and returns it as both old and new.
        var newAsset = (existing.Value.UpdatedAt <= asset.UpdatedAt) ? asset : existing.Value;
        // The with copy keeps the old LastAccessedAt, so a Put on an existing id does not save the
        // entry from Expire.
        _cache[asset.Id] = existing with { Value = newAsset };
        return (oldAsset, newAsset);
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public bool TryGet(string assetId, [NotNullWhen(true)] out FrameAsset? asset)
    {
        if (!_cache.TryGetValue(assetId, out var entry))
        {
            asset = null;
            return false;
        }

        // Changing the entry in place is enough because CacheEntry is a class-based record held by
        // reference in the dictionary.
        entry.LastAccessedAt = timeSource.UtcNow();
        asset = entry.Value;
        return true;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public bool TryPeek(string assetId, [NotNullWhen(true)] out FrameAsset? asset)
    {
        if (!_cache.TryGetValue(assetId, out var entry))
        {
            asset = null;
            return false;
        }

        asset = entry.Value;
        return true;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Expire(DateTimeOffset oldestAllowed) => _cache.ExpireEntries(oldestAllowed);

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void BumpLastModifiedAt(string assetId)
    {
        if (!_cache.TryGetValue(assetId, out var entry)) return;
        // Only the stored copy changes; callers still holding an earlier FrameAsset from TryGet or
        // Put keep the old LastModifiedAt.
        entry.Value = entry.Value with { LastModifiedAt = timeSource.UtcNow() };
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Remove(string assetId) => _cache.Remove(assetId);

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RecordSoftDeleted(string assetId)
    {
        if (!_cache.TryGetValue(assetId, out var entry)) return;
        entry.Value = entry.Value with { DeletedAt = timeSource.UtcNow() };
    }
}
