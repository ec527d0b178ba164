/*
 * Stores encryption keys per file node identity and looks them up by identity or chunk key. Keys
 * can be generated directly or queued for generation and persistence. Plain lookups return null
 * when no key is known, while the async getter takes a cancellation token.
 */
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Metadata;

namespace FileSystemDataGateway.Encryption;

public interface IFileNodeIdentityEncryptionKeyRepository
{
    void SetEncryptionKeyForIdentity(IFileNodeIdentity identity, byte[] encryptionKey);
    
    byte[]? TryGetEncryptionKeyForIdentity(IFileNodeIdentity identity);

    byte[]? TryGetEncryptionKeyForChunkKey(ChunkKey key);
    
    Task<byte[]?> GetOrWaitForEncryptionKeyAsync(IFileNodeIdentity identity, CancellationToken token = default);

    void EnqueueGenerateAndPersistForIdentity(IFileNodeIdentity identity);

    byte[] GenerateEncryptionKeyForIdentity(UploadingFile identity);
    
    void SetOrEnqueueGenerationForIdentity(IFileNodeIdentity identity, byte[]? maybeEncryptionKey);
}
