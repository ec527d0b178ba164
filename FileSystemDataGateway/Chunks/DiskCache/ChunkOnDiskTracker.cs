/*
 * Tracks, per chunk key, a completion source that waiters can await until the chunk is on disk.
 * WaitForAllAsync and Register create entries on demand. MarkOnDisk completes an entry but leaves
 * it in place, so later waits on that key return at once. RecordFileNodesComplete and Cancel
 * complete or cancel an entry and remove it. Dispose cancels every pending entry.
 */
using FileSystemDataGateway.Metadata;
using System.Collections.Concurrent;

namespace FileSystemDataGateway.Chunks.DiskCache;

public sealed class ChunkOnDiskTracker : IChunkOnDiskTracker, IDisposable {
    /// <summary>
    /// Sources run continuations asynchronously, so callers that complete them do not run waiter
    /// code inline.
    /// </summary>
    private readonly ConcurrentDictionary<ChunkKey, TaskCompletionSource> _completions = new();

    public void RecordFileNodesComplete(IReadOnlyCollection<IFileNodeIdentity> identities) {
        var identitySet = identities.ToHashSet();
        foreach ((ChunkKey key, TaskCompletionSource completion) in _completions) {
            if (!identitySet.Contains(key.FileNodeIdentity))
                continue;
            // The pair form removes the entry only while the key still maps to this same source,
            // so a source added again in the meantime stays.
            if (_completions.TryRemove(new KeyValuePair<ChunkKey, TaskCompletionSource>(key, completion)))
                completion.TrySetResult();
        }
    }

    public ChunkKey Register(ChunkKey chunkKey) {
        RegisterIfMissing(chunkKey);
        return chunkKey;
    }

    public void MarkOnDisk(ChunkKey chunkKey) {
        if (_completions.TryGetValue(chunkKey, out TaskCompletionSource? completion))
            completion.TrySetResult();
    }

    public void Cancel(ChunkKey chunkKey) {
        // Removal comes before cancellation, so the next wait on this key gets a fresh,
        // uncancelled source.
        if (_completions.TryRemove(chunkKey, out TaskCompletionSource? completion))
            completion.TrySetCanceled();
    }

    public void Dispose() => CancelAll();

    public Task WaitForAllAsync(IReadOnlyCollection<ChunkKey> chunkKeys, CancellationToken token) {
        Task[] tasks = chunkKeys.Select(chunkKey => RegisterIfMissing(chunkKey).Task).ToArray();
        // The token ends only this wait; the shared sources stay pending for other waiters.
        return Task.WhenAll(tasks).WaitAsync(token);
    }

    private void CancelAll() {
        foreach (TaskCompletionSource completion in _completions.Values)
            completion.TrySetCanceled();
        _completions.Clear();
    }

    private TaskCompletionSource RegisterIfMissing(ChunkKey key) {
        return _completions.GetOrAdd(key, _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
    }
}
