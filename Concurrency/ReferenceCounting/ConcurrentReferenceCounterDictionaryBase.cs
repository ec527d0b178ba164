using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Concurrency.ReferenceCounting;

/// <summary>
/// Build a reference to a potentially disposable value.
/// The reference counting allows to ensure that the value is disposed when no more references are alive.
/// </summary>
public abstract class
    ConcurrentReferenceCounterDictionaryBase<TKey, TValue> : IDisposable where TKey : notnull where TValue : class
{
    private readonly Func<TValue> _valueFactory;
    private readonly ConcurrentReferenceCounterDictionary.TestCheckpoints? _testCheckpoints;
    protected readonly ConcurrentDictionary<TKey, IReferenceCounter<TValue>> Counters;
    protected bool IsDisposed;
    private readonly int _maxGetOrCreateAttempts;

    /// <param name="valueFactory">
    /// A factory method to instantiate a new object T when it is not already available
    /// </param>
    /// <param name="testCheckpoints">The checkpoints that allow to test the code in a concurrent environment</param>
    /// <param name="maxGetOrCreateAttempts">
    /// Defines the maximum number of retry on the GetOrCreate call, preventing an eventual infinite loop in some
    /// eventualities.
    /// </param>
    protected ConcurrentReferenceCounterDictionaryBase(
        Func<TValue> valueFactory,
        ConcurrentReferenceCounterDictionary.TestCheckpoints? testCheckpoints = null,
        int? maxGetOrCreateAttempts = null)
    {
        _valueFactory = valueFactory;
        _testCheckpoints = testCheckpoints;
        Counters = new ConcurrentDictionary<TKey, IReferenceCounter<TValue>>();
        _maxGetOrCreateAttempts = maxGetOrCreateAttempts ?? ConcurrentReferenceCounterDictionary.MaxGetOrCreateAttempts;
    }

    public bool IsEmpty => Counters.IsEmpty;
    public int Count => Counters.Count;

    /// <summary>
    /// Synchronized locks on this instance. Clear drops entries without disposing their values, and
    /// references already handed out still release them.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Dispose()
    {
        if (IsDisposed) return;
        IsDisposed = true;
        Counters.Clear();
    }

    public Reference<TValue> GetOrCreate(TKey key)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        for (var i = 0; i < _maxGetOrCreateAttempts; i++)
        {
            // A counter left in the map after its value was disposed fails TryGet and is replaced
            // below.
            if (Counters.TryGetValue(key, out var counter) && counter.TryGet(out var existingReference))
                return existingReference;

            _testCheckpoints?.BeforeAddNew?.Invoke();
            // The factory runs on every attempt. The new counter already holds one counted
            // reference, which the caller receives.
            var (referenceCounter, newReference) = ReferenceCounter<TValue>.Make(
                _valueFactory(),
                counter =>
                {
                    _testCheckpoints?.BeforeRemove?.Invoke();
                    // Removes the entry only while it still maps to this counter, so a newer
                    // counter stored by another thread survives.
                    TryRemoveReferenceCounter(key, counter);
                }
            );
            // TryUpdate succeeds only if the entry still holds the stale counter read above.
            if (counter != null && Counters.TryUpdate(key, referenceCounter, counter)) return newReference;
            if (Counters.TryAdd(key, referenceCounter)) return newReference;

            _testCheckpoints?.BeforeRetry?.Invoke();
            // This was the only reference, so disposing it disposes the unused value. The removal
            // callback then finds no matching entry.
            newReference.Dispose();
        }

        throw new Exception($"Failed to get reference for key {key} after {_maxGetOrCreateAttempts} attempts");
    }

    private bool TryRemoveReferenceCounter(TKey key, ReferenceCounter<TValue> counter) =>
        Counters.TryRemove(new KeyValuePair<TKey, IReferenceCounter<TValue>>(key, counter));
}
