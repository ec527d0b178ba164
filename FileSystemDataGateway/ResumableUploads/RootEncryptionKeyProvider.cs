/*
 * Resolves the mount's root key: it finds the file node identity of the drive's root asset, reads
 * that identity's key or asks the repository to generate and persist one and then waits for it,
 * and caches the result in _key. Get only returns the cached value, so GetOrCreateAsync must have
 * completed before callers such as the intent repository use Get.
 */
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Encryption;
using FileSystemDataGateway.Metadata;

namespace FileSystemDataGateway.ResumableUploads
{
    /// <summary>
    /// Provider of the root AES-GCM key for the drive. The key is cached after the first
    /// <see cref="IRootEncryptionKeyProvider.GetOrCreateAsync"/> so later calls don't go back to the repository.
    /// </summary>
    internal sealed class RootEncryptionKeyProvider : IRootEncryptionKeyProvider
    {
        private readonly DriveConfig driveConfig;
        private readonly IFileNodeIdentityEncryptionKeyRepository encryptionKeyRepository;
        private readonly IFileNodeIdentityRepository fileNodeIdentityRepository;

        private RootEncryptionKey? _key;

        public RootEncryptionKeyProvider(
            DriveConfig driveConfig,
            IFileNodeIdentityEncryptionKeyRepository encryptionKeyRepository,
            IFileNodeIdentityRepository fileNodeIdentityRepository)
        {
            this.driveConfig = driveConfig;
            this.encryptionKeyRepository = encryptionKeyRepository;
            this.fileNodeIdentityRepository = fileNodeIdentityRepository;
        }

        /// <summary>
        /// Throws InvalidOperationException instead of loading, so it never touches the
        /// repositories.
        /// </summary>
        public RootEncryptionKey Get() => _key ?? throw new InvalidOperationException("Root encryption key has not been initialized.");

        public async Task<RootEncryptionKey> GetOrCreateAsync(CancellationToken token)
        {
            if (_key != null)
            {
                return _key;
            }

            var identity = fileNodeIdentityRepository.GetOrAddForAssetId(driveConfig.RootAssetId);

            // A null result means no key is stored yet for the root identity, so generation is
            // enqueued and the method then awaits the key the repository produces.
            var key = encryptionKeyRepository.TryGetEncryptionKeyForIdentity(identity);
            if (key == null)
            {
                encryptionKeyRepository.EnqueueGenerateAndPersistForIdentity(identity);
                key = await encryptionKeyRepository.GetOrWaitForEncryptionKeyAsync(identity, token);
            }

            // Caching here is what lets Get succeed afterwards.
            _key = new RootEncryptionKey(key);
            return _key;
        }
    }
}
