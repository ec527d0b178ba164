using FileSystemDataGateway.Chunks;

namespace FileSystemDataGateway.Parts;

/// <summary>
/// Tiered part layout:
/// - Parts 0 .. (mediumTier.firstPartIndex - 1) contain smallTierChunksPerPart chunks each
/// - Parts mediumTier.firstPartIndex .. (largeTier.firstPartIndex - 1) contain mediumTierChunksPerPart chunks each
/// - Parts largeTier.firstPartIndex onwards contain largeTierChunksPerPart chunks each
/// </summary>
public class TieredPartMath : IPartMath
{
    private readonly ChunkConfig _chunkConfig;
    
    // Tier configuration
    private readonly int _smallTierChunksPerPart;  // chunks per part in small tier (default 1)
    private readonly int _mediumTierChunksPerPart; // chunks per part in medium tier
    private readonly int _largeTierChunksPerPart;  // chunks per part in large tier
    private readonly int _mediumTierFirstPartIndex;   // first part index of medium tier (default 1000)
    private readonly int _largeTierFirstPartIndex;    // first part index of large tier (default 2000)

    public static TieredPartMath BuildInstance(ChunkConfig chunkConfig)
    {
        // Parts 0..999:     1 chunk per part
        // Parts 1000..1999: 10 chunks per part
        // Parts 2000+:      130 chunks per part
        return new TieredPartMath(
            chunkConfig: chunkConfig,
            smallTierChunksPerPart: 1,
            mediumTier: (10, 1000),
            largeTier: (130, 2000)
        );
    }

    /// <param name="chunkConfig"> Chunk size configuration. </param>
    /// <param name="smallTierChunksPerPart"> Number of chunks per part in the small tier. </param>
    /// <param name="mediumTier"> Chunk count and first part index for the medium tier. </param>
    /// <param name="largeTier"> Chunk count and first part index for the large tier. </param>
    protected TieredPartMath(ChunkConfig chunkConfig, 
        int smallTierChunksPerPart,
        (int chunkCount, int firstPartIndex) mediumTier,
        (int chunkCount, int firstPartIndex) largeTier)
    {
        _chunkConfig = chunkConfig;
        _smallTierChunksPerPart = smallTierChunksPerPart;
        _mediumTierChunksPerPart = mediumTier.chunkCount;
        _largeTierChunksPerPart = largeTier.chunkCount;
        _mediumTierFirstPartIndex = mediumTier.firstPartIndex;
        _largeTierFirstPartIndex = largeTier.firstPartIndex;
    }
    
    public (int partIndex, int byteOffsetIntoPart, int partSizeToUpload) GetByteOffsetIntoPart(ulong byteOffsetInFile)
    {
        var maxByteSize = _chunkConfig.MaxByteSize;
        // The chunk index is cast to int, so it must stay within int.MaxValue.
        var chunkIndexInFile = (int)(byteOffsetInFile / (ulong)maxByteSize);
        var byteOffsetInChunk = (int)(byteOffsetInFile % (ulong)maxByteSize);
        
        // Example with the default tiers: chunk 1005 lies 5 chunks into the medium tier. That is
        // part 1000, chunk 5, at byte 5 × MaxByteSize plus the offset in the chunk.
        var (partIndex, chunkIndexInPart) = GetChunkIndexInPart(chunkIndexInFile);
        var byteOffsetIntoPart = chunkIndexInPart * maxByteSize + byteOffsetInChunk;
        // This is the full nominal part size, not cut at the end of the file.
        var partSizeToUpload = GetChunkCount(partIndex) * maxByteSize;
        
        return (partIndex, byteOffsetIntoPart, partSizeToUpload);
    }
    
    public int GetChunkCount(int partIndex)
    {
        if (partIndex < _mediumTierFirstPartIndex)
            return _smallTierChunksPerPart;
        if (partIndex < _largeTierFirstPartIndex)
            return _mediumTierChunksPerPart;

        return _largeTierChunksPerPart;
    }
    
    public int GetChunkIndexInFile(int partIndex, int chunkIndexInPart)
    {
        // Validate inputs
        ArgumentOutOfRangeException.ThrowIfLessThan(partIndex, 0);
        ArgumentOutOfRangeException.ThrowIfLessThan(chunkIndexInPart, 0);
        
        var partChunkCount = GetChunkCount(partIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(chunkIndexInPart, partChunkCount);
        
        int referenceFirstPartIndex;
        int referenceTierOffset;
        int partOffsetInTier;
        
        if (partIndex < _mediumTierFirstPartIndex)
        {
            referenceFirstPartIndex = partIndex;
            referenceTierOffset = 0;
            partOffsetInTier = 0;
        }
        else if (partIndex < _largeTierFirstPartIndex)
        {
            referenceFirstPartIndex = _mediumTierFirstPartIndex;
            referenceTierOffset = partIndex - _mediumTierFirstPartIndex;
            partOffsetInTier = 0;
        }
        else
        {
            // A large-tier part counts every small and medium chunk first, then the large parts
            // before it.
            referenceFirstPartIndex = _mediumTierFirstPartIndex;
            referenceTierOffset = _largeTierFirstPartIndex - _mediumTierFirstPartIndex;
            partOffsetInTier = partIndex - _largeTierFirstPartIndex;
        }
        
        // Example with the defaults: part 2001, chunk 3 gives 1000×1 + 1000×10 + 1×130 + 3 =
        // 11133.
        return referenceFirstPartIndex * _smallTierChunksPerPart + 
               referenceTierOffset * _mediumTierChunksPerPart +
               partOffsetInTier * _largeTierChunksPerPart +
               chunkIndexInPart;
    }
    
    public (int partIndex, int chunkIndexInPart) GetChunkIndexInPart(int chunkIndexInFile)
    {
        // Validate inputs
        ArgumentOutOfRangeException.ThrowIfLessThan(chunkIndexInFile, 0);
        
        // Calculate boundaries
        var mediumTierStartChunkIndex = _mediumTierFirstPartIndex * _smallTierChunksPerPart;
        // With the defaults, the medium tier starts at chunk 1000 and the large tier at 1000 +
        // 1000×10 = 11000.
        var largeTierStartChunkIndex = mediumTierStartChunkIndex + 
                                       (_largeTierFirstPartIndex - _mediumTierFirstPartIndex) * _mediumTierChunksPerPart;
        
        // Determine which tier this chunk belongs to
        if (chunkIndexInFile < mediumTierStartChunkIndex)
        {
            // Small tier: each part has _smallTierChunksPerPart chunks
            return (chunkIndexInFile, 0);
        }
        else if (chunkIndexInFile < largeTierStartChunkIndex)
        {
            // Medium tier: each part has _mediumTierChunksPerPart chunks
            var chunkOffset = chunkIndexInFile - mediumTierStartChunkIndex;
            var partOffset = chunkOffset / _mediumTierChunksPerPart;
            var chunkIndexInPart = chunkOffset % _mediumTierChunksPerPart;
            
            var partIndex = _mediumTierFirstPartIndex + partOffset;
            return (partIndex, chunkIndexInPart);
        }
        else
        {
            // Large tier: each part has _largeTierChunksPerPart chunks
            var chunkOffset = chunkIndexInFile - largeTierStartChunkIndex;
            // Example: chunk 11133 is 133 chunks into the large tier, so part 2001, chunk 3. This
            // is the inverse of GetChunkIndexInFile.
            var partOffset = chunkOffset / _largeTierChunksPerPart;
            var chunkIndexInPart = chunkOffset % _largeTierChunksPerPart;
            
            var partIndex = _largeTierFirstPartIndex + partOffset;
            return (partIndex, chunkIndexInPart);
        }
    }
    
    public ulong GetFileOffsetBytes(int partIndex) => (ulong)GetChunkIndexInFile(partIndex, 0) * (ulong)_chunkConfig.MaxByteSize;

    /// <summary>
    /// Nominal size, ignoring where the file ends.
    /// </summary>
    public ulong GetPartSizeBytes(int partIndex) => (ulong)GetChunkCount(partIndex) * (ulong)_chunkConfig.MaxByteSize;

    public ulong GetPartSizeBytes(int partIndex, ulong fileSize)
    {
        var offset = GetFileOffsetBytes(partIndex);
        // Parts at or past the end of the file get 0. The last part is cut to what remains.
        // Example: a file of 2.5 chunks gives part 2 half a chunk.
        if (fileSize <= offset) return 0UL;
        return Math.Min(GetPartSizeBytes(partIndex), fileSize - offset);
    }
    
    public int GetPartCountInFileSize(ulong fileSize)
    {
        if (fileSize == 0UL) return 0;
        // Subtracting 1 stops a file that ends exactly on a chunk boundary from counting an extra
        // chunk. Example: 1000 full chunks give last chunk 999, part 999, so 1000 parts.
        var lastChunkIndexInFile = (fileSize-1) / (ulong)_chunkConfig.MaxByteSize;
        return GetChunkIndexInPart((int)lastChunkIndexInFile).partIndex + 1;
    }
}
