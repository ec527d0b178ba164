/*
 * Creates in-memory chunks backed by native memory and retries the allocation while it throws
 * OutOfMemoryException. CreateAsync allocates byteCapacity bytes through the injected allocator,
 * which defaults to zeroed native memory. It then wraps the pointer, key, capacity and release
 * callback in an InMemoryChunk. Between retries it waits 50 ms and gives up once the timeout is
 * used up, which is one minute by default.
 */
using System.Runtime.InteropServices;
using FileSystemDataGateway.Chunks;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Memory;

public sealed class InMemoryChunkFactory : IInMemoryChunkFactory
{
    private readonly ILogger<InMemoryChunkFactory> _logger;
    private readonly TimeSpan? _outOfMemoryRetryTimeout;
    private readonly Func<int, nint> _allocate;

    public InMemoryChunkFactory(
        ILogger<InMemoryChunkFactory> logger,
        Func<int, nint>? allocate = null, 
        TimeSpan? outOfMemoryRetryTimeout = null
        )
    {
        _logger = logger;
        _outOfMemoryRetryTimeout = outOfMemoryRetryTimeout;
        _allocate = allocate ?? DefaultAllocateMemory;
    }

    public async ValueTask<InMemoryChunk> CreateAsync
        (ChunkKey chunkKey, int byteCapacity, Action? onOutOfMemory = null, IDisposable? onMemoryReleased = null)
    {
        var memoryResult = await RetryUntilMemoryAvailableAsync(() => _allocate(byteCapacity), _logger, 
            onOutOfMemory, _outOfMemoryRetryTimeout ?? TimeSpan.FromMinutes(1));


        return new InMemoryChunk(new InMemoryChunk.AllocatedMemory(chunkKey, byteCapacity, memoryResult, onMemoryReleased));
    }

    public static async ValueTask<nint> RetryUntilMemoryAvailableAsync(Func<nint> allocate, ILogger logger,
        Action? onOutOfMemory, TimeSpan outOfMemoryRetryTimeout)
    {
        TimeSpan retryDelay = TimeSpan.FromMilliseconds(50);
        // For example, one minute gives 1200 attempts, and 120 ms gives 2.4, so attempts 0, 1 and
        // 2 run. A zero timeout gives no attempts and throws at once.
        double maxAttempts = outOfMemoryRetryTimeout / retryDelay;
        var currentAttempt = 0;
        while (currentAttempt < maxAttempts)
        {
            // Only OutOfMemoryException is retried; any other exception from the allocator
            // propagates to the caller.
            try
            {
                var results = allocate();
                // Success is logged only when at least one earlier attempt failed.
                if (currentAttempt > 0)
                {
                    // only log if we had a failure
                    logger.LogInformation(
                        $"Successfully allocated {nameof(InMemoryChunk)} (attempt {currentAttempt + 1} of {maxAttempts})");
                }
                return results;
            }
            catch (OutOfMemoryException)
            {
                logger.LogError(
                    $"Out of memory trying to allocate {nameof(InMemoryChunk)}, retrying (attempt {currentAttempt + 1} of {maxAttempts})");
                // The callback runs before each delay, so the caller can release memory before the
                // next attempt.
                onOutOfMemory?.Invoke();
                await Task.Delay(retryDelay);
            }

            currentAttempt++;
        }

        // Reached only after every attempt has failed.
        throw new OutOfMemoryException();
    }

    /// <summary>
    /// allocate memory and zero out the memory to the amount requested.
    /// </summary>
    /// <param name="byteCount"></param>
    /// <returns></returns>
    public static unsafe nint DefaultAllocateMemory(int byteCount)
    {
        return (nint)NativeMemory.AllocZeroed((nuint)byteCount);
    }
}
