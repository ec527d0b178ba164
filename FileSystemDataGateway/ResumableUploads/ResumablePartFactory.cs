/*
 * Rebuilds the parts of an interrupted upload from its saved manifest, deciding per part how its
 * data can be recovered. Create walks the manifest parts in order. Parts with a source asset
 * become copy parts whose chunk keys are regenerated by BuildResumableCopyPart. Parts where no
 * non-empty chunk is found in the disk cache become remote-only parts, and the remaining parts are
 * read back from the cache. Every chunk key produced is appended to one writable chunk manifest,
 * which is returned with the part list. A part with some chunks on disk and others missing aborts
 * the whole rebuild with null.
 */
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Chunks.DiskCache;
using FileSystemDataGateway.Memory;
using FileSystemDataGateway.Metadata;
using FileSystemDataGateway.Parts;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;

namespace FileSystemDataGateway.ResumableUploads;

internal class ResumablePartFactory
{
    private readonly IPartMath _partMath;
    private readonly IFileNodeIdentityRepository _fileNodeIdentityRepository;
    private readonly IL1Cache _l1Cache;
    private readonly ILogger<ResumablePartFactory> _logger;

    public ResumablePartFactory(IPartMath partMath, IFileNodeIdentityRepository fileNodeIdentityRepo, IL1Cache l1Cache, ILogger<ResumablePartFactory> logger)
    {
        _partMath = partMath;
        _fileNodeIdentityRepository = fileNodeIdentityRepo;
        _l1Cache = l1Cache;
        _logger = logger;
    }

    /// <summary>
    /// Returns null as soon as any part mixes cached and uncached chunks, which discards the keys
    /// and parts built so far. The parts list keeps manifest order.
    /// </summary>
    public (WritableChunkManifest writable, List<IResumablePart> parts)? Create(ResumableUploadManifest manifest, UploadingFile fileNodeIdentity, byte[] encryptionKey)
    {
        var parts = new List<IResumablePart>(manifest.Parts.Length);
        var manifestChunks = WritableChunkManifest.Empty();
        foreach (var part in manifest.Parts)
        {
            // Build remote copy parts, rebuild chunk keys
            if (part.SourceAssetId != null)
            {
                var (copyPart, chunkKeys) = BuildResumableCopyPart(part.SourceAssetId, part);
                parts.Add(copyPart);
                manifestChunks = manifestChunks.AddRange(chunkKeys);
                continue;
            }

            // A part without an id gets a fresh GUID here. The original null is still checked
            // later to mark the padding part.
            var partId = part.PartId ?? Guid.NewGuid().ToString();
            var chunkKeyList = new ChunkKey[part.Chunks.Length];

            // Determine if resumed upload is viable: all chunks must have disk backups
            // or no disk backups at all. In case none have backups, uploading from remote only
            // is viable.
            var hasFlushCacheBackup = false;
            var hasMissingBackup = false;

            for (var i = 0; i < part.Chunks.Length; i++)
            {
                var chunk = part.Chunks[i];
                // Converts the chunk's position within the part into its absolute chunk index in
                // the file, so keys stay unique across parts.
                var chunkIndex = (ulong)_partMath.GetChunkIndexInFile(part.PartIndex, i);

                // Empty chunk does not need an on disk identity
                if (chunk.IsEmpty)
                {
                    // Empty chunks still take a slot in the key array but count as neither cached
                    // nor missing, so they never affect the viability decision.
                    chunkKeyList[i] = ChunkKey.EmptyAt(chunkIndex);
                    continue;
                }

                var chunkKey = new ChunkKey(fileNodeIdentity, chunkIndex, partId);
                chunkKeyList[i] = chunkKey;

                // Check if chunk exists on disk
                if (_l1Cache.ContainsFlushCacheEntryOnDisk(chunkKey, manifest.ClientId)
                    || _l1Cache.ContainsReadCacheChunkKeyOnDisk(chunkKey))
                {
                    hasFlushCacheBackup = true;
                }
                else
                {
                    hasMissingBackup = true;
                }
            }

            if (hasFlushCacheBackup && hasMissingBackup)
            {
                _logger.LogWarning("Cannot resume {PathWhenOpen}: part {PartIndex} has partial chunks on disk",
                    manifest.PathWhenOpened, part.PartIndex);
                return null;
            }
            // Keys are added only after the part has passed the mixed-backup check. Empty chunks
            // are included, so the manifest keeps one key per chunk position.
            foreach (var key in chunkKeyList)
            {
                manifestChunks = manifestChunks.Add(key);
            }

            // Reached when no non-empty chunk was found on disk. Every chunk, empty ones included,
            // becomes a RemoteOnlyChunk carrying its recorded size.
            if (hasMissingBackup && !hasFlushCacheBackup)
            {
                // Create a remote upload part with missing data
                var chunks = new List<RemoteOnlyChunk>(part.Chunks.Length);
                for (var i = 0; i < part.Chunks.Length; i++)
                {
                    chunks.Add(new RemoteOnlyChunk(chunkKeyList[i], part.Chunks[i].SizeBytes));
                }
                parts.Add(new ResumableUploadedPart
                {
                    PartId = partId,
                    PartKey = new PartKey(fileNodeIdentity, part.PartIndex),
                    ContentLength = (int)_partMath.GetPartSizeBytes(part.PartIndex, manifest.FileSize),
                    Chunks = chunks
                });
                continue;
            }

            // Recover local or remote chunks from disk.
            var onDiskChunks = new List<OnDiskChunk>(part.Chunks.Length);

            // Reached when every non-empty chunk is on disk, or when the part has only empty
            // chunks.
            for (var i = 0; i < part.Chunks.Length; i++)
            {
                var partChunk = part.Chunks[i];
                if (partChunk.IsEmpty)
                {
                    // A null placeholder keeps list positions aligned with chunk positions in the
                    // part.
                    onDiskChunks.Add(null);
                }
                else
                {
                    // Each on-disk chunk gets an encryptable key and the cache's read method as
                    // its reader. Reads are not cancellable through this token.
                    onDiskChunks.Add(new OnDiskChunk(
                        chunkKeyList[i].AsEncryptable(encryptionKey),
                        manifest.ClientId,
                        _l1Cache.TryReadFromCacheToStreamConsumerAsync,
                        partChunk.SizeBytes,
                        CancellationToken.None,
                        _logger));
                }
            }

            parts.Add(new ResumableFromDiskPart
            {
                // If partId was null, this was the last part with FakeData padding
                IsPadding = part.PartId == null,
                PartId = partId,
                PartKey = new PartKey(fileNodeIdentity, part.PartIndex),
                Chunks = onDiskChunks
            });
        }

        return (manifestChunks, parts);
    }

    /// <summary>
    /// The chunk count comes from part math for the part index rather than from the manifest's
    /// chunk array. The keys use the source asset's identity and a null part id.
    /// </summary>
    private (ResumableCopyPart, List<ChunkKey> chunkKeys) BuildResumableCopyPart(string sourceAssetId, ResumablePart manifestPart)
    {
        // Get or add the file identity of the source asset
        var identity = _fileNodeIdentityRepository.GetOrAddForAssetId(sourceAssetId);
        var copyPart = new ResumableCopyPart
        {
            PartId = manifestPart.PartId ?? Guid.NewGuid().ToString(),
            SourceFileNodeIdentity = identity
        };

        // Use partMath to rebuild chunk keys from source asset.
        var chunkCount = _partMath.GetChunkCount(manifestPart.PartIndex);
        var chunkKeys = new List<ChunkKey>(chunkCount);

        for (var chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
        {
            var chunkKey = new ChunkKey(identity, (ulong)_partMath.GetChunkIndexInFile(manifestPart.PartIndex, chunkIndex), null);
            chunkKeys.Add(chunkKey);
        }

        return (copyPart, chunkKeys);
    }
}

/// <summary>
/// A part recovered from the disk cache. Chunks holds null entries for empty chunk positions.
/// </summary>
internal record ResumableFromDiskPart : IResumablePart
{
    public required bool IsPadding { get; init; }
    public required string PartId { get; init; }
    public required PartKey PartKey { get; init; }
    public required List<OnDiskChunk> Chunks { get; init; }
}

/// <summary>
/// A part whose data is taken from an existing source asset rather than uploaded.
/// </summary>
internal record ResumableCopyPart : IResumablePart
{
    public required string PartId { get; init; }
    public required IFileNodeIdentity SourceFileNodeIdentity { get; init; }
}

/// <summary>
/// A part whose data must come from the remote side, with its byte length taken from part math.
/// </summary>
internal record ResumableUploadedPart : IResumablePart
{
    public required string PartId { get; init; }
    public required PartKey PartKey { get; init; }
    public required int ContentLength { get; init; }
    public required IReadOnlyList<RemoteOnlyChunk> Chunks { get; init; }
}
