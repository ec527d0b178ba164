/*
 * Produces fresh random 32-byte AES-256 keys by delegating to AesGcmSupport.
 */
using System.Security.Cryptography;

namespace FileSystemDataGateway.Encryption;

public class AesGcmEncryptionKeyGenerator : IEncryptionKeyGenerator
{
    public byte[] Generate()
    {
        return AesGcmSupport.GenerateRandomKey();
    }
}
