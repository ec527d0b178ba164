using System.Diagnostics.CodeAnalysis;

namespace Concurrency;

/// <summary>A thread-safe map whose entries count their references and go away when the count reaches 0.</summary>
public sealed class ReferenceCountedCache<TKey, TValue> where TKey : notnull
{
    private readonly Dictionary<TKey, (int Count, TValue Value)> _entries = new();

    public void AddOrUpdate(TKey key, TValue value)
    {
        lock (_entries)
        {
            var count = _entries.TryGetValue(key, out var entry) ? entry.Count : 0;
            // Each add counts one more reference and replaces the value. For example, two adds
            // then one decrement keep the entry with count 1 and the second value.
            _entries[key] = (count + 1, value);
        }
    }

    public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TValue value)
    {
        lock (_entries)
        {
            if (_entries.TryGetValue(key, out var entry))
            {
                value = entry.Value;
                return true;
            }

            value = default;
            return false;
        }
    }

    public void DecrementOrRemove(TKey key)
    {
        lock (_entries)
        {
            if (!_entries.TryGetValue(key, out var entry))
            {
                // An unknown key is ignored.
                return;
            }

            // The last reference removes the entry.
            if (entry.Count <= 1)
            {
                _entries.Remove(key);
            }
            else
            {
                _entries[key] = (entry.Count - 1, entry.Value);
            }
        }
    }

    public void SetValue(TKey key, TValue value)
    {
        lock (_entries)
        {
            // Changes the value only. It never creates an entry or alters the count.
            if (_entries.TryGetValue(key, out var entry))
            {
                _entries[key] = (entry.Count, value);
            }
        }
    }

    public void ForceRemove(TKey key)
    {
        lock (_entries)
        {
            // Removes regardless of the reference count.
            _entries.Remove(key);
        }
    }
}
