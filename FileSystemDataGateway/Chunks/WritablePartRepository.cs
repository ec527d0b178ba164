/*
 * Creates writable parts, keeps them in a concurrent map under a fresh random part id, and retires
 * each one once it has gone quiet. CreateAsync takes one write-semaphore slot per chunk and hands
 * it to the chunk to release with its memory. It can fill chunks from existing data, then
 * registers the part and starts a background watcher. The watcher waits out the idle timeout,
 * seals the part, passes it to the flush repository, and only then removes and disposes it.
 * Lookups use the part id that each ChunkKey carries. Disposal cancels the watchers and any
 * pending slot waits, then disposes every part still held.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Concurrency;
using FileSystemDataGateway.FileHandles;
using FileSystemDataGateway.Memory;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Parts;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.Chunks;

/// <summary>
/// The write buffer: parts being written, indexed by part id. A part idle for <see cref="ChunkConfig.WritesClosedTimeout"/>
/// is sealed, handed to <see cref="IFlushablePartRepository.AddAsync"/> and only then dropped from the index.
/// </summary>
public sealed class WritablePartRepository : IWritablePartRepository
{
    /// <summary>
    /// Keyed by the GUID string made in CreateAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, WritablePart> _parts = new();
    private readonly ChunkConfig _chunkConfig;
    private readonly IPartMath _partMath;
    private readonly IInMemoryChunkFactory _chunkFactory;
    private readonly SemaphoreSlim _writeSemaphore;
    private readonly IFlushablePartRepository _flushablePartRepository;
    private readonly ILogger<WritablePartRepository> _logger;
    private readonly CancellationTokenSource _disposeTokenSource = new();
    private readonly ThreadSafeFlag _isDisposed = new();

    public WritablePartRepository(
        ChunkConfig chunkConfig,
        IPartMath partMath,
        IInMemoryChunkFactory chunkFactory,
        ChunkMemoryCacheWriteSemaphore writeSemaphore,
        IFlushablePartRepository flushablePartRepository,
        ILogger<WritablePartRepository> logger)
    {
        _chunkConfig = chunkConfig;
        _partMath = partMath;
        _chunkFactory = chunkFactory;
        // Shared semaphore: each free slot is memory for one more chunk.
        _writeSemaphore = writeSemaphore.Value;
        _flushablePartRepository = flushablePartRepository;
        _logger = logger;
    }

    public int Count => _parts.Count;

    public int AvailableMemorySlots => _writeSemaphore.CurrentCount;

    public bool TryGetChunk(ChunkKey chunkKey, [NotNullWhen(true)] out InMemoryChunk? chunk)
    {
        chunk = null;
        // A chunk key without a part id never belongs to a writable part.
        if (chunkKey.PartId is null || !_parts.TryGetValue(chunkKey.PartId, out var part))
        {
            return false;
        }

        // The key holds the chunk's index in the file; only the index within the part is needed to
        // pick the part's chunk.
        var (_, chunkIndexInPart) = _partMath.GetChunkIndexInPart((int)chunkKey.ChunkIndex);
        return part.TryGetChunk(chunkIndexInPart, out chunk) && chunk is not null;
    }

    public bool TryGetPart(string partId, [NotNullWhen(true)] out WritablePart? part) =>
        _parts.TryGetValue(partId, out part);

    public bool TryRemove(UploadingFile fileNodeIdentity)
    {
        var removed = false;
        // Works on a snapshot so that parts can be removed while iterating. A part already removed
        // by its idle watcher is skipped.
        foreach (var (partId, part) in _parts.ToArray())
        {
            if (part.PartKey.FileNodeIdentity != fileNodeIdentity || !_parts.TryRemove(partId, out _))
            {
                continue;
            }

            part.Dispose();
            removed = true;
        }
        return removed;
    }

    public int[]? TryGetPartChunkLengths(string partId) =>
        _parts.TryGetValue(partId, out var part) ? part.GetChunkLengths() : null;

    public async Task<WritablePart> CreateAsync(
        IHardFileHandle? fileHandle,
        PartKey key,
        ChunkKey[] existingChunkKeys,
        ChunkReader chunkReader)
    {
        ObjectDisposedException.ThrowIf(_isDisposed.Value, this);
        var partId = Guid.NewGuid().ToString();
        var chunks = new List<InMemoryChunk>();
        try
        {
            // Waits for a slot for each chunk in turn, so creation blocks while the buffer memory
            // is used up.
            for (var i = 0; i < _partMath.GetChunkCount(key.PartIndex); i++)
            {
                var chunkKey = new ChunkKey(key.FileNodeIdentity, (ulong)_partMath.GetChunkIndexInFile(key.PartIndex, i), partId);
                var slot = await _writeSemaphore.AcquireSlotAsync(_disposeTokenSource.Token);
                try
                {
                    chunks.Add(await _chunkFactory.CreateAsync(chunkKey, _chunkConfig.MaxByteSize, onMemoryReleased: slot));
                }
                catch
                {
                    // The chunk was not created, so nothing else will release this slot.
                    slot.Dispose();
                    throw;
                }

                // Fills only the chunks that exist already; the others start empty. The source is
                // disposed once it has been copied.
                if (i < existingChunkKeys.Length && !existingChunkKeys[i].IsEmpty)
                {
                    using var source = await chunkReader(existingChunkKeys[i]);
                    chunks[i].PopulateFromSource(source);
                }
            }
        }
        catch
        {
            // Disposing the chunks created so far releases their slots.
            chunks.ForEach(chunk => chunk.Dispose());
            throw;
        }

        var part = new WritablePart(fileHandle, key, partId, chunks.ToArray(), _chunkConfig.MaxByteSize);
        _parts[partId] = part;
        // Not awaited; the watcher reports its own failures in the log.
        _ = CloseWhenIdleAsync(part);
        return part;
    }

    public bool ContainsChunkKey(ChunkKey chunkKey) =>
        chunkKey.PartId is not null && _parts.ContainsKey(chunkKey.PartId);

    public ValueTask DisposeAsync()
    {
        if (!_isDisposed.TrySet())
        {
            return ValueTask.CompletedTask;
        }

        _disposeTokenSource.Cancel();
        foreach (var part in _parts.Values)
        {
            part.Dispose();
        }
        _parts.Clear();
        _disposeTokenSource.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task CloseWhenIdleAsync(WritablePart part)
    {
        var token = _disposeTokenSource.Token;
        try
        {
            // The timeout is measured again after each wait, because a write during the wait
            // resets the idle time. For example, with a 5 s timeout and 2 s of idle, it waits 3 s;
            // if a write came 1 s before waking, it waits another 4 s.
            for (var idle = part.IdleTime; idle < _chunkConfig.WritesClosedTimeout; idle = part.IdleTime)
            {
                await Task.Delay(_chunkConfig.WritesClosedTimeout - idle, token);
            }

            // Fails if the part was already disposed, by TryRemove or by disposal of the
            // repository, so it is not handed on.
            if (!part.TrySeal())
            {
                return;
            }

            await _flushablePartRepository.AddAsync(part);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to hand part {PartId} of {FileNodeId} to the flush queue", part.PartId,
                part.PartKey.FileNodeIdentity.FileNodeId);
            return;
        }

        // The key-and-value form removes the entry only if it still maps to this same part object.
        if (_parts.TryRemove(new KeyValuePair<string, WritablePart>(part.PartId, part)))
        {
            part.Dispose();
        }
    }
}
