namespace FileSystemDataGateway.Parts;

public interface IPartMath
{
    (int ChunkIndexInPart, int ByteOffsetInChunk, int ByteLengthInChunk) GetByteOffsetIntoPart(ulong byteOffsetInFile);
    int GetChunkCount(int partIndex);
    int GetChunkIndexInFile(int partIndex, int chunkIndexInPart);
    (int PartIndex, int ChunkIndexInPart) GetChunkIndexInPart(int chunkIndexInFile);
    ulong GetFileOffsetBytes(int partIndex);
    ulong GetPartSizeBytes(int partIndex, ulong fileSize);
    int GetPartCountInFileSize(ulong fileSize);
}
