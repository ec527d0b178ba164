/*
 * Keeps asset-id mappings per file node as JSON files under the disk cache data location, with an
 * in-memory cache in front. Set and SetWithContentType go through WriteIfNew, which reads the
 * current mapping (cache first, then disk), lets the store decide whether to overwrite, and caches
 * the result stamped with the current time. Mappings loaded only by reads are cached without a
 * timestamp. RemoveUnreferenced deletes mappings that no manifest references and that were not set
 * within the grace period. Every member that touches the cache is either Synchronized or called
 * only from one that is, so all cache access is serialized on the instance lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using DateTimeSupport;
using DiskSupport;
using Newtonsoft.Json;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Drives;
using FileSystemDataGateway.Metadata;
using Microsoft.Extensions.Logging;
using Prelude;

namespace FileSystemDataGateway.ResumableUploads;

internal sealed class AssetIdMappingRepository : IAssetIdMappingRepository
{
    /// <summary>
    /// Safety margin for removing unreferenced mappings: a mapping set less than this long
    /// ago is kept, even if no upload/operation manifest references it.
    /// </summary>
    internal static readonly TimeSpan UnreferencedGracePeriod = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Used only by DeleteAll, to list every node id that has a mapping on disk.
    /// </summary>
    private readonly ResumableUploadFileScanner _scanner;
    private readonly ITimeSource _timeSource;
    private readonly AssetIdMappingStore _store;
    /// <summary>
    /// Plain dictionary keyed by file node id; only successful reads and writes add entries, so an
    /// absent mapping is never cached.
    /// </summary>
    private readonly Dictionary<string, CachedMapping> _cache;

    public AssetIdMappingRepository(
        DriveConfig driveConfig,
        IL1CacheConfigProvider cacheConfigProvider,
        ResumableUploadFileScanner scanner,
        IDiskOperations diskOperations,
        ITimeSource timeSource,
        ILogger<AssetIdMappingRepository> logger)
    {
        _scanner = scanner;
        _timeSource = timeSource;
        _store = new AssetIdMappingStore(driveConfig, cacheConfigProvider, diskOperations, logger);
        _cache = new Dictionary<string, CachedMapping>();
    }

    /// <summary>
    /// Example: account "a" and project "p" give asset_map_a_p.json, so different account/project
    /// pairs keep separate files in the same node folder.
    /// </summary>
    internal static string MappingFileName(string accountId, string projectId)
    {
        return $"asset_map_{accountId}_{projectId}.json";
    }

    public void Set(string fileNodeId, string assetId)
    {
        // With no content type, this write succeeds only when no mapping exists or the existing
        // one has the same asset id and no content type.
        WriteIfNew(fileNodeId, new OnDiskMapping(assetId, ContentType: null));
    }

    public void SetWithContentType(string fileNodeId, string assetId, string contentType)
    {
        // Can add a content type to an existing mapping that has the same asset id but none yet; a
        // mapping that already has a content type is never replaced.
        WriteIfNew(fileNodeId, new OnDiskMapping(assetId, contentType));
    }

    public string? FindAssetId(string fileNodeId)
    {
        return Read(fileNodeId)?.AssetId;
    }

    public AssetUploadDetails? FindUploadDetails(string fileNodeId)
    {
        var mapping = Read(fileNodeId);
        if (mapping is null || mapping.ContentType is null)
        {
            // Mapping missing or stored without a content type.
            return null;
        }

        return new AssetUploadDetails
        {
            AssetId = mapping.AssetId,
            ContentType = mapping.ContentType,
        };
    }

    /// <summary>
    /// The cache entry goes first, then the file; a file that is already missing is ignored, but
    /// other disk errors reach the caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Delete(string fileNodeId)
    {
        _cache.Remove(fileNodeId);
        _store.Delete(fileNodeId);
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void DeleteAll(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The whole cache is cleared before any file is deleted; if cancellation stops the loop,
        // the files left on disk are reloaded on later reads.
        _cache.Clear();

        var scan = _scanner.Scan();
        foreach (var fileNodeId in scan.MappedFileNodeIds)
        {
            token.ThrowIfCancellationRequested();
            _store.Delete(fileNodeId);
        }
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveUnreferenced(
        IReadOnlyCollection<string> mappedFileNodeIds,
        IReadOnlyCollection<ResumableUploadManifest> uploadManifests,
        IReadOnlyCollection<IResumablePendingOpManifest> pendingOpManifests)
    {
        // Example: at 12:00 this is 11:50, so a mapping set at 11:55 is kept and one set at 11:45
        // may be removed.
        var youngestDeletable = _timeSource.UtcNow() - UnreferencedGracePeriod;

        var fileNodeIdsToKeep = ReferencedFileNodeIds(uploadManifests, pendingOpManifests);

        // Calling Delete from inside this method works because the Synchronized lock is a
        // reentrant monitor held by the same thread.
        mappedFileNodeIds
            .Where(fileNodeId => !fileNodeIdsToKeep.Contains(fileNodeId))
            .Where(fileNodeId => !IsWithinGracePeriod(fileNodeId, youngestDeletable))
            .ForEach(Delete);
    }

    private static IReadOnlyCollection<string> ReferencedFileNodeIds(
        IEnumerable<ResumableUploadManifest> uploadManifests,
        IEnumerable<IResumablePendingOpManifest> opManifests)
    {
        var fromUploads = uploadManifests.SelectMany(AssetIdMappingReferenceCollector.ReferencesForUploadManifest);
        var fromOps = opManifests.SelectMany(AssetIdMappingReferenceCollector.ReferencesForOp);

        // A hash set makes each Contains check in RemoveUnreferenced a lookup instead of a scan.
        return fromUploads.Concat(fromOps).ToImmutableHashSet();
    }

    private bool IsWithinGracePeriod(string fileNodeId, DateTimeOffset youngestDeletable)
    {
        // Only mappings written through this instance carry a timestamp; entries loaded from disk
        // or not cached return false and are deletable at once.
        if (_cache.TryGetValue(fileNodeId, out var cached) && cached.LastSetUtc is { } lastSet)
        {
            return lastSet > youngestDeletable;
        }
        return false;
    }

    // ---------- read/write helpers ----------

    [MethodImpl(MethodImplOptions.Synchronized)]
    private OnDiskMapping? Read(string fileNodeId)
    {
        // Once cached, a mapping is served from memory and the file is not read again, even if it
        // changes on disk.
        if (_cache.TryGetValue(fileNodeId, out var cached))
        {
            return cached.Mapping;
        }

        // A null result is not cached, so each lookup of a missing mapping reads disk again.
        var mapping = _store.Read(fileNodeId);
        if (mapping != null)
        {
            // We don't know when this was last set, so leave `LastSetUtc` unset; such
            // mappings count as past the grace period.
            _cache[fileNodeId] = new CachedMapping { Mapping = mapping, LastSetUtc = null };
        }
        return mapping;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    private void WriteIfNew(string fileNodeId, OnDiskMapping mapping)
    {
        var existing = Read(fileNodeId);
        // The store returns whichever mapping is in effect afterwards, either the existing one it
        // kept or the new one it wrote.
        var resulting = _store.WriteIfNew(existing, fileNodeId, mapping);

        // The timestamp is refreshed even when the existing mapping was kept, which restarts its
        // grace period.
        _cache[fileNodeId] = new CachedMapping { Mapping = resulting, LastSetUtc = _timeSource.UtcNow() };
    }

    private sealed record CachedMapping
    {
        public required OnDiskMapping Mapping { get; init; }
        /// <summary>
        /// Null means the entry came from a disk read, and IsWithinGracePeriod treats it as
        /// expired.
        /// </summary>
        public DateTimeOffset? LastSetUtc { get; init; }
    }

    /// <summary>
    /// Handles reading and writing to the mapping file on disk.
    ///
    /// The mapping is stored at a known location, relative to the location of the file it is mapping.
    ///
    /// The layout on disk is:
    /// - &lt;disk cache data location&gt;/
    ///   - &lt;file-node-id&gt;/
    ///     - asset_map_&lt;account-id&gt;_&lt;project-id&gt;.json
    /// </summary>
    private sealed class AssetIdMappingStore
    {
        private readonly DriveConfig _driveConfig;
        private readonly IL1CacheConfigProvider _cacheConfigProvider;
        private readonly IDiskOperations _diskOperations;
        private readonly ILogger _logger;

        public AssetIdMappingStore(
            DriveConfig driveConfig,
            IL1CacheConfigProvider cacheConfigProvider,
            IDiskOperations diskOperations,
            ILogger logger)
        {
            _driveConfig = driveConfig;
            _cacheConfigProvider = cacheConfigProvider;
            _diskOperations = diskOperations;
            _logger = logger;
        }

        /// <summary>
        /// Missing files give null. Unparsable or unreadable files are logged, deleted and give
        /// null. Any other error is logged and gives null, but the file is left in place.
        /// </summary>
        public OnDiskMapping? Read(string fileNodeId)
        {
            try
            {
                var json = _diskOperations.ReadAllText(MappingPath(fileNodeId));
                return JsonConvert.DeserializeObject<OnDiskMapping>(json);
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                return null;
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                _logger.LogWarning(
                    ex,
                    "Unreadable asset-id mapping for [{FileNodeId}] at [{Path}]; deleting",
                    fileNodeId, MappingPath(fileNodeId));
                TryDelete(fileNodeId);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Failed to read mapping file for [{FileNodeId}] at [{Path}]; skipping",
                    fileNodeId, MappingPath(fileNodeId));
                return null;
            }
        }

        /// <summary>
        /// Writes <paramref name="mapping"/> unless an existing mapping has a different asset id
        /// or already has a content type.
        /// </summary>
        public OnDiskMapping WriteIfNew(OnDiskMapping? existing, string fileNodeId, OnDiskMapping mapping)
        {
            // Example: existing (B, null) and new (A, …) keeps B; existing (A, "x") keeps itself;
            // existing (A, null) and new (A, "x") writes; no existing mapping always writes.
            if (existing != null)
            {
                if (mapping.AssetId != existing.AssetId)
                {
                    // Identifier should be immutable; keep the existing mapping.
                    return existing;
                }
            }

            if (existing?.ContentType != null)
            {
                return existing;
            }

            var folder = Path.Join(_cacheConfigProvider.DiskCacheDataLocation, fileNodeId);
            // The node folder may not exist yet, so it is created before the file is written into
            // it.
            _diskOperations.CreateDirectory(folder);

            var serialized = JsonConvert.SerializeObject(mapping);
            // The JSON is written to the mapping path as UTF-8 bytes through the atomic-write
            // helper.
            DiskOperationAtomicWrite.WriteToFileAtomic(
                _diskOperations,
                MappingPath(fileNodeId),
                Encoding.UTF8.GetBytes(serialized),
                "tmp");

            return mapping;
        }

        /// <summary>
        /// Only not-found errors are swallowed, whereas TryDelete logs and swallows every error.
        /// </summary>
        public void Delete(string fileNodeId)
        {
            try
            {
                _diskOperations.DeleteFile(MappingPath(fileNodeId));
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                // Already gone — nothing to do.
            }
        }

        private void TryDelete(string fileNodeId)
        {
            try
            {
                _diskOperations.DeleteFile(MappingPath(fileNodeId));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Failed to delete asset-id mapping for [{FileNodeId}] at [{Path}]",
                    fileNodeId, MappingPath(fileNodeId));
            }
        }

        private string MappingPath(string fileNodeId)
        {
            // Example: <location>/<node>/asset_map_<account>_<project>.json, the same path used by
            // Read, WriteIfNew and both deletes.
            return Path.Join(
                _cacheConfigProvider.DiskCacheDataLocation,
                fileNodeId,
                MappingFileName(_driveConfig.AccountId, _driveConfig.ProjectId)
            );
        }
    }

    /// <summary>
    /// Serialized by Newtonsoft as an object with AssetId and ContentType properties.
    /// </summary>
    private sealed record OnDiskMapping(string AssetId, string? ContentType);
}
