/*
 * Keeps a thread-safe in-memory map from file node identity to the upload manifest and writable
 * chunk manifest registered for resume. Lookups return either metadata derived from the manifest
 * or the chunk manifest itself, and removal works by identity or by node id.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using FileSystemDataGateway.Chunks;
using FileSystemDataGateway.Metadata;

namespace FileSystemDataGateway.ResumableUploads;

internal sealed class ResumableAssetRepository : IResumableAssetRepository
{
    private readonly ConcurrentDictionary<IFileNodeIdentity, (ResumableUploadManifest, WritableChunkManifest)> _entries = new();

    public void Register(IFileNodeIdentity identity, ResumableUploadManifest resumableManifest,
        WritableChunkManifest chunkManifest)
    {
        // Registering the same identity again replaces its earlier pair.
        _entries[identity] = (resumableManifest, chunkManifest);
    }

    public void Remove(IFileNodeIdentity identity)
    {
        _entries.TryRemove(identity, out _);
    }

    public void RemoveByFileNodeId(string fileNodeId)
    {
        // The Keys snapshot lets entries be removed while looping, and every identity with a
        // matching node id is removed, not just the first.
        foreach (var identity in _entries.Keys)
        {
            if (identity.FileNodeId == fileNodeId)
            {
                _entries.TryRemove(identity, out _);
            }
        }
    }

    public bool TryGetMetadata(IFileNodeIdentity identity, [NotNullWhen(true)] out ResumableAssetMetadata? metadata)
    {
        if (_entries.TryGetValue(identity, out var pair))
        {
            // A new metadata record is built on each call from the manifest's FileSize and
            // LastModified.
            metadata = new ResumableAssetMetadata(pair.Item1.FileSize, pair.Item1.LastModified);
            return true;
        }

        metadata = null;
        return false;
    }

    public bool TryGetChunkManifest(IFileNodeIdentity identity, [NotNullWhen(true)] out WritableChunkManifest? chunkManifest)
    {
        if (_entries.TryGetValue(identity, out var pair))
        {
            chunkManifest = pair.Item2;
            return true;
        }

        chunkManifest = null;
        return false;
    }
}
