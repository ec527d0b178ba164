/*
 * Wraps a raw AES-GCM key; Generate fills it with 32 random bytes.
 */
namespace WebSupport.Encryption;

public class Aes256GcmCredentials
{
    public required byte[] Key { get; init; }

    public static Aes256GcmCredentials Generate() => new() { Key = Aes256Gcm.GenerateRandomKey() };
}
