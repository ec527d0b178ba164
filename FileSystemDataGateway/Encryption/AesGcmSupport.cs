/*
 * Performs AES-256-GCM encryption whose output describes itself: each encrypted array is the
 * ciphertext followed by a trailer holding the 16-byte tag and then the 12-byte nonce, so Decrypt
 * needs only the key. Keys and nonces come from RandomNumberGenerator, and EncryptWithRandomNonce
 * pairs a fresh nonce with each call.
 */
using System.Security.Cryptography;
using System.Text;

namespace FileSystemDataGateway.Encryption;

public static class AesGcmSupport
{
    // IMPORTANT!
    // These constants are all part of what constitutes the decryption tool, do not change
    public const int KeyLengthBytes = 32; // AES-256
    public const int TagLengthBytes = 16;
    public const int NonceLengthBytes = 12;
    /// <summary>
    /// The trailer is 28 bytes, so a 100-byte plaintext yields 128 bytes, with the tag at offsets
    /// 100–115 and the nonce at 116–127.
    /// </summary>
    public const int TrailerLengthBytes = TagLengthBytes + NonceLengthBytes;

    public static byte[] GenerateRandomKey()
    {
        return RandomNumberGenerator.GetBytes(KeyLengthBytes);
    }
    
    public static byte[] GenerateRandomNonce()
    {
        return RandomNumberGenerator.GetBytes(NonceLengthBytes);
    }
    
    public static byte[] Encrypt(
        byte[]      plaintext,
        byte[]      encryptionKey,
        byte[]      nonce)
    {
        var encrypted      = new byte[plaintext.Length + TrailerLengthBytes];
        var cipherText = encrypted.AsSpan(0, plaintext.Length);
        var tag        = encrypted.AsSpan(plaintext.Length, TagLengthBytes); // tag is part of encryption trailer - but is reserved a slot
        var nonceCopy = encrypted.AsSpan(plaintext.Length + TagLengthBytes, NonceLengthBytes);
        // Writing the nonce into the output first lets the trailer slice serve as the nonce
        // argument. A nonce longer than 12 bytes makes CopyTo throw.
        nonce.AsSpan().CopyTo(nonceCopy);

        using var aesGcm = new AesGcm(encryptionKey, TagLengthBytes);
        aesGcm.Encrypt(nonceCopy, plaintext, cipherText, tag); // Fills both arrays without copying
        return encrypted;
    }
    
    public static byte[] EncryptWithRandomNonce(byte[] plaintext, byte[] encryptionKey)
    {
        var nonce = GenerateRandomNonce();
        return Encrypt(plaintext, encryptionKey, nonce);
    }

    public static byte[] Decrypt(
        byte[]      encrypted,
        byte[]      encryptionKey)
    {
        // Input shorter than 28 bytes makes this negative, and the slicing below then throws. A
        // wrong key or altered bytes make Decrypt throw a CryptographicException instead of
        // returning data.
        var cipherTextLength = encrypted.Length - TrailerLengthBytes;
        var cipherText = encrypted.AsSpan(0, cipherTextLength);
        var tag        = encrypted.AsSpan(cipherTextLength, TagLengthBytes);
        var nonceCopy = encrypted.AsSpan(cipherTextLength + TagLengthBytes, NonceLengthBytes);

        var plaintext = new byte[cipherTextLength];
        using var aesGcm = new AesGcm(encryptionKey, TagLengthBytes);
        aesGcm.Decrypt(nonceCopy, cipherText, tag, plaintext);
        return plaintext;
    }
}
