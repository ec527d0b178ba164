/*
 * Tracks one file's read pattern and hands out which chunks to prefetch next. A score rises by one
 * when a read starts past the previous read's offset and falls otherwise, held between 0 and the
 * maximum. The marker counts as successive once the score reaches the threshold. Two cursors, for
 * memory and disk, both start just after the last read chunk. TryGetNextPrefetchChunk serves
 * memory chunks first, then disk chunks beyond them. Update and TryGetNextPrefetchChunk lock on
 * the instance, so the cursors never move under each other.
 */
using DateTimeSupport;
using FileSystemDataGateway.Metadata;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace FileSystemDataGateway.Chunks.PreFetcher;

public class PrefetchMarker {
    public PrefetchMarker(ReadEvent readEvent, ulong readChunkOffset, ITimeSource timeSource, int successiveReadScoreThreshold,
            int maxSuccessiveReadScore) {
        _timeSource = timeSource;
        _successiveReadScoreThreshold = successiveReadScoreThreshold;
        _maxSuccessiveReadScore = maxSuccessiveReadScore;

        ReadEvent = readEvent;
        ReadChunkOffset = readChunkOffset;
        PrefetchToDiskChunkOffset = readChunkOffset + 1;
        PrefetchToMemoryChunkOffset = readChunkOffset + 1;
        // A new marker starts at score 1, so with a threshold of 2 one further forward read makes
        // it successive.
        SuccessiveScore = 1;
        LastAccessTime = _timeSource.UtcNow();
    }

    public ReadEvent ReadEvent { get; private set; }
    
    /// <summary>
    /// The chunk index of the read event.
    /// Start chunk will be this plus one.
    /// </summary>
    public ulong ReadChunkOffset { get; private set; }

    /// <summary>
    /// The chunk index for the next chunk to prefetch to L1 Disk cache, if any.
    /// </summary>
    public ulong PrefetchToDiskChunkOffset { get; private set; }
    public ulong PrefetchToMemoryChunkOffset { get; private set; }
    public int SuccessiveScore { get; private set; }
    public DateTimeOffset LastAccessTime { get; private set; }

    public bool IsSuccessive => SuccessiveScore >= _successiveReadScoreThreshold;

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Update(ReadEvent newReadEvent, ulong newReadChunkOffset) {
        // A read at the same offset counts as not successive and lowers the score.
        bool isSuccessive = newReadEvent.Offset > ReadEvent.Offset;
        SuccessiveScore = isSuccessive ? Math.Min(SuccessiveScore + 1, _maxSuccessiveReadScore)
            : Math.Max(SuccessiveScore - 1, 0);

        
        // Prevent any already prefetched range from being read again in the event of a read crossing over.
        PrefetchToDiskChunkOffset = newReadChunkOffset >= PrefetchToDiskChunkOffset || newReadEvent.Offset < ReadEvent.Offset 
            ? newReadChunkOffset + 1 : PrefetchToDiskChunkOffset;
        PrefetchToMemoryChunkOffset = newReadChunkOffset >= PrefetchToMemoryChunkOffset || newReadEvent.Offset < ReadEvent.Offset 
            ? newReadChunkOffset + 1 : PrefetchToMemoryChunkOffset;

        ReadEvent = newReadEvent;
        ReadChunkOffset = newReadChunkOffset;
        LastAccessTime = _timeSource.UtcNow();
    }


    [MethodImpl(MethodImplOptions.Synchronized)]
    public bool TryGetNextPrefetchChunk(ulong prefetchToMemoryMaxChunks, ulong prefetchToDiskMaxChunks, 
            [NotNullWhen(true)] out PrefetchChunk? prefetchChunk) {

        if (TryGetNextPrefetchToMemoryChunk(prefetchToMemoryMaxChunks, out prefetchChunk))
            return true;
        
        if (TryGetNextPrefetchToDiskChunk(prefetchToDiskMaxChunks, out prefetchChunk))
            return true;

        prefetchChunk = null;
        return false;
    }

    private bool TryGetNextPrefetchToMemoryChunk(ulong readAheadMaxChunks, [NotNullWhen(true)] out PrefetchChunk? prefetchChunk) {
        if (PrefetchToMemoryChunkOffset >= ReadEvent.SourceChunkCount) {
            prefetchChunk = null;
            return false;
        }

        // The window is inclusive: with ReadChunkOffset 10 and a maximum of 2, chunks 11 and 12
        // are offered, and 13 is refused.
        ulong memoryReadAheadMaxIndex = ReadChunkOffset + readAheadMaxChunks;
        if (PrefetchToMemoryChunkOffset > memoryReadAheadMaxIndex) {
            prefetchChunk = null;
            return false;
        }

        // With a manifest, the key comes from its list at that index. Otherwise it is built from
        // the file identity and the index.
        var chunkKey = ReadEvent.Manifest != null ? ReadEvent.Manifest.ChunkKeys[(int) PrefetchToMemoryChunkOffset]
            : new ChunkKey(ReadEvent.FileIdentity, PrefetchToMemoryChunkOffset);
        prefetchChunk = new PrefetchChunk { Chunk = chunkKey, ToMemory = true };
        PrefetchToMemoryChunkOffset++;
        return true;
    }
    private bool TryGetNextPrefetchToDiskChunk(ulong readAheadMaxChunks, [NotNullWhen(true)] out PrefetchChunk? prefetchChunk) {
        // The disk cursor is first raised to the memory cursor, so disk prefetch never repeats
        // chunks already sent to memory. Example: read chunk 10, memory max 2, disk max 8 gives
        // memory 11 to 12, then disk 13 to 18.
        PrefetchToDiskChunkOffset = Math.Max(PrefetchToMemoryChunkOffset, PrefetchToDiskChunkOffset);
        if (PrefetchToDiskChunkOffset >= ReadEvent.SourceChunkCount) {
            prefetchChunk = null;
            return false;
        }

        ulong diskReadAheadMaxIndex = ReadChunkOffset + readAheadMaxChunks;
        if (PrefetchToDiskChunkOffset > diskReadAheadMaxIndex) {
            prefetchChunk = null;
            return false;
        }

        var chunkKey = ReadEvent.Manifest != null ? ReadEvent.Manifest.ChunkKeys[(int) PrefetchToDiskChunkOffset]
            : new ChunkKey(ReadEvent.FileIdentity, PrefetchToDiskChunkOffset);
        prefetchChunk = new PrefetchChunk { Chunk = chunkKey, ToMemory = false };
        PrefetchToDiskChunkOffset++;
        return true;
    }

    private readonly ITimeSource _timeSource;
    private readonly int _successiveReadScoreThreshold;
    private readonly int _maxSuccessiveReadScore;
}
