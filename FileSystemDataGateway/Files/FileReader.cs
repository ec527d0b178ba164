/*
 * Serves a byte-range read of a file by splitting it into one read request per chunk and running
 * those concurrently, each copying its slice into the shared destination pointer at its own
 * offset. ReadAsync reports the read to the prefetcher, then maps the file offset to a chunk
 * position and an offset inside that chunk. Chunk keys come from the manifest when one is given,
 * otherwise from the file's identity. Requests with an empty key fill their slice themselves
 * instead of calling the chunk reader.
 */
using System.Collections.Concurrent;
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Chunks.PreFetcher;
using FileSystemDataGateway.Memory;
using FileSystemSupport;

namespace FileSystemDataGateway.Files;

public class FileReader
{
    private readonly ChunkConfig _chunkConfig;
    private readonly IChunkReaderRepository _chunkReader;
    private readonly IChunksPreFetcher _preFetcher;

    public FileReader(ChunkConfig chunkConfig, IChunkReaderRepository chunkReader,
        IChunksPreFetcher preFetcher)
    {
        _chunkConfig = chunkConfig;
        _chunkReader = chunkReader;
        _preFetcher = preFetcher;
    }

    /// <summary>
    /// For example, file offset 10000 with chunk size 4096 gives 10000 - 8192 = 1808.
    /// </summary>
    public static int ToChunkOffset(ulong fileOffset, int chunkSize)
    {
        return (int)(fileOffset % (ulong)chunkSize);
    }

    public async Task<ReadResult> ReadAsync(FileNode fileNode, WritableChunkManifest manifest,
        ulong offset, ulong length,
        CancellablePointer pointer)
    {
        // An offset at or past the end of the file reports EndOfSource with zero bytes
        // transferred.
        if (fileNode.FileSize <= offset)
        {
            return new ReadResult { BytesTransferred = 0, Status = ReadStatus.EndOfSource };
        }

        await _preFetcher.RecordFileReadAsync(fileNode, manifest, offset, length);
        var fileByteCountToRead = Math.Min(fileNode.FileSize - offset, length);
        // One call moves at most int.MaxValue bytes, and BytesTransferred reports this capped
        // amount.
        var fileTotalAmountToRead = (int)Math.Min(int.MaxValue, fileByteCountToRead);
        var fileReadCount = 0;

        var chunkPosition = offset / (ulong)_chunkConfig.MaxByteSize;
        var chunkOffset = ToChunkOffset(offset, _chunkConfig.MaxByteSize);

        // make read requests
        var bag = new List<ChunkReadRequest>();
        while (fileReadCount < fileTotalAmountToRead)
        {
            var unwrittenAmount = fileTotalAmountToRead - fileReadCount;
            // Only the first chunk starts at chunkOffset. With chunk size 4096, offset 10000 and
            // length 5000, the requests are chunk 2 at offset 1808 for 2288 bytes, then chunk 3 at
            // offset 0 for 2712 bytes.
            var chunkReadByteCount = (int)Math.Min((uint)(_chunkConfig.MaxByteSize - chunkOffset), unwrittenAmount);

            var key = new ChunkKey(fileNode.FileNodeIdentity, chunkPosition, null);
            if (manifest != null)
            {
                // Positions past the manifest's count get an empty key, so they are read as empty
                // content.
                key = chunkPosition < (ulong)manifest.Count
                    ? manifest.ChunkKeys[(int)chunkPosition]
                    : ChunkKey.EmptyAt(chunkPosition);
            }

            var readRequest = new ChunkReadRequest()
            {
                Key = key, SourceOffset = chunkOffset, SourceLength = chunkReadByteCount,
                DestinationPointer = pointer, DestinationOffset = fileReadCount
            };
            bag.Add(readRequest);
            chunkPosition++;
            chunkOffset = 0;
            fileReadCount += chunkReadByteCount;
        }

        // Execute read requests
        await Parallel.ForEachAsync(bag, new ParallelOptions()
            {
                MaxDegreeOfParallelism = 8
            },
            async (readRequest, _) =>
            {
                // At most 8 chunk reads run at once. An exception from any read propagates out of
                // ForEachAsync before a result is returned.
                if (readRequest.Key.IsEmpty)
                {
                    readRequest.ReadFromEmptyContent();
                    return;
                }

                await _chunkReader.ReadAsync(readRequest, null);
            });

        return new ReadResult() { BytesTransferred = fileTotalAmountToRead, Status = ReadStatus.Success };
    }
}
