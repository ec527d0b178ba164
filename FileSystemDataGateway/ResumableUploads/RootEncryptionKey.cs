using FileSystemDataGateway.Encryption;

namespace FileSystemDataGateway.ResumableUploads
{
    /// <summary>
    /// Root AES-GCM key for this mount, used as the encryption key applied to root-level metadata (intent file, etc)
    /// and for wrapping file encryption keys before persistence.
    /// </summary>
    internal sealed class RootEncryptionKey
    {
        /// <summary>
        /// The array is stored as given, not copied. Each Encrypt call uses a fresh random nonce,
        /// so the same plaintext encrypts differently each time.
        /// </summary>
        private readonly byte[] key;

        public RootEncryptionKey(byte[] key)
        {
            this.key = key;
        }

        public byte[] Encrypt(byte[] plaintext) => AesGcmSupport.EncryptWithRandomNonce(plaintext, key);

        public byte[] Decrypt(byte[] encrypted) => AesGcmSupport.Decrypt(encrypted, key);
    }
}
