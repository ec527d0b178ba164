/*
 * Wraps a cached value with the time it was last accessed. Adds dictionary helpers that drop
 * entries not accessed since a cutoff, or replace a value while keeping its access time.
 */
using DateTimeSupport;
using System;
using System.Collections.Generic;

namespace FileSystemDataGateway.Metadata.Cache;

public record CacheEntry<T>(DateTimeOffset LastAccessedAt, T Value)
{
    /// <summary>
    /// Settable so holders can refresh the timestamp or swap the value in place without
    /// re-inserting the entry.
    /// </summary>
    public DateTimeOffset LastAccessedAt { get; set; } = LastAccessedAt;
    public T Value { get; set; } = Value;
}

public static class CacheEntryDictionaryExtensions
{
    public static void ExpireEntries<TKey, TValue>(this IDictionary<TKey, CacheEntry<TValue>> cache, DateTimeOffset oldestAllowed)
    {
        // Keys are gathered first and removed afterwards, so the dictionary is not changed while
        // it is being enumerated.
        var keysToRemove = new List<TKey>();
        foreach (var pair in cache)
        {
            // The comparison is strict, so an entry accessed exactly at the cutoff stays.
            if (pair.Value.LastAccessedAt < oldestAllowed)
            {
                keysToRemove.Add(pair.Key);
            }
        }

        foreach (var key in keysToRemove)
        {
            cache.Remove(key);
        }
    }

    public static void UpdateOrNew<TKey, TValue>(this IDictionary<TKey, CacheEntry<TValue>> cache, TKey key, TValue value, ITimeSource timeSource)
    {
        if (cache.TryGetValue(key, out var entry))
        {
            cache[key] = entry with {Value = value};
            return;
        }

        cache[key] = new CacheEntry<TValue>(timeSource.UtcNow(), value);
    }
}
