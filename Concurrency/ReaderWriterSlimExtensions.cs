using System;
using System.Threading;
using Prelude;

namespace Concurrency;

public static class ReaderWriteSlimExtensions
{
    /// <summary>
    /// Enter the writer-write lock. Within a defined block of code, disposal will release the lock.
    /// </summary>
    public static IDisposable AcquireWriteLock(this ReaderWriterLockSlim lockSlim)
    {
        // ReaderWriterLockSlim locks are bound to a thread. The handle must be disposed on the
        // thread that entered, so no await may fall between acquiring and disposing.
        lockSlim.EnterWriteLock();
        return new DisposeNotifier(lockSlim.ExitWriteLock);
    }
    
    /// <summary>
    /// Enter the writer-read lock. Within a defined block of code, disposal will release the lock.
    /// </summary>
    public static IDisposable AcquireReadLock(this ReaderWriterLockSlim lockSlim)
    {
        lockSlim.EnterReadLock();
        return new DisposeNotifier(lockSlim.ExitReadLock);
    }
}
