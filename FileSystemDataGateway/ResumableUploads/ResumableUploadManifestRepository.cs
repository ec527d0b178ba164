/*
 * Builds, encrypts, stores, reads and deletes resume manifests, one per file node, inside that
 * node's directory under the disk cache data location. A manifest is built from a content update
 * by turning the flat chunk key list into parts and chunks. It is then serialized to JSON,
 * encrypted with the root encryption key and written atomically, with concurrent writes capped by
 * a semaphore. Reading runs the same steps in reverse: decrypt, UTF-8 decode, then parse, with the
 * paths for a full load coming from the scanner. Read, write and delete failures are logged rather
 * than thrown, so callers never see them.
 */
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Metadata.FileNodes;
using FileSystemDataGateway.Parts;
using Concurrency;
using DiskSupport;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text;

namespace FileSystemDataGateway.ResumableUploads;


/// <summary>
/// Passing null for maxConcurrentWrites uses the default cap of 150 simultaneous manifest writes.
/// </summary>
internal class ResumableUploadManifestRepository(
    DriveConfig driveConfig,
    IL1Cache l1Cache,
    IL1CacheConfigProvider cacheConfigProvider,
    ResumableUploadFileScanner scanner,
    IPartMath partMath,
    IDiskOperations diskOperations,
    IRootEncryptionKeyProvider rootEncryptionKeyProvider,
    ILogger<ResumableUploadManifestRepository> logger,
    int? maxConcurrentWrites = null) : IResumableUploadManifestRepository
{
    private DriveConfig driveConfig = driveConfig;
    private IL1Cache l1Cache = l1Cache;
    private IL1CacheConfigProvider cacheConfigProvider = cacheConfigProvider;
    private ResumableUploadFileScanner scanner = scanner;
    private IPartMath partMath = partMath;
    private IDiskOperations diskOperations = diskOperations;
    private IRootEncryptionKeyProvider rootEncryptionKeyProvider = rootEncryptionKeyProvider;
    private ILogger<ResumableUploadManifestRepository> logger = logger;
    private const int DefaultMaxConcurrentWrites = 150;
    /// <summary>
    /// This semaphore is shared by every write made through this instance, so it bounds disk and
    /// encryption work across all file nodes together.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(maxConcurrentWrites ?? DefaultMaxConcurrentWrites);

    /// <summary>
    /// Account and project both go into the name, so different account and project pairs get
    /// separate files in one node directory; accountId "a" and projectId "p" give
    /// "resume_manifest_a_p.json".
    /// </summary>
    public static string ManifestFileName(string accountId, string projectId)
    {
        return $"resume_manifest_{accountId}_{projectId}.json";
    }

    public Task CreateManifestWithoutAssetAsync(
        AssetContentUpdates contentUpdates,
        string pathWhenOpened,
        Func<string, int[]> getPartChunkLengths,
        DateTimeOffset lastModified,
        string fileName,
        byte[] encryptionKey,
        UploadManifestCreateContext createContext)
    {
        // The manifest is built synchronously before the write starts. Write errors are logged
        // inside WriteToDiskAsync, so the returned task does not fault for them.
        return WriteToDiskAsync(
            BuildManifestWithoutAsset(
                contentUpdates,
                pathWhenOpened,
                getPartChunkLengths,
                lastModified,
                fileName,
                encryptionKey,
                createContext));
    }

    public Task<List<ResumableUploadManifest>> FindAllAsync(CancellationToken token)
    {
        var scanResult = scanner.Scan();
        return ReadAllAsync(scanResult.ManifestPaths, token);
    }

    public async Task<List<ResumableUploadManifest>> ReadAllAsync(IReadOnlyCollection<string> manifestPaths, CancellationToken token)
    {
        var result = new List<ResumableUploadManifest>();

        // Files are read one at a time. Any failure, such as a missing file, a bad decrypt or
        // invalid JSON, is logged and that path is skipped. The result can therefore be shorter
        // than the input, and an empty input gives an empty list.
        foreach (var manifestPath in manifestPaths)
        {
            try
            {
                var jsonBytes = await File.ReadAllBytesAsync(manifestPath, token); 
                // The order of decrypt, then UTF-8 decode, then parse must mirror the serialize,
                // encode and encrypt order in WriteToDiskAsync.
                var manifest = DeserializeManifest(Encoding.UTF8.GetString(rootEncryptionKeyProvider.Get().Decrypt(jsonBytes)));
                result.Add(manifest);
            }
            catch (Exception e)
            {
                logger.LogWarning(e, "Failed to read resume manifest at {Path}", manifestPath);
            }
        }

        return result;
    }

    public void DeleteManifest(string fileNodeId)
    {
        try
        {
            // This path must be built the same way as in WriteToDiskAsync, or the delete would
            // miss the file.
            var fileNodeDir = Path.Join(cacheConfigProvider.DiskCacheDataLocation, fileNodeId);
            var manifestPath = Path.Join(fileNodeDir, ManifestFileName(driveConfig.AccountId, driveConfig.ProjectId));
            diskOperations.DeleteFile(manifestPath);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to delete resume manifest for {FileNodeId}", fileNodeId);
        }
    }

    private async Task WriteToDiskAsync(ResumableUploadManifest manifest)
    {
        logger.LogTrace("Writing resume manifest for {FileNodeId}", manifest.FileNodeId);
        var directory = Path.Join(cacheConfigProvider.DiskCacheDataLocation, manifest.FileNodeId);
        var manifestPath = Path.Join(directory, ManifestFileName(driveConfig.AccountId, driveConfig.ProjectId));

        // The slot is held across directory creation, encryption and the write, and it is released
        // when the handle is disposed at method exit, including after a caught error.
        using var _ = await _writeGate.AcquireSlotAsync();
        try
        {
            diskOperations.CreateDirectory(directory);
            var json = JsonConvert.SerializeObject(manifest);
            var jsonBytes = Encoding.UTF8.GetBytes(json);
            // Only the encrypted bytes reach disk, never the plain JSON.
            var encryptedBytes = rootEncryptionKeyProvider.Get().Encrypt(jsonBytes);
            DiskOperationAtomicWrite.WriteToFileAtomic(diskOperations, manifestPath, encryptedBytes, "tmp");
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to write resume manifest for {FileNodeId}", manifest.FileNodeId);
        }	    
    }

    private ResumableUploadManifest BuildManifestWithoutAsset(
        AssetContentUpdates contentUpdates, 
        string pathWhenOpened, 
        Func<string, int[]> getPartChunkLengths, 
        DateTimeOffset lastModified, 
        string fileName,
        byte[] encryptionKey,
        UploadManifestCreateContext createContext)
    {
        // This is the asset id of the node being uploaded, or null if its identity has none.
        // BuildParts compares each chunk's asset id against it to spot differential parts.
        var assetId = contentUpdates.FileNodeIdentity.TryGetAssetId(out var identityAssetId) ? identityAssetId : null;

        return new ResumableUploadManifest
        {
            ClientId = l1Cache.ClientId,
            FileNodeId = contentUpdates.FileNodeIdentity.FileNodeId,
            PathWhenOpened = pathWhenOpened,
            FileSize = contentUpdates.FileSize,
            LastModified = lastModified,
            Parts = BuildParts(contentUpdates, assetId, getPartChunkLengths),
            EncryptionKey = encryptionKey,
            FileName = fileName,
            Id = createContext.CreateOpId,
            Timestamp = createContext.CreateTimestamp,
            ParentFileNodeId = createContext.ParentFileNodeId,
            OriginalFileNodeId = createContext.OriginalFileNodeId,
            OriginalAssetIdIsZeroBytes = createContext.OriginalAssetIdIsZeroBytes
        };
    }

    private static ResumableUploadManifest DeserializeManifest(string json)
    {
        // A null result throws here, and ReadAllAsync catches that and skips the file.
        var jObject = JObject.Parse(json);
        return jObject.ToObject<ResumableUploadManifest>()
            ?? throw new Exception("Failed to deserialize resume manifest as ResumableUploadManifest");
    }

    /// <summary>
    /// partMath gives the part count from the file size and the file-wide chunk index for each
    /// position in a part. A part takes its id from the first chunk key that has one, and its chunk
    /// lengths are fetched once at that point. A chunk whose asset id differs from the upload's
    /// makes the whole part differential; if several differ, the last one wins.
    /// </summary>
    private ResumablePart[] BuildParts(AssetContentUpdates contentUpdates, string? assetId, Func<string, int[]> getPartChunkLengths)
    {
        var chunkKeys = contentUpdates.ChunkManifest.ChunkKeys;
        var partCount = partMath.GetPartCountInFileSize(contentUpdates.FileSize);
        var parts = new ResumablePart[partCount];

        for (var partIndex = 0; partIndex < partCount; partIndex++)
        {
            var chunkCount = partMath.GetChunkCount(partIndex);
            string? partId = null;
            // With assetId null, a chunk whose identity carries asset "X" still counts as
            // differential, because "X" != null.
            string? diffSourceAssetId = null;     // the base asset if this is a differential part
            int[]? partChunkLengths = null;

            var chunks = new List<ResumableChunk>(chunkCount);
            for (var chunkPos = 0; chunkPos < chunkCount; chunkPos++)
            {
                var chunkIndex = partMath.GetChunkIndexInFile(partIndex, chunkPos);
                // The chunk key list can be shorter than the last part's full capacity, so that
                // part ends early with fewer chunks.
                if (chunkIndex >= chunkKeys.Count)
                    break;

                var chunkKey = chunkKeys[chunkIndex];
                if (partId == null && chunkKey.PartId != null)
                {
                    partId = chunkKey.PartId;
                    partChunkLengths = getPartChunkLengths.Invoke(partId);
                }
                if (chunkKey.FileNodeIdentity.TryGetAssetId(out var chunkAssetId) && chunkAssetId != assetId)
                    diffSourceAssetId = chunkAssetId;

                // A size is recorded only for a non-empty chunk in a part not yet marked
                // differential, when lengths are known and the position falls inside the lengths
                // array. For example, lengths [10, 20] at chunkPos 2 give 0.
                var sizeBytes = !chunkKey.IsEmpty && diffSourceAssetId == null && partChunkLengths != null && chunkPos < partChunkLengths.Length
                    ? partChunkLengths[chunkPos]
                    : 0;
                chunks.Add(new ResumableChunk { SizeBytes = sizeBytes, IsEmpty = chunkKey.IsEmpty });
            }

            parts[partIndex] = new ResumablePart
            {
                PartIndex = partIndex,
                PartId = partId,
                SourceAssetId = diffSourceAssetId,
                Chunks = diffSourceAssetId != null ? [] : chunks.ToArray()
            };
        }

        return parts;
    }
}
