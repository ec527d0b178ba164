/*
 * Long counter whose changes go through Interlocked. Get reads the field directly.
 */
using System.Threading;
using Prelude;

namespace Concurrency;

public class ThreadSafeCounter
{
    private long _count;
    
    public ThreadSafeCounter(long count = 0)
    {
        _count = count;
    }

    public long Get()
    {
        return _count;
    }
    
    public void Set(long newCount)
    {
        Interlocked.Exchange(ref _count, newCount);
    }
    
    public long Add(long amount)
    {
        // Returns the value after the addition.
        return Interlocked.Add(ref _count, value: amount);
    }
    
    public long Subtract(long amount)
    {
        // Subtracting adds the negated amount, so Subtract(3) on 10 returns 7.
        return Interlocked.Add(ref _count, value: -amount);
    }
    
    public long Increment()
    {
        return Interlocked.Increment(ref _count);
    }

    public long Decrement()
    {
        return Interlocked.Decrement(ref _count);
    }
    
    /// <summary>
    /// Counts now and uncounts when the handle is disposed, so the value tracks open scopes.
    /// </summary>
    public System.IDisposable CountWhileHeld()
    {
        Increment();
        return new DisposeNotifier(() => Decrement());
    }
}
