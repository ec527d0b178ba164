/*
 * Native memory block shared by InMemoryChunk handles, with a reference count that starts at one.
 * When the count reaches zero, or the finalizer runs first, the block is freed once and the
 * release callback is disposed.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Concurrency;
using FileSystemDataGateway.Chunks;

namespace FileSystemDataGateway.Memory;

public sealed partial class InMemoryChunk
{
    internal sealed record AllocatedMemory
    {
        public ChunkKey Key { get; init; }
        public int Length { get; set; }
        public IntPtr Pointer { get; private set; }
        /// <summary>
        /// Starts at 1 for the handle that creates the block, and each successful
        /// TryIncrementReferenceCount adds one for another handle.
        /// </summary>
        public long ReferenceCount { get; private set; } = 1;

        public readonly int Capacity;
        private IDisposable? _onMemoryReleased;
        
        private readonly ThreadSafeFlag _isDisposed = new();

        public AllocatedMemory(
            ChunkKey key,
            int capacity,
            IntPtr pointer,
            IDisposable onMemoryReleased
            )
        {
            Key = key;
            Capacity = capacity;
            Pointer = pointer;
            _onMemoryReleased = onMemoryReleased;
        }
        
        /// <summary>
        /// Frees the block if handles are never disposed; the flag in ReleaseMemory keeps this from
        /// freeing it a second time.
        /// </summary>
        ~AllocatedMemory()
        {
            ReleaseMemory();
        }
        
        /// <summary>
        /// Refuses once the count has reached zero, so a freed block is never handed out again.
        /// Synchronized locks on this instance, the same lock the decrement takes.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool TryIncrementReferenceCount()
        {
            if (ReferenceCount == 0)
            {
                return false;
            }
            
            ReferenceCount++;
            return true;
        }
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        private bool TryDecrementReferenceCount()
        {
            ReferenceCount--;
            return ReferenceCount == 0;
        }

        /// <summary>
        /// Only the call that brings the count to zero frees the memory: a count of 2 going to 1
        /// just returns, while 1 going to 0 releases.
        /// </summary>
        public void DecrementReferenceCount()
        {
            if (!TryDecrementReferenceCount())
            {
                return;
            }
            
            ReleaseMemory();
        }

        private unsafe void ReleaseMemory()
        {
            if (!_isDisposed.TrySet())
            {
                return;
            }
            
            // After an explicit release the finalizer has nothing left to do, so it is suppressed.
            GC.SuppressFinalize(this);
            NativeMemory.Free(Pointer.ToPointer());
            Pointer = IntPtr.Zero;
            
            _onMemoryReleased?.Dispose();
            _onMemoryReleased = null;
        }
    }
}
