using System.Collections;
using System.Collections.Concurrent;

namespace Concurrency;

/// <summary>A thread-safe set. Enumeration may run while items are added or removed.</summary>
public class ConcurrentSet<T> : IEnumerable<T> where T : notnull
{
    /// <summary>
    /// The byte value is unused; the dictionary keys form the set.
    /// </summary>
    private readonly ConcurrentDictionary<T, byte> _items = new();

    public int Count => _items.Count;

    public bool Add(T item) => _items.TryAdd(item, 0);

    public bool TryAdd(T item) => Add(item);

    public bool Remove(T item) => _items.TryRemove(item, out _);

    public bool Contains(T item) => _items.ContainsKey(item);

    public void Clear() => _items.Clear();

    /// <summary>
    /// A live view: it may miss concurrent changes but does not throw because of them.
    /// </summary>
    public IEnumerator<T> GetEnumerator() => _items.Select(pair => pair.Key).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
