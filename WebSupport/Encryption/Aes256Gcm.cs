using System.Security.Cryptography;

namespace WebSupport.Encryption;

/// <summary>
/// Output is the ciphertext followed by a 16-byte tag, so 5 bytes of plaintext become 21. The nonce
/// is not included, so callers must keep it.
/// </summary>
public class Aes256Gcm
{
    public const int TagLengthBytes = 16;
    private const int KeyLengthBytes = 32;
    private const int NonceLengthBytes = 12;
    private Aes256GcmCredentials aesCredentials;

    public Aes256Gcm(Aes256GcmCredentials aesCredentials)
    {
        this.aesCredentials = aesCredentials;
    }

    /// <summary>
    /// Use a nonce only once per key. GenerateRandomNonce gives the 12 bytes AesGcm expects.
    /// </summary>
    public byte[] Encrypt(byte[] plainText, byte[] nonce)
    {
        using var aesGcm = new AesGcm(aesCredentials.Key, tagSizeInBytes: TagLengthBytes);
        byte[] cipherTextWithTag = new byte[plainText.Length + TagLengthBytes];
        aesGcm.Encrypt(
            nonce: nonce,
            plaintext: plainText,
            ciphertext: cipherTextWithTag.AsSpan(0, plainText.Length), // Cipher text goes at the beginning of the array
            tag: cipherTextWithTag.AsSpan(plainText.Length) // And the tag goes at the end
        );

        return cipherTextWithTag;
    }

    public byte[] Decrypt(byte[] cipherTextAndTag, byte[] nonce)
    {
        using var aesGcm = new AesGcm(aesCredentials.Key, tagSizeInBytes: TagLengthBytes);

        // Input shorter than 16 bytes gives a negative length, and AsSpan then throws.
        var cipherTextLength = cipherTextAndTag.Length - TagLengthBytes;

        // Create output array for storing plaintext
        byte[] plainText = new byte[cipherTextLength];
        // Throws if the tag does not match, so altered data or a wrong key or nonce yields no
        // plaintext.
        aesGcm.Decrypt(
            nonce: nonce,
            // Use the CipherText as the first 0..cipherTextLength bytes of the cipherTextAndTag array
            ciphertext: cipherTextAndTag.AsSpan(0, cipherTextLength),
            // Use the Tag as the last TagLengthBytes of the cipherTextAndTag array
            tag: cipherTextAndTag.AsSpan(cipherTextLength),
            // Decrypt into the plainText array
            plaintext: plainText
        );

        return plainText;
    }

    public static byte[] GenerateRandomKey() => RandomNumberGenerator.GetBytes(KeyLengthBytes);

    public static byte[] GenerateRandomNonce() => RandomNumberGenerator.GetBytes(NonceLengthBytes);

    public static string GenerateRandomKeyBase64() => Convert.ToBase64String(GenerateRandomKey());
}
