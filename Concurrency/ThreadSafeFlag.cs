/*
 * Atomic boolean stored as 0 or 1. Only the caller that actually flips it gets true.
 */
using System.Threading;

namespace Concurrency;

public class ThreadSafeFlag
{
    private int _value = 0;
    
    public bool Value => _value == 1;
    
    public bool TrySet()
    {
        return Interlocked.CompareExchange(ref _value, 1, 0) == 0;
    }
    
    public bool TryUnset()
    {
        return Interlocked.CompareExchange(ref _value, 0, 1) == 1;
    }
}
