/*
 * Declares conversions between file byte offsets, part indexes and chunk indexes; per-part lookups
 * take only a part index, while part size and part count also need the total file size.
 */
namespace FileSystemDataGateway.Parts;

public interface IPartMath
{
    (int partIndex, int byteOffsetIntoPart, int partSizeToUpload) GetByteOffsetIntoPart(ulong byteOffsetInFile);
    int GetChunkCount(int partIndex);
    int GetChunkIndexInFile(int partIndex, int chunkIndexInPart);
    (int partIndex, int chunkIndexInPart) GetChunkIndexInPart(int chunkIndexInFile);
    ulong GetFileOffsetBytes(int partIndex);
    ulong GetPartSizeBytes(int partIndex, ulong fileSize);
    int GetPartCountInFileSize(ulong fileSize);
}
