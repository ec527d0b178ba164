using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Prelude;

namespace Concurrency;

public static class SemaphoreSlimExtensions
{
    /// <summary>
    /// Waits for a slot of the semaphore and returns a handle that releases the slot when disposed, so it can be used in a using block instead of a try-finally.
    /// </summary>
    /// <returns>A IDisposable that you can use in a using block to ensure that the slot is always released.</returns> 
    public static async Task<IDisposable> AcquireSlotAsync(
        this SemaphoreSlim semaphore, CancellationToken token = default)
    {
        await semaphore.WaitAsync(token);

        // WaitAsync can succeed just as the token is cancelled. The slot is given back before
        // throwing so it is not lost.
        if (token.IsCancellationRequested)
        {
            semaphore.Release();
            token.ThrowIfCancellationRequested();
        }

        // Dispose the handle to free the slot taken by the wait.
        return new DisposeNotifier(() => semaphore.Release());
    }

    /// <summary>
    /// Try to take a slot of the semaphore without waiting. On success the returned handle releases the slot when disposed. If you need to wait for a slot, use AcquireSlotAsync.
    /// </summary>
    public static bool TryAcquireSlot(this SemaphoreSlim semaphore, [NotNullWhen(true)] out IDisposable? slot)
    {
        // A zero timeout tests once and returns without blocking.
        if (!semaphore.Wait(TimeSpan.Zero))
        {
            slot = null;
            return false;
        }

        slot = new DisposeNotifier(() => semaphore.Release());
        return true;
    }
}
