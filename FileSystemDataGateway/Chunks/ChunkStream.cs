/*
 * Presents a read-only, seekable stream over a file stored as fixed-size chunks, where the
 * manifest's chunk keys are ordered by position. Setting Position splits the absolute offset into
 * a chunk index and an offset within that chunk, and reads start from that pair. ReadAsync walks
 * chunk by chunk: it fetches the current chunk from the repository, copies its bytes, then
 * zero-fills up to the chunk boundary. Keys marked empty stand for all-zero chunks and are never
 * fetched. Write and SetLength are not supported, and disposing only marks the stream closed.
 */
using Concurrency;
using FileSystemDataGateway.Memory;
using System.Collections.Immutable;

namespace FileSystemDataGateway.Chunks;

public class ChunkStream : Stream
{
    private readonly IChunkReaderRepository _chunkReaderRepository;
    private readonly ImmutableList<ChunkKey> _chunkKeys;
    private readonly int _chunkCapacity;
    private long _position;

    public ChunkStream(
        IChunkReaderRepository chunkReaderRepository,
        WritableChunkManifest manifest,
        int chunkCapacity,
        ulong streamLength)
    {
        // NOTE: Cannot handle streams greater than ~8EiB.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(streamLength, (ulong)long.MaxValue);

        _chunkReaderRepository = chunkReaderRepository;
        // Key i covers stream bytes from i * _chunkCapacity up to the next multiple, so this
        // list's order must match the stream's byte order.
        _chunkKeys = manifest.ChunkKeys;
        _chunkCapacity = chunkCapacity;
        Length = (long)streamLength;
    }

    private bool IsOpen { get; set; } = true;

    private int CurrentChunkIndex { get; set; }

    private int CurrentPositionInChunk { get; set; }

    public override long Position
    {
        get => _position;
        set
        {
            if (value > Length || value < 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            _position = value;
            // Both derived values are recomputed from the absolute offset on every set: with a
            // capacity of 4096, value 10000 gives chunk index 2 and offset 1808. Position may
            // equal Length; reads then return 0 without touching any chunk.
            CurrentPositionInChunk = (int)(value % _chunkCapacity);
            CurrentChunkIndex = (int)(value / _chunkCapacity);
        }
    }

    public override long Length { get; }

    public override bool CanRead => IsOpen;

    public override bool CanSeek => IsOpen;

    public override bool CanWrite => false;

    public override void Flush()
    {
        // No-Op
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        try
        {
            // The base overload forwards to the cancellable override below with no token.
            // Unwrapping the AggregateException lets synchronous callers see the original
            // exception, such as ObjectDisposedException.
            return base.ReadAsync(buffer, offset, count).WaitForResult();
        }
        catch (AggregateException ex)
        {
            throw ex.InnerException ?? ex;
        }
    }

    public override async Task<int> ReadAsync(
        byte[] buffer,
        int bufferOffset,
        int count,
        CancellationToken cancellationToken)
    {
        EnsureNotClosed();
        ArgumentNullException.ThrowIfNull(buffer);
        ArgumentOutOfRangeException.ThrowIfNegative(bufferOffset);
        ArgumentOutOfRangeException.ThrowIfNegative(count);

        if (buffer.Length - bufferOffset < count)
        {
            throw new ArgumentException("Invalid offset and length.");
        }

        // Clamps the request to the bytes remaining: with Length 100, Position 90 and count 50, at
        // most 10 bytes are produced. The int cast holds because the result never exceeds count.
        var amountLeftToRead = (int)Math.Min(count, Length - Position);
        var totalAmountRead = 0;
        var positionInDestination = bufferOffset;

        // On cancellation the loop stops early and the bytes read so far are returned rather than
        // throwing.
        while (amountLeftToRead > 0 && cancellationToken.IsCancellationRequested is false)
        {
            var bytesLeftInChunk = _chunkCapacity - CurrentPositionInChunk;
            using var currentChunk = await GetCurrentChunk();

            if (currentChunk is not null)
            {
                // Since we are currently in a chunk with content in it, we will try to write as much as we can
                var bytesWritten = await currentChunk.CopyToAsync(
                    CurrentPositionInChunk,
                    buffer.AsMemory(positionInDestination),
                    amountLeftToRead, cancellationToken);

                totalAmountRead += bytesWritten;
                positionInDestination += bytesWritten;
                amountLeftToRead -= bytesWritten;
                // Advancing through the Position setter moves to the next chunk once the copy
                // reaches the chunk boundary.
                Position += bytesWritten;
                bytesLeftInChunk -= bytesWritten;
            }

            // If there is anything left, write 0s; this could also come from a filler chunk
            var bufferLengthToWipe = Math.Min(amountLeftToRead, bytesLeftInChunk);
            for (int i = 0; i < bufferLengthToWipe; i++)
            {
                buffer[(positionInDestination + i)] = 0;
            }

            totalAmountRead += bufferLengthToWipe;
            positionInDestination += bufferLengthToWipe;
            amountLeftToRead -= bufferLengthToWipe;
            Position += bufferLengthToWipe;
        }

        return totalAmountRead;
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        EnsureNotClosed();

        // Out-of-range targets throw from the Position setter. Any other origin value leaves the
        // position unchanged.
        switch (origin)
        {
            case SeekOrigin.Begin:
                Position = offset;
                break;
            case SeekOrigin.End:
                Position = Length + offset;
                break;
            case SeekOrigin.Current:
                Position = Position + offset;
                break;
        }

        return Position;
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only flips the flag; CanRead and CanSeek then report false, and Read or Seek throw
            // ObjectDisposedException.
            IsOpen = false;
        }
    }

    private async Task<InMemoryChunk?> GetCurrentChunk()
    {
        var chunkKey = _chunkKeys[CurrentChunkIndex];
        // Empty keys are treated as zero chunks, so the caller's zero-fill produces their bytes
        // without a repository lookup.
        if (chunkKey.IsEmpty)
        {
            return null;
        }

        return await _chunkReaderRepository.GetChunkAsync(chunkKey);
    }

    private void EnsureNotClosed()
    {
        if (IsOpen is false)
        {
            throw new ObjectDisposedException(nameof(ChunkStream));
        }
    }
}
