/*
 * Int counter whose changes go through Interlocked.
 */
using System.Threading;
using Prelude;

namespace Concurrency;

public class ThreadSafeInt
{
    private int _value;
    
    public ThreadSafeInt(int value = 0)
    {
        _value = value;
    }
    
    public int Get()
    {
        return _value;
    }
    
    public void Set(int newValue)
    {
        Interlocked.Exchange(ref _value, newValue);
    }

    public int Increment()
    {
        // Returns the new value, so 0 becomes 1.
        return Interlocked.Increment(ref _value);
    }

    public int Decrement()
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
