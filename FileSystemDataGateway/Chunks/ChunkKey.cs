/*
 * Identifies one fixed-size chunk of a file node by identity and index, optionally tagged with a
 * pending local part id; an empty key uses the shared empty identity instance.
 */
using FileSystemDataGateway.Metadata;

namespace FileSystemDataGateway.Chunks;

public record ChunkKey(IFileNodeIdentity FileNodeIdentity, ulong ChunkIndex, string? PartId = null)
{
    public static ChunkKey EmptyAt(ulong index) => new(EmptyFileNodeIdentity.Instance, index);

    public bool IsEmpty => FileNodeIdentity.Equals(EmptyFileNodeIdentity.Instance);

    public bool HasPendingLocalPart => PartId is not null;

    public ChunkKey WithoutPartInfo() => this with { PartId = null };

    public EncryptableChunkKey AsEncryptable(byte[] encryptionKey)
    {
        return new EncryptableChunkKey(this, encryptionKey);
    }
}
