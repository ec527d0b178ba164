/*
 * Long counter whose changes go through Interlocked.
 */
using System.Threading;
using Prelude;

namespace Concurrency;

public class ThreadSafeLong
{
    private long _value;
    
    public ThreadSafeLong(long value = 0)
    {
        _value = value;
    }
    
    public long Get()
    {
        return _value;
    }
    
    public void Set(long newValue)
    {
        Interlocked.Exchange(ref _value, newValue);
    }

    public long Increment()
    {
        // Returns the new value, so 0 becomes 1.
        return Interlocked.Increment(ref _value);
    }

    public long Decrement()
    {
        return Interlocked.Decrement(ref _value);
    }
    
    /// <summary>
    /// Increments now and decrements when the handle is disposed, so the value tracks open scopes.
    /// </summary>
    public System.IDisposable CountWhileHeld()
    {
        Increment();
        return new DisposeNotifier(() => Decrement());
    }
}
