/*
 * Produces a new encryption key as a byte array.
 */
namespace FileSystemDataGateway.Encryption;

public interface IEncryptionKeyGenerator
{
    byte[] Generate();
}
