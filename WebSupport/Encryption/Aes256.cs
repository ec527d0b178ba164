/*
 * Encrypts UTF-8 text with AES in CBC mode under a key held as a Base64 string, and decrypts it
 * again. Each encryption returns its IV and ciphertext as Base64 strings, and decryption needs
 * both along with the same key.
 */
using System.Security.Cryptography;
using System.Text;

namespace WebSupport.Encryption;

public class Aes256
{
    public readonly string Key;

    /// <summary>
    /// Returns 32 random bytes, a 256-bit key, for the byte constructor, which stores it
    /// Base64-encoded.
    /// </summary>
    public static byte[] GenerateKey() => RandomNumberGenerator.GetBytes(256 / 8);

    public Aes256(byte[] keyBytes)
        : this(Convert.ToBase64String(keyBytes)) { }
    public Aes256(string key) => Key = key;

    public Aes256EncryptedContent Encrypt(string plaintext)
    {
        using var aes = GetConfiguredAes();
        using var stream = new MemoryStream();
        using var cryptoStream = new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write);
        using var writer = new StreamWriter(cryptoStream, Encoding.UTF8);
        writer.Write(plaintext);
        writer.Flush();
        // Flushing the writer and then finalizing writes the padded last block; reading the stream
        // before this would give truncated ciphertext.
        cryptoStream.FlushFinalBlock();

        // No IV was passed in, so this is the random IV that Aes.Create produced.
        var iv = Convert.ToBase64String(aes.IV);
        var ciphertextBytes = stream.ToArray();
        var ciphertext = Convert.ToBase64String(ciphertextBytes);

        return new Aes256EncryptedContent { IV = iv, Ciphertext = ciphertext };
    }

    public string Decrypt(Aes256EncryptedContent content)
    {
        var ciphertext = Convert.FromBase64String(content.Ciphertext);
        using var aes = GetConfiguredAes(content.IV);
        using var stream = new MemoryStream(ciphertext);
        using var cryptoStream = new CryptoStream(stream, aes.CreateDecryptor(), CryptoStreamMode.Read);
        using var streamReader = new StreamReader(cryptoStream, Encoding.UTF8);
        var plaintext = streamReader.ReadToEnd();
        return plaintext;
    }

    private Aes GetConfiguredAes(string? iv = null)
    {
        var aes = Aes.Create();
        if (iv != null)
        {
            aes.IV = Convert.FromBase64String(iv);
        }

        aes.Key = Convert.FromBase64String(Key);
        aes.Mode = CipherMode.CBC;

        return aes;
    }
}
