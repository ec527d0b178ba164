using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Concurrency;

/// <summary>
/// Non-generic wrapper over KeyedInFlight&lt;string, bool&gt;. Callers with the same key share one
/// in-flight task. The bool is only a placeholder and is dropped.
/// </summary>
public class KeyedInFlight
{
    private readonly KeyedInFlight<string, bool> _base = new();

    public Task GetOrAddAsync(string key, Func<Task> newRequest)
    {
        return GetOrAddWithIndexAsync(key, newRequest);
    }
    
    public async Task<long> GetOrAddWithIndexAsync(string key, Func<Task> newRequest)
    {
        // Exceptions thrown by newRequest reach every caller through the shared awaited task.
        var (_, index) = await _base.GetOrAddWithIndexAsync(key, async () =>
        {
            await newRequest();
            return true;
        });
        
        return index;
    }
    
    public bool TryAdd(string key, Task resultTask)
    {
        // The stored task is a wrapper around resultTask, so TryGet returns the wrapper and not
        // the task passed in.
        return _base.TryAdd(key, NonGeneric());

        async Task<bool> NonGeneric()
        {
            await resultTask;
            return true;
        }
    }

    public bool TryGet(string key, [NotNullWhen(true)] out Task? result)
    {
        if (_base.TryGet(key, out var taskOfBool)!)
        {
            result = taskOfBool;
            return true;
        }

        result = null;
        return false;
    }

    public int Count()
    {
        return _base.Count();
    }   
}

public class KeyedInFlight<TKey, T>
{
    private readonly ConcurrentDictionary<TKey, CacheEntry> _inFlightRequests = new();

    public async Task<T> GetOrAddAsync(TKey key, Func<Task<T>> newRequest)
    {
        var (result, _) = await GetOrAddWithIndexAsync(key, newRequest);
        return result;
    }

    /// <summary>
    /// Joins the in-flight request for the key, or starts one. The index counts the callers that
    /// joined this entry earlier: the first gets 0, the third gets 2.
    /// </summary>
    public async Task<(T, long)> GetOrAddWithIndexAsync(TKey key, Func<Task<T>> newRequest)
    {
        // Local variable to hold references between calls to lambda's in the return value. 
        // So we won't create multiple and end up with instances that have a task never called.
        CacheEntry? cacheEntry = null;

        // Try to get the current entry in a lock.
        CacheEntry currentEntry;
        // The lock keeps GetOrAdd and TryAdd from both starting a request for one key. Removal
        // runs outside it, so AddOrUpdate can still retry its factories, which is why cacheEntry
        // is reused.
        lock (_inFlightRequests)
        {
            currentEntry = _inFlightRequests.AddOrUpdate(key,
                addValueFactory: _ => cacheEntry ?? CreateCacheEntry(),
                updateValueFactory: (_, existingEntry) =>
                    // Add a new Task when the result has been set.
                    existingEntry.ResultTask.IsCompleted ? cacheEntry ?? CreateCacheEntry() : existingEntry);
        }

        // Increment returns the new value, so subtracting one makes the index zero-based.
        var index = currentEntry.CallCount.Increment() - 1;

        var result = await currentEntry.ResultTask;
        
        return (result, index);

        CacheEntry CreateCacheEntry()
        {
            if (cacheEntry != null)
            {
                return cacheEntry;
            }

            // Task.Run keeps newRequest from running synchronously inside the lock.
            var requestTask = Task.Run(newRequest);
            cacheEntry = new CacheEntry(requestTask);

            // Remove the Task from the cache when the Task is completed.
            requestTask.ContinueWith(_ => TryRemoveEntry(key, cacheEntry));

            return cacheEntry;
        }
    }

    // Full remove will work, because removal only will succeed when the KeyValuePair is still in place.
    private bool TryRemoveEntry(TKey key, CacheEntry entry)
    {
        return _inFlightRequests.TryRemove(new KeyValuePair<TKey, CacheEntry>(key, entry));
    }

    // Internal class to hold the task and the counter.
    private class CacheEntry
    {
        public readonly Task<T> ResultTask;
        public readonly ThreadSafeCounter CallCount = new(0);

        public CacheEntry(Task<T> task)
        {
            ResultTask = task;
        }
    }
    
    /// <summary>
    /// Fails when the key already has an entry, including a completed one whose removal
    /// continuation has not run yet.
    /// </summary>
    public bool TryAdd(TKey key, Task<T> resultTask)
    {
        lock (_inFlightRequests)
        {
            var newCacheEntry = new CacheEntry(resultTask);
            var result = _inFlightRequests.TryAdd(key, newCacheEntry);
            if (result)
            {
                // After the continue the task is removed, as the task is no longer active.
                resultTask.ContinueWith(_ => TryRemoveEntry(key, newCacheEntry));    
            }

            return result;
        }
    }

    public bool TryGet(TKey key, [NotNullWhen(true)] out Task<T>? result)
    {
        // May return a task that has already completed, because removal happens in a continuation
        // after completion.
        if (_inFlightRequests.TryGetValue(key, out var cache))
        {
            result = cache.ResultTask;
            return true;
        }

        result = null;
        return false;
    }
    
    public int Count()
    {
        return _inFlightRequests.Count;
    }
}
