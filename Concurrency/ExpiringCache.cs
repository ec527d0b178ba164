using System.Collections.Concurrent;
using DateTimeSupport;
using Microsoft.Extensions.Logging;

namespace Concurrency;

/// <summary>Entries carry their own expiry; a background runner purges expired ones every cleanup interval.</summary>
public sealed class ExpiringCache<TKey, TValue> : IExpiringCache<TKey, TValue>, IDisposable where TKey : notnull
{
    private readonly ConcurrentDictionary<TKey, (TValue Value, DateTimeOffset ExpiresAt)> _entries = new();
    private readonly ITimeSource _timeSource;
    private readonly ILogger _logger;
    private readonly BackgroundTaskRunner _cleanupRunner;

    public ExpiringCache(ITimeSource timeSource, ILogger logger, TimeSpan cleanupInterval)
    {
        _timeSource = timeSource;
        _logger = logger;
        // The first purge runs one cleanup interval after construction.
        _cleanupRunner = new BackgroundTaskRunner(RemoveExpired, cleanupInterval, logger, runImmediately: false);
        _cleanupRunner.TryStart();
    }

    public void Set(TKey key, TValue value, DateTimeOffset expiresAt)
    {
        _entries[key] = (value, expiresAt);
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
        // An expired entry not yet purged reads as missing. At exactly ExpiresAt it counts as
        // expired.
        if (_entries.TryGetValue(key, out var entry) && _timeSource.UtcNow() < entry.ExpiresAt)
        {
            value = entry.Value;
            return true;
        }

        value = default!;
        return false;
    }

    public void Dispose()
    {
        _cleanupRunner.Dispose();
    }

    private void RemoveExpired()
    {
        var now = _timeSource.UtcNow();
        // Removing by key and value means an entry re-set with a new expiry during the purge is
        // not removed.
        var removed = _entries.Count(pair => pair.Value.ExpiresAt <= now && _entries.TryRemove(pair));
        if (removed > 0)
        {
            _logger.LogDebug("Removed {Count} expired cache entries", removed);
        }
    }
}
