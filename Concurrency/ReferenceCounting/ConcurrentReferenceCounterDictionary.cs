using System.Collections.Concurrent;

namespace Concurrency.ReferenceCounting;

/// <summary>
/// Build a reference to a potentially disposable value.
/// The reference counting allows to ensure that the value is disposed when no more references are alive.
/// </summary>
public sealed class
    ConcurrentReferenceCounterDictionary<TKey, TValue> : ConcurrentReferenceCounterDictionaryBase<TKey, TValue>
    where TKey : notnull where TValue : class
{
    /// <param name="valueFactory">
    /// A factory method to instantiate a new object T when it is not already available
    /// </param>
    public ConcurrentReferenceCounterDictionary(Func<TValue> valueFactory) : base(valueFactory)
    {
    }
}
