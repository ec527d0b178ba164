/*
 * Moves a secret through a temp file. WriteEncryptedSecret encrypts the secret with a newly
 * generated key and nonce, writes the JSON envelope to a fresh temp file, and returns the file
 * path and base64 key. DecryptSecret reverses these steps and deletes the file whether it succeeds
 * or not, so each file can be read only once.
 */
using System.Text;
using FileSystemDataGateway.Encryption;
using Newtonsoft.Json;
using WebSupport.Encryption;

namespace VoyagerWindows;

public static class LaunchCtlCrypto
{
    public static string DecryptSecret(string secretArgFilePath, string encryptionKey)
    {
        try
        {
            var encryptedContent = JsonConvert.DeserializeObject<Aes256EncryptedContent>(
                File.ReadAllText(secretArgFilePath)
            );
            // For this reference type, default is null, so this catches empty or "null" file
            // content.
            if (encryptedContent == default(Aes256EncryptedContent))
            {
                throw new Exception("Unable to deserialize encrypted content");
            }

            var key = Convert.FromBase64String(encryptionKey);
            var aesCredentials = new Aes256GcmCredentials { Key = key };
            var cipher = new Aes256Gcm(aesCredentials);
            var decryptedBytes = cipher.Decrypt(
                Convert.FromBase64String(encryptedContent.Ciphertext),
                Convert.FromBase64String(encryptedContent.IV)
            );
            return Encoding.UTF8.GetString(decryptedBytes);
        }
        finally
        {
            // The delete sits in finally, so the file is removed even when reading, parsing or
            // decryption throws.
            if (File.Exists(secretArgFilePath))
            {
                File.Delete(secretArgFilePath);
            }
        }
    }

    public static (string, string) WriteEncryptedSecret(string secret)
    {
        var key = AesGcmSupport.GenerateRandomKey();
        var nonce = AesGcmSupport.GenerateRandomNonce();
        var cipher = new Aes256Gcm(new Aes256GcmCredentials { Key = key });

        var bytes = Encoding.UTF8.GetBytes(secret);
        var encryptedBytes = cipher.Encrypt(bytes, nonce);
        var encryptedSecret = JsonConvert.SerializeObject(
            new Aes256EncryptedContent
            {
                Ciphertext = Convert.ToBase64String(encryptedBytes),
                IV = Convert.ToBase64String(nonce),
            }
        );

        // GetTempFileName creates an empty file with a unique name, which is then overwritten with
        // the envelope.
        var tmpFile = Path.GetTempFileName();
        File.WriteAllText(tmpFile, encryptedSecret);

        return (tmpFile, Convert.ToBase64String(key));
    }
}
