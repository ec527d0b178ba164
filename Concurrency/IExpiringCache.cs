/*
 * Contract for a keyed cache whose entries carry an absolute expiry time.
 */
namespace Concurrency;

public interface IExpiringCache<TKey, TValue>
{
    void Set(TKey key, TValue value, DateTimeOffset expiresAt);
    bool TryGetValue(TKey key, out TValue value);
}
