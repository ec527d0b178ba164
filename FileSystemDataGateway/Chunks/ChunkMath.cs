/*
 * Computes how many fixed-size chunks a byte count needs and how large the chunk at a given index
 * is, with the chunk count capped at int.MaxValue.
 */
namespace FileSystemDataGateway.Chunks;

public static class ChunkMath
{
    public static int ChunksNeededToStore(this ChunkConfig chunkConfig, ulong sizeToStore)
    {
        var fullChunkCount = sizeToStore / (ulong)chunkConfig.MaxByteSize;
        // A remainder adds one partial chunk: with MaxByteSize 4 and 10 bytes, 10 / 4 = 2 full
        // chunks plus 1 gives 3.
        var missingBytes = sizeToStore % (ulong)chunkConfig.MaxByteSize != 0 ? 1 : 0;

        var sum = (long)fullChunkCount + missingBytes;
        var maxValue = (ulong)int.MaxValue;
        
        // FrameJS support
        // ReSharper disable once IntVariableOverflowInUncheckedContext
        return (int)Math.Min((ulong)sum, maxValue);
    }

    public static int SizeOfChunkAtIndex(ChunkConfig chunkConfig, int chunkIndex, ulong fileSize)
    {
        var chunks = ChunksNeededToStore(chunkConfig, fileSize);
        // A file size of 0 needs 0 chunks, so every index throws.
        if (chunkIndex >= chunks || chunkIndex < 0)
        {
            throw new IndexOutOfRangeException();
        }

        if (chunkIndex != chunks - 1)
        {
            return chunkConfig.MaxByteSize;
        }

        // With MaxByteSize 4 and file size 10, the last chunk (index 2) holds 10 % 4 = 2 bytes; an
        // exact multiple gives 0, so a full chunk size is returned instead.
        var lastChunkSize = (int)(fileSize % (ulong)chunkConfig.MaxByteSize);
        return lastChunkSize != 0 ? lastChunkSize : chunkConfig.MaxByteSize;
    }
}
