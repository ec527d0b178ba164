/*
 * Stores and reads encrypted upload intent records, one per file node, each at the disk cache data
 * location joined with the file node id and a name built from the account and project ids. Writing
 * serializes the intent to JSON, encodes it as UTF-8, encrypts it with the root key and writes it
 * atomically, and reading reverses those steps. Create, read and delete log and swallow failures
 * instead of throwing, and both encryption paths call the root key provider's Get, so that key
 * must already exist.
 */
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Drives;
using Newtonsoft.Json;
using System.Text;
using DiskSupport;
using Microsoft.Extensions.Logging;

namespace FileSystemDataGateway.ResumableUploads
{
    internal class UploadIntentRepository : IUploadIntentRepository
    {
        private readonly DriveConfig driveConfig;
        private readonly IL1CacheConfigProvider cacheConfigProvider;
        private readonly ResumableUploadFileScanner scanner;
        private readonly IDiskOperations diskOperations;
        private readonly IRootEncryptionKeyProvider rootEncryptionKeyProvider;
        private readonly ILogger<UploadIntentRepository> logger;

        public UploadIntentRepository(
            DriveConfig driveConfig, IL1CacheConfigProvider cacheConfigProvider,
            ResumableUploadFileScanner scanner, IDiskOperations diskOperations,
            IRootEncryptionKeyProvider rootEncryptionKeyProvider,
            ILogger<UploadIntentRepository> logger)
        {
            this.driveConfig = driveConfig;
            this.cacheConfigProvider = cacheConfigProvider;
            this.scanner = scanner;
            this.diskOperations = diskOperations;
            this.rootEncryptionKeyProvider = rootEncryptionKeyProvider;
            this.logger = logger;
        }

        /// <summary>
        /// Account id "a" and project id "p" give "upload_intent_a_p.json", so intents for
        /// different accounts or projects in one cache folder get distinct names.
        /// </summary>
        internal static string IntentFileName(string accountId, string projectId) =>
            $"upload_intent_{accountId}_{projectId}.json";

        public void CreateIntent(string fileNodeId, string pathWhenOpened)
        {
            var intent = new UploadIntent
            {
                FileNodeId = fileNodeId,
                PathWhenOpened = pathWhenOpened
            };

            // DeleteIntent builds this same path from the file node id, so the two must stay in
            // step or a written intent could not be deleted.
            var uploadFolder = Path.Join(cacheConfigProvider.DiskCacheDataLocation, fileNodeId);
            var filePath = Path.Join(uploadFolder, IntentFileName(driveConfig.AccountId, driveConfig.ProjectId));

            try
            {
                diskOperations.CreateDirectory(uploadFolder);
                var json = JsonConvert.SerializeObject(intent);
                var bytes = Encoding.UTF8.GetBytes(json);
                // If the root key was never created, Get throws here; the catch below turns that
                // into a log entry, and no intent is written.
                DiskOperationAtomicWrite.WriteToFileAtomic(diskOperations, filePath,
                    rootEncryptionKeyProvider.Get().Encrypt(bytes), "tmp");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to write upload intent for {FileNodeId}", fileNodeId);
            }
        }

        public async Task<List<UploadIntent>> ReadAllIntentsAsync(IReadOnlyCollection<string> intentPaths, CancellationToken token)
        {
            var result = new List<UploadIntent>();

            // Each path is handled on its own: a file that can't be read, decrypted or parsed is
            // logged as a warning and skipped, so the result holds only intents that parsed, and
            // an empty input gives an empty list.
            foreach (var intentPath in intentPaths)
            {
                try
                {
                    var encryptedBytes = await File.ReadAllBytesAsync(intentPath, token);
                    var plaintext = rootEncryptionKeyProvider.Get().Decrypt(encryptedBytes);
                    var json = Encoding.UTF8.GetString(plaintext);
                    var intent = JsonConvert.DeserializeObject<UploadIntent>(json);
                    // JSON "null" deserializes to null; throwing routes it into the same
                    // warning-and-skip path.
                    if (intent == null) throw new Exception("Failed to deserialize upload intent");
                    result.Add(intent);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Failed to read upload intent at {Path}", intentPath);
                }
            }

            return result;
        }

        public void DeleteIntent(string fileNodeId)
        {
            try
            {
                var uploadFolder = Path.Join(cacheConfigProvider.DiskCacheDataLocation, fileNodeId);
                var intentFilePath = Path.Join(uploadFolder, IntentFileName(driveConfig.AccountId, driveConfig.ProjectId));

                diskOperations.DeleteFile(intentFilePath);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to delete upload intent for {FileNodeId}", fileNodeId);
            }
        }

        /// <summary>
        /// Scans, decrypts and parses every intent, then deletes each through DeleteIntent using
        /// the file node id stored inside it; files that fail to parse are not deleted.
        /// </summary>
        public async Task DeleteAllIntentsAsync(CancellationToken token)
        {
            var intents = await FindAllIntentsAsync(token);
            intents.ForEach(intent => DeleteIntent(intent.FileNodeId));
        }

        internal async Task<List<UploadIntent>> FindAllIntentsAsync(CancellationToken token)
        {
            var files = scanner.Scan();
            return await ReadAllIntentsAsync(files.IntentPaths, token);
        }
    }
}
