/*
 * Shares one value among Reference<T> handles and disposes it when the last handle is released.
 * Make builds the counter together with a first reference, so the count starts at 1, and TryGet
 * adds more until the value is marked disposed. Each handle's Dispose calls OnReferenceDisposed,
 * which decrements the count. Only the call that reaches zero runs the final callback and then
 * disposes the value if it is IDisposable.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Concurrency.ReferenceCounting;

public class ReferenceCounter<T> : IReferenceCounter<T>
{
    private readonly T _value;
    private readonly Action<ReferenceCounter<T>>? _onFinalDisposed;
    private readonly ReferenceCounter.TestCheckpoints? _testCheckpoints;
    private uint _referenceCount;
    public bool IsValueDisposed { get; private set; }

    public static (ReferenceCounter<T> ReferenceCounter, Reference<T> ReferenceCounterInitRef) Make(T value,
        Action<ReferenceCounter<T>>? onFinalDisposed = null,
        ReferenceCounter.TestCheckpoints? testCheckpoints = null)
    {
        var referenceCounter = new ReferenceCounter<T>(value, onFinalDisposed, testCheckpoints);
        var reference = referenceCounter.BuildReference();
        return ( referenceCounter, reference );
    }

    private ReferenceCounter(T value, Action<ReferenceCounter<T>>? onFinalDisposed,
        ReferenceCounter.TestCheckpoints? testCheckpoints)
    {
        _value = value;
        _onFinalDisposed = onFinalDisposed;
        _testCheckpoints = testCheckpoints;
    }

    /// <summary>
    /// Locks on the instance, the same lock TrySetValueIsDisposed takes, so no reference can be
    /// built between the final decrement and the disposed flag being set; after that, TryGet
    /// returns false.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public bool TryGet([NotNullWhen(true)] out Reference<T>? reference)
    {
        reference = null;
        if (IsValueDisposed) return false;

        _testCheckpoints?.TryGetBeforeBuildReference?.Invoke();
        reference = BuildReference();

        return true;
    }

    private Reference<T> BuildReference()
    {
        IncrementCount();
        return new Reference<T>(_value, OnReferenceDisposed);
    }

    public bool IsInUse() => _referenceCount != 0;

    private void IncrementCount() => Interlocked.Increment(ref _referenceCount);
    private void DecrementCount() => Interlocked.Decrement(ref _referenceCount);

    /// <summary>
    /// Example: Make gives a count of 1 and one TryGet makes it 2. The first Dispose leaves 1 and
    /// returns early, and the second reaches 0, so the callback runs before the value is disposed.
    /// </summary>
    private void OnReferenceDisposed()
    {
        if (!TrySetValueIsDisposed()) return;
        _onFinalDisposed?.Invoke(this);
        (_value as IDisposable)?.Dispose();
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    private bool TrySetValueIsDisposed()
    {
        if (IsValueDisposed) return false;
        DecrementCount();
        _testCheckpoints?.DisposeBeforeCheckInUse?.Invoke();
        if (IsInUse()) return false;
        _testCheckpoints?.DisposeAfterCheckInUse?.Invoke();
        IsValueDisposed = true;
        return true;
    }
}
