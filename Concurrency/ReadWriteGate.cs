/*
 * Async reader-writer gate that returns disposable handles. Many readers can hold it at once,
 * while a writer holds it alone. Under _lock, a request is granted at once if the gate is free;
 * otherwise a completion source is queued. Disposing a handle runs OnReadComplete or
 * OnWriteComplete, which passes ownership to queued waiters. Queued writers hold back new readers.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Prelude;

namespace Concurrency;

public class ReadWriteGate
{
    private readonly object _lock = new();
    
    private readonly ConcurrentQueue<TaskCompletionSource<IDisposable>> _readQueue  = [];
    private readonly ConcurrentQueue<TaskCompletionSource<IDisposable>> _writeQueue = [];
    
    /// <summary>
    /// Counts of handed-out handles. They change only under _lock.
    /// </summary>
    private uint _readLockCount;
    private uint _writeLockCount;
    
    public bool IsReadLocked => _readLockCount is not 0;
    
    public bool IsWriteLocked => _writeLockCount is not 0;
    
    public int PendingReadLockCount => _readQueue.Count;
    
    public int PendingWriteLockCount => _writeQueue.Count;
    
    public async ValueTask<IDisposable> AcquireWriteLockAsync()
    {
        TaskCompletionSource<IDisposable> taskCompletionSource;
        
        lock (_lock)
        {
            // An empty write queue is required, so a new writer cannot jump ahead of writers
            // already waiting.
            if (!IsReadLocked && !IsWriteLocked && _writeQueue.IsEmpty)
            {
                _writeLockCount++;
                return new DisposeNotifier(OnWriteComplete);
            }
              
            taskCompletionSource = BuildTaskCompletionSource();
            _writeQueue.Enqueue(taskCompletionSource);
        }
            
        // Completes once a release hands this waiter a handle.
        return (await taskCompletionSource.Task)!;
    }
    
    public async ValueTask<IDisposable> AcquireReadLockAsync()
    {
        TaskCompletionSource<IDisposable> taskCompletionSource;
        
        lock (_lock)
        {
            // Readers wait while any writer is queued, even if other readers hold the gate, so
            // writers are not starved.
            if (!IsWriteLocked && _writeQueue.IsEmpty)
            {
                _readLockCount++;
                return new DisposeNotifier(OnReadComplete);
            }
              
            taskCompletionSource = BuildTaskCompletionSource();
            _readQueue.Enqueue(taskCompletionSource);
        }
            
        return (await taskCompletionSource.Task)!;
    }
    
    private void OnReadComplete()
    {
        lock (_lock)
        {
            _readLockCount--;

            // Only the last reader out hands off to a writer. The count rises before SetResult, so
            // the gate is write-locked before that waiter resumes.
            if (!IsReadLocked &&
                _writeQueue.TryDequeue(result: out var nextTask))
            {
                _writeLockCount++;
                nextTask.SetResult(new DisposeNotifier(OnWriteComplete));
            }
        }
    }
    
    private void OnWriteComplete()
    {
        lock (_lock)
        {
            // Hands ownership directly to the next writer with the count unchanged. If writer A
            // holds and B and C wait, A's release wakes B, B's wakes C, and C's release frees
            // queued readers.
            if (_writeQueue.TryDequeue(result: out var nextTask))
            {
                nextTask.SetResult(new DisposeNotifier(OnWriteComplete));
            }
            else
            {
                _writeLockCount--;

                // Every waiting reader is released together.
                while (_readQueue.TryDequeue(out nextTask))
                {
                    _readLockCount++;
                    nextTask.SetResult(new DisposeNotifier(OnReadComplete));
                }
            }
        }
    }
    
    
    // IMPORTANT: continuations run asynchronously, so completing a waiter inside the lock does not run the caller's code inline.
    private TaskCompletionSource<IDisposable> BuildTaskCompletionSource()
    {
        return new TaskCompletionSource<IDisposable>(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
