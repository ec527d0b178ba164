/*
 * Seeds the asset id mapping repository from legacy upload files. It reads the manifest paths
 * passed in and the pending-op sidecars found on disk, decrypts each with the root encryption key,
 * parses it as JSON, and stores every id/parent-id pair it finds. RunAsync gathers the paths and
 * fetches the key once, then hands the files to SeedFromManifestAsync one at a time and adds up
 * the per-file counts. The TryGetNonEmptyString helpers decide which JSON values count as present.
 */
using System.Diagnostics;
using System.Text;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Drives;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace FileSystemDataGateway.ResumableUploads;

/// <summary>
/// One-shot migration that seeds the <see cref="IAssetIdMappingRepository"/> from legacy manifests so
/// secondary (cross-reference) uploads can resolve parent ids pre-existing upload mapping fix.
///
/// Scans both sources for the account/project scope:
///   - manifest files (<c>&lt;fileNodeId&gt;.manifest</c>) — primary uploads
///   - pending-op sidecar files (<c>&lt;surrogatePendingOpKey&gt;_&lt;opType&gt;.json</c>) — secondary uploads
///
/// Legacy primary manifests carry ContentType, so those mappings seed with content type.
/// Contentless sidecars and legacy secondary payloads are relationship ids only.
/// Unreadable files (partial writes from a crash, corruption) are skipped with a
/// warning.
/// </summary>
internal sealed class AssetIdMappingMigration : IAssetIdMappingMigration
{
    public AssetIdMappingMigration(
        DriveConfig driveConfig,
        IL1CacheConfigProvider cacheConfigProvider,
        IRootEncryptionKeyProvider rootEncryptionKeyProvider,
        IAssetIdMappingRepository assetIdMappingRepository,
        ILogger<AssetIdMappingMigration> logger)
    {
        _driveConfig = driveConfig;
        _cacheConfigProvider = cacheConfigProvider;
        _rootEncryptionKeyProvider = rootEncryptionKeyProvider;
        _assetIdMappingRepository = assetIdMappingRepository;
        _logger = logger;
    }

    /// <summary>
    /// Each pair names the JSON property holding an id and the property holding the id it maps to.
    /// A file can match up to five pairs. Only the FileNodeId pair can be stored with a content
    /// type.
    /// </summary>
    private static readonly (string Id, string ParentId)[] LegacyMappingFields =
    [
        ("FileNodeId", "AssetId"),
        ("ParentFileNodeId", "ParentAssetId"),
        ("OriginalFileNodeId", "OriginalAssetId"),
        ("SourceParentFileNodeId", "SourceParentAssetId"),
        ("DestinationParentFileNodeId", "DestinationParentAssetId")
    ];

    private readonly DriveConfig _driveConfig;
    private readonly IL1CacheConfigProvider _cacheConfigProvider;
    private readonly IRootEncryptionKeyProvider _rootEncryptionKeyProvider;
    private readonly IAssetIdMappingRepository _assetIdMappingRepository;
    private readonly ILogger<AssetIdMappingMigration> _logger;

    public async Task RunAsync(ResumableUploadFiles files, CancellationToken token)
    {
        var stopWatch = new Stopwatch();
        stopWatch.Start();
        // ToList runs the directory scan here, once, so that Count is available and the loop below
        // does not enumerate the files again.
        var manifestPaths = files.ManifestPaths.Concat(PendingOpManifestPaths()).ToList();
        if (manifestPaths.Count == 0)
        {
            // With nothing to migrate, the method returns before fetching the root key and before
            // logging.
            return;
        }

        var rootKey = _rootEncryptionKeyProvider.Get();
        var mappingCount = 0;

        foreach (var manifestPath in manifestPaths)
        {
            // Cancellation is checked between files. A cancellation during a read also propagates,
            // because the catch in SeedFromManifestAsync excludes OperationCanceledException.
            token.ThrowIfCancellationRequested();
            mappingCount += await SeedFromManifestAsync(manifestPath, rootKey, token);
        }

        stopWatch.Stop();
        // The elapsed time is integer-divided, so the seconds are truncated: 1999 ms is logged as
        // 1.
        _logger.LogDebug(
            "AssetId mapping migration seeded {Count} mapping(s), took {Elapsed}s",
            mappingCount,
            stopWatch.ElapsedMilliseconds / 1000);
    }

    private IEnumerable<string> PendingOpManifestPaths()
    {
        // Sidecars live under an "ops" folder inside the disk cache data location. If that folder
        // is absent, only the manifests passed in are migrated.
        var opsDir = Path.Join(_cacheConfigProvider.DiskCacheDataLocation, "ops");

        if (!Directory.Exists(opsDir))
        {
            return Array.Empty<string>();
        }

        // AllDirectories also matches files in nested folders. The search pattern is built from
        // the configured account and project ids, which limits the scan to this scope.
        return Directory.EnumerateFiles(
            opsDir,
            ResumablePendingOpRepository.ManifestSearchPattern(_driveConfig.AccountId, _driveConfig.ProjectId),
            SearchOption.AllDirectories);
    }

    private async Task<int> SeedFromManifestAsync(
        string manifestPath,
        RootEncryptionKey rootKey,
        CancellationToken token)
    {
        JObject json;

        try
        {
            // Reading, decrypting and parsing all sit inside the try. An I/O error, a decryption
            // failure, invalid UTF-8 JSON, or a JSON root that is not an object all skip the file
            // and count as zero mappings.
            var encrypted = await File.ReadAllBytesAsync(manifestPath, token);
            var decrypted = rootKey.Decrypt(encrypted);
            json = JObject.Parse(Encoding.UTF8.GetString(decrypted));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(
                exception,
                "Skipping unreadable legacy manifest at {Path} during mapping migration",
                manifestPath);
            return 0;
        }

        // The content type is read once per file and only applied to the FileNodeId pair below.
        var contentType = TryGetNonEmptyString(json, "ContentType");

        var seededCount = 0;

        foreach (var (idField, parentIdField) in LegacyMappingFields)
        {
            // Both properties must be non-empty JSON strings. For example,
            // {"FileNodeId":"a","AssetId":""} seeds nothing for that pair, while the other pairs
            // are still checked.
            if (TryGetNonEmptyString(json, idField, out var id) &&
                TryGetNonEmptyString(json, parentIdField, out var parentId))
            {
                // Only FileNodeId -> AssetId is content-carrying.
                if (idField == "FileNodeId" && contentType != null)
                {
                    _assetIdMappingRepository.SetWithContentType(id, parentId, contentType);
                }
                else
                {
                    _assetIdMappingRepository.Set(id, parentId);
                }

                seededCount++;
            }
        }

        // The count reflects the pairs written for this file, not the distinct ids.
        return seededCount;
    }

    private static string? TryGetNonEmptyString(JObject manifestJson, string field)
    {
        return TryGetNonEmptyString(manifestJson, field, out var value) ? value : null;
    }

    /// <summary>
    /// Only JSON string tokens qualify, so numbers, booleans and null are treated as absent. On
    /// failure the out value is left as an empty string and false is returned.
    /// </summary>
    private static bool TryGetNonEmptyString(JObject manifestJson, string field, out string value)
    {
        value = "";

        if (manifestJson.TryGetValue(field, out var token) &&
            token.Type == JTokenType.String)
        {
            var stringified = (string?) token;

            if (stringified is {Length: > 0})
            {
                value = stringified;
                return true;
            }
        }

        return false;
    }
}
