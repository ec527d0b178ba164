/*
 * Pairs a chunk key with an encryption key byte array; record equality compares that array by
 * reference, not by its contents.
 */
namespace FileSystemDataGateway.Chunks;

public record EncryptableChunkKey(ChunkKey Key, byte[] EncryptionKey);
