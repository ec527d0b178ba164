/*
 * Holds one part's chunks in memory while writes arrive and keeps a single logical length, which
 * SetLength spreads over the chunks so that they run full, then partial, then empty. Every
 * mutating call takes the lock, fails once the part is sealed or disposed, and refreshes the
 * activity time that IdleTime reads, so an owner can seal the part after a quiet period. Readers
 * get chunk keys, lengths or fresh chunk references, limited to the chunks that hold data.
 */
using FileSystemDataGateway.FileHandles;
using FileSystemDataGateway.Memory;
using FileSystemSupport;

namespace FileSystemDataGateway.Chunks;

/// <summary>
/// RAM buffer of one part while it is being written. Its bytes are contiguous: every chunk before the last one
/// holding data is full. Once sealed (or disposed) every Try* call returns false, so the writer starts a new part.
/// </summary>
public sealed class WritablePart : IDisposable
{
    private readonly object _lock = new();
    private readonly InMemoryChunk[] _chunks;
    private readonly int _chunkByteSize;
    private int _length;
    private bool _isSealed;
    private bool _isDisposed;
    /// <summary>
    /// Written and read through Interlocked, so IdleTime can read it without taking the lock.
    /// </summary>
    private long _lastActivityTicks = Environment.TickCount64;

    public WritablePart(IHardFileHandle? fileHandle, PartKey partKey, string partId, InMemoryChunk[] chunks, int chunkByteSize)
    {
        FileHandle = fileHandle;
        PartKey = partKey;
        PartId = partId;
        _chunks = chunks;
        _chunkByteSize = chunkByteSize;
        // Recovers the length from chunks that were filled before the part was created. For
        // example, with a chunk size of 4 and chunk lengths 4, 2 and 0, the last chunk with data
        // is index 1, so the length is 1*4+2 = 6.
        var lastWithData = Array.FindLastIndex(chunks, chunk => chunk.Length > 0);
        SetLength(lastWithData < 0 ? 0 : lastWithData * chunkByteSize + chunks[lastWithData].Length);
    }

    public IHardFileHandle? FileHandle { get; }

    public PartKey PartKey { get; }

    public string PartId { get; }

    public bool IsWritable
    {
        get
        {
            lock (_lock)
            {
                return !_isSealed && !_isDisposed;
            }
        }
    }

    /// <summary>
    /// Time since construction or since the last successful write, truncate or padding.
    /// </summary>
    public TimeSpan IdleTime => TimeSpan.FromMilliseconds(Environment.TickCount64 - Interlocked.Read(ref _lastActivityTicks));

    public bool TryWrite(CancellablePointer src, int srcOffset, int dstOffset, int length)
    {
        lock (_lock)
        {
            if (_isSealed || _isDisposed)
            {
                return false;
            }

            // The part only grows here. A write inside the current length keeps the length as it
            // is.
            SetLength(Math.Max(_length, dstOffset + length));
            src.WithPointer(pointer =>
            {
                var written = 0;
                while (written < length)
                {
                    // dstOffset+length must fit within the chunk array, or the chunk index below
                    // goes past its end. For example, with a chunk size of 4, dstOffset 3 and
                    // length 6, the loop copies 1 byte into chunk 0 at offset 3, 4 bytes into
                    // chunk 1, and 1 byte into chunk 2.
                    var position = dstOffset + written;
                    var offsetInChunk = position % _chunkByteSize;
                    var count = Math.Min(_chunkByteSize - offsetInChunk, length - written);
                    _chunks[position / _chunkByteSize].ReadFromSource(offsetInChunk, pointer + srcOffset + written, count);
                    written += count;
                }
            });
            Touch();
            return true;
        }
    }

    public bool TryTruncate(int size)
    {
        lock (_lock)
        {
            if (_isSealed || _isDisposed)
            {
                return false;
            }

            // Unlike TryWrite and TryApplyPadding, this can shrink the part; chunks past the new
            // length are set to zero length.
            SetLength(size);
            Touch();
            return true;
        }
    }

    public bool TryApplyPadding(int newSize)
    {
        lock (_lock)
        {
            if (_isSealed || _isDisposed)
            {
                return false;
            }

            // Padding only extends the length. A smaller newSize leaves the part unchanged.
            SetLength(Math.Max(_length, newSize));
            Touch();
            return true;
        }
    }

    public IEnumerable<ChunkKey> GetChunkKeys()
    {
        lock (_lock)
        {
            return _chunks.Take(ChunksWithData).Select(chunk => chunk.Key).ToArray();
        }
    }

    /// <summary>New references to the chunks holding data; the unused chunks of the part are left out.</summary>
    public IEnumerable<IChunk> GetContentsCopyWithoutPadding()
    {
        lock (_lock)
        {
            if (_isDisposed)
            {
                return [];
            }

            // Each element is a new reference from GetReference, so the returned chunks are
            // separate from the part's own references.
            return _chunks.Take(ChunksWithData).Select(IChunk (chunk) => chunk.GetReference()).ToArray();
        }
    }

    public bool TryGetChunk(int chunkIndexInPart, out InMemoryChunk? chunk)
    {
        chunk = null;
        lock (_lock)
        {
            // Fails without touching the chunk when the part is disposed, when the index is past
            // the last chunk, or when no reference can be taken.
            return !_isDisposed && chunkIndexInPart < _chunks.Length && _chunks[chunkIndexInPart].TryGetReference(out chunk);
        }
    }

    public int[] GetChunkLengths()
    {
        lock (_lock)
        {
            return _chunks.Take(ChunksWithData).Select(chunk => chunk.Length).ToArray();
        }
    }

    /// <summary>Closes the part for writes; returns false if it was already sealed or disposed.</summary>
    public bool TrySeal()
    {
        lock (_lock)
        {
            if (_isSealed || _isDisposed)
            {
                return false;
            }

            _isSealed = true;
            return true;
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            // Releases every chunk, including the empty ones past the length.
            foreach (var chunk in _chunks)
            {
                chunk.Dispose();
            }
        }
    }

    /// <summary>
    /// Rounds up. For example, with a chunk size of 4, a length of 6 gives (6+3)/4 = 2 chunks, and
    /// a length of 0 gives 0.
    /// </summary>
    private int ChunksWithData => (_length + _chunkByteSize - 1) / _chunkByteSize;

    private void Touch() => Interlocked.Exchange(ref _lastActivityTicks, Environment.TickCount64);

    // Every chunk gets exactly its share of the part's length: full before it, the rest in the last one, none after.
    private void SetLength(int length)
    {
        for (var i = 0; i < _chunks.Length; i++)
        {
            // For example, with a chunk size of 4 and a length of 6, the chunks get lengths 4, 2,
            // 0, 0.
            var chunkLength = Math.Clamp(length - i * _chunkByteSize, 0, _chunkByteSize);
            if (_chunks[i].Length != chunkLength)
            {
                _chunks[i].SetLength(chunkLength);
            }
        }
        _length = length;
    }
}
