/*
 * Lets a holder hand out new references until its value is disposed.
 */
using System.Diagnostics.CodeAnalysis;

namespace Concurrency.ReferenceCounting;

public interface IReferenceCounter<T>
{
    bool TryGet([NotNullWhen(true)] out Reference<T>? reference);
    bool IsValueDisposed { get; }
}
